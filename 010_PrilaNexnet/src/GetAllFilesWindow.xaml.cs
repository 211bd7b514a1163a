namespace PrilaNex.net
{
    /// <summary>
    /// Editor window of GetAllFiles.SK; its view model is the GetAllFilesContext.
    /// </summary>
    internal partial class GetAllFilesWindow : PrilaNexWindow
    {
        public GetAllFilesWindow(GetAllFilesContext context) : base(context)
        {
            InitializeComponent();
        }
    }
}
