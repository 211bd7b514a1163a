namespace PrilaNex.net
{
    /// <summary>
    /// Editor window of FillDown.SK; its view model is the FillDownContext.
    /// </summary>
    internal partial class FillDownWindow : PrilaNexWindow
    {
        public FillDownWindow(FillDownContext context) : base(context)
        {
            InitializeComponent();
        }
    }
}
