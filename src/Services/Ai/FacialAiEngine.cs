using System.Collections.Concurrent;
using System.Media;
using TensorPrimitives = System.Numerics.Tensors.TensorPrimitives;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using PriraLix.Models;
using PriraLix.Services.Data;

namespace PriraLix.Services.Ai;

public class FacialAiEngine : IDisposable
{
    // Model files, read from AppContext.BaseDirectory/models; they are not shipped with the build.
    private const string ModelsFolder = "models";
    private const string YunetModelFile = "face_detection_yunet_2023mar.onnx";
    private const string ArcFaceModelFile = "arcface_w600k_r50.onnx";
    private const string Pa100kModelFile = "pa100k_person_attributes.onnx";

    // YuNet's three heads; the 2023mar export names its outputs cls_8, obj_8, bbox_8, kps_8, ...
    private static readonly int[] YunetStrides = { 8, 16, 32 };
    // Boxes overlapping a stronger one by more than this IoU are the same face (OpenCV's default).
    private const double NmsIouThreshold = 0.3;
    // Candidate score for the scan's detector pass; the stricter quality minimum applies after NMS.
    private const double ScanScoreThreshold = 0.5;
    // The minima of TrackingAndGroupingService.EvaluateFaceQuality, so reported faces pass them.
    private const double MinFaceSizePx = 44;
    private const double MinDetectorScore = 0.55;
    // Only the largest faces of a frame are embedded, which bounds the ArcFace runs per scan.
    private const int MaxFacesPerScan = 6;

    // Unrelated faces score about 0.0-0.3 under ArcFace, so 0.50 is a clear match (the self-test
    // calls 0.65 sure); the 0.06 margin over the next person keeps look-alike ties unidentified.
    private const double IdentifyMinCosine = 0.50;
    private const double IdentifyMinMargin = 0.06;
    // Unknown faces within this cosine of a recent unknown share its cluster key.
    private const double UnknownClusterMinCosine = 0.50;
    // Matches the 20-minute span TrackingAndGroupingService allows an unknown cluster.
    private static readonly TimeSpan UnknownClusterWindow = TimeSpan.FromMinutes(20);
    // Caps the remembered unknown embeddings so a crowded scene cannot grow the list without bound.
    private const int UnknownClusterCap = 300;
    // One person on one camera is reported at most this often, unless the scan is forced.
    private static readonly TimeSpan ReportCooldown = TimeSpan.FromSeconds(20);

    // ArcFace's 112x112 five-point template: eyes, nose tip, mouth corners.
    private static readonly double[][] ArcFaceTemplate =
    {
        new[] { 38.2946, 51.6963 }, new[] { 73.5318, 51.5014 }, new[] { 56.0252, 71.7366 },
        new[] { 41.5493, 92.3655 }, new[] { 70.7299, 92.2041 }
    };

    private readonly CameraCatalogService _catalog;
    private readonly Camera.AxisVapixClient _vapix;
    private readonly BiometricBankService _bank;
    private readonly LocalDataStore _store;
    // One ONNX call at a time across the worker and manual scans; loading also holds it, so a
    // session is never replaced or freed while it runs.
    private readonly SemaphoreSlim _onnxGate = new(1, 1);

    private readonly ConcurrentDictionary<string, CameraTelemetry> _telemetry = new();
    // Last report per camera and person (ElemId, or cluster key for unknowns), for the cooldown.
    private readonly ConcurrentDictionary<string, DateTimeOffset> _lastReported = new();
    private readonly List<UnknownSample> _unknowns = new();

    public event EventHandler<RecognitionEvent>? FaceDetected;

    public bool IsRunning { get; private set; }
    public string ActiveProvider { get; private set; } = "Sin cargar";

    // Set from AppSettings by AppCoordinator.
    public bool SoundAlertsEnabled { get; set; } = true;
    public int ScanIntervalMs { get; set; } = 900;

    private InferenceSession? _yunet;
    private InferenceSession? _arcFace;
    private InferenceSession? _pa100k;
    private string _yunetInput = "";
    private int _yunetFixedW, _yunetFixedH; // 0 when the model takes any size
    // Defaults to DirectML, as AppSettings.UseDirectMlGpu does; StartAsync sets the user's choice.
    private bool _preferDirectMl = true;
    private bool? _sessionsWantDirectMl;
    private bool _anyCpuSession;
    private bool _directMlUnavailable;
    private bool _disposed;

