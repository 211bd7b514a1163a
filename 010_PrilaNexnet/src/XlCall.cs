/*
 * Wraps Excel callback functions that reach managed code as raw function pointers. Initialize
 * turns each pointer in a CallbackInfo into a typed delegate held in a static field. The
 * underscore methods invoke those delegates and convert a native SEHException into a
 * NativeException. GetName and GetWorkspace add a two-call pattern that first asks for the text
 * length, then fills a buffer of that size. Initialize has to run before any wrapper is called,
 * because every delegate field stays null until then; only LPenHelper is bound directly to
 * XLCALL32.DLL.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace PrilaNex.net
{
    /// <summary>
    ///     The C# wrapper for the XLCALL32.DLL which provides all the required interop for communicating with Excel.
    /// </summary>
    internal class XlCall
    {
        /// <summary>
        ///     Return flags for C API calls.
        /// </summary>
        public enum XlReturn
        {
            /// <summary>
            /// Success is zero, and each failure code is a distinct bit from 1 up to 0x200, so a
            /// code can be tested against one value at a time.
            /// </summary>
            XlReturnSuccess = 0,
            XlReturnAbort = 1,
            XlReturnInvXlfn = 2,
            XlReturnInvCount = 4,
            XlReturnInvXloper = 8,
            XlReturnStackOvfl = 0x10,
            XlReturnFailed = 0x20,
            XlReturnUncalced = 0x40,
            XlReturnNotThreadSafe = 0x80,
            XlReturnInvAsynchronousContext = 0x100,
            XlReturnNotClusterSafe = 0x200
        }

        /// <summary>
        ///     xlSpecial flag.
        /// </summary>
        public static readonly int xlSpecial = 0x4000;

        /// <summary>
        ///     xlGetFmlaInfo flag.
        /// </summary>
        public static readonly int xlGetFmlaInfo = 14 | xlSpecial;

        #region MODE VALUES

        /// <summary>
        ///     Application is idle.
        /// </summary>
        public static readonly int xlModeReady = 0;

        #endregion

        #region EVENT IDs

        /// <summary>
        ///     Triggered when the Excel engine finishes successful calculation.
        /// </summary>
        public static readonly int xleventCalculationEnded = 1;

        /// <summary>
        ///     Triggered when the Excel engine's calculation is canceled.
        /// </summary>
        public static readonly int xleventCalculationCanceled = 2;

        #endregion

        /// <summary>
        /// Sequential layout keeps the fields in declaration order so the struct can be passed by
        /// reference to LPenHelper, which reads and writes it in place. lpch is a raw IntPtr, so
        /// any text it points to must be read with Marshal calls; CharSet.Auto changes nothing here
        /// because no field is a string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal struct FmlaInfo
        {
            public int wPointMode;
            public int cch;
            public IntPtr lpch;
            public int ichFirst;
            public int ichLast;
            public int ichCaret;
        }

        /// <summary>
        /// This entry point is resolved from XLCALL32.DLL at call time and does not depend on
        /// Initialize. Its int result is returned unchanged. xlGetFmlaInfo above works out to 14 |
        /// 0x4000 = 0x400E.
        /// </summary>
        [DllImport("XLCALL32.DLL", EntryPoint = "LPenHelper")]
        internal static extern int LPenHelper(int wCode, ref FmlaInfo fmlaInfo);

        internal static IDisposable Suspend()
        {
            return null;
        }

        /// <summary>
        /// The first call passes a null buffer and zero length, so the callback reports the needed
        /// length in len. Only on success is a StringBuilder of that capacity allocated and the
        /// call repeated with it. The returned code comes from the sizing call, and name stays null
        /// when that call fails.
        /// </summary>
        public static XlReturn GetName(out string name)
        {
            name = null;
            int len = 0;
            XlReturn code = _GetName(null, ref len);
            if (code == XlReturn.XlReturnSuccess)
            {
                var sb = new StringBuilder();
                sb.Capacity = len;
                _GetName(sb, ref len);
                name = sb.ToString();
            }
            return code;
        }

        /// <summary>
        /// Follows the same two-call pattern as GetName, with option passed unchanged to both
        /// calls.
        /// </summary>
        public static XlReturn GetWorkspace(out string versionObject, int option)
        {
            versionObject = null;
            int len = 0;
            XlReturn code = _GetWorkspace(null, ref len, option);
            if (code == XlReturn.XlReturnSuccess)
            {
                var sb = new StringBuilder();
                sb.Capacity = len;
                _GetWorkspace(sb, ref len, option);
                versionObject = sb.ToString();
            }
            return code;
        }

        /// <summary>
        /// Instances only store the pointer they were built with; no static member reads Ptr.
        /// </summary>
        public XlCall(IntPtr ptr)
        {
            Ptr = ptr;
        }

        public IntPtr Ptr { get; private set; }

        /// <summary>
        /// All thirteen delegate fields are assigned here and nowhere else, so calling Initialize
        /// again rebinds every wrapper to the new pointers. A zero pointer in callbackInfo makes
        /// GetDelegateForFunctionPointer throw before the remaining fields are set.
        /// </summary>
        public static void Initialize(ref CallbackInfo callbackInfo)
        {
            d_GetName = (GetNameDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.XlCall_GetName, typeof(GetNameDelegate));
            d_SetName = (SetNameDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.XlCall_SetName, typeof(SetNameDelegate));
            d_GetHwnd = (GetHwndDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.XlCall_GetHwnd, typeof(GetHwndDelegate));
            d_Echo = (EchoDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.XlCall_Echo, typeof(EchoDelegate));
            d_New = (NewDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.XlCall_New, typeof(NewDelegate));
            d_WorkbookInsert = (WorkbookInsertDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.XlCall_WorkbookInsert, typeof(WorkbookInsertDelegate));
            d_FileClose = (FileCloseDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.XlCall_FileClose, typeof(FileCloseDelegate));
            d_GetWorkspace = (GetWorkspaceDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.XlCall_GetWorkspace, typeof(GetWorkspaceDelegate));
            d_RunningOnClusterIsString = (RunningOnClusterIsStringDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.XlCall_RunningOnClusterIsString, typeof(RunningOnClusterIsStringDelegate));
            d_EventRegister = (EventRegisterDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.XlCall_EventRegister, typeof(EventRegisterDelegate));
            d_Run = (RunDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.XlCall_Run, typeof(RunDelegate));
            d_Register = (RegisterDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.XlCall_Register, typeof(RegisterDelegate));
            d_Unregister = (UnregisterDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.XlCall_Unregister, typeof(UnregisterDelegate));
        }

        #region Native Interface Wrappers

        /// <summary>
        ///     The Xlcall.dll interop wrapper for performing a managed delegate call. Declared with
        ///     <see cref="DebuggerNonUserCodeAttribute" /> as its underlying implementation is unmanaged code.
        /// </summary>
        /// <returns>Excel.xlcall.xlGetName</returns>
        [DebuggerNonUserCode]
        public static XlReturn _GetName([MarshalAs(UnmanagedType.LPWStr)] StringBuilder pName, ref int nameLength)
        {
            // Only SEHException is converted, and the NativeException is built without it, so none
            // of its details are kept. Any other exception, including the NullReferenceException
            // raised when Initialize has not run, passes through unchanged.
            try
            {
                // nameLength is read and written by the callback; with a null pName this is how
                // GetName learns the size to allocate.
                return d_GetName(pName, ref nameLength);
            }
            catch (SEHException e)
            {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode]
        public static XlReturn _SetName([MarshalAs(UnmanagedType.LPWStr)] string pName)
        {
            try
            {
                // pName is marshalled as a null-terminated UTF-16 string that lives only for the
                // duration of the call.
                return d_SetName(pName);
            }
            catch (SEHException e)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        ///     The Xlcall.dll interop wrapper for performing a managed delegate call. Declared with
        ///     <see cref="DebuggerNonUserCodeAttribute" /> as its underlying implementation is unmanaged code.
        /// </summary>
        [DebuggerNonUserCode]
        public static double _GetHwnd()
        {
            try
            {
                return d_GetHwnd();
            }
            catch (SEHException e)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        ///     The Xlcall.dll interop wrapper for performing a managed delegate call. Declared with
        ///     <see cref="DebuggerNonUserCodeAttribute" /> as its underlying implementation is unmanaged code.
        /// </summary>
        /// <param name="echo">The echo.</param>
        [DebuggerNonUserCode]
        public static void _Echo(int echo)
        {
            try
            {
                // Wrappers that return void have no XlReturn to report, so a native fault
                // surfacing as NativeException is their only failure signal.
                d_Echo(echo);
            }
            catch (SEHException e)
            {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode]
        public static void _New(int option)
        {
            try
            {
                d_New(option);
            }
            catch (SEHException e)
            {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode]
        public static void _WorkbookInsert(int option)
        {
            try
            {
                d_WorkbookInsert(option);
            }
            catch (SEHException e)
            {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode]
        public static void _FileClose(int save)
        {
            try
            {
                d_FileClose(save);
            }
            catch (SEHException e)
            {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode]
        public static XlReturn _GetWorkspace([MarshalAs(UnmanagedType.LPWStr)] StringBuilder pVersionObject, ref int versionObjectLength, int option)
        {
            try
            {
                // Mirrors _GetName, with option passed through to the callback.
                return d_GetWorkspace(pVersionObject, ref versionObjectLength, option);
            }
            catch (SEHException e)
            {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode]
        public static int _RunningOnClusterIsString()
        {
            try
            {
                return d_RunningOnClusterIsString();
            }
            catch (SEHException e)
            {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode]
        public static double _EventRegister([MarshalAs(UnmanagedType.LPWStr)] string name, int eventId)
        {
            try
            {
                return d_EventRegister(name, eventId);
            }
            catch (SEHException e)
            {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode]
        public static void _Run([MarshalAs(UnmanagedType.LPWStr)] string name)
        {
            try
            {
                d_Run(name);
            }
            catch (SEHException e)
            {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode]
        public static XlReturn _Register(out double registrationId, [MarshalAs(UnmanagedType.LPWStr)] string xllPath, [MarshalAs(UnmanagedType.LPWStr)] string entryPoint, [MarshalAs(UnmanagedType.LPWStr)] string argTypes, [MarshalAs(UnmanagedType.LPWStr)] string name, [MarshalAs(UnmanagedType.LPWStr)] string value, int type)
        {
            try
            {
                // registrationId is an out value filled by the callback, of the same double type
                // that _Unregister takes.
                return d_Register(out registrationId, xllPath, entryPoint, argTypes, name, value, type);
            }
            catch (SEHException e)
            {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode]
        public static void _Unregister(double registrationId)
        {
            try
            {
                d_Unregister(registrationId);
            }
            catch (SEHException e)
            {
                throw new NativeException();
            }
        }

        #endregion

        #region Native Delegates

        /// <summary>
        /// Each delegate must match its native function exactly, because
        /// GetDelegateForFunctionPointer cannot check parameters; a mismatch corrupts the stack or
        /// data instead of throwing. None carries UnmanagedFunctionPointer, so the platform default
        /// calling convention applies.
        /// </summary>
        private delegate XlReturn GetNameDelegate(
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pName, ref int nameLength);

        private delegate XlReturn SetNameDelegate([MarshalAs(UnmanagedType.LPWStr)] string pName);

        private delegate double GetHwndDelegate();

        private delegate void EchoDelegate(int echo);

        private delegate void NewDelegate(int option);

        private delegate void WorkbookInsertDelegate(int option);

        private delegate void FileCloseDelegate(int save);

        /// <summary>
        /// A StringBuilder marked LPWStr is passed as a writable UTF-16 buffer whose size comes
        /// from its capacity, which is why GetWorkspace sets Capacity before the second call.
        /// </summary>
        private delegate XlReturn GetWorkspaceDelegate(
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pVersionObject, ref int versionObjectLength, int option);

        private delegate int RunningOnClusterIsStringDelegate();

        private delegate double EventRegisterDelegate(
            [MarshalAs(UnmanagedType.LPWStr)] string name, int eventId);

        private delegate void RunDelegate([MarshalAs(UnmanagedType.LPWStr)] string name);

        /// <summary>
        /// All five strings are passed as UTF-16 pointers, and registrationId is written back by
        /// the native side.
        /// </summary>
        private delegate XlReturn RegisterDelegate(
            out double registrationId,
            [MarshalAs(UnmanagedType.LPWStr)] string xllPath,
            [MarshalAs(UnmanagedType.LPWStr)] string entryPoint,
            [MarshalAs(UnmanagedType.LPWStr)] string argTypes,
            [MarshalAs(UnmanagedType.LPWStr)] string name,
            [MarshalAs(UnmanagedType.LPWStr)] string value,
            int type);

        private delegate void UnregisterDelegate(double registrationId);

        // Function pointers to Excel API

        private static GetNameDelegate d_GetName;
        /// <summary>
        /// Every field here is null until Initialize assigns it, and calling its wrapper before
        /// then throws NullReferenceException.
        /// </summary>
        private static SetNameDelegate d_SetName;
        private static GetHwndDelegate d_GetHwnd;
        private static EchoDelegate d_Echo;
        private static NewDelegate d_New;
        private static WorkbookInsertDelegate d_WorkbookInsert;
        private static FileCloseDelegate d_FileClose;
        private static GetWorkspaceDelegate d_GetWorkspace;
        private static RunningOnClusterIsStringDelegate d_RunningOnClusterIsString;
        private static EventRegisterDelegate d_EventRegister;
        private static RunDelegate d_Run;
        private static RegisterDelegate d_Register;
        private static UnregisterDelegate d_Unregister;

        #endregion
    }
}
