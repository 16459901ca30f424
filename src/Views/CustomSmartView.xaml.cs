/*
 * Shows a grid of up to four user-chosen camera tiles, saves that choice and an event filter as a
 * JSON setting, and rebinds a tile whenever a recognition event that passes the filter arrives for
 * its camera. On load the config is read from the coordinator's store, the combo box is matched to
 * the saved filter, the grid is built, and the view subscribes to new events. On unload every
 * cached tile's stream is stopped and the handler is removed. Picker buttons and tile remove
 * buttons both go through ToggleCamera, which saves and then redraws the picker and the grid.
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

public partial class CustomSmartView : UserControl
{
    public event EventHandler? PopoutRequested;

    /// <summary>
    /// Both loading and saving use this key, so changing it stops earlier selections from being
    /// read back.
    /// </summary>
    private const string StoreKey = "custom_smart_view_cfg";

    /// <summary>
    /// The event handler compares EventFilter against "face", "plate" and "unknown"; any other
    /// value, including the default "all", lets every event through.
    /// </summary>
    private sealed class CustomConfig
    {
        public List<string> Cameras { get; set; } = new() { "CAM-153", "CAM-187", "CAM-220", "CAM-151" };
        public string EventFilter { get; set; } = "all";
    }

    private CustomConfig _config = new CustomConfig();
    /// <summary>
    /// Tiles are cached across renders and keyed case-insensitively, so "cam-153" and "CAM-153"
    /// share one tile and its stream.
    /// </summary>
    private readonly Dictionary<string, CameraTileControl> _tiles = new(StringComparer.OrdinalIgnoreCase);
    private List<CameraInfo> _nav = new();
    /// <summary>
    /// Holds only events that passed the filter when they arrived, so a re-render can show each
    /// camera's last accepted event.
    /// </summary>
    private readonly Dictionary<string, RecognitionEvent> _eventsByCam = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds "contain" or "cover"; FitBtn toggles it, and every BindCamera call receives it.
    /// </summary>
    private string _fitMode = "contain";

    public CustomSmartView(bool isStandalone = false)
    {
        InitializeComponent();

        if (isStandalone)
        {
            PopoutBtn.Visibility = Visibility.Collapsed;
        }

        Loaded += (_, _) =>
        {
            // A null result falls back to defaults, and an empty saved list is replaced with the
            // default four, so the grid never renders with zero tiles.
            _config = App.Coordinator.Store.LoadJsonSetting<CustomConfig>(StoreKey) ?? new CustomConfig();
            if (_config.Cameras.Count == 0)
                _config.Cameras = new List<string> { "CAM-153", "CAM-187", "CAM-220", "CAM-151" };

            // If no item's Tag matches the saved filter, the combo box keeps its current
            // selection.
            foreach (ComboBoxItem boxItem in EventFilterCombo.Items)
            {
                if (boxItem.Tag?.ToString() == _config.EventFilter)
                    EventFilterCombo.SelectedItem = boxItem;
            }

            RenderGrid();
            // Loaded can run again after Unloaded removes the handler, so subscribing here pairs
            // with that removal.
            App.Coordinator.NewRecognitionEvent += Coordinator_NewRecognitionEvent;
        };
        Unloaded += (_, _) =>
        {
            foreach (var tile in _tiles.Values) tile.StopStream();
            if (App.Coordinator != null)
                App.Coordinator.NewRecognitionEvent -= Coordinator_NewRecognitionEvent;
        };
    }

    private void SaveConfig()
    {
        App.Coordinator.Store.SaveJsonSetting(StoreKey, _config);
    }

    private void Coordinator_NewRecognitionEvent(object? sender, RecognitionEvent ev)
    {
        // This is checked on the raising thread before dispatch. For example, "unknown" drops
        // every identified event, whatever its kind.
        if ((_config.EventFilter == "face" && ev.Kind != RecognitionKind.Face) ||
            (_config.EventFilter == "plate" && ev.Kind != RecognitionKind.Plate) ||
            (_config.EventFilter == "unknown" && ev.Identified))
        {
            return;
        }

        // The dictionary and tiles are only touched on the UI thread.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _eventsByCam[ev.CameraId] = ev;
            if (_tiles.TryGetValue(ev.CameraId, out var tile))
            {
                var cam = App.Coordinator.Catalog.ResolveCamera(ev.CameraId);
                // Live updates pass isLatest true and zero hits; the same tile rebound by
                // RenderGrid gets isLatest false.
                tile.BindCamera(cam, ev, hits: 0, isPinned: false, isLatest: true,
                    fitMode: _fitMode, badgeColorHex: "#D910B981");
            }
        }));
    }

    private void RenderGrid()
    {
        // One column for a single camera, otherwise two; rows are ceil(count/2) with a minimum of
        // one. For example, 3 cameras give 2 columns and 2 rows.
        int cols = _config.Cameras.Count <= 1 ? 1 : 2;
        int rows = Math.Max(1, (int)Math.Ceiling(_config.Cameras.Count / 2.0));
        TilesGrid.Columns = cols;
        TilesGrid.Rows = rows;

        // Keys are copied with ToList first because the dictionary is modified inside the loop.
        foreach (var key in _tiles.Keys.Where(k => !_config.Cameras.Contains(k, StringComparer.OrdinalIgnoreCase)).ToList())
        {
            _tiles[key].StopStream();
            _tiles.Remove(key);
        }

        // Children are re-added in selection order, so the grid follows _config.Cameras even when
        // tiles are reused.
        TilesGrid.Children.Clear();
        // Each render replaces the navigation list, so a window opened from a reused tile gets the
        // current selection.
        _nav = _config.Cameras.Select(id => App.Coordinator.Catalog.ResolveCamera(id)).ToList();
        foreach (var id in _config.Cameras)
        {
            var cam = App.Coordinator.Catalog.ResolveCamera(id);
            if (!_tiles.TryGetValue(id, out var tile))
            {
                tile = new CameraTileControl
                {
                    ShowRemoveButton = true,
                    Margin = new Thickness(4)
                };
                // The lambda reads the _nav field at click time, not the list that existed when
                // the tile was created.
                tile.ExpandRequested += (_, c) => new CctvLiveWindow(c, _nav) { Owner = Window.GetWindow(this) }.Show();
                // Removal goes through ToggleCamera, which ignores a request to remove the last
                // remaining camera.
                tile.RemoveRequested += (_, c) => ToggleCamera(c.Id);
                _tiles[id] = tile;
            }

            // ev stays null for cameras that have no accepted event yet.
            _eventsByCam.TryGetValue(id, out var ev);
            tile.BindCamera(cam, ev, hits: 0, isPinned: false, isLatest: false,
                fitMode: _fitMode, badgeColorHex: "#D910B981");
            TilesGrid.Children.Add(tile);
        }
    }

    private void RenderPicker()
    {
        // The query is lowercased and matched as a substring of Id, Numero, Zone, Nombre or
        // Predio. Cameras with a blank Ip are skipped, and at most 48 are shown.
        string q = (CamSearchBox.Text ?? "").Trim().ToLowerInvariant();
        var cams = App.Coordinator.Catalog.AllCameras
            .Where(c => !string.IsNullOrWhiteSpace(c.Ip))
            .Where(c => string.IsNullOrEmpty(q) || c.Id.ToLowerInvariant().Contains(q)
                || c.Numero.ToString().Contains(q) || c.Zone.ToLowerInvariant().Contains(q)
                || c.Nombre.ToLowerInvariant().Contains(q) || c.Predio.ToLowerInvariant().Contains(q))
            .Take(48);

        PickerWrap.Children.Clear();
        foreach (var cam in cams)
        {
            bool sel = _config.Cameras.Contains(cam.Id, StringComparer.OrdinalIgnoreCase);
            var button = new Button
            {
                Style = (Style)FindResource(sel ? "RalvetraAccentBtn" : "RalvetraBtn"),
                Content = $"{cam.Id} • {cam.Zone}",
                Padding = new Thickness(8, 4, 8, 4),
                FontSize = 11,
                Margin = new Thickness(0, 0, 6, 6)
            };
            button.Click += (_, _) => ToggleCamera(cam.Id);
            PickerWrap.Children.Add(button);
        }
    }

    private void ToggleCamera(string camId)
    {
        // Removing the only camera does nothing. Adding a fifth camera evicts the oldest one at
        // index 0, so [A,B,C,D] plus E becomes [B,C,D,E].
        if (_config.Cameras.Contains(camId, StringComparer.OrdinalIgnoreCase))
        {
            if (_config.Cameras.Count <= 1) return;
            _config.Cameras.RemoveAll(x => x.Equals(camId, StringComparison.OrdinalIgnoreCase));
        }
        else
        {
            if (_config.Cameras.Count >= 4) _config.Cameras.RemoveAt(0);
            _config.Cameras.Add(camId);
        }
        // Saving first keeps the store in step. The picker is then redrawn so accent styles
        // reflect the new selection.
        SaveConfig();
        RenderPicker();
        RenderGrid();
    }

    private void EventFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes raised before load, such as those during InitializeComponent, so the
        // default config is not saved before the stored one is read.
        if (!IsLoaded) return;
        if (EventFilterCombo.SelectedItem is ComboBoxItem item && item.Tag is not null)
        {
            // Only events arriving later are filtered; events already held in _eventsByCam stay.
            _config.EventFilter = item.Tag.ToString() ?? "all";
            SaveConfig();
        }
    }

    private void PickerToggleBtn_Click(object sender, RoutedEventArgs e)
    {
        // The picker buttons are built only when the panel is opened.
        PickerPanel.Visibility = PickerPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        if (PickerPanel.Visibility == Visibility.Visible)
            RenderPicker();
    }

    private void PickerDone_Click(object sender, RoutedEventArgs e)
    {
        PickerPanel.Visibility = Visibility.Collapsed;
    }

    private void CamSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        RenderPicker();
    }

    private void FitBtn_Click(object sender, RoutedEventArgs e)
    {
        // Re-rendering rebinds every tile so the new fit mode applies to all of them.
        _fitMode = _fitMode == "contain" ? "cover" : "contain";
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
