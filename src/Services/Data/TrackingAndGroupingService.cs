/*
 * Scores, groups and summarizes recognition events. GroupFacesBySession walks face events newest
 * first and adds each one to the first group with the same person key whose camera and time
 * windows fit. It then ranks each group's events with CalculateFaceQualityRating to pick a best
 * event. BuildSubjectTracks puts every non-discarded event, plates included, into a bucket per
 * subject key with no time limit, and turns each bucket into a timeline with a camera route.
 * EvaluateFaceQuality works alone: it checks one face against fixed thresholds and returns a 0–100
 * score with pass or fail details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PriraLix.Models;

namespace PriraLix.Services.Data
{
    public static class TrackingAndGroupingService
    {
        /// <summary>
        /// Calcula el puntaje de calidad total del rostro automáticamente para el algoritmo de agrupamiento inteligente.
        /// </summary>
        public static double CalculateFaceQualityRating(RecognitionEvent face)
        {
            // The result has no upper cap. For example, detector 90, cosine 0.5 (20), identified
            // (45), 80 px (20), sharpness 200 (capped at 25) and a thumbnail (20) give 220.
            if (face == null) return 0;
            // Detector scores above 100 are divided by ten, so 650 counts as 65 while 80 stays 80.
            // Zero or negative fields add nothing.
            double quality = 0;
            
            // Confianza del detector YuNet
            if (face.Score > 0) quality += face.Score > 100 ? face.Score / 10.0 : face.Score;
            
            // Similitud biométrica ArcFace (Max 40 pts)
            if (face.Cosine > 0) quality += face.Cosine * 40;
            
            // Si la persona fue reconocida correcta e identificada, aplicamos un fuerte bono de 45 puntos
            if (face.Identified && !string.IsNullOrWhiteSpace(face.Label) &&
                !face.Label.Equals("Desconocido", StringComparison.OrdinalIgnoreCase) &&
                !face.Label.Equals("Persona no identificada", StringComparison.OrdinalIgnoreCase))
            {
                // The bonus is withheld when the label is one of the two placeholder names,
                // compared case-insensitively.
                quality += 45;
            }
            
            // Tamaño y resolución del rostro dentro de la imagen
            if (face.FaceSizePx > 0)
            {
                // Each pixel earns a quarter point up to 30, so any face of 120 px or more scores
                // 30.
                quality += Math.Min(30, face.FaceSizePx / 4.0);
            }
            
            // Nitidez / Enfoque (Sharpness Laplaciano)
            if (face.Sharpness > 0)
            {
                // Sharpness earns a quarter point per unit and reaches its 25 cap at 100.
                quality += Math.Min(25, face.Sharpness / 4.0);
            }
            
            // Bono si el evento cuenta con imagen miniatura / captura válida
            if (!string.IsNullOrWhiteSpace(face.ThumbPath) || !string.IsNullOrWhiteSpace(face.CapturePath))
            {
                // Either path is enough, and having both still adds only 20.
                quality += 20;
            }
            
            // Math.Round rounds midpoints to even, so 72.5 becomes 72.
            return Math.Round(quality);
        }

        /// <summary>
        /// Events of other kinds and discarded events are dropped before grouping. Sessions are
        /// returned in the order their groups were created.
        /// </summary>
        public static List<GroupedFaceSession> GroupFacesBySession(IEnumerable<RecognitionEvent> faces)
        {
            // Ordenamos la lista por fecha/hora descendente y tomamos solo rostros no descartados
            var sorted = faces
                .Where(f => f.Kind == RecognitionKind.Face && !f.Discarded)
                .OrderByDescending(f => f.Timestamp)
                .ToList();

            // Tuples are copied by value, but each copy holds a reference to the same List, so
            // adding through a found copy updates the stored group.
            var rawGroups = new List<(string PersonKey, string CameraId, bool IsIdentified, List<RecognitionEvent> Items)>();

            foreach (var cur in sorted)
            {
                // An event counts as identified only when the Identified flag is set and it also
                // has an ElemId, a Socio or a label that is not a placeholder.
                bool hasId = cur.Identified && (!string.IsNullOrWhiteSpace(cur.ElemId) || !string.IsNullOrWhiteSpace(cur.Socio) || 
                             (!string.IsNullOrWhiteSpace(cur.Label) && !cur.Label.Equals("Desconocido", StringComparison.OrdinalIgnoreCase) && !cur.Label.Equals("Persona no identificada", StringComparison.OrdinalIgnoreCase)));

                // A key with the manual_grp_ prefix skips every camera and time check.
                bool isManualFusion = !string.IsNullOrEmpty(cur.PersonKey) && cur.PersonKey.StartsWith("manual_grp_");
                
                string effectiveElemId = !string.IsNullOrWhiteSpace(cur.ElemId) ? cur.ElemId : cur.Socio;
                string normalizedName = (cur.Label ?? "").Trim().ToLowerInvariant();

                bool hasUnk = !hasId && !string.IsNullOrEmpty(cur.UnknownClusterKey) && cur.UnknownClusterKey.StartsWith("unk_bio_");

                // Keys are tried in this order: an existing PersonKey, then ElemId falling back to
                // Socio, then the normalized name, then the biometric cluster key. Otherwise the
                // event gets a per-event key and starts its own group, because the search below is
                // skipped for it.
                string personKey;
                if (!string.IsNullOrEmpty(cur.PersonKey))
                {
                    // Intentamos agrupar bajo la misma clave única de persona si ya existe (sea manual o por reconocimiento)
                    personKey = cur.PersonKey;
                }
                else if (!string.IsNullOrEmpty(effectiveElemId))
                {
                    // An ElemId and a Socio with the same value produce the same key.
                    personKey = $"id_{effectiveElemId}";
                }
                else if (hasId && !string.IsNullOrEmpty(normalizedName) && normalizedName != "desconocido")
                {
                    // Names are trimmed and lower-cased, so ' ABC ' and 'abc' group together.
                    personKey = $"name_{normalizedName}";
                }
                else if (hasUnk)
                {
                    personKey = cur.UnknownClusterKey;
                }
                else
                {
                    personKey = "unk_single_" + cur.Id;
                }

                // For identified events at 10:40, 10:30, 10:16 and 10:02, each gap to the group's
                // oldest event is at most 15 minutes and the span stays within 45. A later 09:54
                // event is only 8 minutes from 10:02, but it is 46 minutes from 10:40, so it
                // starts a new group.
                double timeWindowMinutes = isManualFusion ? double.MaxValue : (hasId ? 15.0 : 5.0);
                double maxTotalDurationMinutes = isManualFusion ? double.MaxValue : (hasId ? 45.0 : 20.0);

                (string PersonKey, string CameraId, bool IsIdentified, List<RecognitionEvent> Items)? match = null;

                // Only these events search for a group. An event that is neither identified, nor
                // biometric-clustered, nor manually fused always starts its own group, even when
                // it shares a PersonKey.
                if (isManualFusion || hasId || hasUnk)
                {
                    // Groups are scanned in creation order and the first fit wins.
                    foreach (var rg in rawGroups)
                    {
                        if (rg.PersonKey != personKey) continue;
                        if (isManualFusion)
                        {
                            match = rg;
                            break;
                        }

                        // Verificaciones espaciales y de tiempo biométricas
                        bool cameraMatch = hasId || string.Equals(rg.CameraId, cur.CameraId, StringComparison.OrdinalIgnoreCase);
                        // Because events come newest first, Items[0] holds the group's newest
                        // time and the last item its oldest, so the batch check compares against
                        // the last event seen, and the total check measures span from the group's
                        // newest event.
                        var newestInGroup = rg.Items[0].Timestamp;
                        var oldestInGroup = rg.Items[rg.Items.Count - 1].Timestamp;

                        double minutesDiffBatch = Math.Abs((oldestInGroup - cur.Timestamp).TotalMinutes);
                        double minutesDiffTotal = Math.Abs((newestInGroup - cur.Timestamp).TotalMinutes);

                        // Unidentified events must come from the same camera, compared
                        // case-insensitively. Identified events may join across cameras.
                        if (cameraMatch && minutesDiffBatch <= timeWindowMinutes && minutesDiffTotal <= maxTotalDurationMinutes)
                        {
                            match = rg;
                            break;
                        }
                    }
                }

                if (match.HasValue)
                {
                    // Añadimos el evento al lote o grupo existente
                    match.Value.Items.Add(cur);
                }
                else
                {
                    // Creamos un nuevo lote / grupo
                    rawGroups.Add((personKey, cur.CameraId, hasId, new List<RecognitionEvent> { cur }));
                }
            }

            // Convertimos los lotes crudos en objetos de GroupedFaceSession enriquecidos
            return rawGroups.Select(g =>
            {
                // Ordenamos internamente cada lote por Puntaje de Calidad Inteligente DESC, y luego Fecha DESC.
                var qualityRankedEvents = g.Items
                    .OrderByDescending(CalculateFaceQualityRating)
                    .ThenByDescending(x => x.Timestamp)
                    .ToList();

                // Every group holds at least one event, so index 0 exists. When quality ties, the
                // newer event ranks first.
                var bestEvent = qualityRankedEvents[0];
                var latestEvent = g.Items[0]; // ya que g.Items se construye en orden descendente de tiempo

                // GroupedEvents keeps the quality order. CamerasInGroup keeps time order, drops
                // null or empty ids and uses case-sensitive Distinct.
                return new GroupedFaceSession
                {
                    PersonKey = g.PersonKey,
                    BestEvent = bestEvent,
                    LatestEvent = latestEvent,
                    GroupedEvents = qualityRankedEvents,
                    BestQualityRating = CalculateFaceQualityRating(bestEvent),
                    CamerasInGroup = g.Items
                        .Select(x => x.CameraId)
                        .Where(x => !string.IsNullOrEmpty(x))
                        .Distinct()
                        .ToList()
                };
            })
            .ToList();
        }

        /// <summary>
        /// Construye líneas de tiempo de trayectoria por sujeto de manera eficiente en memoria.
        /// </summary>
        public static List<SubjectTrack> BuildSubjectTracks(IEnumerable<RecognitionEvent> events)
        {
            // There is no time or camera window here, so every event of a subject lands in one
            // track.
            var activeEvents = events.Where(e => !e.Discarded).ToList();
            
            // Agrupación en memoria — O(n), sin IO
            var trackMap = new Dictionary<string, List<RecognitionEvent>>(StringComparer.OrdinalIgnoreCase);
            
            foreach (var e in activeEvents)
            {
                string subjectKey;
                // Plate keys use Placa, else Label, else 'S/P', upper-cased, so reads of the same
                // text merge over any time span.
                if (e.Kind == RecognitionKind.Plate)
                {
                    var cleanPlate = (e.Placa ?? e.Label ?? "S/P").Trim().ToUpperInvariant();
                    subjectKey = "plate:" + cleanPlate;
                }
                else
                {
                    // Identified events with no ElemId, Socio or label all share the key
                    // 'person:name:'.
                    if (e.Identified)
                    {
                        if (!string.IsNullOrWhiteSpace(e.ElemId)) subjectKey = "person:elem:" + e.ElemId;
                        else if (!string.IsNullOrWhiteSpace(e.Socio)) subjectKey = "person:socio:" + e.Socio;
                        else subjectKey = "person:name:" + (e.Label ?? "").Trim().ToLowerInvariant();
                    }
                    else if (!string.IsNullOrWhiteSpace(e.UnknownClusterKey))
                    {
                        // Cluster keys are used as they are, without the unk_bio_ prefix check
                        // that GroupFacesBySession applies.
                        subjectKey = "person:cluster:" + e.UnknownClusterKey;
                    }
                    else if (!string.IsNullOrWhiteSpace(e.PersonKey))
                    {
                        subjectKey = "person:key:" + e.PersonKey;
                    }
                    else
                    {
                        subjectKey = "person:unk:" + e.Id;
                    }
                }

                // The map ignores case, so keys that differ only in letter case share one track.
                if (!trackMap.TryGetValue(subjectKey, out var list))
                {
                    list = new List<RecognitionEvent>();
                    trackMap[subjectKey] = list;
                }
                
                list.Add(e);
            }

            var finalTracks = new List<SubjectTrack>();

            foreach (var kv in trackMap)
            {
                // Ordenados cronológicamente ASC (Primera ---> último)
                var eventsAsc = kv.Value.OrderBy(e => e.Timestamp).ToList();
                
                // Ordenados cronológicamente DESC (Último ---> primero)
                var eventsDesc = kv.Value.OrderByDescending(e => e.Timestamp).ToList();

                // The newest event with a thumbnail path represents the track, or the newest event
                // if none has one. Its fields label the whole track.
                var primary = eventsDesc.FirstOrDefault(e => !string.IsNullOrWhiteSpace(e.ThumbPath)) ?? eventsDesc[0];

                // Pasos de trayectoria (sin repetir cámaras adyacentes)
                var routeSteps = new List<RouteStep>();
                foreach (var curr in eventsAsc)
                {
                    // Only consecutive repeats collapse, so A→B→A stays as three steps.
                    if (routeSteps.Count == 0 || !string.Equals(routeSteps[routeSteps.Count - 1].CameraId, curr.CameraId, StringComparison.OrdinalIgnoreCase))
                    {
                        routeSteps.Add(new RouteStep
                        {
                            CameraId = curr.CameraId,
                            Caseta = curr.Caseta,
                            Timestamp = curr.Timestamp
                        });
                    }
                }

                // Identifier is Folio for plates and ElemId or Socio for people, and is empty when
                // these are missing. UniqueCameras uses case-sensitive Distinct, unlike the
                // case-insensitive route collapse.
                finalTracks.Add(new SubjectTrack
                {
                    SubjectKey = kv.Key,
                    Kind = primary.Kind,
                    Label = primary.Label,
                    SubLabel = primary.SubLabel,
                    Identifier = primary.Kind == RecognitionKind.Plate ? (primary.Folio ?? "") : (primary.ElemId ?? primary.Socio ?? ""),
                    Identified = primary.Identified,
                    ThumbPath = primary.ThumbPath ?? primary.CapturePath,
                    FirstTs = eventsAsc[0].Timestamp,
                    LastTs = eventsAsc[eventsAsc.Count - 1].Timestamp,
                    EventsDesc = eventsDesc,
                    RouteSteps = routeSteps,
                    UniqueCameras = eventsAsc.Select(x => x.CameraId).Distinct().ToList(),
                    BestEvent = primary
                });
            }

            // Subjects seen most recently come first.
            return finalTracks.OrderByDescending(t => t.LastTs).ToList();
        }

        /// <summary>
        /// Evalúa síncronamente la calidad matemática de un rostro.
        /// </summary>
        public static FaceQualityEvaluation EvaluateFaceQuality(RecognitionEvent ev)
        {
            // Four checks are worth 30, 25, 25 and 20 points, so the total is at most 100.
            // Acceptable requires all four to pass, whatever the score.
            var parameters = new List<FaceQualityParameter>();
            var failed = new List<string>();
            int score100 = 0;

            // 1. Resolución del Rostro (Mín. 44 px)
            double size = ev.FaceSizePx > 0 ? ev.FaceSizePx : (ev.FrameWidth * (ev.BboxWidthPct / 100.0));
            // Without FaceSizePx, the width comes from the box percentage of the frame. For
            // example, 5% of 1280 px is 64 px, which passes and scores round(64/140×30) = 14.
            bool passSize = size >= 44;
            score100 += (int)Math.Min(30, Math.Round(Math.Min(140, size) / 140.0 * 30));
            parameters.Add(new FaceQualityParameter { Key = "size", Label = "Resolución del Rostro", Value = $"{Math.Round(size)} px", MinRequired = "≥ 44 px", Passed = passSize });
            if (!passSize) failed.Add($"rostro pequeño ({Math.Round(size)} px, requiere ≥ 44 px)");

            // 2. Nitidez / Blur Laplaciano (Mín. 30)
            double sharp = ev.Sharpness > 0 ? ev.Sharpness : 48.0;
            // A missing sharpness is assumed to be 48, which passes and earns round(48/140×25) =
            // 9. Points reach their 25 cap near 138, well below the 180 input cap.
            bool passSharp = sharp >= 30;
            score100 += (int)Math.Min(25, Math.Round(Math.Min(180, sharp) / 140.0 * 25));
            parameters.Add(new FaceQualityParameter { Key = "sharpness", Label = "Nitidez (Laplaciano)", Value = $"{Math.Round(sharp)}", MinRequired = "≥ 30", Passed = passSharp });
            if (!passSharp) failed.Add($"nitidez insuficiente ({Math.Round(sharp)}, requiere ≥ 30)");

            // 3. Certeza del Detector YuNet (Mín. 55%)
            double score = ev.Score > 0 ? ev.Score : 65.0;
            // A missing detector score is assumed to be 65, which earns round(16.25) = 16. Values
            // above 100 are not divided by ten here; they are only capped at 100 for points.
            bool passScore = score >= 55;
            score100 += (int)Math.Min(25, Math.Round(Math.Min(100, score) / 100.0 * 25));
            parameters.Add(new FaceQualityParameter { Key = "detector", Label = "Confianza Detector YuNet", Value = $"{Math.Round(score)}%", MinRequired = "≥ 55%", Passed = passScore });
            if (!passScore) failed.Add($"confianza baja ({Math.Round(score)}%)");

            // 4. Embedding ArcFace 512-D válido
            bool hasEmb = ev.Embedding512 != null && ev.Embedding512.Length == 512;
            // Only an embedding of exactly 512 values counts; any other length is treated as
            // missing.
            if (hasEmb) score100 += 20;
            parameters.Add(new FaceQualityParameter { Key = "embedding", Label = "Vector Biométrico ArcFace", Value = hasEmb ? "512-D OK" : "No disponible", MinRequired = "512-D", Passed = hasEmb });
            if (!hasEmb) failed.Add("sin embedding 512-D en sesión");

            return new FaceQualityEvaluation
            {
                Acceptable = passSize && passSharp && passScore && hasEmb,
                QualityScore = Math.Clamp(score100, 0, 100),
                Parameters = parameters,
                FailedReasons = failed
            };
        }
    }
}
