namespace PrilaNex.net
{
    /// <summary>
    /// Defined-function window (ribbon); its view model is the DefFuncContext.
    /// </summary>
    internal partial class DefFuncEditorWindow : PrilaNexWindow
    {
        public DefFuncEditorWindow(DefFuncContext context) : base(context)
        {
            InitializeComponent();
        }
    }
}
