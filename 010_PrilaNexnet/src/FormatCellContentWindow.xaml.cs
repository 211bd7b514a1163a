/*
 * Window whose constructor hands its context to the base window, then loads its XAML layout.
 */
using System.Windows;

namespace PrilaNex.net
{
    partial class FormatCellContentWindow : PrilaNexWindow
    {
        public FormatCellContentWindow(FormatCellContentContext context) : base(context)
        {
            this.InitializeComponent();
        }
    }
}
