namespace PrilaNex.net
{
    /// <summary>
    /// Editor window of ReshapeRows.SK and ReshapeColumns.SK; its view model is the ReshapeContext.
    /// </summary>
    internal partial class ReshapeWindow : PrilaNexWindow
    {
        public ReshapeWindow(ReshapeContext context) : base(context)
        {
            InitializeComponent();
        }
    }
}
