/*
 * Starts the WPF application in one of two modes. With a "--self-test" argument it runs a set of
 * numbered checks and exits without showing any window. The checks cover the camera and vehicle
 * catalogs, the bank, the AI models, OCR, plate lookup and the detection store. They run on an
 * AppCoordinator over a throwaway temp folder, and the run writes a report and exits with 0 or 1.
 * Otherwise it builds the shared static Coordinator, merges the theme and shows MainWindow, then
 * may start the AI engines without waiting for them. ApplyTheme can be called again later to swap
 * themes, and OnExit disposes the coordinator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using PriraLix.Models;
using PriraLix.Services;
using PriraLix.Services.Ai;

namespace PriraLix;

public partial class App : Application
{
    /// <summary>
    /// Assigned only on the UI path in OnStartup; the self-test path never sets it and works on its
    /// own local coordinator.
    /// </summary>
    public static AppCoordinator Coordinator { get; private set; } = null!;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The flag is matched case-insensitively anywhere in the arguments, and the self-test
        // result becomes the process exit code through Environment.Exit.
        if (e.Args.Any(a => a.Equals("--self-test", StringComparison.OrdinalIgnoreCase)))
        {
            int exitCode = await RunSelfTestAsync();
            Environment.Exit(exitCode);
            return;
        }

        // The self-test passes a temp folder as this argument, while the UI path passes null.
        Coordinator = new AppCoordinator(null);
        // The theme must be merged before the window is built, because its buttons resolve
        // RalvetraBtn and RalvetraAccentBtn as dynamic resources.
        ApplyTheme(Coordinator.Settings.Theme);

        var main = new MainWindow();
        MainWindow = main;
        main.Show();

        if (Coordinator.Settings.AutoStartAiEngines)
        {
            // The discarded task lets the window appear without waiting for engine startup, so any
            // failure inside it is not observed here.
            _ = Coordinator.StartAiAsync();
        }
    }

    /// <summary>
    /// Clearing first drops the previous theme dictionary, and with it any other merged dictionary.
    /// Any value other than "light", including null, selects the dark theme.
    /// </summary>
    public static void ApplyTheme(string theme)
    {
        var dicts = Current.Resources.MergedDictionaries;
        dicts.Clear();
        var src = theme == "light" ? "Themes/LightTheme.xaml" : "Themes/DarkTheme.xaml";
        dicts.Add(new ResourceDictionary { Source = new Uri(src, UriKind.Relative) });
        dicts.Add(new ResourceDictionary { Source = new Uri("Themes/Controls.xaml", UriKind.Relative) });
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Coordinator?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Returns 0 only if no check cleared allOk. An exception stops the remaining checks, which are
    /// then absent from the report apart from the logged error.
    /// </summary>
    private static async Task<int> RunSelfTestAsync()
    {
        var lines = new List<string>();
        bool allOk = true;
        // The "N" GUID format has no dashes, so the suffix is 8 hex characters, which keeps
        // separate runs in separate folders.
        string tempAppData = Path.Combine(Path.GetTempPath(), "RalvetraWinSelfTest_" + Guid.NewGuid().ToString("N").Substring(0, 8));

        try
        {
            // Disposed when the try block ends, which happens before the finally block deletes the
            // folder it uses.
            using var coord = new AppCoordinator(tempAppData);
            lines.Add($"[1] Cameras loaded: {coord.Catalog.AllCameras.Count} (Facial={coord.Catalog.FacialCameras.Count}, ALPR={coord.Catalog.AlprCameras.Count})");
            // These minimum counts fail the run when data is partly loaded; for example, 299
            // cameras clears allOk.
            if (coord.Catalog.AllCameras.Count < 300) allOk = false;

            lines.Add($"[2] Vehicles loaded: {coord.Vehicles.TotalVehicles}");
            if (coord.Vehicles.TotalVehicles < 5000) allOk = false;

            lines.Add($"[3] Biometric Bank: Elementos={coord.Bank.ElementosCount}, Marbetes={coord.Bank.MarbetesFacialCount}, Banco={coord.Bank.BancoFotosCount}, Vectors={coord.Bank.TotalVectorsCount}");
            if (coord.Bank.ElementosCount < 10 || coord.Bank.MarbetesFacialCount < 1000) allOk = false;

            // AI models check
            bool modelsReady = await coord.FacialAi.InitializeModelsAsync(includePa100k: true);
            lines.Add($"[4] Facial AI Models Ready={modelsReady}, Provider={coord.FacialAi.ActiveProvider}");
            if (!modelsReady) allOk = false;

            // YuNet / ArcFace on a sample host photo, when present
            string? samplePhoto = null;
            string sampleDir = "C:\\ops\\site\\data\\photos\\marbetes";
            string preferredPhoto = Path.Combine(sampleDir, "1449.jpg");
            // The named file is preferred, then the first jpg in the folder. If neither exists,
            // checks 5 and 6 are skipped without failing the run.
            if (File.Exists(preferredPhoto)) samplePhoto = preferredPhoto;
            else if (Directory.Exists(sampleDir)) samplePhoto = Directory.EnumerateFiles(sampleDir, "*.jpg").FirstOrDefault();

            if (samplePhoto != null)
            {
                byte[] jpeg = await File.ReadAllBytesAsync(samplePhoto);
                var frame = ImageProcessingUtils.DecodeJpegBgra(jpeg);
                var faces = (await coord.FacialAi.DetectYunetFacesAsync(frame, false, 0.5, null, false)).Faces;
                lines.Add($"[5] YuNet detected {faces.Count} face(s) in {Path.GetFileName(samplePhoto)}");
                if (faces.Count > 0)
                {
                    float[]? embedding = await coord.FacialAi.ComputeArcFaceEmbeddingAlignedAsync(frame, faces[0].Landmarks, false);
                    if (embedding != null)
                    {
                        // Only the first detected face is embedded and queried with topK 3, and a
                        // match under cosine 0.65 counts as a failure.
                        var (m, cos, margin, _) = coord.Bank.MatchQueries([embedding], topK: 3);
                        lines.Add($"[6] ArcFace Match: {m?.Nombre ?? "None"} (cos={cos:0.000}, margin={margin:0.000})");
                        if (m == null || cos < 0.65) allOk = false;
                    }
                    else
                    {
                        lines.Add("[6] ArcFace embedding null");
                        allOk = false;
                    }
                }
                else
                {
                    lines.Add("[5] No face detected in sample");
                    allOk = false;
                }
            }
            else
            {
                lines.Add("[5] Sample elemento photo not present (skipped host photo check)");
            }

            bool ocrReady = coord.AlprAi.InitializeOcr();
            lines.Add($"[7] ALPR WinRT OCR Ready={ocrReady}, Engine={coord.AlprAi.OcrLanguageName}");
            if (!ocrReady) allOk = false;

            // ALPR plate lookup
            var exactMatch = coord.Vehicles.FindVehicleByPlate("SKV509B");
            // This plate differs from the exact one in a single character, O instead of 0, so it
            // checks that lookup tolerates that confusion. Both lookups must return a result.
            var fuzzyMatch = coord.Vehicles.FindVehicleByPlate("SKV5O9B");
            lines.Add($"[8] ALPR Plate Lookup: exact={exactMatch?.Entry.Nombre ?? "MISS"}, fuzzy={fuzzyMatch?.Entry.PlacaClean ?? "MISS"} (dist={fuzzyMatch?.Dist})");
            if (exactMatch == null || fuzzyMatch == null) allOk = false;

            // SQLite store save
            var testEvt = new RecognitionEvent
            {
                Id = "selftest_1",
                Kind = RecognitionKind.Plate,
                CameraId = "CAM-187",
                Identified = true,
                Label = "SKV-509-B",
                Placa = "SKV-509-B",
                Score = 98.5
            };
            coord.Store.SaveDetection(testEvt);
            // The round-trip passes when the saved Id appears among the rows returned by
            // LoadRecentDetections(10).
            var loaded = coord.Store.LoadRecentDetections(10).Any(x => x.Id == "selftest_1");
            lines.Add($"[9] SQLite round-trip OK={loaded}");
            if (!loaded) allOk = false;
        }
        catch (Exception ex)
        {
            lines.Add("[ERROR] " + ex);
            allOk = false;
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot change the result or stop the report
            // from being written.
            try { if (Directory.Exists(tempAppData)) Directory.Delete(tempAppData, true); } catch { }
        }

        // The report is written beside the executable and also echoed to the console.
        string reportPath = Path.Combine(AppContext.BaseDirectory, "selftest_report.txt");
        File.WriteAllLines(reportPath, lines);
        Console.WriteLine(string.Join(Environment.NewLine, lines));
        return allOk ? 0 : 1;
    }
}
