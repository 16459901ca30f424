/*
 * Builds the application's services from one local data store and keeps a capped, newest-first
 * list of recognition events fed by the two AI engines. The constructor loads settings first,
 * because several values come from them: camera credentials, an optional external photo folder,
 * and the engines' sound and scan-interval options. It then wires both engines' events and
 * preloads stored detections. Engine events raised off the dispatcher thread are queued onto it
 * before the list is touched. Settings updates, manual face identification and discards persist
 * through the store and then raise change events for listeners.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PriraLix.Models;
using PriraLix.Services.Ai;
using PriraLix.Services.Camera;
using PriraLix.Services.Data;

namespace PriraLix.Services
{
    public sealed class AppCoordinator : IDisposable
    {
        /// <summary>
        /// Replaced as a whole by UpdateSettings. The engines received copies of its bool and int
        /// fields at construction, so assigning a new object without pushing those values would
        /// leave the engines unchanged.
        /// </summary>
        public AppSettings Settings { get; private set; }
        public LocalDataStore Store { get; }
        public CameraCatalogService Catalog { get; }
        public VehicleRegistryService Vehicles { get; }
        public BiometricBankService Bank { get; }
        public AxisVapixClient Vapix { get; }
        public CameraStreamHub StreamHub { get; }
        public FacialAiEngine FacialAi { get; }
        public AlprAiEngine AlprAi { get; }

        /// <summary>
        /// Live events go in at index 0 and the list is trimmed to 800 entries. OnAiEvent routes
        /// those changes through the dispatcher when an application exists, since views may bind to
        /// this collection.
        /// </summary>
        public ObservableCollection<RecognitionEvent> Events { get; } = new();

        /// <summary>
        /// Raised once per live engine event, after the event is already in Events.
        /// </summary>
        public event EventHandler<RecognitionEvent>? NewRecognitionEvent;
        public event EventHandler? EventsUpdated;
        /// <summary>
        /// Raised after UpdateSettings and after the engines are started or stopped.
        /// </summary>
        public event EventHandler? SettingsChanged;

        public AppCoordinator(string? customAppDataDir = null)
        {
            // Created first because the settings, the catalog, the bank and both engines take it.
            Store = new LocalDataStore(customAppDataDir);
            Settings = Store.LoadSettings();

            Catalog = new CameraCatalogService(Store);
            Catalog.ApplyDefaultCredentials(Settings.DefaultCameraUser, Settings.DefaultCameraPassword);

            Vehicles = new VehicleRegistryService();
            Bank = new BiometricBankService(Store);
            // Skipped when the folder setting is null, empty or whitespace.
            if (!string.IsNullOrWhiteSpace(Settings.ExternalBancoDir))
                Bank.TryLoadBancoFotos(Settings.ExternalBancoDir!);

            Vapix = new AxisVapixClient();
            StreamHub = new CameraStreamHub(Vapix);

            FacialAi = new FacialAiEngine(Catalog, Vapix, Bank, Store)
            {
                SoundAlertsEnabled = Settings.SoundAlerts,
                ScanIntervalMs = Settings.FacialScanIntervalMs
            };
            AlprAi = new AlprAiEngine(Catalog, Vapix, Vehicles, Store)
            {
                SoundAlertsEnabled = Settings.SoundAlerts,
                ScanIntervalMs = Settings.AlprScanIntervalMs
            };

            // Both engines report through one handler, so face and plate events share one list and
            // one cap.
            FacialAi.FaceDetected += OnAiEvent;
            AlprAi.PlateDetected += OnAiEvent;

            LoadInitialHistory();
        }

        private void LoadInitialHistory()
        {
            // Adds at most 600 stored detections, in the order the store returns them. This keeps
            // the startup list below the 800 cap enforced in OnAiEvent.
            var recent = Store.LoadRecentDetections(600);
            foreach (var ev in recent)
            {
                Events.Add(ev);
            }
        }

        private void OnAiEvent(object? sender, RecognitionEvent ev)
        {
            // A local function, so the same steps can run either directly or queued on the
            // dispatcher.
            void Apply()
            {
                Events.Insert(0, ev);
                // For example, with 800 events, inserting one makes 801, and the oldest entry at
                // the end is removed to return to 800.
                while (Events.Count > 800)
                    Events.RemoveAt(Events.Count - 1);

                NewRecognitionEvent?.Invoke(this, ev);
                EventsUpdated?.Invoke(this, EventArgs.Empty);
            }

            // Application.Current is null when no WPF Application exists. In that case, or when
            // already on the dispatcher thread, Apply runs synchronously.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                // BeginInvoke queues the work without waiting, so the engine's thread is not held
                // while the UI updates.
                dispatcher.BeginInvoke(new Action(Apply));
                return;
            }
            Apply();
        }

        public async Task StartAiAsync()
        {
            // The GPU flag is passed only here, so changing it affects the next start. If the
            // facial start throws, the plate engine is not started and SettingsChanged is not
            // raised.
            await FacialAi.StartAsync(Settings.UseDirectMlGpu);
            await AlprAi.StartAsync();
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        public async Task StopAiAsync()
        {
            // Stops in the same order as StartAiAsync, facial engine first.
            await FacialAi.StopAsync();
            await AlprAi.StopAsync();
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        public void UpdateSettings(AppSettings updated)
        {
            // Saved before the new values are pushed out. Within this class, the external folder
            // is read only in the constructor.
            Settings = updated;
            Store.SaveSettings(updated);

            FacialAi.SoundAlertsEnabled = updated.SoundAlerts;
            AlprAi.SoundAlertsEnabled = updated.SoundAlerts;
            FacialAi.ScanIntervalMs = updated.FacialScanIntervalMs;
            AlprAi.ScanIntervalMs = updated.AlprScanIntervalMs;

            Catalog.ApplyDefaultCredentials(updated.DefaultCameraUser, updated.DefaultCameraPassword);

            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Applies one candidate to the target event plus any extra ids; ids are compared ignoring
        /// case and blank extras are dropped. Ids with no matching event in Events are ignored.
        /// </summary>
        public void IdentifyAndEnrollFace(RecognitionEvent targetEvent, BiometricCandidate candidate, IEnumerable<string>? groupIds = null)
        {
            var idsToUpdate = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { targetEvent.Id };
            if (groupIds != null)
            {
                foreach (var id in groupIds)
                    if (!string.IsNullOrWhiteSpace(id)) idsToUpdate.Add(id);
            }

            // One key per call. For example, candidate id 42 at Unix time 1000 ms gives
            // manual_grp_42_1000, so all events updated together share it.
            var groupKey = $"manual_grp_{candidate.Id}_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";

            var eventsToUpdate = Events.Where(e => idsToUpdate.Contains(e.Id)).ToList();
            foreach (var ev in eventsToUpdate)
            {
                ev.Identified = true;
                ev.Label = candidate.Nombre;
                ev.SubLabel = candidate.Puesto;
                ev.ElemId = candidate.Id;
                ev.Socio = candidate.Socio;
                ev.Puesto = candidate.Puesto;
                ev.Area = candidate.Area;
                ev.Negocio = candidate.Negocio;
                ev.TipoPersona = candidate.TipoPersona;
                ev.ManualIdentification = true;
                ev.PersonKey = groupKey;
                // Raises the score to at least 92: a 75.5 becomes 92.0, while a 97.3 stays 97.3.
                ev.Score = Math.Max(ev.Score, 92.0);

                // Each event is saved on its own. Only events with a full 512-value embedding are
                // enrolled, so the others are relabelled but add nothing to the bank.
                Store.SaveDetection(ev);
                if (ev.Embedding512 != null && ev.Embedding512.Length == 512)
                {
                    Bank.EnrollFace(candidate, ev.Embedding512, ev.ThumbPath);
                }
            }

            // Raised once after all events are updated, not once per event.
            EventsUpdated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The store is marked even when the id is not in the loaded list. Only the first
        /// case-insensitive match is removed from memory.
        /// </summary>
        public void DiscardFace(string faceId)
        {
            Store.MarkDiscarded(faceId);
            var existing = Events.FirstOrDefault(e => e.Id.Equals(faceId, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                Events.Remove(existing);
            }
            EventsUpdated?.Invoke(this, EventArgs.Empty);
        }

        public void ExportEventsCsv(IEnumerable<RecognitionEvent> list, string filePath)
        {
            // Passing false overwrites any existing file instead of appending.
            using var sw = new StreamWriter(filePath, false, Encoding.UTF8);
            // Column order must match the value order below; score uses one decimal with a point
            // whatever the culture, so it stays one field, and booleans become SI or NO.
            sw.WriteLine("ID,Fecha,Hora,Tipo,Camara,Caseta,Etiqueta,Detalle,Score,Identificado,Folio");
            foreach (var ev in list)
            {
                // Every text value goes through CsvField. Score and Identificado are written bare
                // because neither can contain a comma or a quote.
                sw.WriteLine(string.Join(",", new[] {
                    CsvField(ev.Id), CsvField(ev.FechaFormatted), CsvField(ev.HoraFormatted), CsvField(ev.Kind == RecognitionKind.Face ? "FACIAL" : "PLACA"),
                    CsvField(ev.CameraId), CsvField(ev.Caseta), CsvField(ev.Label), CsvField(ev.SubLabel), ev.Score.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
                    ev.Identified ? "SI" : "NO", CsvField(ev.Folio)
                }));
            }
        }

        public void ExportEventsJson(IEnumerable<RecognitionEvent> list, string filePath)
        {
            // Serializes the sequence as given, with indented output, and overwrites the file.
            var opts = new JsonSerializerOptions { WriteIndented = true };
            var json = JsonSerializer.Serialize(list, opts);
            File.WriteAllText(filePath, json, Encoding.UTF8);
        }

        /// <summary>
        /// Always quotes and doubles inner quotes, so commas and line breaks stay inside one field.
        /// For example, a"b becomes "a""b", and null becomes "".
        /// </summary>
        internal static string CsvField(string? s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";

        /// <summary>
        /// The engines are disposed before the stream hub and the client they were built with.
        /// </summary>
        public void Dispose()
        {
            FacialAi.Dispose();
            AlprAi.Dispose();
            StreamHub.Dispose();
            Vapix.Dispose();
        }
    }
}
