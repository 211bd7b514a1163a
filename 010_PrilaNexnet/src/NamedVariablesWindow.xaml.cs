namespace PrilaNex.net
{
    /// <summary>
    /// Lists the named variables of the workbook (ribbon).
    /// </summary>
    internal partial class NamedVariablesWindow : PrilaNexWindow
    {
        public NamedVariablesWindow() : base(new NamedVariablesContext())
        {
            ((NamedVariablesContext)Context).Load();
            InitializeComponent();
        }
    }
}
