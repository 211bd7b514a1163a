// Stand-in for ExcelDna.Integration.ExcelDnaUtil and ExcelAsyncUtil (Excel-DNA): the host program
// (Excel, or here examples/ExcelHost) sets the application object and the add-in path; the thread
// that does so is Excel's main thread. A queued macro runs at once on the calling thread, as the
// stand-in host has no message loop to run it later.
using System;
using System.Threading;

namespace ExcelDna.Integration
{
    public delegate void ExcelAction();

    public static class ExcelDnaUtil
    {
        static object _application;
        static int _mainThreadId = -1;

        /// <summary>The Excel Application object; set once by the host that loads the add-in.</summary>
        public static object Application
        {
            get { return _application; }
            set { _application = value; _mainThreadId = Thread.CurrentThread.ManagedThreadId; }
        }

        public static bool IsMainThread => Thread.CurrentThread.ManagedThreadId == _mainThreadId;

        /// <summary>Full path of the loaded .xll.</summary>
        public static string XllPath { get; set; }
    }

    public static class ExcelAsyncUtil
    {
        public static void QueueAsMacro(ExcelAction action)
        {
            action();
        }
    }
}
