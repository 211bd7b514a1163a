/*
 * Wraps a native calculation-context object, identified by an IntPtr, in managed methods that call
 * through function pointers supplied in a CallbackInfo. Initialize turns each pointer into a typed
 * delegate and stores it in a static field, so it must run before any instance method is used.
 * Until then the fields are null and every call throws NullReferenceException. Each instance holds
 * only its native pointer and passes it as the first argument, which the ThisCall convention
 * treats as the C++ this pointer. Every wrapper converts an SEHException raised in native code
 * into a NativeException.
 */
using System;
using System.Runtime.InteropServices;

namespace PrilaNex.net
{
    internal class DefFuncCalculationInfo
    {
        /// <summary>
        /// Stores the pointer without checking it, so IntPtr.Zero is accepted here and only fails
        /// later, when a wrapper hands it to native code.
        /// </summary>
        public DefFuncCalculationInfo(IntPtr ptr)
        {
            Ptr = ptr;
        }

        /// <summary>
        /// Only the constructor sets this, so one wrapper stays bound to one native object for its
        /// whole lifetime.
        /// </summary>
        public IntPtr Ptr { get; private set; }

        /// <summary>
        /// Replaces all delegates at once. Because the fields are static, calling this again
        /// rebinds every existing instance, not just new ones.
        /// Marshal.GetDelegateForFunctionPointer throws ArgumentNullException if any pointer in
        /// callbackInfo is IntPtr.Zero, and it does not check that the native signature matches the
        /// delegate type.
        /// </summary>
        public static void Initialize(ref CallbackInfo callbackInfo)
        {
            d_getArgumentCount = (getArgumentCountDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.DefFuncCalculationInfo_getArgumentCount, typeof(getArgumentCountDelegate));
            d_getArgumentInfo = (getArgumentInfoDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.DefFuncCalculationInfo_getArgumentInfo, typeof(getArgumentInfoDelegate));
            d_getInputValuePtr = (getInputValuePtrDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.DefFuncCalculationInfo_getInputValuePtr, typeof(getInputValuePtrDelegate));
            d_setOutputValueSize = (setOutputValueSizeDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.DefFuncCalculationInfo_setOutputValueSize, typeof(setOutputValueSizeDelegate));
            d_getDefinitionCell = (getDefinitionCellDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.DefFuncCalculationInfo_getDefinitionCell, typeof(getDefinitionCellDelegate));
            d_getFuncName = (getFuncNameDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.DefFuncCalculationInfo_getFuncName, typeof(getFuncNameDelegate));
            d_getCallingCell = (getCallingCellDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.DefFuncCalculationInfo_getCallingCell, typeof(getCallingCellDelegate));
        }

        /// <summary>
        /// ThisCall makes the runtime pass instance as the C++ this pointer; every delegate in this
        /// class uses that convention with instance as its first parameter.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate int getArgumentCountDelegate(IntPtr instance);

        /// <summary>
        /// argType, paramArea and regionType are filled in by native code, while sheetName goes
        /// through the custom StringMarshaler instead of default string marshaling.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void getArgumentInfoDelegate(IntPtr instance, int i, out ArgumentType argType, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] out string sheetName, out Area paramArea, out RegionFuncType regionType);

        /// <summary>
        /// A single native call returns a pointer and also writes row and col through out
        /// parameters.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate IntPtr getCallingCellDelegate(IntPtr instance, out int row, out int col);

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void getDefinitionCellDelegate(IntPtr instance, out Area area, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] out string sheetName);

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        private delegate string getFuncNameDelegate(IntPtr instance);

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate IntPtr getInputValuePtrDelegate(IntPtr instance, int i);

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate IntPtr setOutputValueSizeDelegate(IntPtr instance, int i, int rows, int cols);

        /// <summary>
        /// Static, so every instance shares one set of delegates and differs only in Ptr.
        /// </summary>
        private static getArgumentCountDelegate d_getArgumentCount;

        private static getArgumentInfoDelegate d_getArgumentInfo;

        private static getInputValuePtrDelegate d_getInputValuePtr;

        private static setOutputValueSizeDelegate d_setOutputValueSize;

        private static getDefinitionCellDelegate d_getDefinitionCell;

        private static getFuncNameDelegate d_getFuncName;

        private static getCallingCellDelegate d_getCallingCell;

        /// <summary>
        /// DebuggerNonUserCode lets the debugger step over this wrapper; the same try/catch shape
        /// repeats in every method below.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        public int _getArgumentCount()
        {
            try
            {
                return d_getArgumentCount(this.Ptr);
            }
            catch (SEHException)
            {
                // The SEHException is not passed on as an inner exception, so its details do not
                // reach the caller.
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public void _getArgumentInfo(int i, out ArgumentType argType, out string sheetName, out Area paramArea, out RegionFuncType regionType)
        {
            try
            {
                d_getArgumentInfo(this.Ptr, i, out argType, out sheetName, out paramArea, out regionType);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public IntPtr _getInputValuePtr(int i)
        {
            try
            {
                return d_getInputValuePtr(this.Ptr, i);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// rows and cols reach native code unchanged, with no check for zero or negative sizes, and
        /// the native pointer result is returned as is.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        public IntPtr _setOutputValueSize(int i, int rows, int cols)
        {
            try
            {
                return d_setOutputValueSize(this.Ptr, i, rows, cols);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public void _getDefinitionCell(out Area area, out string sheetName)
        {
            try
            {
                d_getDefinitionCell(this.Ptr, out area, out sheetName);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public string _getFuncName()
        {
            try
            {
                return d_getFuncName(this.Ptr);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Returns the native pointer and the row and column from the same native call, so all
        /// three describe one query.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        public IntPtr _getCallingCell(out int row, out int col)
        {
            try
            {
                return d_getCallingCell(this.Ptr, out row, out col);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }
    }
}
