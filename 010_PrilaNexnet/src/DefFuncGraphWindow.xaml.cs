namespace PrilaNex.net
{
    /// <summary>
    /// Defined-function window (ribbon); its view model is the DefFuncContext.
    /// </summary>
    internal partial class DefFuncGraphWindow : PrilaNexWindow
    {
        public DefFuncGraphWindow(DefFuncContext context) : base(context)
        {
            InitializeComponent();
        }
    }
}
