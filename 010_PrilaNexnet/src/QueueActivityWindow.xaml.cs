namespace PrilaNex.net
{
    /// <summary>
    /// Editor window of QueueActivity.SK; its view model is the QueueActivityContext.
    /// </summary>
    internal partial class QueueActivityWindow : PrilaNexWindow
    {
        public QueueActivityWindow(QueueActivityContext context) : base(context)
        {
            InitializeComponent();
        }
    }
}
