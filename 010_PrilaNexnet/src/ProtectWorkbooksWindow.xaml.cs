/*
 * Code-behind for a window that gives its PrilaNexWindow base a new ProtectWorkbooksContext, then
 * loads its XAML content.
 */
using System.Windows;

namespace PrilaNex.net {
    /// <summary>
    /// Interaction logic for ProtectWorkbooks.xaml
    /// </summary>
    internal partial class ProtectWorkbooksWindow : PrilaNexWindow {
        public ProtectWorkbooksWindow() : base(new ProtectWorkbooksContext()) {
            InitializeComponent();
        }
    }
}
