namespace PrilaNex.net
{
    /// <summary>
    /// Defined-function window (ribbon); its view model is the DefFuncContext.
    /// </summary>
    internal partial class DefFuncExportWindow : PrilaNexWindow
    {
        public DefFuncExportWindow(DefFuncContext context) : base(context)
        {
            InitializeComponent();
        }
    }
}
