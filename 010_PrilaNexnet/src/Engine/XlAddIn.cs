using System;
using System.Runtime.InteropServices;
using ExcelDna.Integration;

namespace PrilaNex.net
{
    /// <summary>
    /// The XLL entry points: the native add-in (the .xll) forwards Excel's calls of its exports
    /// here through the CallbackInfo table that InteropHelper.Initialize fills.
    /// </summary>
    internal static class XlAddIn
    {
        const int S_OK = 0;
        const int S_FALSE = 1;
        const int CLASS_E_CLASSNOTAVAILABLE = unchecked((int)0x80040111);

        /// <summary>
        /// xlAutoOpen: the add-in is loaded. Subscribes the workbook and sheet event handlers and
        /// registers for Excel's calculation events. 1 is success for Excel.
        /// </summary>
        public static short XlAutoOpen()
        {
            ExcelEventHandlers.Attach();
            XlCall._EventRegister("CalculationEnded", XlCall.xleventCalculationEnded);
            XlCall._EventRegister("CalculationCanceled", XlCall.xleventCalculationCanceled);
            return 1;
        }

        /// <summary>xlAutoClose: the add-in is unloaded; the event handlers are unsubscribed.</summary>
        public static short XlAutoClose()
        {
            ExcelEventHandlers.Detach();
            return 1;
        }

        /// <summary>xlAutoRemove: the add-in is removed from the add-in manager; nothing is kept to clear.</summary>
        public static short XlAutoRemove()
        {
            return 1;
        }

        /// <summary>The add-in registers no COM classes of its own.</summary>
        public static int DllRegisterServer()
        {
            return S_OK;
        }

        public static int DllUnregisterServer()
        {
            return S_OK;
        }

        /// <summary>No COM class of this add-in is served through the .xll.</summary>
        public static int DllGetClassObject(Guid clsid, Guid iid, out IntPtr ppunk)
        {
            ppunk = IntPtr.Zero;
            return CLASS_E_CLASSNOTAVAILABLE;
        }

        /// <summary>The add-in stays loaded while Excel runs.</summary>
        public static int DllCanUnloadNow()
        {
            return S_FALSE;
        }

        /// <summary>
        /// The macro the native side runs to get back onto Excel's main thread; the add-in's
        /// queued work (ExcelAsyncUtil.QueueAsMacro) runs through Excel-DNA, so nothing waits here.
        /// </summary>
        public static void SyncMacro(double dValue)
        {
        }

        /// <summary>Excel's recalculation was cancelled (Esc): the add-in's own run is cancelled too.</summary>
        public static void CalculationCanceled()
        {
            CalculationHelper.CancelRunningCalculation();
        }

        /// <summary>Excel's recalculation ended; the add-in's runs end through CompleteCalculation.</summary>
        public static void CalculationEnded()
        {
        }

        /// <summary>The IDispatch of Excel's Application for native code, or zero when it is no COM object.</summary>
        public static IntPtr GetAppIDispatch()
        {
            object app = ExcelDnaUtil.Application;
            return app != null && Marshal.IsComObject(app) ? Marshal.GetIDispatchForObject(app) : IntPtr.Zero;
        }
    }

    internal static partial class CalculationHelper
    {
        /// <summary>Asks the engine to cancel the calculation run in progress, if any.</summary>
        internal static void CancelRunningCalculation()
        {
            calculationLog?.RequestCancellation();
        }
    }
}
