namespace PrilaNex.net
{
    /// <summary>
    /// Editor window of making a pivot table or chart dynamic (ribbon); its view model is the MakeDynamicContext.
    /// </summary>
    internal partial class MakeDynamicWindow : PrilaNexWindow
    {
        public MakeDynamicWindow(MakeDynamicContext context) : base(context)
        {
            InitializeComponent();
        }
    }
}
