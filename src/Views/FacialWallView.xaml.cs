/*
 * Shows up to four facial camera tiles above a row of chip buttons, one chip for each facial
 * camera, each labelled with its face-event count. On load the counts and a latest event per
 * camera are seeded from the coordinator's event history, then the chips and grid are rendered and
 * the view subscribes to new events. Each incoming face event updates the counts, redraws the
 * chips and rebinds that camera's tile on the UI thread. The selection lives only in memory, and
 * ToggleCam changes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PriraLix.Controls;
using PriraLix.Models;
using PriraLix.Views.Modals;

namespace PriraLix.Views;

public partial class FacialWallView : UserControl
{
    public event EventHandler? PopoutRequested;

    /// <summary>
    /// The selection is not persisted, so each new instance starts from these four ids.
    /// </summary>
    private readonly List<string> _selectedIds = new() { "CAM-153", "CAM-187", "CAM-087", "CAM-149" };
    private readonly Dictionary<string, CameraTileControl> _tiles = new(StringComparer.OrdinalIgnoreCase);
    private List<CameraInfo> _nav = new();
    private readonly Dictionary<string, RecognitionEvent> _latestByCam = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Counts start from non-discarded face events in history; live face events then increment them
    /// without a Discarded check.
    /// </summary>
    private readonly Dictionary<string, int> _countsByCam = new(StringComparer.OrdinalIgnoreCase);
    private string _fitMode = "contain";

    public FacialWallView(bool isStandalone = false)
    {
        InitializeComponent();

        if (isStandalone)
        {
            PopoutBtn.Visibility = Visibility.Collapsed;
        }

        Loaded += (_, _) =>
        {
            SeedHistory();
            RenderChips();
            RenderGrid();
            App.Coordinator.NewRecognitionEvent += Coordinator_NewRecognitionEvent;
        };
        Unloaded += (_, _) =>
        {
            foreach (var tile in _tiles.Values) tile.StopStream();
            if (App.Coordinator != null)
                App.Coordinator.NewRecognitionEvent -= Coordinator_NewRecognitionEvent;
        };
    }

    /// <summary>
    /// Both maps are cleared first so a repeated Loaded does not double-count. Only the first
    /// matching event seen for each camera is kept as its latest; later ones only raise the count.
    /// </summary>
    private void SeedHistory()
    {
        _latestByCam.Clear();
        _countsByCam.Clear();
        foreach (var ev in App.Coordinator.Events.Where(e => e.Kind == RecognitionKind.Face && !e.Discarded))
        {
            _countsByCam[ev.CameraId] = _countsByCam.GetValueOrDefault(ev.CameraId) + 1;
            if (!_latestByCam.ContainsKey(ev.CameraId)) _latestByCam[ev.CameraId] = ev;
        }
    }

    private void Coordinator_NewRecognitionEvent(object? sender, RecognitionEvent ev)
    {
        // Only face events are handled; there is no user-selectable filter here.
        if (ev.Kind != RecognitionKind.Face) return;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _countsByCam[ev.CameraId] = _countsByCam.GetValueOrDefault(ev.CameraId) + 1;
            _latestByCam[ev.CameraId] = ev;
            // All chips are rebuilt so the updated count appears on the chip's label.
            RenderChips();
            if (_tiles.TryGetValue(ev.CameraId, out var tile))
            {
                var cam = App.Coordinator.Catalog.ResolveCamera(ev.CameraId);
                // Here hits is the camera's cumulative face-event count.
                tile.BindCamera(cam, ev, hits: _countsByCam[ev.CameraId],
                    isPinned: false, isLatest: true, fitMode: _fitMode, badgeColorHex: "#D97C3AED");
            }
        }));
    }

    private void RenderChips()
    {
        ChipsPanel.Children.Clear();
        // Selected cameras get the accent style. The count suffix appears only above zero, for
        // example "CAM-153 (3)".
        foreach (var cam in App.Coordinator.Catalog.FacialCameras)
        {
            bool sel = _selectedIds.Contains(cam.Id, StringComparer.OrdinalIgnoreCase);
            int count = _countsByCam.GetValueOrDefault(cam.Id);

            var button = new Button
            {
                Style = (Style)FindResource(sel ? "RalvetraAccentBtn" : "RalvetraBtn"),
                Content = count > 0 ? $"{cam.Id} ({count})" : cam.Id,
                Padding = new Thickness(7, 3, 7, 3),
                FontSize = 10.5,
                Margin = new Thickness(0, 2, 5, 2),
                Tag = cam.Id,
                ToolTip = $"{cam.Id} • {cam.Zone}"
            };
            button.Click += (_, _) => ToggleCam(cam.Id);
            ChipsPanel.Children.Add(button);
        }
    }

    private void ToggleCam(string camId)
    {
        if (_selectedIds.Contains(camId, StringComparer.OrdinalIgnoreCase))
        {
            // Same rules as the custom view: the last camera cannot be removed and a fifth evicts
            // the oldest. Nothing is saved.
            if (_selectedIds.Count <= 1) return;
            _selectedIds.RemoveAll(x => x.Equals(camId, StringComparison.OrdinalIgnoreCase));
        }
        else
        {
            if (_selectedIds.Count >= 4) _selectedIds.RemoveAt(0);
            _selectedIds.Add(camId);
        }
        RenderChips();
        RenderGrid();
    }

    private void RenderGrid()
    {
        int cols = _selectedIds.Count <= 1 ? 1 : 2;
        // Since the selection never empties, this gives at least one row; 3 cameras give 2 columns
        // and 2 rows.
        int rows = (int)Math.Ceiling(_selectedIds.Count / (double)cols);
        TilesGrid.Columns = cols;
        TilesGrid.Rows = rows;

        foreach (var key in _tiles.Keys.Where(k => !_selectedIds.Contains(k, StringComparer.OrdinalIgnoreCase)).ToList())
        {
            _tiles[key].StopStream();
            _tiles.Remove(key);
        }

        TilesGrid.Children.Clear();
        // Replaced at each render, so windows opened from reused tiles get the current selection.
        _nav = _selectedIds.Select(id => App.Coordinator.Catalog.ResolveCamera(id)).ToList();
        foreach (var id in _selectedIds)
        {
            var cam = App.Coordinator.Catalog.ResolveCamera(id);
            if (!_tiles.TryGetValue(id, out var tile))
            {
                tile = new CameraTileControl
                {
                    ShowScanButton = true,
                    Margin = new Thickness(4)
                };
                tile.ExpandRequested += (_, c) => new CctvLiveWindow(c, _nav) { Owner = Window.GetWindow(this) }.Show();
                // A scan asks the facial AI service to analyze that camera immediately, with force
                // set.
                tile.ScanRequested += async (_, c) => await App.Coordinator.FacialAi.AnalyzeCameraNowAsync(c.Id, force: true);
                _tiles[id] = tile;
            }

            _latestByCam.TryGetValue(id, out var ev);
            tile.BindCamera(cam, ev, hits: _countsByCam.GetValueOrDefault(id), isPinned: false,
                isLatest: ev?.Identified ?? false, fitMode: _fitMode, badgeColorHex: "#D97C3AED");
            TilesGrid.Children.Add(tile);
        }
    }

    private void FitBtn_Click(object sender, RoutedEventArgs e)
    {
        _fitMode = _fitMode == "contain" ? "cover" : "contain";
        // Re-rendering rebinds every tile with the toggled fit mode.
        FitBtn.Content = _fitMode == "cover" ? "Llenar" : "16:9";
        RenderGrid();
    }

    private void ReconnectBtn_Click(object sender, RoutedEventArgs e)
    {
        foreach (var tile in _tiles.Values) tile.RestartStream();
    }

    private void PopoutBtn_Click(object sender, RoutedEventArgs e)
    {
        PopoutRequested?.Invoke(this, EventArgs.Empty);
    }
}
