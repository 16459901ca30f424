/*
 * A separate window that shows one smart view with the `true` flag. The user can switch views
 * through a combo box, open a duplicate window, or toggle a borderless maximized mode with a
 * button or F11. `_viewId` tracks the view currently shown, so that duplicates open on the same
 * view.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PriraLix.Models;

namespace PriraLix.Views
{
    public partial class StandaloneSmartWindow : Window
    {
        private string _viewId;
        private bool _isFullscreen = false;
        private WindowState _prevState;
        private WindowStyle _prevStyle;

        public StandaloneSmartWindow(string viewId = "ralvetra-live")
        {
            InitializeComponent();
            _viewId = viewId;

            Loaded += (_, _) =>
            {
                // If the id matches no item, the combo stays unselected, but `RenderView` still
                // shows the live view.
                foreach (ComboBoxItem item in ViewSelector.Items)
                    if (item.Tag?.ToString() == _viewId) ViewSelector.SelectedItem = item;
                RenderView(_viewId);
            };
        }

        private void RenderView(string viewId)
        {
            _viewId = viewId;
            // The title uses the raw id upper-cased, even for ids that fall back to the live view.
            TitleText.Text = "RALVETRA • " + viewId.ToUpperInvariant();
            Stage.Content = viewId switch
            {
                "facial-wall" => new FacialWallView(true),
                "alpr-wall" => new AlprWallView(true),
                "custom-smart" => new CustomSmartView(true),
                _ => new RalvetraLiveView(true)
            };
        }

        private void ViewSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes raised before the window has loaded.
            if (!IsLoaded) return;
            if (ViewSelector.SelectedItem is ComboBoxItem item && item.Tag is string id)
                RenderView(id);
        }

        private void Duplicate_Click(object sender, RoutedEventArgs e)
        {
            var dup = new StandaloneSmartWindow(_viewId);
            dup.Show();
        }

        private void Fullscreen_Click(object sender, RoutedEventArgs e) => ToggleFullscreen();

        private void ToggleFullscreen()
        {
            if (!_isFullscreen)
            {
                // The current state and style are saved first so that leaving fullscreen restores
                // them. Setting the style to None before maximizing gives a maximized window with
                // no title bar or border.
                _prevState = WindowState; _prevStyle = WindowStyle;
                WindowStyle = WindowStyle.None;
                WindowState = WindowState.Maximized;
                _isFullscreen = true;
            }
            else
            {
                WindowStyle = _prevStyle; WindowState = _prevState;
                _isFullscreen = false;
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // F11 works only when this window receives the key event.
            if (e.Key == Key.F11) ToggleFullscreen();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
