/*
 * Shows and edits the coordinator's shared settings object, and polls AI-engine and data-bank
 * status every 5 seconds while the control is loaded. On load the form fields are filled from
 * `App.Coordinator.Settings`. The save handlers write back into that same instance and hand it to
 * `UpdateSettings`: one handler saves display preferences, the other saves LAN and engine options.
 * The remaining handlers start or stop the engines, import or reload the biometric banks, and add
 * or probe a camera. Each of these calls `RefreshTelemetry` or shows a toast so the user sees the
 * result.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PriraLix.Models;
using PriraLix.Services;

namespace PriraLix.Views
{
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Starts on `Loaded` and stops on `Unloaded`, so polling happens only while the view is in
        /// the visual tree.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _refreshTimer;

        public SettingsView()
        {
            InitializeComponent();
            _refreshTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _refreshTimer.Tick += (_, _) => RefreshTelemetry();

            // Each load re-reads the settings into the form. Telemetry is refreshed at once rather
            // than waiting for the first 5-second tick.
            Loaded += (_, _) =>
            {
                LoadFields();
                RefreshTelemetry();
                _refreshTimer.Start();
            };
            Unloaded += (_, _) => _refreshTimer.Stop();
        }

        /// <summary>
        /// Combo items are matched by comparing each item's Tag string with the setting's
        /// `ToString()`. If no Tag matches (for example, no item tagged "7" for a value of 7), the
        /// combo keeps whatever selection it already had.
        /// </summary>
        private void LoadFields()
        {
            var s = App.Coordinator.Settings;
            foreach (ComboBoxItem item in MaxSlotsCombo.Items)
                if (item.Tag?.ToString() == s.MaxLiveSlots.ToString()) MaxSlotsCombo.SelectedItem = item;
            foreach (ComboBoxItem item in TtlCombo.Items)
                if (item.Tag?.ToString() == s.SlotTtlMinutes.ToString()) TtlCombo.SelectedItem = item;
            
            // Only the exact strings "cover" and "light" check these boxes. Any other value leaves
            // them unchecked, and the next save then writes "contain" or "dark".
            CoverModeCheck.IsChecked = s.FitMode == "cover";
            SoundAlertsCheck.IsChecked = s.SoundAlerts;
            LightThemeCheck.IsChecked = s.Theme == "light";
            
            CamUserBox.Text = s.DefaultCameraUser;
            CamPassBox.Text = s.DefaultCameraPassword;
            FacialIntervalBox.Text = s.FacialScanIntervalMs.ToString();
            AlprIntervalBox.Text = s.AlprScanIntervalMs.ToString();
            PreferMjpegCheck.IsChecked = s.PreferMjpegStream;
            DirectMlCheck.IsChecked = s.UseDirectMlGpu;
        }

        private void RefreshTelemetry()
        {
            var coord = App.Coordinator;
            // Rows from both engines are concatenated into one list, so the grid shows facial rows
            // first, then ALPR rows.
            var telem = coord.FacialAi.GetTelemetrySnapshot().Concat(coord.AlprAi.GetTelemetrySnapshot()).ToList();
            TelemetryGrid.ItemsSource = telem;
            AiStatusSummary.Text = $"Facial IA: {(coord.FacialAi.IsRunning ? "ACTIVO" : "PAUSADO")} ({coord.FacialAi.ActiveProvider})  |  " +
                                   $"ALPR: {(coord.AlprAi.IsRunning ? "ACTIVO" : "PAUSADO")} ({coord.AlprAi.OcrLanguageName})";
            // The label reads "pause" if either engine runs. This matches `ToggleAi_Click`, which
            // stops both engines whenever at least one is running.
            ToggleAiBtn.Content = coord.FacialAi.IsRunning || coord.AlprAi.IsRunning ? "⏸ Pausar Motores IA" : "▶ Iniciar Motores IA";

            BankStatsText.Text = $"• Elementos de Seguridad: {coord.Bank.ElementosCount}\n" +
                                 $"• Colaboradores Marbetes (Facial): {coord.Bank.MarbetesFacialCount}\n" +
                                 $"• Banco Extendido (SECUROS): {coord.Bank.BancoFotosCount}\n" +
                                 $"• Enrolados Localmente (SQLite): {coord.Bank.EnrolledCount}\n" +
                                 $"• Total Vectores ArcFace 512-D en RAM: {coord.Bank.TotalVectorsCount:N0}\n" +
                                 $"• Vehículos en Padrón Marbetes (ALPR): {coord.Vehicles.TotalVehicles:N0}  |  Cámaras LAN: {coord.Catalog.AllCameras.Count}";
        }

        /// <summary>
        /// The toast is only ever replaced by the next message; nothing here hides it.
        /// </summary>
        private void ShowToast(string msg)
        {
            ToastText.Text = msg;
            ToastText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Saves only view and theme preferences. The LAN fields are left untouched here even if
        /// they were edited; they are saved by `SaveLan_Click`.
        /// </summary>
        private void SavePrefs_Click(object sender, RoutedEventArgs e)
        {
            var s = App.Coordinator.Settings;
            // If a combo has no selection or its Tag is not a number, the stored value is kept
            // unchanged.
            if (MaxSlotsCombo.SelectedItem is ComboBoxItem i1 && int.TryParse(i1.Tag?.ToString(), out int maxS)) s.MaxLiveSlots = maxS;
            if (TtlCombo.SelectedItem is ComboBoxItem i2 && int.TryParse(i2.Tag?.ToString(), out int ttl)) s.SlotTtlMinutes = ttl;
            
            s.FitMode = CoverModeCheck.IsChecked == true ? "cover" : "contain";
            s.SoundAlerts = SoundAlertsCheck.IsChecked == true;
            s.Theme = LightThemeCheck.IsChecked == true ? "light" : "dark";
            // The theme is applied before `UpdateSettings`, so it takes effect even before the
            // settings are handed on.
            App.ApplyTheme(s.Theme);

            App.Coordinator.UpdateSettings(s);
            ShowToast("✓ Preferencias de Vistas Inteligentes y tema guardadas.");
        }

        private void SaveLan_Click(object sender, RoutedEventArgs e)
        {
            var s = App.Coordinator.Settings;
            // The user name is trimmed but the password is not, so spaces around the password are
            // kept.
            s.DefaultCameraUser = CamUserBox.Text.Trim();
            s.DefaultCameraPassword = CamPassBox.Text;
            // Text that is not a number keeps the old interval. Numbers are clamped to the
            // 250–10000 range, so 100 becomes 250 and 60000 becomes 10000. The text box is not
            // rewritten to show the clamped value.
            if (int.TryParse(FacialIntervalBox.Text, out int fInt)) s.FacialScanIntervalMs = Math.Clamp(fInt, 250, 10000);
            if (int.TryParse(AlprIntervalBox.Text, out int aInt)) s.AlprScanIntervalMs = Math.Clamp(aInt, 250, 10000);
            s.PreferMjpegStream = PreferMjpegCheck.IsChecked == true;
            s.UseDirectMlGpu = DirectMlCheck.IsChecked == true;
            
            App.Coordinator.UpdateSettings(s);
            ShowToast("✓ Configuración LAN directa aplicada a las cámaras.");
        }

        private async void ToggleAi_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the button prevents a second start or stop from being issued while one is
            // awaited. The `finally` block re-enables it even if the call throws.
            ToggleAiBtn.IsEnabled = false;
            try
            {
                if (App.Coordinator.FacialAi.IsRunning || App.Coordinator.AlprAi.IsRunning)
                {
                    await App.Coordinator.StopAiAsync();
                    ShowToast("Motores IA locales pausados.");
                }
                else
                {
                    await App.Coordinator.StartAiAsync();
                    ShowToast("Motores IA locales iniciados.");
                }
                RefreshTelemetry();
            }
            finally { ToggleAiBtn.IsEnabled = true; }
        }

        private void ImportBanco_Click(object sender, RoutedEventArgs e)
        {
            // The dialog only locates the folder. The bank loader receives the directory, not the
            // chosen file.
            var dlg = new OpenFileDialog { Title = "Selecciona banco_fotos_facial_cache.bin", Filter = "Binario ArcFace (*.bin)|*.bin" };
            if (dlg.ShowDialog(Window.GetWindow(this)) == true)
            {
                string dir = System.IO.Path.GetDirectoryName(dlg.FileName)!;
                // The folder is stored in settings only when loading succeeds, so a failed pick
                // keeps the previous external folder.
                if (App.Coordinator.Bank.TryLoadBancoFotos(dir))
                {
                    var s = App.Coordinator.Settings;
                    s.ExternalBancoDir = dir;
                    App.Coordinator.UpdateSettings(s);
                    RefreshTelemetry();
                    ShowToast($"✓ Banco externo cargado desde {dir}.");
                }
                else ShowToast("⚠ No se encontró banco_fotos_facial_cache.meta.json válido en esa carpeta.");
            }
        }

        private void ReloadBanks_Click(object sender, RoutedEventArgs e)
        {
            // Reloads from the stored external folder, which includes any folder saved earlier by
            // `ImportBanco_Click`.
            App.Coordinator.Bank.LoadAll(App.Coordinator.Settings.ExternalBancoDir);
            App.Coordinator.Vehicles.Load();
            RefreshTelemetry();
            ShowToast("✓ Bancos biométricos y padrón vehicular recargados.");
        }

        private void OpenDataFolder_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", App.Coordinator.Store.AppDataDir) { UseShellExecute = true });
        }

        private void AddCamera_Click(object sender, RoutedEventArgs e)
        {
            // The id is upper-cased. An empty id or IP returns silently, without a toast.
            string id = AddCamIdBox.Text.Trim().ToUpperInvariant();
            string ip = AddCamIpBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(ip)) return;
            
            // `Numero` is built from the digits in the id: "CAM-012" gives "012", which becomes
            // 12. An id with no digits, or with too many digits to fit an int, gets 900. `Nombre`
            // and `Zone` both take the zone box text. The credentials come from the default LAN
            // boxes as currently typed, even if they were never saved.
            var cam = new CameraInfo
            {
                Id = id, Numero = int.TryParse(new string(id.Where(char.IsDigit).ToArray()), out int n) ? n : 900,
                Nombre = AddCamZoneBox.Text.Trim(), Zone = AddCamZoneBox.Text.Trim(), Ip = ip,
                Usuario = CamUserBox.Text.Trim(), Password = CamPassBox.Text,
                IsFacialEnabled = AddCamFacialCheck.IsChecked == true, IsAlprEnabled = AddCamAlprCheck.IsChecked == true
            };
            App.Coordinator.Catalog.SaveOrAddCamera(cam);
            ShowToast($"✓ Cámara {id} ({ip}) guardada en SQLite local.");
            // Refreshing updates the camera count in the statistics text.
            RefreshTelemetry();
        }

        /// <summary>
        /// Nothing is validated and the button is not disabled. Clicking repeatedly runs
        /// overlapping probes, and the toast shows whichever probe finishes last.
        /// </summary>
        private async void TestCamera_Click(object sender, RoutedEventArgs e)
        {
            string ip = AddCamIpBox.Text.Trim();
            var test = new CameraInfo { Id = AddCamIdBox.Text.Trim(), Ip = ip, Usuario = CamUserBox.Text.Trim(), Password = CamPassBox.Text };
            ShowToast($"Probando conexión directa VAPIX a {ip}...");
            bool ok = await App.Coordinator.Vapix.ProbeConnectivityAsync(test, 3000);
            ShowToast(ok ? $"✓ Cámara en {ip} respondió JPEG correctamente." : $"✕ Sin respuesta HTTP/HTTPS VAPIX de {ip}.");
        }

        private void RefreshBtn_Click(object sender, RoutedEventArgs e) => RefreshTelemetry();
    }
}