    private CancellationTokenSource? _loopCts;
    private Task? _loopTask;

    private bool ModelsReady => _yunet != null && _arcFace != null;

    public FacialAiEngine(CameraCatalogService catalog, Camera.AxisVapixClient vapix, BiometricBankService bank, LocalDataStore store)
    {
        _catalog = catalog;
        _vapix = vapix;
        _bank = bank;
        _store = store;

        foreach (var cam in _catalog.FacialCameras)
            _telemetry[cam.Id] = NewTelemetry(cam);
    }

    private static CameraTelemetry NewTelemetry(CameraInfo cam) => new()
    {
        CameraId = cam.Id,
        Role = "Facial",
        Ip = cam.Ip,
        Caseta = cam.Zone,
        Enabled = cam.IsFacialEnabled
    };

    public IReadOnlyList<CameraTelemetry> GetTelemetrySnapshot()
        => _telemetry.Values.OrderBy(t => t.CameraId).ToList();

    // ==================== Models ====================

    public Task<bool> InitializeModelsAsync(bool includePa100k = false) => Task.Run(async () =>
    {
        if (_disposed) return false;
        try { await _onnxGate.WaitAsync(); }
        catch (ObjectDisposedException) { return false; }
        try { return LoadModels(includePa100k); }
        catch (Exception ex)
        {
            ActiveProvider = "CPU (error: " + ex.Message + ")";
            return false;
        }
        finally { _onnxGate.Release(); }
    });

    private bool LoadModels(bool includePa100k)
    {
        // Once DirectML proved missing, a DirectML request is a CPU one, so it forces no reload.
        bool wantDml = _preferDirectMl && !_directMlUnavailable;
        // Loaded sessions are kept unless the provider choice changed since they were built.
        if (_sessionsWantDirectMl != wantDml) DisposeSessions();
        _sessionsWantDirectMl = wantDml;

        string? failure = null;
        if (_yunet == null)
        {
            _yunet = TryCreateSession(YunetModelFile, wantDml, ref failure);
            if (_yunet != null)
            {
                var (name, meta) = _yunet.InputMetadata.First();
                _yunetInput = name;
                var dims = meta.Dimensions;
                // A -1 (dynamic or symbolic) height or width means any size padded to 32 fits.
                bool isFixed = dims.Length == 4 && dims[2] > 0 && dims[3] > 0;
                _yunetFixedH = isFixed ? dims[2] : 0;
                _yunetFixedW = isFixed ? dims[3] : 0;
            }
        }
        _arcFace ??= TryCreateSession(ArcFaceModelFile, wantDml, ref failure);
        if (includePa100k) _pa100k ??= TryCreateSession(Pa100kModelFile, wantDml, ref failure);

        bool anyLoaded = _yunet != null || _arcFace != null || _pa100k != null;
        string provider = anyLoaded && !_anyCpuSession ? "DirectML GPU" : "CPU";
        ActiveProvider = failure == null ? provider : $"{provider} ({failure})";
        return ModelsReady && (!includePa100k || _pa100k != null);
    }

    private InferenceSession? TryCreateSession(string file, bool wantDml, ref string? failure)
    {
        string path = Path.Combine(AppContext.BaseDirectory, ModelsFolder, file);
        if (!File.Exists(path))
        {
            failure ??= "falta " + file;
            return null;
        }

        if (wantDml && !_directMlUnavailable)
        {
            // The CPU build of ONNX Runtime lacks the DirectML provider and throws here; that is
            // remembered so later models go straight to the CPU.
            using var dmlOpts = new SessionOptions { EnableMemoryPattern = false, ExecutionMode = ExecutionMode.ORT_SEQUENTIAL };
            bool appended;
            try { dmlOpts.AppendExecutionProvider_DML(0); appended = true; }
            catch { _directMlUnavailable = true; appended = false; }
            if (appended)
            {
                try { return new InferenceSession(path, dmlOpts); }
                catch { } // a model DirectML cannot run still loads on the CPU below
            }
        }

        try
        {
            using var cpuOpts = new SessionOptions();
            var session = new InferenceSession(path, cpuOpts);
            _anyCpuSession = true;
            return session;
        }
        catch (Exception ex)
        {
            failure ??= $"no se pudo cargar {file}: {ex.Message}";
            return null;
        }
    }

