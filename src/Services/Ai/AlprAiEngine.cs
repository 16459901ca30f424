/*
 * Runs license-plate recognition on the ALPR cameras in the catalog. A background loop, or a
 * manual call, fetches a JPEG snapshot and measures motion in a 160x90 gray copy against a
 * background learned per camera. It then finds plate-shaped, high-edge boxes in the lane region of
 * interest and reads each box with Windows OCR in one contrast-stretched pass and four binarized
 * passes. The OCR tokens are scored against the vehicle registry to pick a plate, which is saved
 * with frame and thumbnail images and raised through PlateDetected. Per-camera motion state is
 * shared between the loop and manual scans under a lock, telemetry is updated in place, and every
 * OCR call is serialized through one semaphore.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;
using PriraLix.Models;
using PriraLix.Services.Data;
using System.Threading;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace PriraLix.Services.Ai;

public class AlprAiEngine : IDisposable
{
    private readonly CameraCatalogService _catalog;
    private readonly Camera.AxisVapixClient _vapix;
    private readonly VehicleRegistryService _vehicles;
    private readonly LocalDataStore _store;
    /// <summary>
    /// Single-permit gate, so only one OCR recognition runs at a time, across the worker loop and
    /// any manual scan.
    /// </summary>
    private readonly SemaphoreSlim _ocrGate = new(1, 1);

    // Estado por cámara: fondo aprendido y cuadro previo
    private readonly ConcurrentDictionary<string, AlprCamState> _states = new();
    /// <summary>
    /// Seeded in the constructor for the cameras listed at that time; a camera added later gets its
    /// entry through GetOrAdd on its first analysis.
    /// </summary>
    private readonly ConcurrentDictionary<string, CameraTelemetry> _telemetry = new();

    /// <summary>
    /// Raised once per saved detection, on whatever thread ran the analysis; for the background
    /// loop that is a thread-pool thread.
    /// </summary>
    public event EventHandler<RecognitionEvent>? PlateDetected;

    public bool IsRunning { get; private set; }
    public string OcrLanguageName { get; private set; } = "Windows.Media.Ocr";
    public bool OcrReady => _ocrEngine != null;

    // Parámetros configurables
    public bool SoundAlertsEnabled { get; set; } = true;
    /// <summary>
    /// One full cycle over all cameras, split between them: with 850 ms and 3 cameras each step
    /// waits 283 ms, while with 5 cameras 170 ms is raised to the 200 ms floor.
    /// </summary>
    public int ScanIntervalMs { get; set; } = 850;

    /// <summary>
    /// Null until InitializeOcr succeeds; OcrReady and every recognition depend on it.
    /// </summary>
    private OcrEngine? _ocrEngine;
    private CancellationTokenSource? _loopCts;
    private Task? _loopTask;

    public AlprAiEngine(CameraCatalogService catalog, Camera.AxisVapixClient vapix, VehicleRegistryService vehicles, LocalDataStore store)
    {
        _catalog = catalog;
        _vapix = vapix;
        _vehicles = vehicles;
        _store = store;

        foreach (var cam in _catalog.AlprCameras)
        {
            // Each camera starts with telemetry carrying its IP, zone and enabled flag before any
            // scan has run.
            _telemetry[cam.Id] = new CameraTelemetry
            {
                CameraId = cam.Id,
                Role = "ALPR",
                Ip = cam.Ip,
                Caseta = cam.Zone,
                Enabled = cam.IsAlprEnabled
            };
        }
    }

    public IReadOnlyList<CameraTelemetry> GetTelemetrySnapshot()
        => _telemetry.Values.OrderBy(t => t.CameraId).ToList();

    /// <summary>
    /// Returns at once if an engine already exists. Otherwise it tries the user-profile languages
    /// and then falls back to the first installed recognizer language, setting the display name in
    /// either outcome.
    /// </summary>
    public bool InitializeOcr()
    {
        if (_ocrEngine != null) return true;
        _ocrEngine = OcrEngine.TryCreateFromUserProfileLanguages();
        if (_ocrEngine == null)
        {
            var langs = OcrEngine.AvailableRecognizerLanguages;
            if (langs.Count > 0)
                _ocrEngine = OcrEngine.TryCreateFromLanguage(langs[0]);
        }
        if (_ocrEngine != null)
        {
            OcrLanguageName = $"Windows WinRT OCR ({_ocrEngine.RecognizerLanguage.DisplayName})";
            return true;
        }
        OcrLanguageName = "Windows OCR no disponible";
        return false;
    }

    /// <summary>
    /// Does nothing if already running, and leaves IsRunning false if no OCR engine can be created.
    /// The loop runs on the thread pool and this method returns without waiting for it.
    /// </summary>
    public async Task StartAsync()
    {
        if (IsRunning) return;
        InitializeOcr();
        if (!OcrReady) return;
        IsRunning = true;
        _loopCts = new CancellationTokenSource();
        var token = _loopCts.Token;
        _loopTask = Task.Run(() => WorkerLoopAsync(token));
        await Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        IsRunning = false;
        // The source is kept in a local, so a StartAsync made while the old loop is awaited keeps
        // its own new source.
        var cts = _loopCts;
        if (cts != null)
        {
            try { cts.Cancel(); } catch { }
            if (_loopTask != null)
            {
                // Any exception from the loop is swallowed here, including the cancellation thrown
                // by the idle delay when no cameras exist.
                try { await _loopTask; } catch { }
            }
            cts.Dispose();
            // Cleared only if no later StartAsync has replaced the field.
            if (_loopCts == cts) _loopCts = null;
        }
    }

    /// <summary>
    /// Visits cameras round-robin. The catalog list is read again on each pass, so cameras added or
    /// removed take effect on the next step.
    /// </summary>
    private async Task WorkerLoopAsync(CancellationToken ct)
    {
        int idx = 0;
        while (!ct.IsCancellationRequested)
        {
            var cams = _catalog.AlprCameras;
            if (cams.Count == 0)
            {
                // This wait is outside a try, so a cancellation here ends the task with an
                // exception instead of a break.
                await Task.Delay(1500, ct);
                continue;
            }

            var cam = cams[idx % cams.Count];
            idx++;

            try
            {
                await AnalyzeCameraAsync(cam, false, ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // A failure past the snapshot is shown in the camera's telemetry, not dropped.
                if (_telemetry.TryGetValue(cam.Id, out var t)) { t.ErrorsCount++; t.LastError = ex.Message; t.Status = "FALLA"; }
            }

            try
            {
                // Example: 850 ms over 2 cameras gives 425 ms between snapshots. The divisor is
                // kept at least 1, and the wait never drops below 200 ms.
                await Task.Delay(Math.Max(200, ScanIntervalMs / Math.Max(1, cams.Count)), ct);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Manual scan: force defaults to true, which skips the motion gate, the first-frame return,
    /// the motion filter on boxes and the 45 s cooldown. It cannot be cancelled.
    /// </summary>
    public async Task<RecognitionEvent?> AnalyzeCameraNowAsync(string camId, bool force = true)
    {
        InitializeOcr();
        var cam = _catalog.ResolveCamera(camId);
        return await AnalyzeCameraAsync(cam, force, CancellationToken.None);
    }

    /// <summary>
    /// Returns the first detection saved in this call, or null when OCR isn't ready, the camera is
    /// omitted, the fetch fails, nothing moved, no box is found or no box yields an accepted plate.
    /// </summary>
    public async Task<RecognitionEvent?> AnalyzeCameraAsync(CameraInfo cam, bool force, CancellationToken ct)
    {
        // Checked before any telemetry is touched, so these early exits leave the camera's status
        // unchanged.
        if (!OcrReady || string.IsNullOrWhiteSpace(cam.Ip)) return null;

        // Verificar estado de omisión/falla
        if (_vapix.IsCameraOmitted(cam.Id, force))
        {
            if (_telemetry.TryGetValue(cam.Id, out var t)) t.Status = "DOWN";
            return null;
        }

        // Creates telemetry for a camera that was not in the catalog when the engine was built.
        var tel = _telemetry.GetOrAdd(cam.Id, _ => new CameraTelemetry { CameraId = cam.Id, Role = "ALPR", Ip = cam.Ip, Caseta = cam.Zone, Enabled = cam.IsAlprEnabled });
        var t0 = DateTimeOffset.UtcNow;

        byte[] frameBytes;
        try
        {
            frameBytes = await _vapix.FetchSnapshotAsync(cam, "1920x1080", 20, 4500, !force, ct);
            tel.FramesScanned++;
            // The latency covers only the snapshot fetch, not decoding or OCR.
            tel.LastLatencyMs = (long)(DateTimeOffset.UtcNow - t0).TotalMilliseconds;
            tel.LastSuccessAt = DateTimeOffset.UtcNow;
            tel.Status = "ONLINE";
            tel.LastError = "";
        }
        catch (Exception ex)
        {
            tel.ErrorsCount++;
            tel.LastError = ex.Message;
            // After a failure the status depends on whether the camera client now reports the
            // camera as omitted.
            tel.Status = _vapix.IsCameraOmitted(cam.Id, false) ? "DOWN" : "FALLA";
            return null;
        }

        var frame = ImageProcessingUtils.DecodeJpegBgra(frameBytes);

        // The default lane spans 12%–82% of the width and 26%–90% of the height.
        var roi = cam.AlprRoi ?? new RoiRect { XMinPct = 0.12, XMaxPct = 0.82, YMinPct = 0.26, YMaxPct = 0.90 };

        // Downscale 160x90 gray
        var g160 = ImageProcessingUtils.BgraToMotionGray(frame, 0, 0, frame.Width, frame.Height, 160, 90);
        // Created on the camera's first scan; the instance is also the lock for that camera's
        // motion state.
        var state = _states.GetOrAdd(cam.Id, _ => new AlprCamState());

        // A manual scan can run beside the worker loop on the same camera, so the motion state
        // is read and rewritten under its lock.
        bool hasMotion;
        lock (state)
        {
            // The first frame becomes both the background and the previous frame, so no motion can
            // be measured yet; a non-forced scan stops, and a forced one goes on with zero
            // differences.
            if (state.BgGray == null)
            {
                // The background is a clone, so the in-place blending below never alters the
                // previous-frame buffer.
                state.BgGray = (byte[])g160.Clone();
                state.PrevGray = (byte[])g160.Clone();
                if (!force) return null;
            }

            // laneDiff compares against the learned background and prevDiff against the last
            // frame, both as the percentage of lane pixels that changed.
            var laneDiff = MeasureLaneDiffPct(g160, state.BgGray, roi);
            var prevDiff = MeasureLaneDiffPct(g160, state.PrevGray!, roi);
            state.PrevGray = g160;

            // Motion means at least 6% of the lane differs from the background, or at least 3.5%
            // changed since the previous frame.
            hasMotion = laneDiff >= 6.0 || prevDiff >= 3.5;

            // Aprendizaje de fondo
            if (laneDiff < 4.0)
            {
                // Calm lane: 12% of the new frame is blended in. Example: background 100 and new
                // value 150 give 88 + 18 = 106.
                state.CalmCount++;
                for (int idx = 0; idx < g160.Length; idx++)
                    state.BgGray[idx] = (byte)(Math.Round(state.BgGray[idx] * 0.88 + g160[idx] * 0.12));
            }
            else if (prevDiff < 1.2)
            {
                // The lane differs from the background while the scene is static, as with a parked
                // car or a lighting change. After more than 65 such counts the background absorbs
                // it slowly, at 4% per frame. The count also grows in calm frames and resets only
                // when neither branch applies.
                state.CalmCount++;
                if (state.CalmCount > 65)
                    for (int idx = 0; idx < g160.Length; idx++)
                        state.BgGray[idx] = (byte)(Math.Round(state.BgGray[idx] * 0.96 + g160[idx] * 0.04));
            }
            else { state.CalmCount = 0; }
        }

        // A non-forced scan without motion stops before any box search or OCR.
        if (!hasMotion && !force) return null;

        // Buscar cajas candidatas
        var candidates = FindPlateCandidateBoxes(frame, g160,
            force ? null : state.BgGray, roi, force);

        if (candidates.Count == 0 && force)
        {
            // Reintento sin filtro de movimiento
            candidates = FindPlateCandidateBoxes(frame, g160, null, roi, true);
        }

        // No plate-shaped box was found, so there is nothing to read.
        if (candidates.Count == 0) return null;

        // Historial reciente para el cooldown
        var history = _store.LoadRecentDetections(100, RecognitionKind.Plate);
        // Only boxes that pass every check add an event here; the method returns the first of
        // them.
        var validEvents = new List<RecognitionEvent>();
        // The full frame is written at most once per analysis and shared by every event from it.
        string? frameCapturePath = null;

        foreach (var box in candidates)
        {
            int x = box.X, y = box.Y, w = box.W, h = box.H;
            // The crop grows the box by 8% to the left and 6% upward and is 116% by 112% of its
            // size, clamped to the frame. Example: a 100x40 box at (500,300) gives a 116x45 crop
            // at (492,298).
            int cx = Math.Max(0, x - (int)Math.Round(w * 0.08));
            int cy = Math.Max(0, y - (int)Math.Round(h * 0.06));
            int cw = Math.Min(frame.Width - cx, (int)Math.Round(w * 1.16));
            int ch = Math.Min(frame.Height - cy, (int)Math.Round(h * 1.12));

            // The crop is upscaled three times, to at least 32x16; the 116x45 crop becomes
            // 348x135.
            int scaleUp = Math.Max(32, (int)Math.Round(cw * 3.0));
            int scaleH = Math.Max(16, (int)Math.Round(ch * 3.0));
            byte[] patch = ImageProcessingUtils.ResizeBilinearBgra(frame, cx, cy, cw, ch, scaleUp, scaleH);

            // Convert to grayscale patch
            var gray = new byte[scaleUp * scaleH];
            for (int px = 0; px < gray.Length; px++)
            {
                // Integer luma with 0.299/0.587/0.114 weights; in BGRA, offset 2 is red, 1 green
                // and 0 blue.
                gray[px] = (byte)((299 * patch[px * 4 + 2] + 587 * patch[px * 4 + 1] + 114 * patch[px * 4]) / 1000);
            }

            // Motor de Votación
            var marbeteVotes = new Dictionary<string, (double score, double dist, VehicleEntry entry)>(StringComparer.OrdinalIgnoreCase);
            // marbeteVotes is keyed by registered plate and keeps the best distance; extVotes
            // keeps plates of valid format that are not in the registry.
            var extVotes = new Dictionary<string, (double score, int glyphCount)>(StringComparer.OrdinalIgnoreCase);

            // PASE RAW GRAYSCALE
            var rawBytes = RenderContrastGrayBgra(gray, scaleUp, scaleH);
            // The contrast-stretched pass weighs 1.4 against 1.0 for each binarized pass, so a
            // plate read in all five passes scores 5.4.
            var rawText = await RecognizeBgraWithWinRtOcrAsync(rawBytes, scaleUp, scaleH);
            AccumulateOcrText(rawText, 7, 1.4, marbeteVotes, extVotes);

            // VARIANTES BINARIZADAS
            var variants = new (bool, string, int)[]
            {
                (false, "otsu", 0), (false, "adap", 8), (false, "adap", 12), (true, "otsu", 0)
            };

            // Four variants: Otsu, adaptive with C = 8 and C = 12, and inverted Otsu. The adaptive
            // radius is 16% of the patch height, at least 3, so a 135-row patch uses radius 22.
            foreach (var (invert, method, cArg) in variants)
            {
                byte[] bin;
                if (method == "otsu")
                    bin = PlateOtsuBin(gray, invert);
                else
                {
                    bin = PlateAdaptiveBin(gray, scaleUp, scaleH, Math.Max(3, (int)Math.Round(scaleH * 0.16)), cArg, invert);
                }

                // A 20-pixel white border is added around the binary text.
                var padded = BinaryToPaddedBgra(bin, scaleUp, scaleH, 20, out int pW, out int pH);
                var txt = await RecognizeBgraWithWinRtOcrAsync(padded, pW, pH);
                AccumulateOcrText(txt, 7, 1.0, marbeteVotes, extVotes);
            }

            // Consolidar Ganador
            var winner = marbeteVotes.Values.OrderBy(v => v.dist).ThenByDescending(v => v.score).FirstOrDefault();
            // With no votes the default pair has a null key, which the fallback check rejects.
            var extWinner = extVotes.OrderByDescending(v => v.Value.score).ThenByDescending(v => v.Value.glyphCount).FirstOrDefault();

            VehicleEntry? bestVehicle = null;
            string bestClean = "";
            double bestScore = 0;
            double bestDist = 0;
            bool identified = false;

            if (winner.entry != null)
            {
                // A registry match is accepted if its distance is at most 0.40, or its score
                // reaches 1.75, or the distance is at most 0.75 with a score of at least 1.40.
                // Example: a two-change positional match (0.70) read in the raw pass and one
                // binarized pass scores 1.19 + 0.85 = 2.04 and passes.
                if (winner.dist <= 0.40 || winner.score >= 1.75 || (winner.dist <= 0.75 && winner.score >= 1.40))
                {
                    identified = true;
                    bestVehicle = winner.entry;
                    bestClean = winner.entry.PlacaClean;
                    bestScore = winner.score;
                    bestDist = winner.dist;
                }
            }

            if (!identified)
            {
                // An unregistered plate needs at least 1.8, so the raw pass alone (1.4) is not
                // enough but any two passes are. A box that fails both tests produces no event.
                if (!string.IsNullOrEmpty(extWinner.Key) && extWinner.Value.score >= 1.8 && VehicleRegistryService.IsValidMxPlate(extWinner.Key))
                {
                    identified = false;
                    bestClean = extWinner.Key;
                    bestScore = extWinner.Value.score;
                }
                else continue;
            }

            var formattedPlate = bestVehicle != null ? bestVehicle.PlacaFormatted : VehicleEntry.FormatPlate(bestClean);

            // Cooldown de 45s
            var lastSeen = history.FirstOrDefault(d => string.Equals(d.Placa, formattedPlate, StringComparison.OrdinalIgnoreCase));
            // A plate already saved in the last 45 s is skipped unless the scan is forced. The
            // history is loaded once, before the boxes are processed.
            if (lastSeen != null && (DateTimeOffset.Now - lastSeen.Timestamp).TotalSeconds < 45 && !force) continue;

            // Score
            // Example: an exact match with a score of 5.4 gives 97.5 + 2.16, about 99.7, which is
            // capped at 99.2. An unregistered plate with a score of 2.0 gives 91.5, with a cap of
            // 96.
            double shownScore = identified
                ? Math.Min(99.2, bestDist == 0 ? Math.Round(97.5 + bestScore * 0.4, 1) : Math.Round(94.5 - bestDist * 8.0 + bestScore * 1.2, 1))
                : Math.Min(96.0, Math.Round(85.5 + bestScore * 3.0, 1));

            var now = DateTimeOffset.Now;
            // The id is built from the camera number, Unix milliseconds and four hex characters of
            // a new GUID, which keep two boxes saved in the same millisecond apart.
            var id = $"det_{cam.Numero}_{now.ToUnixTimeMilliseconds()}_{Guid.NewGuid().ToString("N")[..4]}";

            if (frameCapturePath == null)
                frameCapturePath = SaveFullFrame(frameBytes, $"frame_{cam.Numero}_{now.ToUnixTimeMilliseconds()}.jpg");

            // The thumbnail is cut from the same expanded crop rectangle that was sent to OCR.
            var thumbPath = Path.Combine(_store.CapturesPlatesDir, id + "_thumb.jpg");
            ImageProcessingUtils.SaveCropJpeg(frame, cx, cy, cw, ch, 360, thumbPath, 90);

            var evt = new RecognitionEvent
            {
                Id = id,
                Kind = RecognitionKind.Plate,
                Timestamp = now,
                CameraId = cam.Id,
                CameraNumero = cam.Numero,
                CameraNombre = cam.Nombre,
                Caseta = cam.Zone,
                Ip = cam.Ip,
                Identified = identified,
                Label = formattedPlate,
                SubLabel = bestVehicle != null ? string.Join(" • ", new[] { bestVehicle.Nombre, bestVehicle.Marca, bestVehicle.Modelo, bestVehicle.Color }.Where(x => !string.IsNullOrWhiteSpace(x))) : "Sin registro en Marbetes",
                Placa = formattedPlate,
                Propietario = bestVehicle?.Nombre ?? "No registrado en Marbetes",
                Marca = bestVehicle?.Marca ?? "Vehículo",
                Modelo = bestVehicle?.Modelo ?? "S/D",
                Color = bestVehicle?.Color ?? "S/D",
                Area = bestVehicle?.Area ?? "Acceso General",
                Socio = bestVehicle?.Socio ?? "",
                Puesto = bestVehicle?.Puesto ?? "",
                Negocio = bestVehicle?.Negocio ?? "",
                Folio = bestVehicle?.Folio ?? "",
                Score = shownScore,
                CapturePath = frameCapturePath,
                ThumbPath = thumbPath,
                BboxLeftPct = Math.Round(x / (double)frame.Width * 100, 2),
                BboxTopPct = Math.Round(y / (double)frame.Height * 100, 2),
                BboxWidthPct = Math.Round(w / (double)frame.Width * 100, 2),
                BboxHeightPct = Math.Round(h / (double)frame.Height * 100, 2),
                FrameWidth = frame.Width,
                FrameHeight = frame.Height,
                Engine = OcrLanguageName + " (" + cam.Id + ")"
            };

            // Order per event: persist it, count it, collect it, optionally beep, then notify
            // subscribers synchronously.
            _store.SaveDetection(evt);
            tel.DetectionsCount++;
            validEvents.Add(evt);

            if (SoundAlertsEnabled)
            {
                try { SystemSounds.Exclamation.Play(); } catch { }
            }
            PlateDetected?.Invoke(this, evt);
        }

        // Later events from the same frame were already saved and raised; only the first is
        // returned.
        return validEvents.FirstOrDefault();
    }

    // ==================== WinRT OCR ====================

    public async Task<string> RecognizeBgraWithWinRtOcrAsync(byte[] bgra, int width, int height)
    {
        // With no engine, or on any recognition error, an empty string comes back, which
        // AccumulateOcrText ignores.
        if (_ocrEngine == null) return "";

        await _ocrGate.WaitAsync();
        try
        {
            // The buffer must hold width × height × 4 bytes. Every producer here writes alpha 255,
            // so the premultiplied flag leaves the colors unchanged.
            using var bitmap = new SoftwareBitmap(BitmapPixelFormat.Bgra8, width, height, BitmapAlphaMode.Premultiplied);
            bitmap.CopyFromBuffer(bgra.AsBuffer());
            var result = await _ocrEngine.RecognizeAsync(bitmap);
            return result?.Text ?? "";
        }
        catch { return ""; }
        finally { _ocrGate.Release(); }
    }

    // ==================== Lógica de Votación y Regex ====================

    public void AccumulateOcrText(string rawText, int glyphCount, double weight,
        Dictionary<string, (double score, double dist, VehicleEntry entry)> marbeteVotes,
        Dictionary<string, (double score, int glyphCount)> extVotes)
    {
        // Tokens are the whitespace-separated words, stripped to A–Z and 0–9 and kept at 6–8
        // characters. The whole text is stripped the same way and added once as well. Example:
        // "ABC 123 4" keeps no single word but adds "ABC1234".
        if (string.IsNullOrWhiteSpace(rawText)) return;

        var tokens = Regex.Split(rawText.ToUpperInvariant(), @"[\s\r\n]+")
            .Select(t => Regex.Replace(t, "[^A-Z0-9]", ""))
            .Where(t => t.Length >= 6 && t.Length <= 8)
            .ToList();

        var fullClean = Regex.Replace(rawText.ToUpperInvariant(), "[^A-Z0-9]", "");
        if (fullClean.Length is >= 6 and <= 8 && !tokens.Contains(fullClean))
            tokens.Add(fullClean);

        foreach (var token in tokens)
        {
            // 1. Buscar en Marbetes
            var entryData = _vehicles.FindVehicleByPlate(token);
            if (entryData.HasValue)
            {
                var officialClean = entryData.Value.Entry.PlacaClean;
                // The default distance of 99 makes the first vote take the match's own distance.
                // Keying by the registry's clean plate lets different misreadings of the same
                // plate add up.
                var prev = marbeteVotes.GetValueOrDefault(officialClean, (score: 0.0, dist: 99.0, entry: entryData.Value.Entry));
                marbeteVotes[officialClean] = (prev.score + weight, Math.Min(prev.dist, entryData.Value.Dist), entryData.Value.Entry);
            }
            else
            {
                // 2. Buscar por candidatos posicionales
                bool foundBase = false;
                var positionalCandidates = VehicleRegistryService.GenerateMxPositionalCandidates(token);
                foreach (var (plate, changes) in positionalCandidates)
                {
                    var vehicle = _vehicles.TryGetExact(plate);
                    if (vehicle != null)
                    {
                        // A positional-candidate match is given a distance of 0.35 per changed
                        // character and only 0.85 of the weight, so it ranks below a direct
                        // registry hit. Only the first candidate found in the registry is counted.
                        var candDist = Math.Round(changes * 0.35, 2);
                        var prev = marbeteVotes.GetValueOrDefault(vehicle.PlacaClean, (score: 0.0, dist: 99.0, entry: vehicle));
                        marbeteVotes[vehicle.PlacaClean] = (prev.score + weight * 0.85, Math.Min(prev.dist, candDist), vehicle);
                        foundBase = true;
                        break;
                    }
                }

                // Only tokens that matched nothing in the registry, directly or by position, and
                // have a valid plate format reach the external tally.
                if (!foundBase && VehicleRegistryService.IsValidMxPlate(token))
                {
                    var prev = extVotes.GetValueOrDefault(token, (score: 0.0, glyphCount: 0));
                    extVotes[token] = (prev.score + weight, Math.Max(prev.glyphCount, glyphCount));
                }
            }
        }
    }

    // ==================== Detección de Cajas (Heurísticas) ====================

    private static double MeasureLaneDiffPct(byte[] gA, byte[] gB, RoiRect roi)
    {
        // The lane is mapped onto the 160x90 grid without its one-pixel border. The default region
        // gives x 19–131 and y 23–81, or 6,667 pixels.
        int minX = Math.Max(1, (int)Math.Floor(160 * roi.XMinPct));
        int maxX = Math.Min(159, (int)Math.Floor(160 * roi.XMaxPct));
        int minY = Math.Max(1, (int)Math.Floor(90 * roi.YMinPct));
        int maxY = Math.Min(89, (int)Math.Floor(90 * roi.YMaxPct));

        int diff = 0, total = 0;
        for (int y = minY; y <= maxY; y++)
        {
            for (int x = minX; x <= maxX; x++)
            {
                total++;
                // A pixel counts as changed when the two frames differ by more than 22 gray
                // levels.
                if (Math.Abs(gA[y * 160 + x] - gB[y * 160 + x]) > 22) diff++;
            }
        }
        return total <= 0 ? 0 : (double)diff / total * 100.0;
    }

    /// <summary>
    /// Scales the lane to 760 pixels wide, marks horizontal-gradient edges, merges them into blobs,
    /// then filters the blobs by size, shape, fill, contrast and, with a background, motion. The
    /// two best-scoring boxes are returned in frame pixels.
    /// </summary>
    private static List<PlateCandidateBox> FindPlateCandidateBoxes(
        DecodedBgraFrame img, byte[] g1, byte[]? gBg, RoiRect roi, bool force)
    {
        int laneXAbs = (int)Math.Round(img.Width * roi.XMinPct);
        int laneYAbs = (int)Math.Round(img.Height * roi.YMinPct);
        // A lane is at least 64x64 frame pixels, even for a very thin region.
        int laneWAbs = Math.Max(64, (int)Math.Round(img.Width * (roi.XMaxPct - roi.XMinPct)));
        int laneHAbs = Math.Max(64, (int)Math.Round(img.Height * (roi.YMaxPct - roi.YMinPct)));

        const int procW = 760;
        // Example: the default region on a 1920x1080 frame is 1344x691, so the scale is about
        // 0.565 and the work image is 760x391.
        double procScale = (double)procW / laneWAbs;
        int procH = Math.Max(32, (int)Math.Round(laneHAbs * procScale));

        var procGray = ImageProcessingUtils.BgraToMotionGray(img, laneXAbs, laneYAbs, laneWAbs, laneHAbs, procW, procH);
        var edges = new byte[procW * procH];

        for (int y = 1; y < procH - 1; y++)
            for (int x = 2; x < procW - 2; x++)
            {
                int idx = y * procW + x;
                // An edge needs its left and right neighbors to differ by more than 28, with one
                // of the three pixels above 85, which picks up the vertical strokes of bright
                // characters.
                if (Math.Abs(procGray[idx + 1] - procGray[idx - 1]) > 28 &&
                    Math.Max(procGray[idx - 1], Math.Max(procGray[idx], procGray[idx + 1])) > 85)
                    edges[idx] = 1;
            }

        var density = new byte[procW * procH];
        // A pixel joins a blob when at least 5 edge pixels lie in the 13x3 window around it, which
        // joins separate characters into one region.
        for (int y = 1; y < procH - 1; y++)
            for (int x = 6; x < procW - 6; x++)
            {
                int v = 0;
                for (int yy = -1; yy <= 1; yy++)
                    for (int xx = -6; xx <= 6; xx++)
                        v += edges[(y + yy) * procW + (x + xx)];
                if (v >= 5) density[y * procW + x] = 1;
            }

        var visited = new byte[procW * procH];
        // The queues are sized for the whole image, and a pixel is marked before it is queued, so
        // it is queued at most once and can't overflow them.
        var queueX = new int[procW * procH];
        var queueY = new int[procW * procH];
        var boxes = new List<PlateCandidateBox>();
        var neighbors = new[] { (1, 0), (-1, 0), (0, 1), (0, -1) };

        for (int sy = 0; sy < procH; sy++)
            for (int sx = 0; sx < procW; sx++)
            {
                int sidx = sy * procW + sx;
                if (density[sidx] == 0 || visited[sidx] != 0) continue;

                int head = 0, tail = 0;
                queueX[tail] = sx; queueY[tail] = sy; tail++;
                visited[sidx] = 1;

                int minX = sx, maxX = sx, minY = sy, maxY = sy, area = 0;

                while (head < tail)
                {
                    int cx = queueX[head], cy = queueY[head]; head++;
                    area++;
                    if (cx < minX) minX = cx;
                    if (cx > maxX) maxX = cx;
                    if (cy < minY) minY = cy;
                    if (cy > maxY) maxY = cy;

                    for (int n = 0; n < 4; n++)
                    {
                        int nx = cx + neighbors[n].Item1, ny = cy + neighbors[n].Item2;
                        if (nx < 0 || nx >= procW || ny < 0 || ny >= procH) continue;
                        int nidx = ny * procW + nx;
                        if (density[nidx] == 0 || visited[nidx] != 0) continue;
                        visited[nidx] = 1;
                        queueX[tail] = nx; queueY[tail] = ny; tail++;
                    }
                }

                int bW = maxX - minX + 1, bH = maxY - minY + 1;
                double aspect = (double)bW / bH;
                // The size is converted back to frame pixels. The aspect ratio is the same in both
                // spaces because the scale is uniform.
                int outW = (int)Math.Round(bW / procScale), outH = (int)Math.Round(bH / procScale);
                // Boxes must be 34–320 by 14–125 frame pixels, 1.4 to 3.3 times as wide as tall,
                // and at least 28% filled by the blob.
                if (outW < 34 || outW > 320 || outH < 14 || outH > 125 || aspect < 1.4 || aspect > 3.3 ||
                    (double)area / (bW * bH) < 0.28) continue;

                int minLum = 255, maxLum = 0, brightCount = 0, totalPx = 0, edgeCount = 0;
                for (int yy = minY; yy <= maxY; yy++)
                    for (int xx = minX; xx <= maxX; xx++)
                    {
                        totalPx++;
                        byte tv = procGray[yy * procW + xx];
                        if (tv < minLum) minLum = tv;
                        if (tv > maxLum) maxLum = tv;
                        if (tv > 120) brightCount++;
                        if (edges[yy * procW + xx] != 0) edgeCount++;
                    }

                int contrast = maxLum - minLum;
                double bright = (double)brightCount / totalPx, edgeDensity = (double)edgeCount / totalPx;
                // A box must have a contrast of at least 85, a brightest pixel of at least 115, at
                // least 15% of pixels above 120 and at least 6% edge pixels.
                if (contrast < 85 || maxLum < 115 || bright < 0.15 || edgeDensity < 0.06) continue;

                int outerX = (int)Math.Round(laneXAbs + minX / procScale);
                int outerY = (int)Math.Round(laneYAbs + minY / procScale);

                // Without a background, as in forced scans, every box counts as fully moving.
                int motionPct = 100;
                if (gBg != null)
                {
                    // The motion window on the 160x90 grid reaches from half a box width left of
                    // the box origin to 1.5 widths right of it, and from 0.8 heights above to 1.5
                    // heights below.
                    int motionX0 = Math.Max(0, (int)Math.Floor((outerX - outW * 0.5) / img.Width * 160)),
                        motionX1 = Math.Min(159, (int)Math.Ceiling((outerX + outW * 1.5) / img.Width * 160)),
                        motionY0 = Math.Max(0, (int)Math.Floor((outerY - outH * 0.8) / img.Height * 90)),
                        motionY1 = Math.Min(89, (int)Math.Ceiling((outerY + outH * 1.5) / img.Height * 90));
                    int chg = 0, mTot = 0;
                    for (int yy = motionY0; yy <= motionY1; yy++)
                        for (int xx = motionX0; xx <= motionX1; xx++)
                        {
                            mTot++;
                            if (Math.Abs(g1[yy * 160 + xx] - gBg[yy * 160 + xx]) > 22) chg++;
                        }
                    motionPct = mTot > 0 ? (int)Math.Round(chg / (double)mTot * 100.0) : 0;
                }

                // A non-forced box needs at least 10% of its window to differ from the background.
                if (motionPct < 10 && !force) continue;

                // Example: edge density 0.2, brightness 0.5, width 130, motion 100 and contrast
                // 150 give 10 × 2 × 1.5 × 1.5 = 45.
                double scorePoint = Math.Round(edgeDensity * bright * 100.0 * (outW / 65.0) * (0.5 + motionPct / 100.0) * (contrast / 100.0), 2);
                boxes.Add(new PlateCandidateBox(outerX, outerY, outW, outH, motionPct, scorePoint));
            }

        // Only the two highest-scoring boxes go to OCR, which bounds the number of OCR calls per
        // frame.
        return boxes.OrderByDescending(b => b.Score).Take(2).ToList();
    }

    // ==================== Binarización ====================

    private static byte[] PlateOtsuBin(byte[] g, bool invert)
    {
        // Otsu: picks the threshold that maximizes the between-class variance of the histogram,
        // which may be inverted. Values at or below it become 1, the ink. A uniform patch never
        // yields a positive variance, so the threshold stays 128.
        Span<int> hist = stackalloc int[256];
        foreach (var b in g) hist[invert ? 255 - b : b]++;
        double total = 0, sumB = 0, varMax = 0;
        int wB = 0, threshold = 128;
        for (int i = 0; i < 256; i++) total += i * hist[i];

        for (int t = 0; t < 256; t++)
        {
            wB += hist[t]; if (wB == 0) continue;
            int wF = g.Length - wB; if (wF == 0) break;
            sumB += t * hist[t];
            double mB = sumB / wB, mF = (total - sumB) / wF;
            double varBtw = (double)wB * wF * (mB - mF) * (mB - mF);
            if (varBtw > varMax) { varMax = varBtw; threshold = t; }
        }

        var bin = new byte[g.Length];
        for (int i = 0; i < g.Length; i++)
            bin[i] = (byte)((invert ? 255 - g[i] : g[i]) <= threshold ? 1 : 0);
        return bin;
    }

    /// <summary>
    /// Adaptive threshold: a pixel is ink when its value is more than cVal below the mean of its
    /// (2r+1)² window, clipped at the edges. Example: value 100 against a mean of 115 with C = 8 is
    /// ink, because 100 &lt; 107.
    /// </summary>
    private static byte[] PlateAdaptiveBin(byte[] g, int w, int h, int radius, int cVal, bool invert)
    {
        var integral = new int[(w + 1) * (h + 1)];
        for (int y = 0; y < h; y++)
        {
            int rs = 0;
            for (int x = 0; x < w; x++)
            {
                rs += invert ? 255 - g[y * w + x] : g[y * w + x];
                // The integral table has a zero first row and column. Each cell is the cell above
                // plus the running row sum, so any window sum takes four lookups.
                integral[(y + 1) * (w + 1) + (x + 1)] = integral[y * (w + 1) + (x + 1)] + rs;
            }
        }

        var bin = new byte[w * h];
        for (int y = 0; y < h; y++)
        {
            int y1 = Math.Max(0, y - radius), y2 = Math.Min(h - 1, y + radius);
            for (int x = 0; x < w; x++)
            {
                int val = invert ? 255 - g[y * w + x] : g[y * w + x];
                int x1 = Math.Max(0, x - radius), x2 = Math.Min(w - 1, x + radius);
                int area = (y2 - y1 + 1) * (x2 - x1 + 1);
                int sum = integral[(y2 + 1) * (w + 1) + (x2 + 1)] - integral[y1 * (w + 1) + (x2 + 1)]
                        - integral[(y2 + 1) * (w + 1) + x1] + integral[y1 * (w + 1) + x1];
                if (val < (double)sum / area - cVal) bin[y * w + x] = 1;
            }
        }
        return bin;
    }

    /// <summary>
    /// Stretches the patch from its min–max to 0–255. The range is at least 24, so a nearly flat
    /// patch is not stretched across the full scale: with min 60 and max 70, 70 maps to 106.
    /// </summary>
    private static byte[] RenderContrastGrayBgra(byte[] gray, int w, int h)
    {
        int min = 255, max = 0;
        foreach (var b in gray) { if (b < min) min = b; if (b > max) max = b; }
        int range = Math.Max(24, max - min);
        var bgra = new byte[w * h * 4];
        for (int i = 0; i < gray.Length; i++)
        {
            byte v = (byte)Math.Clamp((gray[i] - min) * 255 / range, 0, 255);
            bgra[i * 4] = v; bgra[i * 4 + 1] = v; bgra[i * 4 + 2] = v; bgra[i * 4 + 3] = 255;
        }
        return bgra;
    }

    /// <summary>
    /// Ink pixels are drawn black on an opaque white canvas with pad pixels on every side; a
    /// 348x135 patch with pad 20 becomes 388x175.
    /// </summary>
    private static byte[] BinaryToPaddedBgra(byte[] bin, int w, int h, int pad, out int outW, out int outH)
    {
        outW = w + pad * 2; outH = h + pad * 2;
        var bgra = new byte[outW * outH * 4];
        Array.Fill(bgra, (byte)255); // Blanco
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (bin[y * w + x] != 0)
                {
                    int idx = ((y + pad) * outW + (x + pad)) * 4;
                    bgra[idx] = bgra[idx + 1] = bgra[idx + 2] = 0; bgra[idx + 3] = 255;
                }
        return bgra;
    }

    /// <summary>
    /// Writes the original JPEG bytes unchanged and overwrites any file of the same name.
    /// </summary>
    private string SaveFullFrame(byte[] jpegBytes, string fileName)
    {
        var path = Path.Combine(_store.CapturesPlatesDir, fileName);
        File.WriteAllBytes(path, jpegBytes);
        return path;
    }

    /// <summary>
    /// Cancels the loop without awaiting it; StopAsync is the path that waits for the loop to
    /// finish.
    /// </summary>
    public void Dispose()
    {
        _loopCts?.Cancel();
        _ocrGate.Dispose();
    }

    /// <summary>
    /// Motion state for one camera: both buffers are 160x90 = 14,400 bytes. CalmCount counts the
    /// scans that update the background.
    /// </summary>
    private sealed class AlprCamState
    {
        public byte[]? BgGray;
        public byte[]? PrevGray;
        public int CalmCount;
    }
}
