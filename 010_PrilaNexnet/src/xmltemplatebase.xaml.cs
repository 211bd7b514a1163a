using System.Windows;
using System.Windows.Controls;

namespace PrilaNex.net
{
    /// <summary>
    /// Interaction logic for xmltemplatebase.xaml
    /// </summary>
    public partial class XmlTemplateBaseView : UserControl
    {
        /// <summary>
        /// Markup declares no content, so this control renders empty until a derived or hosting
        /// view fills it.
        /// </summary>
        public XmlTemplateBaseView()
        {
            // Loads the XAML layout; skipping it leaves named markup elements unset.
            InitializeComponent();
        }
    }
}
