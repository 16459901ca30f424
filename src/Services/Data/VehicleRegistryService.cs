using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using PriraLix.Models;

namespace PriraLix.Services.Data
{
    public class VehicleRegistryService
    {
        private readonly List<VehicleEntry> _vehicles = new();
        private readonly Dictionary<string, VehicleEntry> _platesIndex = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<int, List<VehicleEntry>> _platesByLen = new();

        public int TotalVehicles => _vehicles.Count;
 
        public VehicleRegistryService()
        {
            Load();
        }
 
        public void Load()
        {
            _vehicles.Clear();
            _platesIndex.Clear();
            _platesByLen.Clear();

            string path = Path.Combine(AppContext.BaseDirectory, "data", "marbetes_vehicles.json");
            // A missing file leaves the registry empty, so every lookup returns null.
            if (!File.Exists(path)) return;

            var json = File.ReadAllText(path);
            var items = JsonSerializer.Deserialize<List<VehicleEntry>>(json) ?? new List<VehicleEntry>();
            foreach (var v in items)
            {
                // Entries without a clean plate are skipped. On duplicates, the index keeps the
                // first entry, but every entry still goes into the length buckets used by the
                // fuzzy search.
                if (string.IsNullOrWhiteSpace(v.PlacaClean)) continue;
                
                _vehicles.Add(v);
                _platesIndex.TryAdd(v.PlacaClean, v);

                if (!_platesByLen.TryGetValue(v.PlacaClean.Length, out var bucket))
                {
                    bucket = new List<VehicleEntry>();
                    _platesByLen[v.PlacaClean.Length] = bucket;
                }
                bucket.Add(v);
            }
        }

        // ════════════════════════════════════════════════════════════════════════
        // validación estricta de placas MX
        // ════════════════════════════════════════════════════════════════════════
        #region CheckPlate

        /// <summary>
        /// Valida si la placa coincide estrictamente con los formatos de placas de México.
        /// </summary>
        public static bool IsValidMxPlate(string clean)
        {
            if (string.IsNullOrEmpty(clean) || clean.Length < 6 || clean.Length > 7) return false;
            
            // Rechazar si contiene palabras clave de comandos OCR detectados en telemetría
            if (clean.Contains("CAM") || clean.Contains("ROJ") || clean.Contains("PEAT") || clean.Contains("IMPU")) return false;

            // Formatos aceptados:
            return Regex.IsMatch(clean, @"^[A-Z]{3}[0-9]{3}[A-Z]$") || // 3 letras, 3 dígitos, 1 letra
                   Regex.IsMatch(clean, @"^[A-Z]{3}[0-9]{4}$")      || // 3 letras, 4 dígitos
                   Regex.IsMatch(clean, @"^[A-Z]{2}[0-9]{4}[A-Z]$")  || // 2 letras, 4 dígitos, 1 letra
                   Regex.IsMatch(clean, @"^[A-Z]{2}[0-9]{2}[A-Z]{3}$")|| // 2 letras, 2 dígitos, 3 letras
                   Regex.IsMatch(clean, @"^[A-Z][0-9]{2}[A-Z]{3}$");    // 1 letra, 2 dígitos, 3 letras
        }

        #endregion

        // ════════════════════════════════════════════════════════════════════════
        // fuzzy match validado (confusiones OCR, prohibe falsos positivos)
        // ════════════════════════════════════════════════════════════════════════
        #region FindPlate

        // Definimos espacio de búsqueda seguro: solo sustituciones ópticas MUY comunes
        private static readonly HashSet<string> OcrConfusionPairs = new(StringComparer.Ordinal)
        {
            "O0", "0O", "Q0", "0Q", "D0", "0D", "QD", "DQ", "C0", "0C", // 0/O/Q/D/C
            "I1", "1I", "L1", "1L", "T1", "1T", "J1", "1J",             // I/1/L/T/J
            "B8", "8B", "S5", "5S", "Z2", "2Z", "G6", "6G", "C6", "6C", "Q6", "6Q", // Numéricos
            "XK", "KX", "XY", "YX", "XI", "IX",                          // X/K/Y/I
            "A4", "4A", "H4", "4H", "E3", "3E", "B3", "3B", "R8", "8R", "PR", "RP"
        };

        // Traducción de números a letras y viceversa
        private static readonly Dictionary<char, char> OcrToLetter = new()
        {
            {'0','O'}, {'1','I'}, {'2','Z'}, {'3','B'}, {'4','A'}, {'5','S'}, {'6','G'}, {'8','B'}
        };
        private static readonly Dictionary<char, char> OcrToDigit = new()
        {
            {'O','0'}, {'Q','0'}, {'D','0'}, {'C','0'}, {'I','1'}, {'L','1'}, {'T','1'}, {'J','1'},
            {'Z','2'}, {'E','3'}, {'A','4'}, {'H','4'}, {'S','5'}, {'G','6'}, {'B','8'}
        };

        // Plantillas estructurales de placas mexicanas (L=Letra, D=Dígito)
        private static readonly string[] MxPosTemplates = { "LLLDDDL", "LLLDDDD", "LLDDDDL", "LLDDLLL", "LDDLLL" };

