/*
 * Builds a window from its XAML markup and passes its context to the base window class.
 */
using System.Windows.Controls;

namespace PrilaNex.net
{
    internal partial class FormatBordersWindow : PrilaNexWindow
    {
        public FormatBordersWindow(FormatBordersContext context) : base(context)
        {
            InitializeComponent();
        }
    }
}
