namespace PrilaNex.net
{
    /// <summary>
    /// Editor window of DeleteRowsFromTable.SK; its view model is the DeleteRowsFromTableContext.
    /// </summary>
    internal partial class DeleteRowsFromTableWindow : PrilaNexWindow
    {
        public DeleteRowsFromTableWindow(DeleteRowsFromTableContext context) : base(context)
        {
            InitializeComponent();
        }
    }
}
