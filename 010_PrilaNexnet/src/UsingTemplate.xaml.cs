/*
 * Holds the bound data context as typed UsingTemplateData, refreshing the field whenever the
 * context changes.
 */
using System.Windows.Controls;
using System.Windows;

namespace PrilaNex.net
{
    /// <summary>
    /// UsingTemplate.xaml 的交互逻辑
    /// </summary>
    public partial class UsingTemplate : UserControl
    {
        UsingTemplateData _UsingTemplateData;
        public UsingTemplate()
        {
            // Subscribed before InitializeComponent so a context assigned during XAML loading is
            // also caught.
            DataContextChanged += UsingTemplate_DataContextChanged;

            InitializeComponent();
        }

        private void UsingTemplate_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Becomes null for any other context type.
            _UsingTemplateData = DataContext as UsingTemplateData;
        }
    }
}
