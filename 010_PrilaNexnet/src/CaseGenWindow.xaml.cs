namespace PrilaNex.net
{
    /// <summary>
    /// Editor window of Combinations.SK; its view model is the CaseGenContext.
    /// </summary>
    internal partial class CaseGenWindow : PrilaNexWindow
    {
        public CaseGenWindow(CaseGenContext context) : base(context)
        {
            InitializeComponent();
        }
    }
}
