using System.Windows;

namespace PrilaNex.net
{
    /// <summary>
    /// Interaction logic for defineactivity.xaml
    /// </summary>
    partial class DefineActivityWindow : PrilaNexWindow
    {
        /// <summary>
        /// Base constructor runs first, so the context exists before the markup loads.
        /// </summary>
        public DefineActivityWindow(LocalActivityInfo info) : base(new DefineActivityContext(info)) => InitializeComponent();
    }
}
