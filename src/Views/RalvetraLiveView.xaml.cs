/*
 * Keeps a wall of up to four live camera tiles, filled from recognition events. When the view
 * loads, slots are seeded from the coordinator's stored events. After that, each new event updates
 * or adds the slot for its camera, evicting the oldest unpinned slot when the wall is full, and a
 * ten-second timer drops slots idle past the TTL. Every change to the slot list ends in
 * RenderSlots, which sizes the grid, stops tiles whose camera left and rebinds one cached tile per
 * camera. Slot count, TTL and fit mode are read from and written back to the coordinator's
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PriraLix.Controls;
using PriraLix.Models;
using PriraLix.Views.Modals;

namespace PriraLix.Views;

public partial class RalvetraLiveView : UserControl
{
    /// <summary>
    /// Ordered slot list; this order is also the tile order in the grid.
    /// </summary>
    private readonly List<SlotInfo> _slots = new();
    /// <summary>
    /// One tile per camera id, reused across renders so a shown camera's tile is not rebuilt; only
    /// RenderSlots adds or removes entries.
    /// </summary>
    private readonly Dictionary<string, CameraTileControl> _tileControls = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Camera of the most recent live event, used to flag one tile as latest; seeding never sets
    /// it.
    /// </summary>
    private string? _latestCamId;
    private int _maxSlots = 4;
    private int _ttlMinutes = 10;
    private string _fitMode = "contain";
    private readonly DispatcherTimer _expiryTimer;

    public event EventHandler? PopoutRequested;

    public RalvetraLiveView(bool isStandalone = false)
    {
        InitializeComponent();
        if (isStandalone) PopoutBtn.Visibility = Visibility.Collapsed;
        // Subscribed once here, not on Loaded, so reloading the view opens one window per request.
        FeedPanel.OpenLiveRequested += (_, cam) => OpenLiveModal(cam);

        // Expiry is only checked on each tick, so a slot can outlive its TTL by up to ten seconds.
        _expiryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _expiryTimer.Tick += (_, _) => PruneExpiredSlots();

        Loaded += (_, _) =>
        {
            LoadPreferences();
            SeedInitialSlots();
            _expiryTimer.Start();
            // Subscribed on Loaded and removed on Unloaded, so a reloaded view handles each event
            // once.
            App.Coordinator.NewRecognitionEvent += Coordinator_NewRecognitionEvent;
            App.Coordinator.SettingsChanged += Coordinator_SettingsChanged;
        };

        Unloaded += (_, _) =>
        {
            _expiryTimer.Stop();
            // Streams of every cached tile are stopped, but the cache itself is kept.
            foreach (var control in _tileControls.Values)
            {
                control.StopStream();
            }
            if (App.Coordinator != null)
            {
                App.Coordinator.NewRecognitionEvent -= Coordinator_NewRecognitionEvent;
                App.Coordinator.SettingsChanged -= Coordinator_SettingsChanged;
            }
        };
    }

    private void LoadPreferences()
    {
        var s = App.Coordinator.Settings;
        // A stored 0 becomes 1 and a stored 6 becomes 4.
        _maxSlots = Math.Clamp(s.MaxLiveSlots, 1, 4);
        _ttlMinutes = s.SlotTtlMinutes;
        // Any value other than "cover", null included, falls back to contain.
        _fitMode = s.FitMode == "cover" ? "cover" : "contain";
        FitBtn.Content = _fitMode == "cover" ? "Llenar" : "16:9";

        // Items are matched by their Tag text; if none matches, the combo keeps its current
        // selection.
        foreach (ComboBoxItem item in MaxSlotsCombo.Items)
        {
            if (item.Tag?.ToString() == _maxSlots.ToString()) MaxSlotsCombo.SelectedItem = item;
        }
        foreach (ComboBoxItem item in TtlCombo.Items)
        {
            if (item.Tag?.ToString() == _ttlMinutes.ToString()) TtlCombo.SelectedItem = item;
        }
    }

    private void Coordinator_SettingsChanged(object? sender, EventArgs e)
    {
        // BeginInvoke queues the work on the UI thread, so the slot list and grid are only changed
        // there.
        Dispatcher.BeginInvoke(() =>
        {
            LoadPreferences();
            RenderSlots();
        });
    }

    private void SeedInitialSlots()
    {
        _slots.Clear();
        // Uses at most the first 60 non-discarded events in the coordinator's order; events for
        // one camera merge into a single slot and add to its hits.
        var seeded = App.Coordinator.Events
            .Where(e => !e.Discarded)
            .Take(60)
            .ToList();

        foreach (var ev in seeded)
        {
            UpsertSlotFromEvent(ev, fromLive: false);
            if (_slots.Count >= _maxSlots) break;
        }

        if (_slots.Count == 0)
        {
            // When no event produced a slot, fixed camera ids fill the wall up to _maxSlots, with
            // no event and zero hits.
            var defaults = new[] { "CAM-153", "CAM-187", "CAM-087", "CAM-149" }.Take(_maxSlots);
            foreach (var camId in defaults)
            {
                var cam = App.Coordinator.Catalog.ResolveCamera(camId);
                _slots.Add(new SlotInfo { CamId = cam.Id, Camera = cam, AddedAt = DateTimeOffset.Now });
            }
        }

        RenderSlots();
    }

    private void Coordinator_NewRecognitionEvent(object? sender, RecognitionEvent ev)
    {
        Dispatcher.BeginInvoke(() =>
        {
            UpsertSlotFromEvent(ev, fromLive: true);
            RenderSlots();
        });
    }

    private void UpsertSlotFromEvent(RecognitionEvent ev, bool fromLive)
    {
        var cam = App.Coordinator.Catalog.ResolveCamera(ev.CameraId);
        // Slots match on the resolved camera id with case ignored, so "cam-153" and "CAM-153"
        // share one slot.
        var existing = _slots.FirstOrDefault(s => s.CamId.Equals(cam.Id, StringComparison.OrdinalIgnoreCase));
        
        if (existing != null)
        {
            existing.LastEvent = ev;
            existing.Hits++;
            // Refreshing AddedAt on each hit restarts the TTL and moves the slot to the back of
            // the eviction order.
            existing.AddedAt = DateTimeOffset.Now;
            if (fromLive) _latestCamId = cam.Id;
            return;
        }

        if (_slots.Count >= _maxSlots)
        {
            // With four slots allowed and all four pinned, nothing is evictable and the new camera
            // is not shown.
            var evictable = _slots.Where(s => !s.Pinned).OrderBy(s => s.AddedAt).FirstOrDefault();
            if (evictable != null) _slots.Remove(evictable);
            else return;
        }

        _slots.Add(new SlotInfo
        {
            CamId = cam.Id,
            Camera = cam,
            LastEvent = ev,
            Hits = 1,
            AddedAt = DateTimeOffset.Now
        });

        if (fromLive) _latestCamId = cam.Id;
    }

    private void PruneExpiredSlots()
    {
        if (_ttlMinutes <= 0) return;
        var now = DateTimeOffset.Now;
        // Expired slots go one at a time, oldest first, while more than one slot is left, so the
        // wall always keeps at least one; zero TTL disables expiry entirely, and pinned slots
        // never expire.
        int removed = 0;
        while (_slots.Count > 1 && _slots.Where(s => !s.Pinned && (now - s.AddedAt).TotalMinutes > _ttlMinutes).MinBy(s => s.AddedAt) is { } expired)
        {
            _slots.Remove(expired);
            removed++;
        }
        if (removed > 0) RenderSlots();
    }

    private void RenderSlots()
    {
        // Trims after the maximum is lowered: going from 4 to 2 with no pins removes the two slots
        // with the oldest AddedAt; if every slot is pinned, the last one goes regardless.
        while (_slots.Count > _maxSlots)
        {
            var evictable = _slots.Where(s => !s.Pinned).OrderBy(s => s.AddedAt).FirstOrDefault() ?? _slots[^1];
            _slots.Remove(evictable);
        }

        // Three slots give 2 columns and ceil(3/2) = 2 rows; zero or one slot gives a 1×1 grid.
        int count = Math.Max(1, _slots.Count);
        int columns = count == 1 ? 1 : 2;
        int rows = (int)Math.Ceiling((double)count / columns);

        TilesGrid.Columns = columns;
        TilesGrid.Rows = rows;

        var activeIds = new HashSet<string>(_slots.Select(s => s.CamId), StringComparer.OrdinalIgnoreCase);
        // Tiles whose camera left the wall have their stream stopped before they leave the cache.
        var removedIds = _tileControls.Keys.Where(k => !activeIds.Contains(k)).ToList();
        foreach (var id in removedIds)
        {
            _tileControls[id].StopStream();
            _tileControls.Remove(id);
        }

        // Children are re-added on each render so the grid order follows _slots.
        TilesGrid.Children.Clear();

        foreach (var slot in _slots)
        {
            if (!_tileControls.TryGetValue(slot.CamId, out var tile))
            {
                tile = new CameraTileControl
                {
                    ShowPinButton = true,
                    ShowRemoveButton = true,
                    ShowScanButton = true,
                    Margin = new Thickness(4)
                };

                // Handlers are attached only when a tile is created and look the slot up when
                // fired, so they act on the current list.
                tile.PinRequested += (_, cam) =>
                {
                    var s = _slots.FirstOrDefault(x => x.CamId == cam.Id);
                    if (s != null)
                    {
                        s.Pinned = !s.Pinned;
                        RenderSlots();
                    }
                };

                tile.RemoveRequested += (_, cam) =>
                {
                    // The last remaining slot cannot be removed from its tile, in line with the
                    // rule that expiry keeps one slot.
                    if (_slots.Count <= 1) return;
                    _slots.RemoveAll(x => x.CamId == cam.Id);
                    RenderSlots();
                };

                tile.ExpandRequested += (_, cam) => OpenLiveModal(cam);
                tile.ScanRequested += async (_, cam) =>
                {
                    // The ALPR scan runs only for cameras with it enabled and finishes before the
                    // facial scan, which always runs.
                    if (cam.IsAlprEnabled) await App.Coordinator.AlprAi.AnalyzeCameraNowAsync(cam.Id, force: true);
                    await App.Coordinator.FacialAi.AnalyzeCameraNowAsync(cam.Id, force: true);
                };

                _tileControls[slot.CamId] = tile;
            }

            // Plate events get one badge color; other events, or no event, get the other.
            tile.BindCamera(
                camera: slot.Camera,
                lastEvent: slot.LastEvent,
                hits: slot.Hits,
                isPinned: slot.Pinned,
                isLatest: string.Equals(slot.CamId, _latestCamId, StringComparison.OrdinalIgnoreCase),
                fitMode: _fitMode,
                badgeColorHex: slot.LastEvent?.Kind == RecognitionKind.Plate ? "#D90284C7" : "#D97C3AED"
            );

            TilesGrid.Children.Add(tile);
        }

        // The counter shows slots in use over the current maximum, e.g. "3/4 ACTIVAS".
        ActiveSlotsText.Text = $"{_slots.Count}/{_maxSlots} ACTIVAS";
    }

    private void OpenLiveModal(CameraInfo cam)
    {
        // The window receives the cameras in the slots at the moment it opens, not later changes.
        var all = _slots.Select(s => s.Camera).ToList();
        new CctvLiveWindow(cam, all) { Owner = Window.GetWindow(this) }.Show();
    }

    private void MaxSlotsCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes raised before the view loads are ignored, so the initial combo state
        // never overwrites stored settings.
        if (!IsLoaded) return;
        if (MaxSlotsCombo.SelectedItem is ComboBoxItem item && int.TryParse(item.Tag?.ToString(), out int val))
        {
            _maxSlots = val;
            var s = App.Coordinator.Settings;
            s.MaxLiveSlots = val;
            App.Coordinator.UpdateSettings(s);
            RenderSlots();
        }
    }

    private void TtlCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded) return;
        if (TtlCombo.SelectedItem is ComboBoxItem item && int.TryParse(item.Tag?.ToString(), out int val))
        {
            // The new TTL takes effect on the next timer tick; no re-render is needed since layout
            // does not depend on it.
            _ttlMinutes = val;
            var s = App.Coordinator.Settings;
            s.SlotTtlMinutes = val;
            App.Coordinator.UpdateSettings(s);
        }
    }

    private void FitBtn_Click(object sender, RoutedEventArgs e)
    {
        // Toggles between the two modes; the re-render passes the new mode to every tile.
        _fitMode = _fitMode == "contain" ? "cover" : "contain";
        FitBtn.Content = _fitMode == "cover" ? "Llenar" : "16:9";
        var s = App.Coordinator.Settings;
        s.FitMode = _fitMode;
        App.Coordinator.UpdateSettings(s);
        RenderSlots();
    }

    private async void ScanAllBtn_Click(object sender, RoutedEventArgs e)
    {
        // The scans run together and are awaited, so a failure is observed as in a tile's scan.
        var scans = new List<Task>();
        // Each slot's camera gets an ALPR scan if enabled plus a facial scan, all started before
        // any is awaited.
        foreach (var slot in _slots.ToList())
        {
            if (slot.Camera.IsAlprEnabled) scans.Add(App.Coordinator.AlprAi.AnalyzeCameraNowAsync(slot.CamId, force: true));
            scans.Add(App.Coordinator.FacialAi.AnalyzeCameraNowAsync(slot.CamId, force: true));
        }
        await Task.WhenAll(scans);
    }

    private void ReconnectBtn_Click(object sender, RoutedEventArgs e)
    {
        // Restarts every cached tile, which after a render are exactly the tiles on screen.
        foreach (var ctl in _tileControls.Values)
        {
            ctl.RestartStream();
        }
    }

    private void PopoutBtn_Click(object sender, RoutedEventArgs e)
    {
        PopoutRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Per-camera slot state; AddedAt is the time of the last hit and drives both eviction order
    /// and expiry.
    /// </summary>
    private sealed class SlotInfo
    {
        public string CamId { get; init; } = "";
        public CameraInfo Camera { get; init; } = null!;
        public RecognitionEvent? LastEvent { get; set; }
        public int Hits { get; set; }
        public bool Pinned { get; set; }
        public DateTimeOffset AddedAt { get; set; }
    }
}
