namespace PrilaNex.net
{
    /// <summary>
    /// Editor window of TextToColumns.SK and RegexSearch.SK; its view model is the TextToColumnsContext.
    /// </summary>
    internal partial class TextToColumnsWindow : PrilaNexWindow
    {
        public TextToColumnsWindow(TextToColumnsContext context) : base(context)
        {
            InitializeComponent();
        }
    }
}
