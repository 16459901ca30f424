/*
 * Data types shared across the app: catalogue cameras with fixed JSON names, recognition events
 * for faces and plates, settings, per-camera telemetry, grouped face sessions, subject tracks and
 * face-quality results. Most are plain mutable property bags. Their computed members derive
 * display text from the stored values, and timestamps are shown in the machine's local time.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PriraLix.Models
{
    /// <summary>
    /// The JsonPropertyName attributes fix the file's field names, so renaming a property does not
    /// change the catalogue format. Fields missing from the file keep the defaults below.
    /// </summary>
    public class CameraInfo
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("nombre")]
        public string Nombre { get; set; } = string.Empty;

        [JsonPropertyName("zone")]
        public string Zone { get; set; } = string.Empty;

        [JsonPropertyName("area")]
        public string Area { get; set; } = string.Empty;

        [JsonPropertyName("ip")]
        public string Ip { get; set; } = string.Empty;

        [JsonPropertyName("predio")]
        public string Predio { get; set; } = "Sitio Principal";

        [JsonPropertyName("servidor")]
        public string Servidor { get; set; } = "cctv-server01.example";

        [JsonPropertyName("fabricante")]
        public string Fabricante { get; set; } = "Axis";

        [JsonPropertyName("modelo")]
        public string Modelo { get; set; } = "AXIS";

        [JsonPropertyName("estatus")]
        public string Estatus { get; set; } = "Operando";

        [JsonPropertyName("rtspUrl")]
        public string RtspUrl { get; set; } = string.Empty;

        [JsonPropertyName("usuario")]
        public string Usuario { get; set; } = "admin";

        [JsonPropertyName("password")]
        public string Password { get; set; } = "CHANGE_ME";

        [JsonPropertyName("carril")]
        public string Carril { get; set; } = string.Empty;

        [JsonPropertyName("sentido")]
        public string Sentido { get; set; } = string.Empty;

        [JsonPropertyName("numero")]
        public int Numero { get; set; } = 0;

        [JsonPropertyName("isFacialEnabled")]
        public bool IsFacialEnabled { get; set; } = false;

        [JsonPropertyName("isAlprEnabled")]
        public bool IsAlprEnabled { get; set; } = false;

        [JsonPropertyName("facialRoi")]
        public RoiRect? FacialRoi { get; set; }

        [JsonPropertyName("alprRoi")]
        public RoiRect? AlprRoi { get; set; }

        [JsonPropertyName("customStreamUrl")]
        public string? CustomStreamUrl { get; set; }

        /// <summary>
        /// Marked JsonIgnore, so it is never written to the file. With Id "C1", an empty Zone and
        /// Nombre "Lobby" it gives "C1 • Lobby".
        /// </summary>
        [JsonIgnore]
        public string DisplayTitle => $"{Id} • {(string.IsNullOrWhiteSpace(Zone) ? Nombre : Zone)}";
    }

    public enum RecognitionKind
    {
        Face,
        Plate
    }

    /// <summary>
    /// Region of interest as fractions of the frame (0..1); the engines multiply by the frame
    /// size. JSON names match the camelCase of the catalogue file.
    /// </summary>
    public class RoiRect
    {
        [JsonPropertyName("xMinPct")]
        public double XMinPct { get; set; }

        /// <summary>
        /// The defaults make an unset rectangle cover the whole frame, 0 to 1 on both axes. Nothing
        /// here checks that the minimum stays below the maximum.
        /// </summary>
        [JsonPropertyName("xMaxPct")]
        public double XMaxPct { get; set; } = 1.0;

        [JsonPropertyName("yMinPct")]
        public double YMinPct { get; set; }

        [JsonPropertyName("yMaxPct")]
        public double YMaxPct { get; set; } = 1.0;
    }

    /// <summary>
    /// One detection. Face fields and plate fields sit side by side on the same class, and Kind
    /// tells which wording the UI uses.
    /// </summary>
    public class RecognitionEvent
    {
        public string Id { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to the local time at construction, so an event built without a timestamp counts
        /// as happening now.
        /// </summary>
        public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.Now;
        public string CameraId { get; set; } = string.Empty;
        public string CameraNombre { get; set; } = string.Empty;
        public string Caseta { get; set; } = string.Empty;
        public string Ip { get; set; } = string.Empty;
        public RecognitionKind Kind { get; set; }
        public int CameraNumero { get; set; }

        public bool Identified { get; set; }
        public string? ElemId { get; set; }
        public string Socio { get; set; }
        public string Puesto { get; set; }
        public string Area { get; set; }
        public string Negocio { get; set; }
        public string TipoPersona { get; set; }

        public string Placa { get; set; }
        public string Propietario { get; set; }
        public string Marca { get; set; }
        public string Modelo { get; set; }
        public string Color { get; set; }
        public string Folio { get; set; }

        public double Score { get; set; }
        public double Cosine { get; set; }
        public double Margin { get; set; }
        public double Sharpness { get; set; }
        public double FaceSizePx { get; set; }

        public string Label { get; set; } = string.Empty;
        public string SubLabel { get; set; } = string.Empty;
        public string? UnknownClusterKey { get; set; }
        public double? UnknownClusterSim { get; set; }
        public string PersonKey { get; set; }

        public string CapturePath { get; set; }
        public string ThumbPath { get; set; }
        public string? RefPhotoPath { get; set; }

        public int FrameWidth { get; set; } = 1920;
        public int FrameHeight { get; set; } = 1080;
        public string Engine { get; set; } = string.Empty;

        public double BboxLeftPct { get; set; }
        public double BboxTopPct { get; set; }
        public double BboxWidthPct { get; set; }
        public double BboxHeightPct { get; set; }

        public bool ManualIdentification { get; set; }
        public bool Discarded { get; set; }

        public float[]? Embedding512 { get; set; }

        /// <summary>
        /// All three convert to the machine's local zone and use a 24-hour clock.
        /// </summary>
        public string HoraFormatted => Timestamp.ToLocalTime().ToString("HH:mm:ss");
        public string FechaFormatted => Timestamp.ToLocalTime().ToString("yyyy-MM-dd");
        public string ShortDateTime => Timestamp.ToLocalTime().ToString("dd/MM HH:mm");
    }

    /// <summary>
    /// PreferMjpegStream is passed straight to StreamHub.Subscribe by each tile. FitMode "contain"
    /// matches BindCamera's default, and "cover" switches tiles to filling and cropping.
    /// </summary>
    public class AppSettings
    {
        public string Theme { get; set; } = "dark";
        public int MaxLiveSlots { get; set; } = 4;
        public int SlotTtlMinutes { get; set; } = 10;
        public string FitMode { get; set; } = "contain";
        public bool SoundAlerts { get; set; } = true;
        public string? ExternalBancoDir { get; set; }
        public string DefaultCameraUser { get; set; } = "admin";
        public string DefaultCameraPassword { get; set; } = "CHANGE_ME";
        public bool PreferMjpegStream { get; set; } = true;
        public int FacialScanIntervalMs { get; set; } = 900;
        public int AlprScanIntervalMs { get; set; } = 850;
        public bool UseDirectMlGpu { get; set; } = true;
        public bool AutoStartAiEngines { get; set; } = true;
    }

    public class CameraTelemetry
    {
        public string CameraId { get; set; } = string.Empty;
        public string Role { get; set; } = "Facial";
        public string Ip { get; set; } = string.Empty;
        public string Caseta { get; set; } = string.Empty;
        public bool Enabled { get; set; } = true;
        public string Status { get; set; } = "ESPERANDO";
        public string LastError { get; set; } = string.Empty;
        public long FramesScanned { get; set; }
        public long DetectionsCount { get; set; }
        public long ErrorsCount { get; set; }
        public long LastLatencyMs { get; set; }
        public DateTimeOffset? LastSuccessAt { get; set; }
    }

    /// <summary>
    /// GroupCount and IsGrouped are computed from GroupedEvents, so they follow that list.
    /// BestEvent and LatestEvent are separate settable properties, set to empty events rather than
    /// null.
    /// </summary>
    public class GroupedFaceSession
    {
        public string PersonKey { get; set; } = string.Empty;
        public RecognitionEvent BestEvent { get; set; } = new();
        public RecognitionEvent LatestEvent { get; set; } = new();
        public List<RecognitionEvent> GroupedEvents { get; set; } = new();
        public List<string> CamerasInGroup { get; set; } = new();
        public double BestQualityRating { get; set; }
        public int GroupCount => GroupedEvents.Count;
        public bool IsGrouped => GroupedEvents.Count > 1;
    }

    public class RouteStep
    {
        public DateTimeOffset Timestamp { get; set; }
        public string TimeFormatted => Timestamp.ToLocalTime().ToString("HH:mm:ss");
        public string CameraId { get; set; } = string.Empty;
        public string Caseta { get; set; } = string.Empty;
    }

    public class SubjectTrack
    {
        public string SubjectKey { get; set; } = string.Empty;
        public RecognitionKind Kind { get; set; }
        public string Label { get; set; } = string.Empty;
        public string SubLabel { get; set; } = string.Empty;
        public string Identifier { get; set; } = string.Empty;
        public bool Identified { get; set; }
        public string? ThumbPath { get; set; }
        public DateTimeOffset FirstTs { get; set; }
        public DateTimeOffset LastTs { get; set; }
        /// <summary>
        /// Gives zero when LastTs is not after FirstTs, so timestamps out of order never make a
        /// negative dwell.
        /// </summary>
        public TimeSpan DwellTime => LastTs > FirstTs ? (LastTs - FirstTs) : TimeSpan.Zero;
        public string DwellFormatted
        {
            get
            {
                // Below 60 s the text is "< 1 min". Above that, minutes are rounded, so 95 minutes
                // gives "1h 35m".
                if (DwellTime.TotalMilliseconds < 60000) return "< 1 min";
                var min = (int)Math.Round(DwellTime.TotalMinutes);
                if (min < 60) return $"{min} min";
                return $"{min / 60}h {min % 60}m";
            }
        }

        public List<RecognitionEvent> EventsDesc { get; set; } = new();
        public List<RouteStep> RouteSteps { get; set; } = new();
        public List<string> UniqueCameras { get; set; } = new();
        public RecognitionEvent BestEvent { get; set; } = new();
    }

    public class FaceQualityParameter
    {
        public string Key { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public string MinRequired { get; set; } = string.Empty;
        public bool Passed { get; set; }
    }

    /// <summary>
    /// Acceptable and QualityScore are set independently of Parameters and FailedReasons. Nothing
    /// here keeps them consistent.
    /// </summary>
    public class FaceQualityEvaluation
    {
        public bool Acceptable { get; set; }
        public int QualityScore { get; set; }
        public List<FaceQualityParameter> Parameters { get; set; } = new();
        public List<string> FailedReasons { get; set; } = new();
    }
}
