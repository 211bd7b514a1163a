using System.Windows.Media;

namespace PrilaNex.net.Utils
{
    /// <summary>
    /// Colour helper ChromeColors calls as PrilaNex.ChangeAlpha. Inside namespace PrilaNex.net.Utils this class hides the
    /// root namespace PrilaNex, so code in this namespace names that namespace as global::PrilaNex.
    /// </summary>
    internal static class PrilaNex
    {
        /// <summary>The colour with its alpha replaced (0 transparent ... 255 opaque).</summary>
        public static Color ChangeAlpha(Color color, byte alpha)
        {
            return Color.FromArgb(alpha, color.R, color.G, color.B);
        }
    }
}
