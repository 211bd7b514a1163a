/*
 * Code-behind for a window that gives its PrilaNexWindow base a new UnProtectWorkbooksContext
 * before loading its XAML content.
 */
using System.Windows;

namespace PrilaNex.net {
    /// <summary>
    /// Interaction logic for UnProtectWorkbooks.xaml
    /// </summary>
    internal partial class UnProtectWorkbooksWindow : PrilaNexWindow {
        public UnProtectWorkbooksWindow() : base(new UnProtectWorkbooksContext()) {
            InitializeComponent();
        }
    }
}
