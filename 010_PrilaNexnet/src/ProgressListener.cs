/*
 * Lets managed code poll and cancel a native calculation: _getProgress reads the current status
 * through out parameters and _requestCancellation signals the native side, both through static
 * delegates set by Initialize.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace PrilaNex.net {
    internal class ProgressListener {
        public ProgressListener(IntPtr ptr) {
            Ptr = ptr;
        }

        public IntPtr Ptr {
            get;
            private set;
        }

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void requestCancellationDelegate(IntPtr instance);
        /// <summary>
        /// sheetId comes back as a raw pointer rather than an index, along with row, column, status
        /// and the active and complete counts.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void getProgressDelegate(IntPtr instance, out IntPtr sheetId, out int row, out int col, out CalcStatus status, out int active, out int complete);

        private static requestCancellationDelegate d_requestCancellation = null;
        private static getProgressDelegate d_getProgress = null;

        /// <summary>
        /// Must run before either method, since the two delegates are shared by every listener
        /// instance.
        /// </summary>
        public static void Initialize(ref CallbackInfo callbackInfo) {
            d_requestCancellation =
                (requestCancellationDelegate)Marshal.GetDelegateForFunctionPointer(
                    callbackInfo.ProgressListener_requestCancellation, typeof(requestCancellationDelegate));
            d_getProgress =
                (getProgressDelegate)Marshal.GetDelegateForFunctionPointer(
                    callbackInfo.ProgressListener_getProgress, typeof(getProgressDelegate));
        }


        /// <summary>
        /// Only asks for cancellation; nothing here waits for the calculation to stop or reports
        /// whether it did.
        /// </summary>
        [DebuggerNonUserCode]
        public void _requestCancellation() {
            try {
                d_requestCancellation(Ptr);
            } catch(SEHException) {
                throw new NativeException();
            }
        }


        [DebuggerNonUserCode]
        public void _getProgress(out IntPtr sheetId, out int row, out int col, out CalcStatus status, out int active, out int complete) {
            try {
                d_getProgress(Ptr, out sheetId, out row, out col, out status, out active, out complete);
            } catch(SEHException) {
                throw new NativeException();
            }
        }
    }
}
