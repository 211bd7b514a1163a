/*
 * Window whose constructor passes its ExportToWordContext to the PrilaNexWindow base, then builds
 * the content declared in XAML.
 */
using System.Windows;

namespace PrilaNex.net
{
    /// <summary>
    /// Interaction logic for ExportToWord.xaml
    /// </summary>
    internal partial class ExportToWordWindow : PrilaNexWindow
    {
        public ExportToWordWindow(ExportToWordContext context) : base(context) 
        {
            InitializeComponent();
        }
    }
}
