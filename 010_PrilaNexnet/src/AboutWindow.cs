namespace PrilaNex.net
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    partial class AboutWindow : PrilaNexWindow
    {
        /// <summary>
        /// The AboutWindowContext passed to the base becomes the window's context.
        /// </summary>
        public AboutWindow()
            : base(new AboutWindowContext())
        {
            InitializeComponent();
        }



    }
}
