/*
 * WPF user control code-behind that mirrors its DataContext, cast to FilterTree, into a field on
 * every DataContext change.
 */
using System.Windows;
using System.Windows.Controls;

namespace PrilaNex.net
{
    /// <summary>
    /// Interaction logic for FilterControl.xaml
    /// </summary>
    public partial class FilterControl : UserControl
    {
        FilterTree _Tree;
        public FilterControl()
        {
            InitializeComponent();
            this.DataContextChanged += FilterControl_DataContextChanged;
            }

        private void FilterControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Becomes null when the DataContext is cleared or is not a FilterTree.
            _Tree = DataContext as FilterTree;
        }
    }
}
