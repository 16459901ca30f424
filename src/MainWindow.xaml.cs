/*
 * Hosts the main shell. Three nav buttons swap a newly built view into MainStage and give the
 * chosen button the accent style, and the window also offers theme toggling, fullscreen and
 * keyboard shortcuts. It reads App.Coordinator, so it must be created after OnStartup assigns that
 * property. Once loaded, it shows the views section, draws the AI status pill and redraws the pill
 * whenever settings change.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PriraLix.Services;
using PriraLix.Views;

namespace PriraLix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Together with the two saved fields below, this lets leaving fullscreen restore the exact
    /// earlier window state and style.
    /// </summary>
    private bool _isFullscreen;
    private WindowState _prevState;
    private WindowStyle _prevStyle;

    public MainWindow()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            SwitchSection("views");
            UpdateStatusPill();
            // BeginInvoke posts the refresh to the UI thread in case the event is raised from
            // another thread.
            App.Coordinator.SettingsChanged += (_, _) =>
                Dispatcher.BeginInvoke(new Action(UpdateStatusPill));
        };
    }

    private void UpdateStatusPill()
    {
        var coord = App.Coordinator;
        // Either engine running counts as active. The label then depends only on the facial
        // provider, so a provider string containing "DirectML" shows GPU and any other shows CPU +
        // WinRT OCR.
        bool running = coord.FacialAi.IsRunning || coord.AlprAi.IsRunning;
        if (running)
        {
            string prov = coord.FacialAi.ActiveProvider.Contains("DirectML") ? "DirectML GPU" : "CPU + WinRT OCR";
            AiStatusText.Text = "● IA LOCAL (" + prov + ")";
        }
        else
        {
            AiStatusText.Text = "○ IA EN PAUSA";
        }
    }

    private string _activeSection = "views";

    private void SwitchSection(string sec)
    {
        _activeSection = sec;
        // FindResource throws if these styles are missing, which is why App merges the theme
        // before building the window.
        var navIdle = (Style)FindResource("RalvetraBtn");
        var navActive = (Style)FindResource("RalvetraAccentBtn");
        NavViewsBtn.Style = sec == "views" ? navActive : navIdle;
        NavTrackingBtn.Style = sec == "tracking" ? navActive : navIdle;
        NavSettingsBtn.Style = sec == "settings" ? navActive : navIdle;

        // A new view instance is built on every switch, so any state held by the previous view is
        // discarded. Unknown names fall back to the views section.
        MainStage.Content = sec switch
        {
            "tracking" => new TrackingView(),
            "settings" => new SettingsView(),
            _ => new SmartViewsView()
        };
    }

    private void NavViews_Click(object sender, RoutedEventArgs e) => SwitchSection("views");
    private void NavTracking_Click(object sender, RoutedEventArgs e) => SwitchSection("tracking");
    private void NavSettings_Click(object sender, RoutedEventArgs e) => SwitchSection("settings");

    private void ThemeBtn_Click(object sender, RoutedEventArgs e)
    {
        var s = App.Coordinator.Settings;
        // Any current value other than "dark" switches to dark, and the new theme is applied
        // before the settings are passed on.
        s.Theme = s.Theme == "dark" ? "light" : "dark";
        App.ApplyTheme(s.Theme);
        App.Coordinator.UpdateSettings(s);
    }

    private void FullscreenBtn_Click(object sender, RoutedEventArgs e) => ToggleFullscreen();

    private void ToggleFullscreen()
    {
        if (!_isFullscreen)
        {
            _prevState = WindowState;
            _prevStyle = WindowStyle;
            WindowStyle = WindowStyle.None;
            WindowState = WindowState.Maximized;
            _isFullscreen = true;
        }
        else
        {
            WindowStyle = _prevStyle;
            WindowState = _prevState;
            _isFullscreen = false;
        }
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F11) { ToggleFullscreen(); return; }
        // Ctrl with the top-row keys 1 to 3 selects the sections in the same order as the nav
        // buttons.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            if (e.Key == Key.D1) SwitchSection("views");
            else if (e.Key == Key.D2) SwitchSection("tracking");
            else if (e.Key == Key.D3) SwitchSection("settings");
        }
    }

    private void CtxStandalone_Click(object sender, RoutedEventArgs e)
    {
        // The menu item's Tag carries the view's short name; items without a string Tag do
        // nothing.
        if ((sender as MenuItem)?.Tag is string shortName)
        {
            SmartViewsView.OpenStandalone(shortName);
        }
    }
}
