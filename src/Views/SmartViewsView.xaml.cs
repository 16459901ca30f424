/*
 * Hosts one of four smart views inside the main window and can open the current view in a separate
 * window. `_activeViewId` decides both which control is built and which switch button gets the
 * accent style. Each switch builds a fresh control with the `false` flag. Standalone windows build
 * their own views with `true`.
 */
using System.Windows;
using System.Windows.Controls;
using PriraLix.Models;
using PriraLix.Services;

namespace PriraLix.Views
{
    public partial class SmartViewsView : UserControl
    {
        /// <summary>
        /// An unknown id still shows the live view, but it matches no button, so no button is
        /// accented.
        /// </summary>
        private string _activeViewId = "ralvetra-live";

        public SmartViewsView()
        {
            InitializeComponent();
            Loaded += (_, _) => LoadView(_activeViewId);
        }

        public void LoadView(string viewId)
        {
            _activeViewId = viewId;
            UpdateButtons();

            // Assigning a new content object drops the previous view instance.
            UserControl content = viewId switch
            {
                "facial-wall" => CreateFacial(),
                "alpr-wall" => CreateAlpr(),
                "custom-smart" => CreateCustom(),
                _ => CreateLive()
            };
            ViewStage.Content = content;
        }

        private RalvetraLiveView CreateLive()
        {
            var v = new RalvetraLiveView(false);
            // The lambda reads `_activeViewId` when the event fires, not when the view is created.
            v.PopoutRequested += (_, _) => OpenStandalone(_activeViewId);
            return v;
        }

        private FacialWallView CreateFacial()
        {
            var v = new FacialWallView(false);
            v.PopoutRequested += (_, _) => OpenStandalone(_activeViewId);
            return v;
        }

        private AlprWallView CreateAlpr()
        {
            var v = new AlprWallView(false);
            v.PopoutRequested += (_, _) => OpenStandalone(_activeViewId);
            return v;
        }

        private CustomSmartView CreateCustom()
        {
            var v = new CustomSmartView(false);
            v.PopoutRequested += (_, _) => OpenStandalone(_activeViewId);
            return v;
        }

        private void UpdateButtons()
        {
            // `FindResource` throws if either style key cannot be found.
            var normal = (Style)FindResource("RalvetraBtn");
            var accent = (Style)FindResource("RalvetraAccentBtn");

            BtnRalvetraLive.Style = _activeViewId == "ralvetra-live" ? accent : normal;
            BtnFacialWall.Style = _activeViewId == "facial-wall" ? accent : normal;
            BtnAlprWall.Style = _activeViewId == "alpr-wall" ? accent : normal;
            BtnCustom.Style = _activeViewId == "custom-smart" ? accent : normal;
        }

        private void SwitchView_Click(object sender, RoutedEventArgs e)
        {
            // Each switch button carries its view id in its Tag.
            if ((sender as FrameworkElement)?.Tag is string id) LoadView(id);
        }

        private void OpenStandalone_Click(object sender, RoutedEventArgs e) => OpenStandalone(_activeViewId);

        /// <summary>
        /// Each call opens a new, independent window. This method is static, so it can be called
        /// without a host instance.
        /// </summary>
        public static void OpenStandalone(string viewId)
        {
            var win = new StandaloneSmartWindow(viewId);
            win.Show();
        }
    }
}
