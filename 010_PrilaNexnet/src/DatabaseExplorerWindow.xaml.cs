/*
 * Window built on a new DatabaseExplorerContext; pressing Space in a column list box passes all
 * its selected items to that context's ToggleColumnCheck.
 */
using System.Windows.Input;

namespace PrilaNex.net
{
    partial class DatabaseExplorerWindow : PrilaNexWindow
    {
        public DatabaseExplorerWindow() : base(new DatabaseExplorerContext())
        {
            InitializeComponent();
        }

        private void Columns_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var listBox = sender as System.Windows.Controls.ListBox;
            if (listBox == null) return;
            // Other keys fall through untouched; e.Handled is never set, so Space also keeps its
            // default list box handling.
            if (e.Key != Key.Space) return;
            (Context as DatabaseExplorerContext).ToggleColumnCheck(listBox.SelectedItems);
        }
    }
}
