/*
 * Window that hands a new LicenseContext to its base window, then keeps a typed reference to its
 * data context.
 */
using System.Windows;

namespace PrilaNex.net
{
    /// <summary>
    /// LicenseWindow.xaml の相互作用ロジック
    /// </summary>
    
    internal partial class LicenseWindow : PrilaNexWindow
    {
        public static readonly object Identifier = new object();

        private LicenseContext context;

        public LicenseWindow()
            : base(new LicenseContext())
        {
            // The as cast leaves context null, rather than throwing, if DataContext is not a
            // LicenseContext.
            context = DataContext as LicenseContext;
            this.InitializeComponent();
        }
    }
}
