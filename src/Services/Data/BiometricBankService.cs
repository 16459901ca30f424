/*
 * Holds face embeddings from four sources and matches query embeddings against all of them by dot
 * product. The sources are two bundled binary and JSON pairs, a photo-bank cache taken from the
 * first directory that loads, and embeddings enrolled through the local store. LoadAll rebuilds
 * the sources under one lock, and EnrollFace appends to the enrolled set. MatchQueries passes the
 * same best score, second-best score and candidate list through each source in a fixed order, then
 * derives a gap and deduplicated suggestions. SearchCandidates filters by text, and IsSamePerson
 * decides which hits count as one person when the second-best score is tracked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Numerics.Tensors;
using PriraLix.Models;

namespace PriraLix.Services.Data
{
    public class BiometricBankService
    {
        /// <summary>
        /// Guards every list and array below. LoadAll, EnrollFace, MatchQueries and the candidate
        /// snapshot in SearchCandidates all take it.
        /// </summary>
        private readonly object _lock = new();
        private readonly LocalDataStore _store;

        // In-memory vectors arrays
        private float[] _elementosFloats = Array.Empty<float>(); // N x 512
        /// <summary>
        /// Flat arrays hold 512-float vectors back to back, so vector k starts at float k * 512.
        /// </summary>
        private float[] _marbetesFloats = Array.Empty<float>();  // N x 512
        private float[] _bancoFloats = Array.Empty<float>();     // N x 512
        /// <summary>
        /// Enrolled vectors are kept one array per entry, and an entry's EmbOffset is its index in
        /// this list rather than a float position.
        /// </summary>
        private readonly List<float[]> _enrolledFloats = new(); // N x 512 (persisted in sqlite)

        /// <summary>
        /// Each entry ties a candidate to a range of vectors, and SourceArrayIndex 0 to 3 records
        /// which source the range belongs to.
        /// </summary>
        private readonly List<BiometricEntry> _elementosEntries = new();
        private readonly List<BiometricEntry> _marbetesEntries = new();
        private readonly List<BiometricEntry> _bancoEntries = new();
        private readonly List<BiometricEntry> _enrolledEntries = new();
        /// <summary>
        /// Only elementos and marbetes candidates are added here, so bank and enrolled people never
        /// appear in SearchCandidates.
        /// </summary>
        private readonly List<BiometricCandidate> _searchableCandidates = new();

        public int ElementosCount => _elementosEntries.Count;
        public int MarbetesFacialCount => _marbetesEntries.Count;
        public int BancoFotosCount => _bancoEntries.Count;
        public int EnrolledCount => _enrolledEntries.Count;
        /// <summary>
        /// Counts whole vectors by integer division of the flat lengths, so 1030 floats count as 2.
        /// </summary>
        public int TotalVectorsCount => (_elementosFloats.Length / 512) + (_marbetesFloats.Length / 512) + (_bancoFloats.Length / 512) + _enrolledFloats.Count;

        public BiometricBankService(LocalDataStore store)
        {
            _store = store;
            LoadAll();
        }

        public void LoadAll(string? externalBancoDir = null)
        {
            lock (_lock)
            {
                _elementosEntries.Clear();
                _marbetesEntries.Clear();
                _bancoEntries.Clear();
                _enrolledEntries.Clear();
                _enrolledFloats.Clear();
                _searchableCandidates.Clear();

                string bundledData = Path.Combine(AppContext.BaseDirectory, "data");
                LoadElementos(bundledData);
                LoadMarbetes(bundledData);
                LoadEnrolledFromSqlite();

                // Directories are tried in this order: the caller's directory, then the bundled
                // one, then the fixed path. Distinct drops later case-insensitive duplicates. The
                // first directory that loads wins, and if none loads the bank stays empty after
                // the clear above.
                var attempted = new List<string>();
                if (!string.IsNullOrWhiteSpace(externalBancoDir)) attempted.Add(externalBancoDir);
                attempted.Add(bundledData);
                attempted.Add(@"C:\cic4\data");

                foreach (var dir in attempted.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    if (TryLoadBancoFotos(dir))
                    {
                        break;
                    }
                }
            }
        }

        private void LoadElementos(string dataDir)
        {
            string binPath = Path.Combine(dataDir, "elementos_facial.bin");
            string metaPath = Path.Combine(dataDir, "elementos_facial.meta.json");
            if (!File.Exists(binPath) || !File.Exists(metaPath)) return;

            // Trailing bytes beyond a multiple of 4 are dropped. For example, 2050 bytes give 512
            // floats, and only 2048 bytes are copied raw in machine byte order.
            byte[] bytes = File.ReadAllBytes(binPath);
            _elementosFloats = new float[bytes.Length / 4];
            Buffer.BlockCopy(bytes, 0, _elementosFloats, 0, _elementosFloats.Length * 4);

            string jsonStr = File.ReadAllText(metaPath);
            // EmbOffset and EmbCount from the metadata are not checked against the array here.
            // ProcessSearchArray stops at vectors that run past its end.
            var metaArray = JsonSerializer.Deserialize<List<ElementoMetaJson>>(jsonStr) ?? new();

            foreach (var item in metaArray)
            {
                var cand = new BiometricCandidate
                {
                    Id = item.Id,
                    Nombre = item.Nombre,
                    Puesto = string.IsNullOrWhiteSpace(item.Puesto) ? "Elemento de Seguridad" : item.Puesto,
                    Caseta = item.Caseta,
                    TipoPersona = "elemento",
                    RefPhotoPath = FindLocalPhoto(@"C:\cic4\UBE\data\photos\elementos", item.Id)
                };

                _elementosEntries.Add(new BiometricEntry
                {
                    Candidate = cand,
                    EmbOffset = item.EmbOffset,
                    EmbCount = item.EmbCount,
                    SourceArrayIndex = 0
                });

                _searchableCandidates.Add(cand);
            }
        }

        private void LoadMarbetes(string dataDir)
        {
            string binPath = Path.Combine(dataDir, "marbetes_facial.bin");
            string metaPath = Path.Combine(dataDir, "marbetes_facial.meta.json");
            if (!File.Exists(binPath) || !File.Exists(metaPath)) return;

            byte[] bytes = File.ReadAllBytes(binPath);
            _marbetesFloats = new float[bytes.Length / 4];
            Buffer.BlockCopy(bytes, 0, _marbetesFloats, 0, _marbetesFloats.Length * 4);

            string jsonStr = File.ReadAllText(metaPath);
            var metaArray = JsonSerializer.Deserialize<List<MarbeteFacialMetaJson>>(jsonStr) ?? new();

            foreach (var item in metaArray)
            {
                var cand = new BiometricCandidate
                {
                    Id = item.Id,
                    Nombre = item.Nombre,
                    Socio = item.Socio,
                    Area = item.Area,
                    Puesto = string.IsNullOrWhiteSpace(item.Puesto) ? "Colaborador" : item.Puesto,
                    Negocio = item.Negocio,
                    Placas = item.Placas,
                    Folio = item.Folio,
                    Marca = item.Marca,
                    Modelo = item.Modelo,
                    Color = item.Color,
                    TipoPersona = "colaborador",
                    RefPhotoPath = FindLocalPhoto(@"C:\cic4\UBE\data\photos\marbetes", item.Id)
                };

                _marbetesEntries.Add(new BiometricEntry
                {
                    Candidate = cand,
                    EmbOffset = item.EmbOffset,
                    EmbCount = item.EmbCount,
                    SourceArrayIndex = 1
                });

                _searchableCandidates.Add(cand);
            }
        }

        /// <summary>
        /// Returns false when a file is missing, the metadata is null, its dimension is not 512, it
        /// has no items, the size does not match, or anything throws. Only a full success replaces
        /// the bank array and entries.
        /// </summary>
        public bool TryLoadBancoFotos(string dir)
        {
            try
            {
                string binPath = Path.Combine(dir, "banco_fotos_facial_cache.bin");
                string metaPath = Path.Combine(dir, "banco_fotos_facial_cache.meta.json");

                if (!File.Exists(binPath) || !File.Exists(metaPath)) return false;

                string jsonStr = File.ReadAllText(metaPath);
                var root = JsonSerializer.Deserialize<BancoMetaRootJson>(jsonStr);

                if (root == null || root.Dim != 512 || root.Items.Count == 0) return false;

                byte[] bytes = File.ReadAllBytes(binPath);
                // One 512-float vector per item, so 3 items need 3 * 512 * 4 = 6144 bytes exactly.
                int expectedBytes = root.Items.Count * 512 * 4;

                if (bytes.Length != expectedBytes) return false;

                _bancoFloats = new float[bytes.Length / 4];
                Buffer.BlockCopy(bytes, 0, _bancoFloats, 0, bytes.Length);

                _bancoEntries.Clear();
                for (int i = 0; i < root.Items.Count; i++)
                {
                    var item = root.Items[i];
                    // An empty category falls back to "colaboradores" and also serves as the
                    // default Puesto.
                    string categoria = string.IsNullOrWhiteSpace(item.Categoria) ? "colaboradores" : item.Categoria;

                    var cand = new BiometricCandidate
                    {
                        Id = item.Id,
                        Nombre = item.Nombre,
                        Socio = item.Socio,
                        Area = item.Area,
                        Puesto = string.IsNullOrWhiteSpace(item.Puesto) ? categoria : item.Puesto,
                        Negocio = "Banco Oficial SECUROS",
                        TipoPersona = categoria
                    };

                    // Item i owns exactly vector i in the bank array.
                    _bancoEntries.Add(new BiometricEntry
                    {
                        Candidate = cand,
                        EmbOffset = i,
                        EmbCount = 1,
                        SourceArrayIndex = 2
                    });
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        private void LoadEnrolledFromSqlite()
        {
            var saved = _store.LoadEnrolledEmbeddings();
            // Each saved embedding's offset is its position in _enrolledFloats at the moment it is
            // added.
            foreach (var (cand, emb) in saved)
            {
                int offset = _enrolledFloats.Count;
                _enrolledFloats.Add(emb);

                _enrolledEntries.Add(new BiometricEntry
                {
                    Candidate = cand,
                    EmbOffset = offset,
                    EmbCount = 1,
                    SourceArrayIndex = 3
                });
            }
        }

        public void EnrollFace(BiometricCandidate candidate, float[] embedding512, string thumbPath)
        {
            // Persists before touching memory, so a throwing save leaves the in-memory bank
            // unchanged. The caller's array is kept by reference.
            _store.SaveEnrolledEmbedding(candidate, embedding512, thumbPath);
            lock (_lock)
            {
                int offset = _enrolledFloats.Count;
                _enrolledFloats.Add(embedding512);

                _enrolledEntries.Add(new BiometricEntry
                {
                    Candidate = candidate,
                    EmbOffset = offset,
                    EmbCount = 1,
                    SourceArrayIndex = 3
                });
            }
        }

        /// <summary>
        /// With no queries, returns null, -1, a gap of 0 and an empty list. Otherwise Best is the
        /// candidate with the highest score, where each candidate's score is the highest dot
        /// product over all its vectors and all queries.
        /// </summary>
        public (BiometricCandidate? Best, double BestCos, double Gap, List<BiometricSuggestion> Top) MatchQueries(IReadOnlyList<float[]> queries, int topK = 5)
        {
            if (queries.Count == 0)
                return (null, -1, 0, new List<BiometricSuggestion>());

            BiometricCandidate? bestCand = null;
            double bestCos = -1;
            double secondCos = -1;
            List<(BiometricCandidate cand, double cos)> topList = new();

            // Comparisons are strictly greater, so on a tie the earlier source keeps Best.
            lock (_lock)
            {
                // 1. Compute in sub-arrays
                ProcessSearchArray(_elementosEntries, _elementosFloats, queries, ref bestCand, ref bestCos, ref secondCos, topList);
                ProcessSearchArray(_marbetesEntries, _marbetesFloats, queries, ref bestCand, ref bestCos, ref secondCos, topList);
                ProcessSearchArray(_bancoEntries, _bancoFloats, queries, ref bestCand, ref bestCos, ref secondCos, topList);

                // 2. Search sqlite enrolled
                ProcessEnrolledSearch(queries, ref bestCand, ref bestCos, ref secondCos, topList);
            }

            // Second-best below 0 counts as 0. With a best of 0.62 and a second of 0.41 the gap is
            // 0.21, and with no other person scored the gap equals 0.62.
            double gap = bestCos - Math.Max(0, secondCos);
            // Hits are grouped by Id and name, and only each group's highest score is kept before
            // sorting and taking topK.
            var topSugg = topList.GroupBy(x => x.cand.Id + "|" + x.cand.Nombre)
                                .Select(g => g.OrderByDescending(x => x.cos).First())
                                .OrderByDescending(x => x.cos)
                                .Take(topK)
                                .Select(x => new BiometricSuggestion { Candidate = x.cand, Cosine = x.cos })
                                .ToList();

            return (bestCand, bestCos, gap, topSugg);
        }

        /// <summary>
        /// Updates the shared best, second-best and top list in place so that several sources can
        /// be scanned in one search.
        /// </summary>
        private void ProcessSearchArray(List<BiometricEntry> entries, float[] flatFloats, IReadOnlyList<float[]> queries, ref BiometricCandidate? bestCand, ref double bestCos, ref double secondCos, List<(BiometricCandidate cand, double cos)> topList)
        {
            if (entries.Count == 0 || flatFloats.Length == 0) return;

            foreach (var entry in entries)
            {
                float maxSim = -1f;
                for (int e = 0; e < entry.EmbCount; e++)
                {
                    int start = (entry.EmbOffset + e) * 512;
                    // A vector that runs past the array ends the entry's scan. If no vector fits,
                    // maxSim stays -1.
                    if (start + 512 > flatFloats.Length) break;

                    var embSpan = flatFloats.AsSpan(start, 512);
                    for (int q = 0; q < queries.Count; q++)
                    {
                        // Each query must have 512 floats, because TensorPrimitives.Dot throws
                        // when the span lengths differ.
                        float sim = TensorPrimitives.Dot(queries[q].AsSpan(), embSpan);
                        if (sim > maxSim) maxSim = sim;
                    }
                }

                // Only scores above 0.25 enter the suggestion list.
                if (maxSim > 0.25f)
                {
                    // The list is capped at 40. When full, the new hit replaces the lowest entry
                    // only if it scores higher.
                    if (topList.Count < 40)
                        topList.Add((entry.Candidate, maxSim));
                    else
                    {
                        int minIdx = 0;
                        for (int k = 1; k < topList.Count; k++)
                            if (topList[k].cos < topList[minIdx].cos) minIdx = k;

                        if (maxSim > topList[minIdx].cos)
                            topList[minIdx] = (entry.Candidate, maxSim);
                    }
                }

                // When a different person is overtaken, the old best score becomes a second-best
                // candidate. A better score for the same person leaves the second-best unchanged.
                // For example, A at 0.7 and then C at 0.8 gives a best of 0.8 and a second of 0.7.
                if (maxSim > bestCos)
                {
                    if (bestCand != null && !IsSamePerson(bestCand, entry.Candidate))
                        secondCos = Math.Max(secondCos, bestCos);
                    bestCos = maxSim;
                    bestCand = entry.Candidate;
                }
                else if (bestCand != null && !IsSamePerson(bestCand, entry.Candidate))
                {
                    if (maxSim > secondCos) secondCos = maxSim;
                }
            }
        }

        private void ProcessEnrolledSearch(IReadOnlyList<float[]> queries, ref BiometricCandidate? bestCand, ref double bestCos, ref double secondCos, List<(BiometricCandidate cand, double cos)> topList)
        {
            for (int i = 0; i < _enrolledEntries.Count; i++)
            {
                var entry = _enrolledEntries[i];
                var embArr = _enrolledFloats[entry.EmbOffset];
                float maxSim = -1f;

                for (int q = 0; q < queries.Count; q++)
                {
                    float sim = TensorPrimitives.Dot(queries[q].AsSpan(), embArr.AsSpan());
                    if (sim > maxSim) maxSim = sim;
                }

                // Enrolled hits above 0.25 are appended without the 40-entry cap used for the
                // other sources.
                if (maxSim > 0.25f) topList.Add((entry.Candidate, maxSim));

                if (maxSim > bestCos)
                {
                    if (bestCand != null && !IsSamePerson(bestCand, entry.Candidate))
                        secondCos = Math.Max(secondCos, bestCos);
                    bestCos = maxSim;
                    bestCand = entry.Candidate;
                }
                else if (bestCand != null && !IsSamePerson(bestCand, entry.Candidate))
                {
                    if (maxSim > secondCos) secondCos = maxSim;
                }
            }
        }

        public List<BiometricCandidate> SearchCandidates(string query, string kind = "all", int limit = 40)
        {
            // The query is trimmed and lowercased for case-insensitive substring matching.
            string q = (query ?? "").Trim().ToLowerInvariant();
            IEnumerable<BiometricCandidate> all;

            lock (_lock)
            {
                // Copies the list under the lock, so filtering runs outside it on a snapshot.
                all = _searchableCandidates.ToList();
            }

            // Any kind other than "elementos" or "marbetes" applies no type filter.
            if (kind == "elementos") all = all.Where(c => c.TipoPersona == "elemento");
            else if (kind == "marbetes") all = all.Where(c => c.TipoPersona == "colaborador");

            if (!string.IsNullOrEmpty(q))
            {
                all = all.Where(c =>
                    c.Nombre.ToLowerInvariant().Contains(q) ||
                    c.Id.ToLowerInvariant().Contains(q) ||
                    c.Socio.ToLowerInvariant().Contains(q) ||
                    c.Placas.ToLowerInvariant().Contains(q) ||
                    c.Puesto.ToLowerInvariant().Contains(q) ||
                    c.Area.ToLowerInvariant().Contains(q)
                );
            }

            // With an empty query, the first limit candidates are returned in load order.
            return all.Take(limit).ToList();
        }

        /// <summary>
        /// Two candidates are the same person if either has a non-empty Id matching the other's
        /// exactly, or both have the same non-empty Socio. Failing that, their trimmed and
        /// lowercased names are equal or one contains the other, so "ana lopez" matches "ana lopez
        /// ruiz".
        /// </summary>
        public static bool IsSamePerson(BiometricCandidate a, BiometricCandidate b)
        {
            if (!string.IsNullOrEmpty(a.Id) && a.Id == b.Id)
                return true;

            if (!string.IsNullOrEmpty(a.Socio) && !string.IsNullOrEmpty(b.Socio) && a.Socio == b.Socio)
                return true;

            string nameA = (a.Nombre ?? "").Trim().ToLowerInvariant();
            string nameB = (b.Nombre ?? "").Trim().ToLowerInvariant();
            if (!string.IsNullOrEmpty(nameA) && !string.IsNullOrEmpty(nameB))
            {
                if (nameA == nameB || nameA.Contains(nameB) || nameB.Contains(nameA))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Tries the extensions in the listed order and returns the first file that exists. Returns
        /// null for a blank id or a missing directory.
        /// </summary>
        private static string? FindLocalPhoto(string dir, string id)
        {
            if (string.IsNullOrWhiteSpace(id) || !Directory.Exists(dir)) return null;
            foreach (var ext in new[] { ".jpg", ".webp", ".png", ".jpeg" })
            {
                string p = Path.Combine(dir, id + ext);
                if (File.Exists(p)) return p;
            }
            return null;
        }
    }
}
