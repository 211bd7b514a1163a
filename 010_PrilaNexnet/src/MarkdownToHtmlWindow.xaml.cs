namespace PrilaNex.net
{
    /// <summary>
    /// Editor window of MarkdownToHtml.SK; its view model is the MarkdownToHtmlContext.
    /// </summary>
    internal partial class MarkdownToHtmlWindow : PrilaNexWindow
    {
        public MarkdownToHtmlWindow(MarkdownToHtmlContext context) : base(context)
        {
            InitializeComponent();
        }
    }
}
