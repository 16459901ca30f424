using System.Collections.Generic;
using System.Linq;
using System.Windows;
using PriraLix.Models;

namespace PriraLix.Views.Modals;

/// <summary>
/// One camera's live picture, large, with steps through the list of cameras it was opened from.
/// </summary>
public partial class CctvLiveWindow : Window
{
    private readonly IReadOnlyList<CameraInfo> _cameras;
    private int _index;

    public CctvLiveWindow(CameraInfo camera, IReadOnlyList<CameraInfo> cameras)
    {
        InitializeComponent();
        // A camera that is not in the list it was opened from goes first, so the position text and
        // previous/next start from it.
        var list = cameras.ToList();
        _index = list.FindIndex(c => c.Id.Equals(camera.Id, StringComparison.OrdinalIgnoreCase));
        if (_index < 0) { list.Insert(0, camera); _index = 0; }
        _cameras = list;
        ShowCamera(camera);
        // Inside this window the tile's expand button maximizes it, and a second press restores it.
        Tile.ExpandRequested += (_, _) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        // The tile's own Unloaded may not fire when the window closes, so the stream is stopped
        // here.
        Closed += (_, _) => Tile.StopStream();
    }

    private void ShowCamera(CameraInfo camera)
    {
        Title = "Ralvetra • " + camera.DisplayTitle;
        TitleText.Text = camera.DisplayTitle;
        PositionText.Text = $"{_index + 1} de {_cameras.Count} • {camera.Ip}";
        PrevBtn.IsEnabled = NextBtn.IsEnabled = _cameras.Count > 1;
        Tile.BindCamera(camera);
    }

    private void Step(int delta)
    {
        _index = (_index + delta + _cameras.Count) % _cameras.Count;
        ShowCamera(_cameras[_index]);
    }

    private void PrevBtn_Click(object sender, RoutedEventArgs e) => Step(-1);
    private void NextBtn_Click(object sender, RoutedEventArgs e) => Step(1);
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
