/*
 * Filters the coordinator's recognition events by kind, identification status, camera and free
 * text, then shows the result two ways: as a raw explorer grid and as per-subject tracks built by
 * TrackingAndGroupingService. RefreshAll is the one rebuild path. It runs on load, on every filter
 * change once the control is loaded, and whenever the coordinator raises EventsUpdated, which is
 * marshalled onto the UI thread. The filtered list is kept in _filteredEvents, so the CSV and JSON
 * exports write what the grid shows. Selecting a track fills a detail pane with camera badges and
 * sightings whose buttons open capture, live-camera or identification windows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PriraLix.Models;
using PriraLix.Services.Data;
using PriraLix.Views.Modals;
using Microsoft.Win32;

namespace PriraLix.Views;

public partial class TrackingView : UserControl
{
    /// <summary>
    /// Track shown in the detail pane. It is set only by ShowTrackDetail and is used after each
    /// refresh to reselect the same subject by SubjectKey.
    /// </summary>
    private SubjectTrack? _selectedTrack;
    /// <summary>
    /// Result of the last RefreshAll. It is both the grid's source and the export input.
    /// </summary>
    private List<RecognitionEvent> _filteredEvents = new();

    public TrackingView()
    {
        InitializeComponent();
        // The cameras combo is filled before RefreshAll because RefreshAll reads its selection.
        // The subscription made here is removed on Unloaded, so each load and unload pair stays
        // balanced.
        Loaded += (_, _) =>
        {
            PopulateCamerasCombo();
            RefreshAll();
            App.Coordinator.EventsUpdated += Coordinator_EventsUpdated;
        };

        Unloaded += (_, _) =>
        {
            if (App.Coordinator != null)
                App.Coordinator.EventsUpdated -= Coordinator_EventsUpdated;
        };
    }

    /// <summary>
    /// BeginInvoke queues RefreshAll on the dispatcher without blocking whoever raised the event.
    /// The camera combo is not rebuilt here, so camera ids from new events are only listed after
    /// the next load.
    /// </summary>
    private void Coordinator_EventsUpdated(object? sender, EventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(RefreshAll));
    }

    /// <summary>
    /// Builds the camera filter from facial and ALPR camera ids plus every id seen in events. The
    /// previous choice is restored by Tag, falling back to index 0, the ALL item.
    /// </summary>
    private void PopulateCamerasCombo()
    {
        // Read before Clear, because clearing the items drops the selection.
        var currentSel = (CamCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "ALL";
        CamCombo.Items.Clear();
        CamCombo.Items.Add(new ComboBoxItem { Content = "Todas las Cáms", Tag = "ALL" });

        var camIds = new List<string>();
        camIds.AddRange(App.Coordinator.Catalog.FacialCameras.Select(c => c.Id));
        camIds.AddRange(App.Coordinator.Catalog.AlprCameras.Select(c => c.Id));
        camIds.AddRange(App.Coordinator.Events.Select(e => e.CameraId));

        // Duplicates differing only in case keep the first-seen spelling, so "Cam1" and "cam1"
        // give one entry; blank ids are dropped.
        var uniques = camIds.Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .OrderBy(x => x);

        foreach (var id in uniques)
        {
            CamCombo.Items.Add(new ComboBoxItem { Content = id, Tag = id });
        }

        // Select the previous or default "ALL"
        foreach (ComboBoxItem it in CamCombo.Items)
        {
            if ((it.Tag?.ToString() ?? "") == currentSel)
            {
                CamCombo.SelectedItem = it;
                break;
            }
        }

        if (CamCombo.SelectedItem == null)
            CamCombo.SelectedIndex = 0;
    }

    private void RefreshAll()
    {
        // Lowercased with the invariant culture to match the field lowercasing below.
        // Whitespace-only input trims to empty, which disables text filtering.
        string q = SearchBox.Text?.Trim().ToLowerInvariant() ?? "";
        string kindTag = (KindCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "all";
        string statusTag = (StatusCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "all";
        string camTag = (CamCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "ALL";

        // Discarded events are always excluded. An unrecognised kind or status tag makes its
        // filter reject every event.
        _filteredEvents = App.Coordinator.Events.Where(e => !e.Discarded)
            .Where(e =>
            {
                if (kindTag == "all") return true;
                if (kindTag == "face") return e.Kind == RecognitionKind.Face;
                if (kindTag == "plate") return e.Kind == RecognitionKind.Plate;
                return false;
            })
            .Where(e =>
            {
                if (statusTag == "all") return true;
                if (statusTag == "identified") return e.Identified;
                if (statusTag == "unknown") return !e.Identified;
                return false;
            })
            .Where(e =>
            {
                // Case-insensitive, matching the case-insensitive de-duplication of the combo
                // entries.
                if (camTag != "ALL" && !string.Equals(e.CameraId, camTag, StringComparison.OrdinalIgnoreCase)) return false;
                return true;
            })
            .Where(e =>
            {
                if (!string.IsNullOrEmpty(q))
                {
                    // An event passes if any of the five fields contains the query, with null
                    // fields treated as empty; for example "abc" matches a Folio of "XABC-1".
                    if (!(e.Label ?? "").ToLowerInvariant().Contains(q) &&
                        !(e.SubLabel ?? "").ToLowerInvariant().Contains(q) &&
                        !(e.CameraId ?? "").ToLowerInvariant().Contains(q) &&
                        !(e.Caseta ?? "").ToLowerInvariant().Contains(q) &&
                        !(e.Folio ?? "").ToLowerInvariant().Contains(q))
                        return false;
                }
                return true;
            })
            .ToList();

        ExplorerGrid.ItemsSource = _filteredEvents;

        // Tracks are built from the filtered events only, so a track holds just the sightings that
        // pass the current filters.
        var tracks = TrackingAndGroupingService.BuildSubjectTracks(_filteredEvents);
        // Display strings are precomputed per track. Route steps A, B, A give "A → B → A",
        // LastTime is local HH:mm:ss, and thumbnails are decoded 80 pixels wide.
        var vms = tracks.Select(t => new TrackItemVm
        {
            Track = t,
            Label = t.Label,
            RouteSummary = string.Join(" → ", t.RouteSteps.Select(s => s.CameraId)),
            Meta = $"{t.EventsDesc.Count} evento(s) • {t.UniqueCameras.Count} cám(s) • {t.DwellFormatted}",
            LastTime = t.LastTs.ToLocalTime().ToString("HH:mm:ss"),
            ThumbBitmap = LoadThumb(t.ThumbPath, 80)
        }).ToList();

        TracksList.ItemsSource = vms;
        TracksCountText.Text = $"{vms.Count} sujeto(s) / vehículo(s) rastreado(s)";

        // A still-present subject is shown through its rebuilt instance so the detail reflects new
        // data; otherwise the first track, or the empty state if none remain. With no prior
        // selection and no tracks, the pane is left as it was.
        if (_selectedTrack != null)
        {
            var newSel = tracks.FirstOrDefault(t => t.SubjectKey == _selectedTrack.SubjectKey);
            ShowTrackDetail(newSel ?? tracks.FirstOrDefault());
        }
        else if (tracks.Count > 0)
        {
            ShowTrackDetail(tracks[0]);
        }
    }

    /// <summary>
    /// A null track clears every detail element and hides the identify button.
    /// </summary>
    private void ShowTrackDetail(SubjectTrack? track)
    {
        _selectedTrack = track;
        if (track == null)
        {
            DetailTitle.Text = "Sin resultados";
            DetailSub.Text = "Ajusta los filtros o espera detecciones";
            DetailStats.Text = "";
            DetailThumb.Source = null;
            RouteStepsWrap.Children.Clear();
            SightingsList.ItemsSource = null;
            DetailIdentifyBtn.Visibility = Visibility.Collapsed;
            return;
        }

        DetailTitle.Text = track.Label;
        DetailSub.Text = track.SubLabel;
        DetailStats.Text = $"Avistamientos: {track.EventsDesc.Count}  •  Cámaras: {track.UniqueCameras.Count}  •  Permanencia: {track.DwellFormatted}";
        DetailThumb.Source = LoadThumb(track.ThumbPath, 140);

        // Identification is offered only for face tracks not yet identified.
        DetailIdentifyBtn.Visibility = (track.Kind == RecognitionKind.Face && !track.Identified) ? Visibility.Visible : Visibility.Collapsed;

        // Draw steps
        RouteStepsWrap.Children.Clear();
        // Each step gets a badge, with an arrow between consecutive badges but none after the
        // last: three steps give three badges and two arrows.
        for (int i = 0; i < track.RouteSteps.Count; i++)
        {
            var step = track.RouteSteps[i];
            var badge = new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#268B5CF6")),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#668B5CF6")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 0, 6, 6)
            };
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock
            {
                Text = step.CameraId + " (" + step.TimeFormatted + ")",
                FontWeight = FontWeights.Bold,
                FontSize = 11,
                Foreground = (Brush)FindResource("TextTitleBrush")
            });
            sp.Children.Add(new TextBlock
            {
                Text = step.Caseta,
                FontSize = 10,
                Foreground = (Brush)FindResource("TextMutedBrush")
            });
            badge.Child = sp;
            RouteStepsWrap.Children.Add(badge);

            if (i < track.RouteSteps.Count - 1)
            {
                RouteStepsWrap.Children.Add(new TextBlock
                {
                    Text = "→",
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    Foreground = (Brush)FindResource("CyanBrush"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 6)
                });
            }
        }

        // Sightings keep EventsDesc order. The capture and live click handlers expect the button
        // Tag to carry a RecognitionEvent. The thumbnail prefers ThumbPath and falls back to
        // CapturePath.
        SightingsList.ItemsSource = track.EventsDesc.Select(ev => new
        {
            Event = ev,
            TimeStr = $"{ev.CameraId} • {ev.Caseta} • {ev.ShortDateTime} ({ev.HoraFormatted})",
            ScoreStr = $"Confianza: {ev.Score:0.0}% • Motor: {ev.Engine}",
            Thumb = LoadThumb(ev.ThumbPath ?? ev.CapturePath, 96)
        }).ToList();
    }

    /// <summary>
    /// Returns null for a blank or missing path and for any load failure, including a relative
    /// path, which the absolute Uri rejects.
    /// </summary>
    internal static BitmapSource? LoadThumb(string? path, int px)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad reads the whole file during EndInit, and DecodePixelWidth decodes at that
            // width with height scaled to keep the aspect ratio.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.DecodePixelWidth = px;
            bi.UriSource = new Uri(path, UriKind.Absolute);
            bi.EndInit();
            // Freezing makes the bitmap immutable and usable from any thread.
            bi.Freeze();
            return bi;
        }
        catch { return null; }
    }

    private void TracksList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection is ignored, so the detail pane keeps the last shown track.
        if (TracksList.SelectedItem is TrackItemVm vm)
        {
            ShowTrackDetail(vm.Track);
        }
    }

    private void FilterChanged(object sender, RoutedEventArgs e)
    {
        // Selection and text events can fire while InitializeComponent builds the controls; the
        // first real refresh runs in Loaded.
        if (!IsLoaded) return;
        RefreshAll();
    }

    /// <summary>
    /// Tab switching only swaps visibility and button styles; both views keep their data, so no
    /// refresh is needed.
    /// </summary>
    private void TabTracksBtn_Click(object sender, RoutedEventArgs e)
    {
        TracksPanel.Visibility = Visibility.Visible;
        ExplorerGrid.Visibility = Visibility.Collapsed;
        TabTracksBtn.Style = (Style)FindResource("RalvetraAccentBtn");
        TabExplorerBtn.Style = (Style)FindResource("RalvetraBtn");
    }

    private void TabExplorerBtn_Click(object sender, RoutedEventArgs e)
    {
        TracksPanel.Visibility = Visibility.Collapsed;
        ExplorerGrid.Visibility = Visibility.Visible;
        TabTracksBtn.Style = (Style)FindResource("RalvetraBtn");
        TabExplorerBtn.Style = (Style)FindResource("RalvetraAccentBtn");
    }

    private void DetailIdentifyBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedTrack == null) return;
        // The dialog receives the track's best event and the ids of all its filtered sightings,
        // and opens modally.
        var sightingIds = _selectedTrack.EventsDesc.Select(x => x.Id).ToList();
        var win = new IdentifyFaceWindow(_selectedTrack.BestEvent, sightingIds)
        {
            Owner = Window.GetWindow(this)
        };
        win.ShowDialog();
    }

    private void OpenSightingCapture_Click(object sender, RoutedEventArgs e)
    {
        var ev = (sender as FrameworkElement)?.Tag as RecognitionEvent;
        if (ev == null) return;
        var win = new CaptureViewerWindow(ev)
        {
            Owner = Window.GetWindow(this)
        };
        win.ShowDialog();
    }

    private void OpenSightingLive_Click(object sender, RoutedEventArgs e)
    {
        var ev = (sender as FrameworkElement)?.Tag as RecognitionEvent;
        if (ev == null) return;
        var cam = App.Coordinator.Catalog.ResolveCamera(ev.CameraId);
        // The resolved camera is passed both as the current camera and as the only list entry.
        // Show is non-modal, so several live windows can be open at once.
        var win = new CctvLiveWindow(cam, new[] { cam })
        {
            Owner = Window.GetWindow(this)
        };
        win.Show();
    }

    private void ExplorerGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (ExplorerGrid.SelectedItem is RecognitionEvent ev)
        {
            var win = new CaptureViewerWindow(ev)
            {
                Owner = Window.GetWindow(this)
            };
            win.ShowDialog();
        }
    }

    private void ExportCsv_Click(object sender, RoutedEventArgs e)
    {
        // The default file name carries today's local date as yyyyMMdd.
        var dlg = new SaveFileDialog
        {
            FileName = $"ralvetra_rastreo_{DateTime.Now:yyyyMMdd}.csv",
            Filter = "CSV|*.csv"
        };
        // ShowDialog returns a nullable bool, so comparing to true skips both cancel and null.
        if (dlg.ShowDialog(Window.GetWindow(this)) == true)
        {
            // Exports the filtered set whichever tab is visible.
            App.Coordinator.ExportEventsCsv(_filteredEvents, dlg.FileName);
        }
    }

    private void ExportJson_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            FileName = $"ralvetra_rastreo_{DateTime.Now:yyyyMMdd}.json",
            Filter = "JSON|*.json"
        };
        if (dlg.ShowDialog(Window.GetWindow(this)) == true)
        {
            App.Coordinator.ExportEventsJson(_filteredEvents, dlg.FileName);
        }
    }

    /// <summary>
    /// Init-only row model for the tracks list. Track keeps the source so a selection can reach the
    /// full SubjectTrack.
    /// </summary>
    public sealed class TrackItemVm
    {
        public SubjectTrack Track { get; init; } = null!;
        public string Label { get; init; } = "";
        public string RouteSummary { get; init; } = "";
        public string Meta { get; init; } = "";
        public string LastTime { get; init; } = "";
        public BitmapSource? ThumbBitmap { get; init; }
    }
}
