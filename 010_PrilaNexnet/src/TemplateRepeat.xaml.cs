/*
 * WPF user control that keeps its data context as a typed RepeatData reference, updated on every
 * data context change.
 */
using System.Windows;
using System.Windows.Controls;

namespace PrilaNex.net
{
    /// <summary>
    /// Interaction logic for TemplateRepeat.xaml
    /// </summary>
    public partial class TemplateRepeat : UserControl
    {
        RepeatData _TemplateRepeat;
        public TemplateRepeat()
        {
            DataContextChanged += TemplateRepeat_DataContextChanged;
            InitializeComponent();
        }

        private void TemplateRepeat_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The as cast yields null for a non-RepeatData context, clearing the field instead of
            // throwing.
            _TemplateRepeat = this.DataContext as RepeatData;
        }
    }
}