    private void DisposeSessions()
    {
        _yunet?.Dispose(); _yunet = null;
        _arcFace?.Dispose(); _arcFace = null;
        _pa100k?.Dispose(); _pa100k = null;
        _anyCpuSession = false;
    }

    // ==================== Worker ====================

    public async Task StartAsync(bool useDirectMl)
    {
        if (IsRunning) return;
        _preferDirectMl = useDirectMl;
        if (!await InitializeModelsAsync()) return;
        IsRunning = true;
        _loopCts = new CancellationTokenSource();
        var token = _loopCts.Token;
        _loopTask = Task.Run(() => WorkerLoopAsync(token));
    }

    public async Task StopAsync()
    {
        // Cancel and await the loop before disposing, so it never reads a disposed token source.
        IsRunning = false;
        // The source is kept in a local, so a StartAsync made while the old loop is awaited keeps
        // its own new source.
        var cts = _loopCts;
        if (cts != null)
        {
            try { cts.Cancel(); } catch { }
            if (_loopTask != null)
            {
                try { await _loopTask; } catch { }
            }
            cts.Dispose();
            if (_loopCts == cts) _loopCts = null;
        }
    }

    private async Task WorkerLoopAsync(CancellationToken ct)
    {
        int idx = 0;
        while (!ct.IsCancellationRequested)
        {
            var cams = _catalog.FacialCameras;
            if (cams.Count == 0)
            {
                await Task.Delay(1500, ct);
                continue;
            }

            // The modulo keeps the round robin valid when the camera list shrinks.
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
                // Each camera is revisited about every ScanIntervalMs, with at least 200 ms
                // between scans.
                await Task.Delay(Math.Max(200, ScanIntervalMs / Math.Max(1, cams.Count)), ct);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    public async Task<RecognitionEvent?> AnalyzeCameraNowAsync(string camId, bool force = true)
    {
        await InitializeModelsAsync();
        var cam = _catalog.ResolveCamera(camId);
        return await AnalyzeCameraAsync(cam, force, CancellationToken.None);
    }

    private async Task<RecognitionEvent?> AnalyzeCameraAsync(CameraInfo cam, bool force, CancellationToken ct)
    {
        if (!ModelsReady || string.IsNullOrWhiteSpace(cam.Ip)) return null;

        if (_vapix.IsCameraOmitted(cam.Id, force))
        {
            if (_telemetry.TryGetValue(cam.Id, out var t)) t.Status = "DOWN";
            return null;
        }

        var tel = _telemetry.GetOrAdd(cam.Id, _ => NewTelemetry(cam));
        var t0 = DateTimeOffset.UtcNow;

        byte[] frameBytes;
        DecodedBgraFrame frame;
        try
        {
            frameBytes = await _vapix.FetchSnapshotAsync(cam, "1920x1080", 20, 4500, !force, ct);
            frame = ImageProcessingUtils.DecodeJpegBgra(frameBytes);
            tel.FramesScanned++;
            tel.LastLatencyMs = (long)(DateTimeOffset.UtcNow - t0).TotalMilliseconds;
            tel.LastSuccessAt = DateTimeOffset.UtcNow;
            tel.Status = "ONLINE";
            tel.LastError = "";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            tel.ErrorsCount++;
            tel.LastError = ex.Message;
            tel.Status = _vapix.IsCameraOmitted(cam.Id, false) ? "DOWN" : "FALLA";
            return null;
        }

        var (faces, sharpness) = await DetectYunetFacesAsync(frame, true, ScanScoreThreshold, cam.FacialRoi, true);
        if (faces.Count == 0) return null;

        var order = Enumerable.Range(0, faces.Count)
            .OrderByDescending(i => faces[i].Size)
            .Take(MaxFacesPerScan)
            .ToList();

        var validEvents = new List<RecognitionEvent>();
        string? frameCapturePath = null;

        foreach (int fi in order)
        {
            ct.ThrowIfCancellationRequested();
            var face = faces[fi];
            var embedding = await ComputeArcFaceEmbeddingAlignedAsync(frame, face.Landmarks, true);
            if (embedding == null) continue;

            var (best, bestCos, gap, _) = _bank.MatchQueries(new[] { embedding });
            bool identified = best != null && bestCos >= IdentifyMinCosine && gap >= IdentifyMinMargin;
            var now = DateTimeOffset.Now;

            string? clusterKey = null;
            double? clusterSim = null;
            if (!identified) (clusterKey, clusterSim) = AssignUnknownCluster(embedding, now);

            string personRef = identified ? (string.IsNullOrWhiteSpace(best!.Id) ? "name:" + best.Nombre : best.Id) : clusterKey!;
            if (!force && IsInCooldown(cam.Id + "|" + personRef, now)) continue;

            var id = $"det_{cam.Numero}_{now.ToUnixTimeMilliseconds()}_{Guid.NewGuid().ToString("N")[..4]}";

            // The full frame is written once per scan and shared by every event from it.
            frameCapturePath ??= SaveFullFrame(frameBytes, $"frame_{cam.Numero}_{now.ToUnixTimeMilliseconds()}.jpg");

            // The thumbnail adds 30% of the box on each side, so it shows the whole head.
            var thumbPath = Path.Combine(_store.CapturesFacesDir, id + "_thumb.jpg");
            ImageProcessingUtils.SaveCropJpeg(frame,
                (int)Math.Round(face.X - face.W * 0.3), (int)Math.Round(face.Y - face.H * 0.3),
                (int)Math.Round(face.W * 1.6), (int)Math.Round(face.H * 1.6), 256, thumbPath, 90);

            var cand = identified ? best : null;
            var evt = new RecognitionEvent
            {
                Id = id,
                Kind = RecognitionKind.Face,
                Timestamp = now,
                CameraId = cam.Id,
                CameraNumero = cam.Numero,
                CameraNombre = cam.Nombre,
                Caseta = cam.Zone,
                Ip = cam.Ip,
                Identified = identified,
                Label = cand?.Nombre ?? "Desconocido",
                SubLabel = cand?.Puesto ?? "Persona no identificada",
                ElemId = cand?.Id,
                Socio = cand?.Socio ?? "",
                Puesto = cand?.Puesto ?? "",
                Area = cand?.Area ?? "",
                Negocio = cand?.Negocio ?? "",
                TipoPersona = cand?.TipoPersona ?? "",
                RefPhotoPath = cand?.RefPhotoPath,
                UnknownClusterKey = clusterKey,
                UnknownClusterSim = clusterSim,
                // Score is the detector's confidence, which EvaluateFaceQuality reads as such.
                Score = Math.Round(face.Score * 100, 1),
                // An empty bank reports -1; it is stored as 0 so no negative similarity is shown.
                Cosine = Math.Round(Math.Max(0, bestCos), 4),
                Margin = Math.Round(Math.Max(0, gap), 4),
                Sharpness = Math.Round(fi < sharpness.Count ? sharpness[fi] : 0, 1),
                FaceSizePx = Math.Round(face.Size),
                CapturePath = frameCapturePath,
                ThumbPath = thumbPath,
                BboxLeftPct = Math.Round(face.X / frame.Width * 100, 2),
                BboxTopPct = Math.Round(face.Y / frame.Height * 100, 2),
                BboxWidthPct = Math.Round(face.W / frame.Width * 100, 2),
                BboxHeightPct = Math.Round(face.H / frame.Height * 100, 2),
                FrameWidth = frame.Width,
                FrameHeight = frame.Height,
                Engine = $"YuNet + ArcFace {ActiveProvider} ({cam.Id})",
                Embedding512 = embedding
            };

            _store.SaveDetection(evt);
            tel.DetectionsCount++;
            validEvents.Add(evt);

            if (SoundAlertsEnabled)
            {
                try { SystemSounds.Exclamation.Play(); } catch { }
            }
            FaceDetected?.Invoke(this, evt);
        }

        return validEvents.FirstOrDefault();
    }

    private bool IsInCooldown(string key, DateTimeOffset now)
    {
        if (_lastReported.TryGetValue(key, out var last) && now - last < ReportCooldown) return true;
        _lastReported[key] = now;
        // Expired entries are dropped now and then, since every new unknown cluster adds a key.
        if (_lastReported.Count > 500)
            foreach (var kv in _lastReported.Where(kv => now - kv.Value >= ReportCooldown).ToList())
                _lastReported.TryRemove(kv.Key, out _);
        return false;
    }

    /// <summary>
    /// Joins the most similar recent unknown (its cosine is the similarity) or starts a new
    /// cluster, whose similarity is null because nothing was compared. The embedding is then
    /// remembered either way, so a cluster follows a face as it turns.
    /// </summary>
    private (string Key, double? Sim) AssignUnknownCluster(float[] embedding, DateTimeOffset now)
    {
        lock (_unknowns)
        {
            _unknowns.RemoveAll(u => now - u.SeenAt > UnknownClusterWindow);

            UnknownSample? bestSample = null;
            double bestCos = UnknownClusterMinCosine;
            foreach (var u in _unknowns)
            {
                double cos = TensorPrimitives.Dot(embedding.AsSpan(), u.Embedding.AsSpan());
                if (cos >= bestCos) { bestCos = cos; bestSample = u; }
            }

            string key = bestSample?.Key ?? "unk_bio_" + Guid.NewGuid().ToString("N")[..8];
            double? sim = bestSample != null ? Math.Round(bestCos, 4) : null;

            _unknowns.Add(new UnknownSample(key, embedding, now));
            if (_unknowns.Count > UnknownClusterCap) _unknowns.RemoveAt(0);
            return (key, sim);
        }
    }

    // ==================== YuNet ====================

    /// <summary>
    /// Faces in the frame, or in the ROI part of it, strongest first, in frame pixels.
    /// applyQualityMinima drops faces under 44 px or a 0.55 score; measureSharpness fills the
    /// second list with each face's Laplacian variance, aligned with the first (else empty).
    /// </summary>
    public Task<(List<YunetFaceBox> Faces, List<double> Sharpness)> DetectYunetFacesAsync(
        DecodedBgraFrame frame, bool applyQualityMinima, double scoreThreshold, RoiRect? roi, bool measureSharpness)
        => Task.Run(async () =>
        {
            var faces = new List<YunetFaceBox>();
            var sharpness = new List<double>();
            if (_disposed || _yunet == null) return (faces, sharpness);

            // ROI fractions to a pixel rectangle; a missing or empty ROI means the whole frame.
            int rx = 0, ry = 0, rw = frame.Width, rh = frame.Height;
            if (roi != null && roi.XMaxPct > roi.XMinPct && roi.YMaxPct > roi.YMinPct)
            {
                rx = Math.Clamp((int)Math.Floor(roi.XMinPct * frame.Width), 0, frame.Width - 1);
                ry = Math.Clamp((int)Math.Floor(roi.YMinPct * frame.Height), 0, frame.Height - 1);
                rw = Math.Clamp((int)Math.Ceiling(roi.XMaxPct * frame.Width), rx + 1, frame.Width) - rx;
                rh = Math.Clamp((int)Math.Ceiling(roi.YMaxPct * frame.Height), ry + 1, frame.Height) - ry;
            }
            if (rw < 16 || rh < 16) return (faces, sharpness);

            Dictionary<string, float[]> outputs;
            int inW, inH;
            double sx, sy;
            await _onnxGate.WaitAsync();
            try
            {
                var session = _yunet;
                if (session == null) return (faces, sharpness);

                byte[] src;
                int srcW, srcH, srcStride, ox, oy;
                if (_yunetFixedW > 0)
                {
                    // Letterbox: scale to fit and pad right and bottom, so a point maps back by
                    // the scale alone.
                    inW = _yunetFixedW; inH = _yunetFixedH;
                    double scale = Math.Min((double)inW / rw, (double)inH / rh);
                    srcW = Math.Clamp((int)Math.Round(rw * scale), 1, inW);
                    srcH = Math.Clamp((int)Math.Round(rh * scale), 1, inH);
                    src = ImageProcessingUtils.ResizeBilinearBgra(frame, rx, ry, rw, rh, srcW, srcH);
                    srcStride = srcW * 4; ox = 0; oy = 0;
                }
                else
                {
                    // Full resolution, padded to multiples of 32 so every stride divides the size.
                    inW = (rw + 31) / 32 * 32; inH = (rh + 31) / 32 * 32;
                    srcW = rw; srcH = rh;
                    src = frame.Pixels;
                    srcStride = frame.Width * 4; ox = rx; oy = ry;
                }
                sx = (double)srcW / rw; sy = (double)srcH / rh;

                // NCHW BGR, raw 0..255 as OpenCV's FaceDetectorYN feeds it.
                var input = new DenseTensor<float>(new[] { 1, 3, inH, inW });
                var buf = input.Buffer.Span;
                int plane = inW * inH;
                for (int y = 0; y < srcH; y++)
                    for (int x = 0; x < srcW; x++)
                    {
                        int i = (oy + y) * srcStride + (ox + x) * 4, o = y * inW + x;
                        buf[o] = src[i];
                        buf[plane + o] = src[i + 1];
                        buf[2 * plane + o] = src[i + 2];
                    }

                using var results = session.Run(new[] { NamedOnnxValue.CreateFromTensor(_yunetInput, input) });
                outputs = results.ToDictionary(r => r.Name, r => ToArray(r.AsTensor<float>()));
            }
            finally { _onnxGate.Release(); }

            foreach (var f in Nms(DecodeYunet(outputs, inW, inH, scoreThreshold), NmsIouThreshold))
            {
                // Undo the letterbox scale and the ROI offset, then clamp the box to the frame.
                double x1 = Math.Clamp(rx + f.X1 / sx, 0, frame.Width), y1 = Math.Clamp(ry + f.Y1 / sy, 0, frame.Height);
                double x2 = Math.Clamp(rx + f.X2 / sx, 0, frame.Width), y2 = Math.Clamp(ry + f.Y2 / sy, 0, frame.Height);
                double w = x2 - x1, h = y2 - y1, size = Math.Max(w, h);
                if (w < 1 || h < 1) continue;
                if (applyQualityMinima && (size < MinFaceSizePx || f.Score < MinDetectorScore)) continue;

                var landmarks = new double[5][];
                for (int k = 0; k < 5; k++)
                    landmarks[k] = new[] { rx + f.Kps[2 * k] / sx, ry + f.Kps[2 * k + 1] / sy };

                faces.Add(new YunetFaceBox(x1, y1, x2, y2, x1, y1, w, h, size, f.Score, landmarks,
                    x1 / frame.Width, y1 / frame.Height, size / frame.Width));
                if (measureSharpness)
                    sharpness.Add(ImageProcessingUtils.LaplacianVariance(frame,
                        (int)Math.Round(x1), (int)Math.Round(y1), (int)Math.Round(w), (int)Math.Round(h)));
            }
            return (faces, sharpness);
        });

    private static float[] ToArray(Tensor<float> t)
        => t is DenseTensor<float> d ? d.Buffer.ToArray() : t.ToArray();

    /// <summary>
    /// Per-cell decoding of the cls/obj/bbox/kps outputs of each stride, in input pixels. A
    /// stride whose outputs are missing or short is skipped.
    /// </summary>
    private static List<RawFace> DecodeYunet(IReadOnlyDictionary<string, float[]> outs, int inW, int inH, double threshold)
    {
        var list = new List<RawFace>();
        foreach (int s in YunetStrides)
        {
            if (!outs.TryGetValue($"cls_{s}", out var cls) || !outs.TryGetValue($"obj_{s}", out var obj) ||
                !outs.TryGetValue($"bbox_{s}", out var bbox) || !outs.TryGetValue($"kps_{s}", out var kps)) continue;
            int cols = inW / s, rows = inH / s, n = cols * rows;
            if (cls.Length < n || obj.Length < n || bbox.Length < n * 4 || kps.Length < n * 10) continue;

            for (int i = 0; i < n; i++)
            {
                double score = Math.Sqrt(Math.Clamp(cls[i], 0f, 1f) * Math.Clamp(obj[i], 0f, 1f));
                if (score < threshold) continue;
                int row = i / cols, col = i % cols;
                double cx = (col + bbox[i * 4]) * s, cy = (row + bbox[i * 4 + 1]) * s;
                double w = Math.Exp(bbox[i * 4 + 2]) * s, h = Math.Exp(bbox[i * 4 + 3]) * s;
                var pts = new double[10];
                for (int k = 0; k < 5; k++)
                {
                    pts[2 * k] = (col + kps[i * 10 + 2 * k]) * s;
                    pts[2 * k + 1] = (row + kps[i * 10 + 2 * k + 1]) * s;
                }
                list.Add(new RawFace(cx - w / 2, cy - h / 2, cx + w / 2, cy + h / 2, score, pts));
            }
        }
        return list;
    }

    private static List<RawFace> Nms(List<RawFace> boxes, double iouThreshold)
    {
        var kept = new List<RawFace>();
        foreach (var b in boxes.OrderByDescending(b => b.Score))
        {
            bool overlaps = false;
            foreach (var k in kept)
            {
                double iw = Math.Min(b.X2, k.X2) - Math.Max(b.X1, k.X1);
                double ih = Math.Min(b.Y2, k.Y2) - Math.Max(b.Y1, k.Y1);
                if (iw <= 0 || ih <= 0) continue;
                double inter = iw * ih;
                double union = (b.X2 - b.X1) * (b.Y2 - b.Y1) + (k.X2 - k.X1) * (k.Y2 - k.Y1) - inter;
                if (union > 0 && inter / union > iouThreshold) { overlaps = true; break; }
            }
            if (!overlaps) kept.Add(b);
        }
        return kept;
    }

    // ==================== ArcFace ====================

    /// <summary>
    /// The 512-float L2-normalised ArcFace embedding of the face whose five landmarks are given,
    /// or null when the model is not ready. flipAugment also embeds the mirrored face and
    /// averages both, which steadies the vector for turned heads.
    /// </summary>
    public Task<float[]?> ComputeArcFaceEmbeddingAlignedAsync(DecodedBgraFrame frame, double[][] landmarks, bool flipAugment)
        => Task.Run<float[]?>(async () =>
        {
            if (_disposed || _arcFace == null) return null;
            if (landmarks == null || landmarks.Length < 5 || landmarks.Any(p => p == null || p.Length < 2)) return null;

            var m = ImageProcessingUtils.EstimateSimilarityTransform(landmarks, ArcFaceTemplate);
            var aligned = ImageProcessingUtils.WarpSimilarityBgra(frame, m, 112, 112);

            float[]? emb;
            await _onnxGate.WaitAsync();
            try
            {
                var session = _arcFace;
                if (session == null) return null;
                emb = RunArcFace(session, aligned, false);
                if (emb != null && flipAugment)
                {
                    var mirrored = RunArcFace(session, aligned, true);
                    if (mirrored != null) TensorPrimitives.Add(emb, mirrored, emb);
                }
            }
            finally { _onnxGate.Release(); }

            if (emb == null) return null;
            float norm = TensorPrimitives.Norm(emb);
            if (norm <= 1e-6f) return null;
            TensorPrimitives.Divide(emb, norm, emb);
            return emb;
        });

    private static float[]? RunArcFace(InferenceSession session, byte[] alignedBgra, bool mirror)
    {
        // NCHW RGB scaled to -1..1, as the model was trained.
        var input = new DenseTensor<float>(new[] { 1, 3, 112, 112 });
        var buf = input.Buffer.Span;
        const int plane = 112 * 112;
        for (int y = 0; y < 112; y++)
            for (int x = 0; x < 112; x++)
            {
                int i = (y * 112 + (mirror ? 111 - x : x)) * 4, o = y * 112 + x;
                buf[o] = (alignedBgra[i + 2] - 127.5f) / 127.5f;
                buf[plane + o] = (alignedBgra[i + 1] - 127.5f) / 127.5f;
                buf[2 * plane + o] = (alignedBgra[i] - 127.5f) / 127.5f;
            }

        string inputName = session.InputMetadata.Keys.First();
        using var results = session.Run(new[] { NamedOnnxValue.CreateFromTensor(inputName, input) });
        var output = ToArray(results.First().AsTensor<float>());
        return output.Length == 512 ? output : null;
    }

    // ==================== Storage ====================

    private string SaveFullFrame(byte[] jpegBytes, string fileName)
    {
        var path = Path.Combine(_store.CapturesFacesDir, fileName);
        File.WriteAllBytes(path, jpegBytes);
        return path;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _loopCts?.Cancel();
        // Sessions are freed only once no inference holds the gate, since freeing one mid-run
        // would crash in native code.
        if (_onnxGate.Wait(3000))
        {
            DisposeSessions();
            _onnxGate.Dispose();
        }
    }

    private sealed record UnknownSample(string Key, float[] Embedding, DateTimeOffset SeenAt);

    private sealed record RawFace(double X1, double Y1, double X2, double Y2, double Score, double[] Kps);
}
