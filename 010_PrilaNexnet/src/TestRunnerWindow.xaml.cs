namespace PrilaNex.net
{
    /// <summary>
    /// The test runner (ribbon), on a thread of its own; its view model is PrilaNex.Tests.TestContext.
    /// </summary>
    internal partial class TestRunnerWindow : PrilaNexWindow
    {
        public static readonly object Identifier = new object();

        public TestRunnerWindow() : base(new PrilaNex.Tests.TestContext())
        {
            InitializeComponent();
        }
    }
}
