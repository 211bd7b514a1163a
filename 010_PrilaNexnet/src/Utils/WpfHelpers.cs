using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PrilaNex.net.Utils
{
    public static class WpfHelpers
    {
        /// <summary>
        /// Image of a resource compiled into this assembly, path relative to the project folder
        /// (e.g. "Images/Icon.ico").
        /// </summary>
        public static ImageSource GetImageSource(string path)
        {
            // Reading the scheme name registers pack:// when no WPF Application exists, as in Excel.
            string scheme = System.IO.Packaging.PackUriHelper.UriSchemePack;
            return BitmapFrame.Create(new Uri(scheme + "://application:,,,/PrilaNex.net;component/" + path, UriKind.Absolute));
        }
    }
}
