/*
 * Holds the display values for one card in the recognition feed, set once through init-only
 * properties. Text, colours as hex strings and Visibility values are all worked out in advance, so
 * a binding can use them directly. The defaults describe an identified facial card with the group
 * badge and the identify and discard buttons hidden. Event and Session point back to the data the
 * card was built from.
 */
using System.Collections.Concurrent;
using System.Windows.Media.Imaging;
using PriraLix.Models;

namespace PriraLix.Controls
{
    public class FeedCardVm
    {
        public string Title { get; init; } = "";
        public string Subtitle { get; init; } = "";
        public string MetaLine { get; init; } = "";
        public string Hora { get; init; } = "";
        public string FallbackIcon { get; init; } = "👤";
        public string TypeTag { get; init; } = "FACIAL";
        public string TypeBgHex { get; init; } = "#268B5CF6";
        public string TypeFgHex { get; init; } = "#C4B5FD";
        public string StatusTag { get; init; } = "IDENTIFICADO";
        public string StatusBgHex { get; init; } = "#2410B981";
        public string StatusFgHex { get; init; } = "#34D399";
        public string BorderBrushHex { get; init; } = "#202C46";
        /// <summary>
        /// Both are optional, and nothing here requires either one to be set.
        /// </summary>
        public RecognitionEvent? Event { get; init; }
        public GroupedFaceSession? Session { get; init; }
        /// <summary>
        /// A loaded bitmap for the card, kept apart from the path-based thumbnail that the camera
        /// tile loads itself.
        /// </summary>
        public BitmapSource? ThumbBitmap { get; init; }
        public string GroupBadgeText { get; init; } = "";
        public System.Windows.Visibility GroupBadgeVisibility { get; init; } = System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility IdentifyBtnVisibility { get; init; } = System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility DiscardBtnVisibility { get; init; } = System.Windows.Visibility.Collapsed;
    }
}
