using System.Text;

namespace PriraLix.Models
{
    /// <summary>
    /// One vehicle of the permit registry (marbetes_vehicles.json). PlacaClean is the plate with
    /// letters and digits only; PlacaFormatted is derived from it, so it always agrees with
    /// FormatPlate, which the plate engine compares against stored events.
    /// </summary>
    public class VehicleEntry
    {
        public string PlacaClean { get; set; } = string.Empty;
        public string PlacaFormatted => FormatPlate(PlacaClean);
        public string Nombre { get; set; } = string.Empty;
        public string Marca { get; set; } = string.Empty;
        public string Modelo { get; set; } = string.Empty;
        public string Color { get; set; } = string.Empty;
        public string Area { get; set; } = string.Empty;
        public string Socio { get; set; } = string.Empty;
        public string Puesto { get; set; } = string.Empty;
        public string Negocio { get; set; } = string.Empty;
        public string Folio { get; set; } = string.Empty;

        /// <summary>
        /// Puts a hyphen between each run of letters and run of digits: SKV509B gives SKV-509-B,
        /// ABC1234 gives ABC-1234.
        /// </summary>
        public static string FormatPlate(string clean)
        {
            var sb = new StringBuilder(clean.Length + 3);
            for (int i = 0; i < clean.Length; i++)
            {
                if (i > 0 && char.IsDigit(clean[i]) != char.IsDigit(clean[i - 1])) sb.Append('-');
                sb.Append(clean[i]);
            }
            return sb.ToString();
        }
    }
}
