/*
 * Stores recognition events, enrolled face embeddings, discarded-face ids, camera overrides and
 * JSON settings in one SQLite file inside an application data folder, next to folders for face and
 * plate captures. The constructor resolves the paths, creates the folders and then builds the
 * schema, so every later call can assume the tables exist. Each public method opens its own
 * short-lived connection inside a shared lock, so calls on one instance run one at a time.
 * Detections and camera overrides keep a full camelCase JSON payload plus a few separate columns;
 * reads filter on the columns and rebuild objects from the JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using PriraLix.Models;

namespace PriraLix.Services.Data
{
    /// <summary>
    /// Holds only paths, a connection string and a lock; all data lives in the SQLite file, so two
    /// instances over the same folder share data but not the lock.
    /// </summary>
    public class LocalDataStore
    {
        /// <summary>
        /// Built once in the constructor; every method opens a fresh connection from it rather than
        /// keeping one open.
        /// </summary>
        private readonly string _connString;
        public string AppDataDir { get; }
        public string CapturesFacesDir { get; }
        public string CapturesPlatesDir { get; }
        public string DbPath { get; }
        
        /// <summary>
        /// Serializes every database call made through this instance, InitSchema included; each
        /// method holds it from opening its connection until its command or reader finishes.
        /// </summary>
        private readonly object _dbLock = new();

        /// <summary>
        /// Passing a folder replaces the default LocalApplicationData\PriraLix location;
        /// captures and the database are then placed under that folder.
        /// </summary>
        public LocalDataStore(string? customAppDataDir = null)
        {
            // Only null selects the default folder; any other string is used as given.
            AppDataDir = customAppDataDir ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PriraLix");
            
            CapturesFacesDir = Path.Combine(AppDataDir, "captures", "faces");
            CapturesPlatesDir = Path.Combine(AppDataDir, "captures", "plates");
            DbPath = Path.Combine(AppDataDir, "ralvetra.db");

            // SQLite creates the database file but not missing parent folders, so the folders must
            // exist before InitSchema opens a connection; CreateDirectory does nothing for folders
            // that already exist.
            Directory.CreateDirectory(AppDataDir);
            Directory.CreateDirectory(CapturesFacesDir);
            Directory.CreateDirectory(CapturesPlatesDir);

            // ReadWriteCreate creates the database file on first use, and shared cache lets
            // connections opened in this process share one page cache.
            _connString = new SqliteConnectionStringBuilder
            {
                DataSource = DbPath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Shared
            }.ToString();

            // Runs last because it needs _connString; every statement uses IF NOT EXISTS, so
            // opening an existing database leaves its data intact.
            InitSchema();
        }

        private void InitSchema()
        {
            lock (_dbLock)
            {
                using var conn = new SqliteConnection(_connString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                // journal_mode=WAL is stored in the database file and so also applies to later
                // connections. The detections table keeps the queried fields as columns and the
                // full event in payload_json; idx_det_ts serves the newest-first ordering of
                // LoadRecentDetections.
                cmd.CommandText = @"
                PRAGMA journal_mode=WAL;
                PRAGMA synchronous=NORMAL;

                CREATE TABLE IF NOT EXISTS detections (
                    id TEXT PRIMARY KEY,
                    kind TEXT NOT NULL,
                    timestamp TEXT NOT NULL,
                    ts_epoch_ms INTEGER NOT NULL,
                    camera_id TEXT NOT NULL,
                    identified INTEGER NOT NULL,
                    label TEXT NOT NULL,
                    sub_label TEXT,
                    elem_id TEXT,
                    socio TEXT,
                    placa TEXT,
                    unknown_cluster_key TEXT,
                    person_key TEXT,
                    score REAL,
                    discarded INTEGER NOT NULL DEFAULT 0,
                    payload_json TEXT NOT NULL
                );
                CREATE INDEX IF NOT EXISTS idx_det_ts ON detections(ts_epoch_ms DESC);
                CREATE INDEX IF NOT EXISTS idx_det_cam ON detections(camera_id);

                CREATE TABLE IF NOT EXISTS enrolled_embeddings (
                    id TEXT PRIMARY KEY,
                    person_id TEXT NOT NULL,
                    nombre TEXT NOT NULL,
                    socio TEXT,
                    puesto TEXT,
                    area TEXT,
                    negocio TEXT,
                    tipo_persona TEXT NOT NULL,
                    thumb_path TEXT,
                    embedding BLOB NOT NULL,
                    created_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS discarded_faces (
                    face_id TEXT PRIMARY KEY,
                    created_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS camera_overrides (
                    camera_id TEXT PRIMARY KEY,
                    ip TEXT,
                    usuario TEXT,
                    password TEXT,
                    is_facial_enabled INTEGER,
                    is_alpr_enabled INTEGER,
                    custom_stream_url TEXT,
                    json_data TEXT
                );

                CREATE TABLE IF NOT EXISTS app_settings (
                    key TEXT PRIMARY KEY,
                    value_json TEXT NOT NULL
                );
            ";
                cmd.ExecuteNonQuery();
            }
        }

        // ── Detections ───────────────────────────────────────────────

        public void SaveDetection(RecognitionEvent ev)
        {
            // The columns below are read from the original event, while the JSON comes from the
            // copy without the embedding.
            var cloned = CloneWithoutTransient(ev);
            var json = JsonSerializer.Serialize(cloned, JsonOpts);

            lock (_dbLock)
            {
                using var conn = new SqliteConnection(_connString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                // INSERT OR REPLACE keys on id, so saving an event again overwrites its row,
                // including the discarded column; an id marked by MarkDiscarded shows up again if
                // the event is saved again with Discarded false, although discarded_faces still
                // lists it.
                cmd.CommandText = @"
                INSERT OR REPLACE INTO detections (
                    id, kind, timestamp, ts_epoch_ms, camera_id, identified,
                    label, sub_label, elem_id, socio, placa,
                    unknown_cluster_key, person_key, score, discarded, payload_json
                ) VALUES (
                    $id, $kind, $ts, $epoch, $cam, $ident,
                    $lbl, $sub, $elem, $socio, $placa,
                    $unk, $pkey, $score, $disc, $json
                );";

                cmd.Parameters.AddWithValue("$id", ev.Id);
                cmd.Parameters.AddWithValue("$kind", ev.Kind.ToString());
                // The timestamp is stored twice: the round-trip "O" string keeps the original
                // offset, and the epoch milliseconds put every row on one UTC scale for ordering,
                // since ISO strings with different offsets do not sort chronologically.
                cmd.Parameters.AddWithValue("$ts", ev.Timestamp.ToString("O"));
                cmd.Parameters.AddWithValue("$epoch", ev.Timestamp.ToUnixTimeMilliseconds());
                cmd.Parameters.AddWithValue("$cam", ev.CameraId);
                cmd.Parameters.AddWithValue("$ident", ev.Identified ? 1 : 0);
                // label is NOT NULL, so a null label becomes an empty string; the optional columns
                // below get DBNull and stay SQL NULL.
                cmd.Parameters.AddWithValue("$lbl", ev.Label ?? "");
                cmd.Parameters.AddWithValue("$sub", (object?)ev.SubLabel ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$elem", (object?)ev.ElemId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$socio", (object?)ev.Socio ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$placa", (object?)ev.Placa ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$unk", (object?)ev.UnknownClusterKey ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$pkey", (object?)ev.PersonKey ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$score", ev.Score);
                cmd.Parameters.AddWithValue("$disc", ev.Discarded ? 1 : 0);
                cmd.Parameters.AddWithValue("$json", json);

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns at most limit events, newest first by epoch milliseconds, optionally only those
        /// of one kind, and leaves out rows whose discarded column is set.
        /// </summary>
        public List<RecognitionEvent> LoadRecentDetections(int limit = 600, RecognitionKind? kind = null)
        {
            var list = new List<RecognitionEvent>();
            lock (_dbLock)
            {
                using var conn = new SqliteConnection(_connString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = kind.HasValue
                    ? "SELECT payload_json FROM detections WHERE discarded = 0 AND kind = $kind ORDER BY ts_epoch_ms DESC LIMIT $lim;"
                    : "SELECT payload_json FROM detections WHERE discarded = 0 ORDER BY ts_epoch_ms DESC LIMIT $lim;";
                
                // The kind is compared as its enum name, the same ToString() form SaveDetection
                // writes.
                if (kind.HasValue) cmd.Parameters.AddWithValue("$kind", kind.Value.ToString());
                cmd.Parameters.AddWithValue("$lim", limit);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    try
                    {
                        var json = reader.GetString(0);
                        var ev = JsonSerializer.Deserialize<RecognitionEvent>(json, JsonOpts);
                        // The payload flag is checked along with the column, because MarkDiscarded
                        // changes only the column and leaves payload_json as it was. Rows whose
                        // JSON fails to parse are skipped, so the list can be shorter than limit.
                        if (ev != null && !ev.Discarded) list.Add(ev);
                    }
                    catch { }
                }
            }
            return list;
        }

        /// <summary>
        /// Blank ids are ignored. The id goes into discarded_faces even when no detection row has
        /// it, and INSERT OR IGNORE keeps the first created_at when the same id is discarded twice.
        /// </summary>
        public void MarkDiscarded(string faceId)
        {
            if (string.IsNullOrWhiteSpace(faceId)) return;
            lock (_dbLock)
            {
                using var conn = new SqliteConnection(_connString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                INSERT OR IGNORE INTO discarded_faces(face_id, created_at) VALUES($id, $now);
                UPDATE detections SET discarded = 1 WHERE id = $id;
            ";
                cmd.Parameters.AddWithValue("$id", faceId);
                cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
                cmd.ExecuteNonQuery();
            }
        }

        public HashSet<string> LoadDiscardedIds()
        {
            // Ids compare ignoring case, so "ABC" and "abc" count as the same discarded face.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            lock (_dbLock)
            {
                using var conn = new SqliteConnection(_connString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT face_id FROM discarded_faces;";
                using var r = cmd.ExecuteReader();
                while (r.Read()) set.Add(r.GetString(0));
            }
            return set;
        }

        // ── Enrollments ───────────────────────────────────────────────

        public void SaveEnrolledEmbedding(BiometricCandidate candidate, float[] embedding512, string? thumbPath)
        {
            // The floats are copied as raw bytes in the machine's byte order: 512 floats give 512
            // × 4 = 2048 bytes. Length is not checked here, so an array of another size is stored
            // but then skipped by LoadEnrolledEmbeddings.
            var blob = new byte[embedding512.Length * sizeof(float)];
            Buffer.BlockCopy(embedding512, 0, blob, 0, blob.Length);

            lock (_dbLock)
            {
                using var conn = new SqliteConnection(_connString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                INSERT OR REPLACE INTO enrolled_embeddings (
                    id, person_id, nombre, socio, puesto, area, negocio, tipo_persona, thumb_path, embedding, created_at
                ) VALUES (
                    $id, $pid, $nom, $soc, $pue, $area, $neg, $tipo, $thumb, $emb, $now
                );";

                // Each call makes a new id ("enr_" plus 32 hex digits), so the REPLACE never
                // matches an existing row and every call adds another embedding; one person can
                // have several rows under the same person_id.
                cmd.Parameters.AddWithValue("$id", $"enr_{Guid.NewGuid():N}");
                cmd.Parameters.AddWithValue("$pid", candidate.Id);
                cmd.Parameters.AddWithValue("$nom", candidate.Nombre);
                // Missing text fields are stored as empty strings and a missing type as
                // "colaborador"; LoadEnrolledEmbeddings applies the same defaults to NULLs, so
                // either form reads back the same.
                cmd.Parameters.AddWithValue("$soc", candidate.Socio ?? "");
                cmd.Parameters.AddWithValue("$pue", candidate.Puesto ?? "");
                cmd.Parameters.AddWithValue("$area", candidate.Area ?? "");
                cmd.Parameters.AddWithValue("$neg", candidate.Negocio ?? "");
                cmd.Parameters.AddWithValue("$tipo", candidate.TipoPersona ?? "colaborador");
                cmd.Parameters.AddWithValue("$thumb", (object?)thumbPath ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$emb", blob);
                cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns every enrolled row as a candidate paired with its 512-float vector, in no stated
        /// order; the stored thumb_path comes back as RefPhotoPath.
        /// </summary>
        public List<(BiometricCandidate Candidate, float[] Embedding)> LoadEnrolledEmbeddings()
        {
            var list = new List<(BiometricCandidate, float[])>();
            lock (_dbLock)
            {
                using var conn = new SqliteConnection(_connString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT person_id, nombre, socio, puesto, area, negocio, tipo_persona, thumb_path, embedding FROM enrolled_embeddings;";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var blob = (byte[])reader["embedding"];
                    // Only blobs of exactly 2048 bytes (512 floats) are used; other rows are
                    // skipped quietly instead of failing the whole load.
                    if (blob.Length != 512 * 4) continue;

                    var emb = new float[512];
                    Buffer.BlockCopy(blob, 0, emb, 0, blob.Length);

                    var c = new BiometricCandidate
                    {
                        Id = reader.GetString(0),
                        Nombre = reader.GetString(1),
                        Socio = reader.IsDBNull(2) ? "" : reader.GetString(2),
                        Puesto = reader.IsDBNull(3) ? "" : reader.GetString(3),
                        Area = reader.IsDBNull(4) ? "" : reader.GetString(4),
                        Negocio = reader.IsDBNull(5) ? "" : reader.GetString(5),
                        TipoPersona = reader.IsDBNull(6) ? "colaborador" : reader.GetString(6),
                        RefPhotoPath = reader.IsDBNull(7) ? null : reader.GetString(7)
                    };

                    list.Add((c, emb));
                }
            }
            return list;
        }

        // ── Settings & Cameras ──────────────────────────────────────

        public AppSettings LoadSettings()
        {
            // Settings are one JSON document under the key "app_settings" in the table of the same
            // name; a missing or unreadable value gives fresh defaults.
            var s = LoadJsonSetting<AppSettings>("app_settings");
            return s ?? new AppSettings();
        }

        public void SaveSettings(AppSettings settings)
        {
            SaveJsonSetting("app_settings", settings);
        }

        /// <summary>
        /// Returns default(T) when the key is absent, the stored value is blank, or the JSON does
        /// not deserialize to T; for reference types that is null.
        /// </summary>
        public T? LoadJsonSetting<T>(string key)
        {
            lock (_dbLock)
            {
                using var conn = new SqliteConnection(_connString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT value_json FROM app_settings WHERE key = $k;";
                cmd.Parameters.AddWithValue("$k", key);
                // ExecuteScalar returns null when no row matches, so the as-cast gives null for a
                // missing key.
                var json = cmd.ExecuteScalar() as string;
                if (string.IsNullOrWhiteSpace(json)) return default;
                try { return JsonSerializer.Deserialize<T>(json, JsonOpts); }
                catch { return default; }
            }
        }

        public void SaveJsonSetting<T>(string key, T value)
        {
            // Serialized before taking the lock so the lock covers only the database write; a
            // later save under the same key replaces the earlier value.
            var json = JsonSerializer.Serialize(value, JsonOpts);
            lock (_dbLock)
            {
                using var conn = new SqliteConnection(_connString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "INSERT OR REPLACE INTO app_settings(key, value_json) VALUES($k, $v);";
                cmd.Parameters.AddWithValue("$k", key);
                cmd.Parameters.AddWithValue("$v", json);
                cmd.ExecuteNonQuery();
            }
        }

        public void SaveCameraOverride(CameraInfo cam)
        {
            // The whole CameraInfo goes into json_data and selected fields are also copied into
            // columns; LoadCameraOverrides rebuilds cameras from json_data alone.
            var json = JsonSerializer.Serialize(cam, JsonOpts);
            lock (_dbLock)
            {
                using var conn = new SqliteConnection(_connString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                INSERT OR REPLACE INTO camera_overrides(camera_id, ip, usuario, password, is_facial_enabled, is_alpr_enabled, custom_stream_url, json_data)
                VALUES($id, $ip, $u, $p, $f, $a, $url, $json);";
                cmd.Parameters.AddWithValue("$id", cam.Id);
                cmd.Parameters.AddWithValue("$ip", cam.Ip ?? "");
                cmd.Parameters.AddWithValue("$u", cam.Usuario ?? "admin");
                cmd.Parameters.AddWithValue("$p", cam.Password ?? "CHANGE_ME");
                // Booleans are stored as 1 or 0, since SQLite has no boolean type.
                cmd.Parameters.AddWithValue("$f", cam.IsFacialEnabled ? 1 : 0);
                cmd.Parameters.AddWithValue("$a", cam.IsAlprEnabled ? 1 : 0);
                cmd.Parameters.AddWithValue("$url", (object?)cam.CustomStreamUrl ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$json", json);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Keyed by camera_id ignoring case, so rows that differ only in case collapse into one
        /// entry and the last one read wins; rows whose JSON fails to parse are left out.
        /// </summary>
        public Dictionary<string, CameraInfo> LoadCameraOverrides()
        {
            var dict = new Dictionary<string, CameraInfo>(StringComparer.OrdinalIgnoreCase);
            lock (_dbLock)
            {
                using var conn = new SqliteConnection(_connString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT camera_id, json_data FROM camera_overrides WHERE json_data IS NOT NULL;";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    try
                    {
                        var c = JsonSerializer.Deserialize<CameraInfo>(r.GetString(1), JsonOpts);
                        if (c != null) dict[r.GetString(0)] = c;
                    }
                    catch { }
                }
            }
            return dict;
        }

        /// <summary>
        /// Copies each listed property into a new event with Embedding512 set to null, leaving the
        /// caller's event unchanged; a property added to RecognitionEvent but not copied here is
        /// missing from the stored payload and comes back with its default value on load.
        /// </summary>
        private static RecognitionEvent CloneWithoutTransient(RecognitionEvent ev)
        {
            // The embedding is not persisted in the payload
            return new RecognitionEvent
            {
                Id = ev.Id,
                Kind = ev.Kind,
                Timestamp = ev.Timestamp,
                CameraId = ev.CameraId,
                CameraNumero = ev.CameraNumero,
                CameraNombre = ev.CameraNombre,
                Caseta = ev.Caseta,
                Ip = ev.Ip,
                Identified = ev.Identified,
                Label = ev.Label,
                SubLabel = ev.SubLabel,
                ElemId = ev.ElemId,
                Socio = ev.Socio,
                Puesto = ev.Puesto,
                Area = ev.Area,
                Negocio = ev.Negocio,
                TipoPersona = ev.TipoPersona,
                Placa = ev.Placa,
                Propietario = ev.Propietario,
                Marca = ev.Marca,
                Modelo = ev.Modelo,
                Color = ev.Color,
                Folio = ev.Folio,
                Score = ev.Score,
                Cosine = ev.Cosine,
                Margin = ev.Margin,
                Sharpness = ev.Sharpness,
                FaceSizePx = ev.FaceSizePx,
                UnknownClusterKey = ev.UnknownClusterKey,
                UnknownClusterSim = ev.UnknownClusterSim,
                PersonKey = ev.PersonKey,
                CapturePath = ev.CapturePath,
                ThumbPath = ev.ThumbPath,
                RefPhotoPath = ev.RefPhotoPath,
                BboxLeftPct = ev.BboxLeftPct,
                BboxTopPct = ev.BboxTopPct,
                BboxWidthPct = ev.BboxWidthPct,
                BboxHeightPct = ev.BboxHeightPct,
                FrameWidth = ev.FrameWidth,
                FrameHeight = ev.FrameHeight,
                Engine = ev.Engine,
                ManualIdentification = ev.ManualIdentification,
                Discarded = ev.Discarded,
                Embedding512 = null
            };
        }

        /// <summary>
        /// The same options serialize and deserialize every payload; changing the naming policy
        /// would stop existing camelCase JSON from binding to properties on load.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        };
    }
}
