namespace PrilaNex.net
{
    /// <summary>
    /// Editor window of ExportToExcel.SK; its view model is the ExportToExcelContext.
    /// </summary>
    internal partial class ExportToExcelWindow : PrilaNexWindow
    {
        public ExportToExcelWindow(ExportToExcelContext context) : base(context)
        {
            InitializeComponent();
        }
    }
}
