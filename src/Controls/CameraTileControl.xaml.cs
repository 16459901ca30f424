/*
 * Shows one camera as a tile in a WPF control: a live image, an id badge, a zone caption, an
 * event-count pill and a card for the last recognition. BindCamera can be called again and again
 * to refresh what is shown, but it reconnects only when the camera id changes. RestartStream
 * subscribes through App.Coordinator.StreamHub. Its frame callback drops frames that come too
 * close together and hands the rest to the dispatcher. _streamSub holds the one live subscription,
 * and it is ended on Unloaded and started again on Loaded. The button handlers raise events that
 * carry the bound camera, and they do nothing before a camera is bound.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PriraLix.Models;

namespace PriraLix.Controls
{
    public partial class CameraTileControl : UserControl
    {
        /// <summary>
        /// The camera from the last BindCamera call. It stays null until then, and every event
        /// handler checks it before raising.
        /// </summary>
        private CameraInfo? _camera;
        /// <summary>
        /// Handle of the current stream subscription, or null when stopped. StopStream ends the
        /// feed by disposing it, and the Loaded handler uses null to decide whether to subscribe
        /// again.
        /// </summary>
        private IDisposable? _streamSub;
        /// <summary>
        /// These three flags are read only inside BindCamera, so set them before binding. A change
        /// made later shows only at the next BindCamera call.
        /// </summary>
        public bool ShowPinButton { get; set; }
        public bool ShowRemoveButton { get; set; } = false;
        public bool ShowScanButton { get; set; }

        /// <summary>
        /// Raised by both a double-click on the tile and the expand button, each carrying the bound
        /// CameraInfo.
        /// </summary>
        public event EventHandler<CameraInfo>? ExpandRequested;
        public event EventHandler<CameraInfo>? PinRequested;
        public event EventHandler<CameraInfo>? RemoveRequested;
        public event EventHandler<CameraInfo>? ScanRequested;

        public CameraTileControl()
        {
            InitializeComponent();
            // Drops the stream subscription when the tile leaves the visual tree, so a hidden tile
            // no longer takes frames, and starts it again when the tile comes back.
            Unloaded += (_, _) => StopStream();
            // Subscribes again only if a camera is bound and no subscription exists. A first load
            // before BindCamera does nothing, and a tile that is already streaming is not
            // restarted.
            Loaded += (_, _) => { if (_camera != null && _streamSub == null) RestartStream(); };
        }

        /// <summary>
        /// Time the last frame was passed to the UI. MinValue lets the first frame always pass the
        /// 50 ms throttle.
        /// </summary>
        private DateTimeOffset _lastUiUpdate = DateTimeOffset.MinValue;
        private string _fitMode = "contain";

        /// <summary>
        /// Refreshes the badge, buttons, hit count and card every time. The stream restarts only
        /// when the id differs ignoring case, so "cam01" followed by "CAM01" keeps the same stream.
        /// fitMode "cover" fills the tile and crops, and any other value fits the whole frame. An
        /// unparsable badgeColorHex throws from ColorConverter.
        /// </summary>
        public void BindCamera(CameraInfo camera, RecognitionEvent? lastEvent = null, int hits = 0, bool isPinned = false, bool isLatest = false, string fitMode = "contain", string badgeColorHex = "#D97C3AED")
        {
            bool changedCamera = _camera == null || !_camera.Id.Equals(camera.Id, StringComparison.OrdinalIgnoreCase);
            _camera = camera;
            _fitMode = fitMode;

            LiveImage.Stretch = fitMode == "cover" ? Stretch.UniformToFill : Stretch.Uniform;
            CamBadgeText.Text = camera.Id;
            CamBadgeBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(badgeColorHex));
            // Zone is shown when it has text, otherwise Nombre. DisplayTitle uses the same
            // fallback.
            ZoneText.Text = string.IsNullOrWhiteSpace(camera.Zone) ? camera.Nombre : camera.Zone;

            PinBtn.Visibility = ShowPinButton ? Visibility.Visible : Visibility.Collapsed;
            // Pinned state shows only as full opacity, while an unpinned button is dimmed.
            PinBtn.Opacity = isPinned ? 1.0 : 0.65;
            RemoveBtn.Visibility = ShowRemoveButton ? Visibility.Visible : Visibility.Collapsed;
            ScanBtn.Visibility = ShowScanButton ? Visibility.Visible : Visibility.Collapsed;

            // Precedence is latest over pinned, and otherwise the theme's BorderPrimaryBrush.
            // FindResource throws if that resource key cannot be found.
            OuterBorder.BorderBrush = isLatest
                ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A78BFA"))
                : isPinned
                    ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981"))
                    : (Brush)FindResource("BorderPrimaryBrush");

            // Zero or negative hits hide the pill. One hit gives the singular text, and 3 gives "3
            // EVENTOS".
            if (hits > 0)
            {
                HitsPill.Visibility = Visibility.Visible;
                HitsText.Text = hits == 1 ? "1 EVENTO" : $"{hits} EVENTOS";
            }
            else
            {
                HitsPill.Visibility = Visibility.Collapsed;
            }

            UpdateRecognitionCard(lastEvent);

            if (changedCamera)
            {
                // The old camera's frame is cleared, so the new one's connection errors show.
                LiveImage.Source = null;
                RestartStream();
            }
        }

        /// <summary>
        /// Public so callers can refresh only the card without rebinding. A null event hides the
        /// card. Kind picks the plate or face wording, and Identified picks the status text and
        /// colours.
        /// </summary>
        public void UpdateRecognitionCard(RecognitionEvent? ev)
        {
            if (ev == null)
            {
                RecCard.Visibility = Visibility.Collapsed;
                return;
            }

            RecCard.Visibility = Visibility.Visible;
            bool isPlate = ev.Kind == RecognitionKind.Plate;

            RecKindText.Text = isPlate ? "PLACA LPR" : "ARCFACE IA";
            RecKindText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isPlate ? "#38BDF8" : "#C4B5FD"));
            RecFallbackIcon.Text = isPlate ? "🚗" : "👤";
            RecStatusPill.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ev.Identified ? "#2810B981" : "#28F59E0B"));
            RecStatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ev.Identified ? "#34D399" : "#FBBF24"));
            RecStatusText.Text = isPlate ? (ev.Identified ? "REGISTRADA" : "SIN MARBETE") : (ev.Identified ? "IDENTIFICADO" : "DESCONOCIDO");
            RecLabelText.Text = ev.Label;
            // With no SubLabel the line shows Caseta. Otherwise it shows SubLabel and Score
            // rounded to a whole number, so SubLabel "A" with Score 87.6 gives "A • 88%".
            RecSubText.Text = string.IsNullOrWhiteSpace(ev.SubLabel) ? ev.Caseta : $"{ev.SubLabel} • {ev.Score:0}%";
            RecTimeText.Text = FormatRelative(ev.Timestamp);

            if (!string.IsNullOrWhiteSpace(ev.ThumbPath) && File.Exists(ev.ThumbPath))
            {
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the file is not held open
                    // afterwards. Freeze makes the bitmap immutable and usable across threads.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.UriSource = new Uri(ev.ThumbPath, UriKind.Absolute);
                    bmp.EndInit();
                    bmp.Freeze();
                    RecThumb.Source = bmp;
                }
                catch { RecThumb.Source = null; }
            }
            else
            {
                RecThumb.Source = null;
            }
        }

        /// <summary>
        /// Always stops first, so a tile has at most one subscription. With no camera or a blank IP
        /// it shows a message and leaves no subscription. The size, numbers and MJPEG preference
        /// are passed to Subscribe as given.
        /// </summary>
        public void RestartStream()
        {
            StopStream();
            if (_camera == null || string.IsNullOrWhiteSpace(_camera.Ip))
            {
                SpinnerOverlay.Visibility = Visibility.Visible;
                SpinnerText.Text = "Cámara sin IP en catálogo";
                return;
            }

            SpinnerOverlay.Visibility = Visibility.Visible;
            SpinnerText.Text = $"Conectando {_camera.Id} ({_camera.Ip})...";
            TransportText.Text = "LAN";

            var hub = App.Coordinator;
            _streamSub = hub.StreamHub.Subscribe(
                _camera,
                "480x270",
                12,
                38,
                hub.Settings.PreferMjpegStream,
                pkt =>
                {
                    // Frames that arrive within 50 ms of the last accepted one are dropped, so
                    // frames at 0, 30 and 60 ms update the UI at 0 and 60. This caps updates at
                    // about 20 per second.
                    var now = DateTimeOffset.UtcNow;
                    if ((now - _lastUiUpdate).TotalMilliseconds < 50) return;
                    _lastUiUpdate = now;
                    // Controls may only be touched on the dispatcher thread. BeginInvoke queues
                    // the update without blocking the stream callback.
                    Dispatcher.BeginInvoke(() =>
                    {
                        LiveImage.Source = pkt.Image;
                        SpinnerOverlay.Visibility = Visibility.Collapsed;
                        TransportText.Text = $"{pkt.Transport} • {pkt.Fps} FPS";
                        // A transport of "MJPEG" gets one colour and any other value gets another.
                        TransportText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(pkt.Transport == "MJPEG" ? "#34D399" : "#38BDF8"));
                    });
                },
                err =>
                {
                    // The retry reason replaces the spinner text only while no frame has been
                    // shown. A tile that has a picture keeps it, and only the transport label
                    // changes to "REINT".
                    Dispatcher.BeginInvoke(() =>
                    {
                        if (LiveImage.Source == null)
                        {
                            SpinnerText.Text = "Reintentando " + _camera?.Id + ": " + err;
                        }
                        TransportText.Text = "REINT";
                    });
                }
            );
        }

        /// <summary>
        /// Calling this with no subscription does nothing. It neither clears the image nor shows
        /// the spinner.
        /// </summary>
        public void StopStream()
        {
            _streamSub?.Dispose();
            _streamSub = null;
        }

        /// <summary>
        /// Future timestamps clamp to 0 and give "ahora". Under 60 s shows seconds. Minutes use
        /// integer division, so 125 s gives "hace 2 min". From an hour on it shows the local clock
        /// time with no date. The text is worked out at bind time and is not refreshed.
        /// </summary>
        private static string FormatRelative(DateTimeOffset ts)
        {
            int sec = Math.Max(0, (int)(DateTimeOffset.Now - ts).TotalSeconds);
            if (sec < 5) return "ahora";
            if (sec < 60) return $"hace {sec} s";
            int min = sec / 60;
            if (min < 60) return $"hace {min} min";
            return ts.ToLocalTime().ToString("HH:mm");
        }

        private void Tile_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (_camera != null) ExpandRequested?.Invoke(this, _camera);
        }

        private void PinBtn_Click(object sender, RoutedEventArgs e)
        {
            // Marks the routed Click handled so Click handlers on enclosing elements do not also
            // act on it.
            e.Handled = true;
            if (_camera != null) PinRequested?.Invoke(this, _camera);
        }

        private void RemoveBtn_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (_camera != null) RemoveRequested?.Invoke(this, _camera);
        }

        private void ScanBtn_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (_camera != null) ScanRequested?.Invoke(this, _camera);
        }

        private void ReconnectBtn_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // LiveImage is not cleared here, so the last frame stays on screen and retry errors
            // show only in the transport label.
            RestartStream();
        }

        private void ExpandBtn_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (_camera != null) ExpandRequested?.Invoke(this, _camera);
        }
    }
}
