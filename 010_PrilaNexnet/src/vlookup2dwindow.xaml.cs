/*
 * Code-behind window that passes its VLookup2DContext to the PrilaNexWindow base, then loads its
 * XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace PrilaNex.net
{
    /// <summary>
    /// Interaction logic for vlookup2d.xaml
    /// </summary>
    partial class VLookup2DWindow : PrilaNexWindow
    {
        public VLookup2DWindow(VLookup2DContext context) : base(context)
        {
            // Runs after the base constructor has received the context.
            InitializeComponent();
        }
    }
}
