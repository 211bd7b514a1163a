namespace PrilaNex.net
{
    /// <summary>
    /// Lists the formulas that use functions the engine does not support (ribbon).
    /// </summary>
    internal partial class ShowUnsupportedFuncsWindow : PrilaNexWindow
    {
        public ShowUnsupportedFuncsWindow() : base(new ShowUnsupportedFuncsContext())
        {
            ((ShowUnsupportedFuncsContext)Context).Load();
            InitializeComponent();
        }
    }
}
