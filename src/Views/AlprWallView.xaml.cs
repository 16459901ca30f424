/*
 * Shows up to four ALPR cameras as live tiles next to a filterable list of plate readings, all
 * taken from App.Coordinator. On load it builds the grid and the list and subscribes to
 * recognition events; on unload it stops every cached tile's stream and unsubscribes. Each plate
 * event refreshes the list and rebinds its camera's tile if that camera is on the wall. Tiles are
 * cached by camera id, so re-rendering the grid reuses the existing controls instead of recreating
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PriraLix.Controls;
using PriraLix.Models;
using PriraLix.Views.Modals;

namespace PriraLix.Views;

/// <summary>Vista de pared de cámaras ALPR (lecturas de placa).</summary>
public partial class AlprWallView : UserControl
{
    public event EventHandler? PopoutRequested;

    /// <summary>
    /// Keyed case-insensitively, like the event grouping in RenderGrid. Cameras that drop out of
    /// the first four keep their tiles here, so stop and restart still reach them.
    /// </summary>
    private readonly Dictionary<string, CameraTileControl> _tiles = new(StringComparer.OrdinalIgnoreCase);
    private List<CameraInfo> _nav = new();
    /// <summary>
    /// Either "contain" or "cover". It is passed to every BindCamera call and toggled by
    /// FitBtn_Click.
    /// </summary>
    private string _fitMode = "contain";

    public AlprWallView(bool isStandalone = false)
    {
        InitializeComponent();
        if (isStandalone) PopoutBtn.Visibility = Visibility.Collapsed; // ya es la ventana flotante
        Loaded += (_, _) =>
        {
            RenderGrid();
            RefreshPlates();
            App.Coordinator.NewRecognitionEvent += Coordinator_NewRecognitionEvent;
        };
        Unloaded += (_, _) =>
        {
            foreach (var t in _tiles.Values) t.StopStream();
            if (App.Coordinator != null) App.Coordinator.NewRecognitionEvent -= Coordinator_NewRecognitionEvent;
        };
    }

    private void Coordinator_NewRecognitionEvent(object? sender, RecognitionEvent ev)
    {
        if (ev.Kind != RecognitionKind.Plate) return;
        // The handler runs on whichever thread raises the event. BeginInvoke queues the work on
        // this control's dispatcher, which is where UI elements may be touched.
        Dispatcher.BeginInvoke(() =>
        {
            RefreshPlates();
            if (_tiles.TryGetValue(ev.CameraId, out var tile))
            {
                var cam = App.Coordinator.Catalog.ResolveCamera(ev.CameraId);
                tile.BindCamera(cam, ev, 0, false, true, _fitMode, "#D90284C7");
            }
        });
    }

    private void RenderGrid()
    {
        var alprCams = App.Coordinator.Catalog.AlprCameras.Take(4).ToList();
        // Replaced at each render, so windows opened from reused tiles get the current list.
        _nav = alprCams;
        // For example, one camera gives 1×1 and three cameras give 2 columns and ceil(1.5)=2 rows.
        // Zero cameras still give 1×1 because of Math.Max.
        TilesGrid.Columns = alprCams.Count <= 1 ? 1 : 2;
        TilesGrid.Rows = Math.Max(1, (int)Math.Ceiling(alprCams.Count / 2.0));
        TilesGrid.Children.Clear();

        // GroupBy keeps source order, so First() is each camera's earliest-listed plate event in
        // Events that is not discarded.
        var latest = App.Coordinator.Events.Where(e => e.Kind == RecognitionKind.Plate && !e.Discarded)
            .GroupBy(e => e.CameraId, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        foreach (var cam in alprCams)
        {
            if (!_tiles.TryGetValue(cam.Id, out var tile))
            {
                tile = new CameraTileControl { ShowScanButton = true, Margin = new Thickness(4) };
                // Handlers are attached only once, when the tile is created. They read _nav at
                // click time, which is why _nav is reassigned on every render.
                tile.ExpandRequested += (_, c) => new CctvLiveWindow(c, _nav) { Owner = Window.GetWindow(this) }.Show();
                tile.ScanRequested += async (_, c) => await App.Coordinator.AlprAi.AnalyzeCameraNowAsync(c.Id, true);
                _tiles[cam.Id] = tile;
            }
            // A camera with no plate event leaves ev null, and its tile is bound without one.
            latest.TryGetValue(cam.Id, out var ev);
            tile.BindCamera(cam, ev, 0, false, false, _fitMode, "#D90284C7");
            TilesGrid.Children.Add(tile);
        }
    }

    private void RefreshPlates()
    {
        // Matching is a case-insensitive substring test on plate, owner, camera id and brand. An
        // empty query matches every event.
        var q = (SearchBox.Text ?? "").Trim().ToLowerInvariant();
        var onlyUnreg = OnlyUnregCheck.IsChecked == true;

        var view = App.Coordinator.Events
            .Where(e => e.Kind == RecognitionKind.Plate && !e.Discarded)
            .Where(e => !onlyUnreg || !e.Identified)
            .Where(e => string.IsNullOrEmpty(q)
                || (e.Placa ?? "").ToLowerInvariant().Contains(q)
                || (e.Propietario ?? "").ToLowerInvariant().Contains(q)
                || (e.CameraId ?? "").ToLowerInvariant().Contains(q)
                || (e.Marca ?? "").ToLowerInvariant().Contains(q))
            .Take(120)
            .Select(e => new
            {
                Title = e.Placa ?? e.Label,
                Status = e.Identified ? "REGISTRADA" : "NO REGISTRADA",
                Color = e.Identified ? "#34D399" : "#FBBF24",
                Owner = string.IsNullOrWhiteSpace(e.Propietario) ? e.SubLabel : e.Propietario,
                Vehicle = $"{e.CameraId} • {e.Marca} {e.Modelo} {e.Color} {(string.IsNullOrEmpty(e.Folio) ? "" : "• Folio " + e.Folio)}",
                Time = e.HoraFormatted,
            })
            .ToList();

        PlatesList.ItemsSource = view;
        CountText.Text = view.Count.ToString();
    }

    /// <summary>
    /// Skips refreshing before the view is loaded, since the Loaded handler does the first refresh
    /// itself.
    /// </summary>
    private void FilterChanged(object sender, RoutedEventArgs e) { if (IsLoaded) RefreshPlates(); }

    /// <summary>
    /// Scans every ALPR camera in the catalog one after another, not just the four on the wall. The
    /// finally block re-enables the button even if a scan throws.
    /// </summary>
    private async void ScanBtn_Click(object sender, RoutedEventArgs e)
    {
        ScanBtn.IsEnabled = false;
        try
        {
            foreach (var cam in App.Coordinator.Catalog.AlprCameras)
                await App.Coordinator.AlprAi.AnalyzeCameraNowAsync(cam.Id, true);
        }
        finally { ScanBtn.IsEnabled = true; }
    }

    private void FitBtn_Click(object sender, RoutedEventArgs e)
    {
        _fitMode = _fitMode == "contain" ? "cover" : "contain";
        FitBtn.Content = _fitMode == "cover" ? "Llenar" : "16:9";
        RenderGrid();
    }

    private void ReconnectBtn_Click(object sender, RoutedEventArgs e)
    {
        // Acts on every cached tile, including any that are no longer shown.
        foreach (var t in _tiles.Values) t.RestartStream();
    }

    /// <summary>
    /// Only raises the event; whoever subscribes decides how to pop the view out.
    /// </summary>
    private void PopoutBtn_Click(object sender, RoutedEventArgs e) => PopoutRequested?.Invoke(this, EventArgs.Empty);
}
