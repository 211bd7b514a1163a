/*
 * Window passing its context to the base window and loading its XAML content.
 */
namespace PrilaNex.net
{
    internal partial class ExportWorksheetsWindow : PrilaNexWindow
    {
        public ExportWorksheetsWindow(ExportWorksheetsContext context) : base(context)
        {
            InitializeComponent();
        }

        /// <summary>
        /// A new object instance, so only reference equality matches it.
        /// </summary>
        public static readonly object Identifier = new object();
    }
}
