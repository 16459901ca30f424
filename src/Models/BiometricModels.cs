/*
 * Data shapes for face matching. BiometricCandidate is the person record that is shown, searched
 * and enrolled; BiometricEntry ties a candidate to a run of embedding rows in one loaded array;
 * BiometricSuggestion pairs a candidate with its cosine score. The classes ending in Json mirror
 * three metadata files. The guard and permit files address their rows with emb_offset and
 * emb_count, while the banco file addresses rows by item order. The JSON names are the file
 * contract: a C# property can be renamed freely, but changing a JsonPropertyName stops existing
 * files from loading.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PriraLix.Models
{
    /// <summary>
    /// A person that a face can be matched to or identified as. Strings default to empty because
    /// the text search lowercases them without a null check.
    /// </summary>
    public class BiometricCandidate
    {
        public string Id { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string Socio { get; set; } = string.Empty;
        public string Puesto { get; set; } = string.Empty;
        public string Area { get; set; } = string.Empty;
        public string Negocio { get; set; } = string.Empty;
        public string TipoPersona { get; set; } = string.Empty;
        /// <summary>
        /// This is the only nullable text field, because a candidate can exist without a reference
        /// photo.
        /// </summary>
        public string? RefPhotoPath { get; set; }
        public string Caseta { get; set; } = string.Empty;
        public string Placas { get; set; } = string.Empty;
        public string Folio { get; set; } = string.Empty;
        public string Marca { get; set; } = string.Empty;
        public string Modelo { get; set; } = string.Empty;
        public string Color { get; set; } = string.Empty;
    }

    /// <summary>
    /// A candidate's rows in one bank: EmbCount vectors of 512 floats starting at row EmbOffset of
    /// the array that SourceArrayIndex names.
    /// </summary>
    public class BiometricEntry
    {
        /// <summary>
        /// Defaults to an empty candidate rather than null.
        /// </summary>
        public BiometricCandidate Candidate { get; set; } = new();
        /// <summary>
        /// EmbOffset counts rows, not bytes. With 512 floats of 4 bytes each, row EmbOffset starts
        /// at byte EmbOffset × 2048.
        /// </summary>
        public int EmbOffset { get; set; }
        /// <summary>
        /// The entry owns rows EmbOffset through EmbOffset + EmbCount − 1; for example, offset 4
        /// and count 3 cover rows 4, 5 and 6.
        /// </summary>
        public int EmbCount { get; set; }
        /// <summary>
        /// Selects which loaded array the offset indexes, so entries in different banks can use the
        /// same offsets without colliding.
        /// </summary>
        public int SourceArrayIndex { get; set; }
    }

    public class BiometricSuggestion
    {
        public BiometricCandidate Candidate { get; set; } = new();
        /// <summary>
        /// Cosine similarity between two vectors, from −1 to 1; a higher value means closer.
        /// </summary>
        public double Cosine { get; set; }
    }

    /// <summary>One guard in elementos_facial.meta.json.</summary>
    public class ElementoMetaJson
    {
        /// <summary>
        /// A guard record carries only id, nombre, puesto and caseta plus its row range; it has
        /// none of the permit holder's person or vehicle fields.
        /// </summary>
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("nombre")]
        public string Nombre { get; set; } = string.Empty;

        [JsonPropertyName("puesto")]
        public string Puesto { get; set; } = string.Empty;

        [JsonPropertyName("caseta")]
        public string Caseta { get; set; } = string.Empty;

        [JsonPropertyName("emb_offset")]
        public int EmbOffset { get; set; }

        [JsonPropertyName("emb_count")]
        public int EmbCount { get; set; }
    }

    /// <summary>One permit holder in marbetes_facial.meta.json.</summary>
    public class MarbeteFacialMetaJson
    {
        /// <summary>
        /// Unlike the guard shape, this one has no caseta, but it carries business and vehicle
        /// fields (placas, folio, marca, modelo, color).
        /// </summary>
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("nombre")]
        public string Nombre { get; set; } = string.Empty;

        [JsonPropertyName("socio")]
        public string Socio { get; set; } = string.Empty;

        [JsonPropertyName("area")]
        public string Area { get; set; } = string.Empty;

        [JsonPropertyName("puesto")]
        public string Puesto { get; set; } = string.Empty;

        [JsonPropertyName("negocio")]
        public string Negocio { get; set; } = string.Empty;

        [JsonPropertyName("placas")]
        public string Placas { get; set; } = string.Empty;

        [JsonPropertyName("folio")]
        public string Folio { get; set; } = string.Empty;

        [JsonPropertyName("marca")]
        public string Marca { get; set; } = string.Empty;

        [JsonPropertyName("modelo")]
        public string Modelo { get; set; } = string.Empty;

        [JsonPropertyName("color")]
        public string Color { get; set; } = string.Empty;

        [JsonPropertyName("emb_offset")]
        public int EmbOffset { get; set; }

        [JsonPropertyName("emb_count")]
        public int EmbCount { get; set; }
    }

    /// <summary>
    /// banco_fotos_facial_cache.meta.json: the vector size and one item per 512-float row of the
    /// .bin file, in row order.
    /// </summary>
    public class BancoMetaRootJson
    {
        /// <summary>
        /// Declared vector length; the test bank writes 512 here.
        /// </summary>
        [JsonPropertyName("dim")]
        public int Dim { get; set; }

        /// <summary>
        /// Items carry no offsets: item i owns row i of the .bin. The list order must therefore
        /// follow the file, and two items mean 2 × 512 × 4 = 4096 bytes of rows.
        /// </summary>
        [JsonPropertyName("items")]
        public List<BancoMetaItemJson> Items { get; set; } = new();
    }

    public class BancoMetaItemJson
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("nombre")]
        public string Nombre { get; set; } = string.Empty;

        [JsonPropertyName("socio")]
        public string Socio { get; set; } = string.Empty;

        [JsonPropertyName("area")]
        public string Area { get; set; } = string.Empty;

        [JsonPropertyName("puesto")]
        public string Puesto { get; set; } = string.Empty;

        /// <summary>
        /// No BiometricCandidate property has the same name as this field.
        /// </summary>
        [JsonPropertyName("categoria")]
        public string Categoria { get; set; } = string.Empty;
    }
}
