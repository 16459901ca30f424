/*
 * Modal dialog listing the captures of one grouped face session. The session's best event supplies
 * the title, and each row shows camera, time, a quality rating and a 160-pixel-wide thumbnail. A
 * row's button opens that capture in a child dialog owned by this window.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using PriraLix.Models;
using PriraLix.Services.Data;

namespace PriraLix.Views.Modals
{
    public partial class GroupedFacesWindow : Window
    {
        public GroupedFacesWindow(GroupedFaceSession session)
        {
            InitializeComponent();
            TitleLabel.Text = session.BestEvent.Label;
            SubLabel.Text = $"{session.GroupCount} captura(s) en sesión • Cámaras: {string.Join(", ", session.CamerasInGroup)}";

            // Only index 0 gets the best-photo mark, so the mark is right only if GroupedEvents
            // lists the best capture first.
            ItemsList.ItemsSource = session.GroupedEvents.Select((ev, i) => new
            {
                Event = ev,
                Layout = ev.CameraId + " • " + ev.HoraFormatted,
                Quality = (i == 0 ? "★ MEJOR FOTO • " : "") + $"Calidad {TrackingAndGroupingService.CalculateFaceQualityRating(ev):0}",
                Img = LoadBmp(ev.ThumbPath ?? ev.CapturePath)
            }).ToList();
        }

        /// <summary>
        /// Returns null for a blank or missing path, or for any load error, so a bad file shows no
        /// image instead of throwing. OnLoad reads the file at once. Decoding at width 160 keeps
        /// thumbnails small, and Freeze lets the image be shared across threads.
        /// </summary>
        private static BitmapSource? LoadBmp(string? path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.DecodePixelWidth = 160;
                bmp.UriSource = new Uri(path, UriKind.Absolute);
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch { return null; }
        }

        private void OpenCapture_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is RecognitionEvent ev)
            {
                var win = new CaptureViewerWindow(ev) { Owner = this };
                win.ShowDialog();
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
