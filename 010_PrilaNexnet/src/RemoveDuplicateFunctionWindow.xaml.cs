namespace PrilaNex.net
{
    /// <summary>
    /// Editor window of RemoveDuplicates.SK; its view model is the RemoveDuplicateFunctionContext.
    /// </summary>
    internal partial class RemoveDuplicateFunctionWindow : PrilaNexWindow
    {
        public RemoveDuplicateFunctionWindow(RemoveDuplicateFunctionContext context) : base(context)
        {
            InitializeComponent();
        }
    }
}
