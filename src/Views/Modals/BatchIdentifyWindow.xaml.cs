/*
 * Lists the face events that are neither identified nor discarded, grouped into sessions, and
 * shows one row per group with its best event's thumbnail and a summary. Identify opens an
 * identification dialog for the group's best event and passes the IDs of every event in the group.
 * Discard discards each event in the group. After either action the list is rebuilt from the
 * coordinator, so groups that were handled drop out.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using PriraLix.Models;
using PriraLix.Services.Data;

namespace PriraLix.Views.Modals;

public partial class BatchIdentifyWindow : Window
{
    public BatchIdentifyWindow()
    {
        InitializeComponent();
        LoadUnknowns();
    }

    private void LoadUnknowns()
    {
        // The filter runs again on every reload, so events identified or discarded since the last
        // load are left out.
        var unknowns = TrackingAndGroupingService.GroupFacesBySession(
            App.Coordinator.Events.Where(e => e.Kind == RecognitionKind.Face && !e.Identified && !e.Discarded));

        var items = unknowns.Select(s => new BatchItemVm
        {
            Session = s,
            CameraId = s.BestEvent.CameraId + " • " + s.LatestEvent.HoraFormatted,
            Meta = $"{s.GroupCount} captura(s) • {s.BestEvent.Caseta}",
            ThumbBitmap = LoadBmp(s.BestEvent.ThumbPath ?? s.BestEvent.CapturePath)
        }).ToList();

        BatchList.ItemsSource = items;
        CountLabel.Text = $"{items.Count} persona(s) desconocida(s) agrupada(s)";
    }

    private static BitmapSource? LoadBmp(string? path)
    {
        // Returns null for a blank or missing path and for any decode failure, so that row shows
        // no thumbnail.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            var b = new BitmapImage();
            // OnLoad reads the whole file at EndInit so the file is not kept open, and
            // DecodePixelWidth 180 decodes a small copy to save memory.
            b.BeginInit(); b.CacheOption = BitmapCacheOption.OnLoad;
            b.DecodePixelWidth = 180;
            b.UriSource = new Uri(path, UriKind.Absolute);
            b.EndInit(); b.Freeze();
            return b;
        }
        catch { return null; }
    }

    private void Identify_Click(object sender, RoutedEventArgs e)
    {
        // Each row's button carries its BatchItemVm in Tag.
        if (sender is FrameworkElement { Tag: BatchItemVm item })
        {
            var relIds = item.Session.GroupedEvents.Select(x => x.Id).ToList();
            var w = new IdentifyFaceWindow(item.Session.BestEvent, relIds) { Owner = this };
            // The list reloads only when the dialog returns true. Cancelling leaves it unchanged.
            if (w.ShowDialog() == true)
                LoadUnknowns();
        }
    }

    private void Discard_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: BatchItemVm item })
        {
            // Events are discarded one by one, and the list is reloaded once after all of them.
            foreach (var ev in item.Session.GroupedEvents)
                App.Coordinator.DiscardFace(ev.Id);
            LoadUnknowns();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    public sealed class BatchItemVm
    {
        public GroupedFaceSession Session { get; init; } = null!;
        public BitmapSource? ThumbBitmap { get; init; }
        public string CameraId { get; init; } = "";
        public string Meta { get; init; } = "";
    }
}
