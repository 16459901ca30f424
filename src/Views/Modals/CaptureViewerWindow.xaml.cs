/*
 * Shows one recognition event's image at full size, with its label, camera, site, time, score and
 * engine in the header. It draws the event's bounding box over the image as scaled on screen and
 * lets the user save a copy of the image. The image comes from the capture file, or from the
 * thumbnail when the capture file does not exist. The box is recomputed whenever the stage grid
 * changes size.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using PriraLix.Models;

namespace PriraLix.Views.Modals;

public partial class CaptureViewerWindow : Window
{
    private readonly RecognitionEvent _ev;
    private readonly string? _imgPath;
    private BitmapImage? _bmp;

    public CaptureViewerWindow(RecognitionEvent ev)
    {
        InitializeComponent();
        _ev = ev;
        HeaderTitle.Text = ev.Label + " • " + ev.CameraId;
        HeaderSub.Text = $"{ev.Caseta} • {ev.ShortDateTime} ({ev.HoraFormatted}) • Confianza {ev.Score:0.0}%";
        EngineLabel.Text = "Motor: " + ev.Engine;

        // Uses the capture when its file exists and otherwise falls back to the thumbnail path.
        _imgPath = File.Exists(ev.CapturePath ?? "") ? ev.CapturePath : ev.ThumbPath;
        if (!string.IsNullOrWhiteSpace(_imgPath) && File.Exists(_imgPath))
        {
            _bmp = new BitmapImage();
            _bmp.BeginInit(); _bmp.CacheOption = BitmapCacheOption.OnLoad;
            _bmp.UriSource = new Uri(_imgPath, UriKind.Absolute);
            _bmp.EndInit(); _bmp.Freeze();
            FullImg.Source = _bmp;
        }
    }

    private void StageGrid_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateOverlayBox();

    private void UpdateOverlayBox()
    {
        // Dibuja el bbox sobre la imagen renderizada real (la imagen está centrada/letter-boxed en Uniform)
        if (_bmp == null || _ev.BboxWidthPct <= 0 || _ev.CapturePath == null || !File.Exists(_ev.CapturePath)) { BboxRect.Visibility = Visibility.Collapsed; return; }
        double sw = StageGrid.ActualWidth, sh = StageGrid.ActualHeight;
        // Before layout the size is zero, so the box is left as it was.
        if (sw <= 0 || sh <= 0) return;
        double pixW = _bmp.PixelWidth, pixH = _bmp.PixelHeight;
        // Uniform fit example: a 1600×900 image on an 800×600 stage gives scale min(0.5, 0.667) =
        // 0.5, rendered size 800×450, offX 0 and offY 75. A box left of 25% then lands at x = 200.
        double scale = Math.Min(sw / pixW, sh / pixH);
        double rendW = pixW * scale, rendH = pixH * scale;
        double offX = (sw - rendW) / 2, offY = (sh - rendH) / 2;

        Canvas.SetLeft(BboxRect, offX + rendW * (_ev.BboxLeftPct / 100));
        Canvas.SetTop(BboxRect, offY + rendH * (_ev.BboxTopPct / 100));
        // The 12-pixel minimum keeps very small boxes visible.
        BboxRect.Width = Math.Max(12, rendW * (_ev.BboxWidthPct / 100));
        BboxRect.Height = Math.Max(12, rendH * (_ev.BboxHeightPct / 100));
        BboxRect.Visibility = Visibility.Visible;
    }

    private void SaveBtn_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_imgPath) || !File.Exists(_imgPath)) return;
        // Saves whichever image is on display, capture or thumbnail, under the name
        // camera_eventId.jpg.
        var dlg = new Microsoft.Win32.SaveFileDialog { FileName = _ev.CameraId + "_" + _ev.Id + ".jpg", Filter = "JPEG Image|*.jpg" };
        // The third argument lets the copy overwrite an existing file at the chosen path.
        if (dlg.ShowDialog(this) == true)
            File.Copy(_imgPath, dlg.FileName, true);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
