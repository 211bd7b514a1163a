/*
 * Code-behind for a window that gives its PrilaNexWindow base a new PublishContext, then loads its
 * XAML content.
 */
using System.Windows;

namespace PrilaNex.net {
    /// <summary>
    /// Interaction logic for PublishWindow.xaml
    /// </summary>
    internal partial class PublishWindow : PrilaNexWindow {
        /// <summary>
        /// One shared object for the whole class, equal only to itself by reference.
        /// </summary>
        public static readonly object Identifier = new object();

        public PublishWindow() : base(new PublishContext()) {
            InitializeComponent();
        }
    }
}