        /// <summary>
        /// Recasts a read onto each Mexican template of its length, mapping letters and digits
        /// through the OCR tables. Yields (plate, characters changed), fewest changes first; a
        /// template is skipped when a character has no mapping for its slot.
        /// </summary>
        public static IEnumerable<(string Plate, int Changes)> GenerateMxPositionalCandidates(string token)
        {
            var results = new List<(string Plate, int Changes)>();
            foreach (var template in MxPosTemplates)
            {
                if (template.Length != token.Length) continue;
                var chars = new char[token.Length];
                int changes = 0;
                bool ok = true;
                for (int i = 0; i < token.Length && ok; i++)
                {
                    char c = token[i];
                    bool wantLetter = template[i] == 'L';
                    if (wantLetter ? char.IsLetter(c) : char.IsDigit(c)) chars[i] = c;
                    else if ((wantLetter ? OcrToLetter : OcrToDigit).TryGetValue(c, out var mapped)) { chars[i] = mapped; changes++; }
                    else ok = false;
                }
                var plate = new string(chars);
                if (ok && !results.Exists(r => r.Plate == plate)) results.Add((plate, changes));
            }
            return results.OrderBy(r => r.Changes);
        }

        /// <summary>
        /// Busca en el registro sin alucinar. Retorna (esExacto, distancia, vehiculo) o nulo.
        /// </summary>
        public (bool Exact, double Dist, VehicleEntry Entry)? FindVehicleByPlate(string cleanPlate)
        {
            // Reads under 6 characters never match, not even exactly.
            if (string.IsNullOrEmpty(cleanPlate) || cleanPlate.Length < 6) return null;

            // 1. Hit en crudo O(1)
            if (_platesIndex.TryGetValue(cleanPlate, out var exact))
                return (true, 0.0, exact);

            // 2. Recorte de un carácter sobrante al inicio o al final (solo para lecturas de 8 caracteres)
            if (cleanPlate.Length == 8)
            {
                // An 8-character read is tried with its first or last character removed, in that
                // order. A hit scores a fixed 0.75 and skips the fuzzy search.
                var trimmedReads = new[] { cleanPlate[1..], cleanPlate[..^1] };
                foreach (var trimmed in trimmedReads)
                {
                    if (_platesIndex.TryGetValue(trimmed, out var trimmedHit))
                    {
                        // Carácter basura pegado al marco de la placa
                        return (false, 0.75, trimmedHit); 
                    }
                }
            }

            // 3. Levenshtein ponderado por confusiones OCR (umbral estricto 1.15)
            (bool Exact, double Dist, VehicleEntry Entry)? best = null;
            // Only stored plates within one character of the read's length are compared.
            foreach (var len in new[] { cleanPlate.Length, cleanPlate.Length - 1, cleanPlate.Length + 1 })
            {
                if (_platesByLen.TryGetValue(len, out var bucket))
                {
                    foreach (var item in bucket)
                    {
                        var dist = WeightedPlateDist(cleanPlate, item.PlacaClean);
                        // The 1.15 limit allows up to three confusion-pair swaps (3 × 0.35 =
                        // 1.05), or one full edit. It does not allow one edit plus a swap (1.35).
                        // Ties, compared at the stored two decimals, keep the first match found.
                        if (dist <= 1.15)
                        {
                            if (!best.HasValue || Math.Round(dist, 2) < best.Value.Dist)
                                best = (false, Math.Round(dist, 2), item);
                        }
                    }
                }
            }
            return best;
        }

        /// <summary>Devuelve la entrada exacta de la placa (null si no existe).</summary>
        public VehicleEntry TryGetExact(string cleanPlate)
            => _platesIndex.TryGetValue(cleanPlate, out var v) ? v : null;

        /// <summary>
        /// Levenshtein distance where a substitution listed in OcrConfusionPairs costs 0.35 instead
        /// of 1. The pairs are ordered as read then stored. For example, "ABC1234" against
        /// "ABCI234" scores 0.35.
        /// </summary>
        public static double WeightedPlateDist(string a, string b)
        {
            int n = a.Length, m = b.Length;
            // Tables of up to 256 cells (for example 8×8 = 64) use the stack, so two 7-character
            // plates never allocate memory. Larger tables use the heap.
            Span<float> dp = (n + 1) * (m + 1) <= 256 ? stackalloc float[(n + 1) * (m + 1)] : new float[(n + 1) * (m + 1)];
            int cols = m + 1;

            // Fills column 0 and row 0 with the cost of deleting or inserting every character.
            for (int i = 0; i <= n; i++) dp[i * cols] = i;
            for (int j = 0; j <= m; j++) dp[j] = j;

            for (int i = 1; i <= n; i++)
            {
                char ca = a[i - 1];
                int rowI = i * cols;
                int rowIm1 = (i - 1) * cols;
                for (int j = 1; j <= m; j++)
                {
                    char cb = b[j - 1];
                    float sub = ca == cb ? 0f : (OcrConfusionPairs.Contains($"{ca}{cb}") ? 0.35f : 1f);
                    float del = dp[rowIm1 + j] + 1;     // Borrado (omisión)
                    float ins = dp[rowI + j - 1] + 1;    // Inserción
                    float sbc = dp[rowIm1 + j - 1] + sub;// Sustitución
                    
                    dp[rowI + j] = MathF.Min(del, MathF.Min(ins, sbc));
                }
            }
            return dp[n * cols + m];
        }

        #endregion
    }
}
