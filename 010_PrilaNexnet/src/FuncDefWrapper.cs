/*
 * Gives managed code access to a native function-definition object: its name, its argument count
 * and, for each argument, its type, sheet name, area text and region-function kind. Instances hold
 * only the native pointer, while static delegates filled by Initialize from CallbackInfo carry the
 * calls. The per-argument queries take an argPtr, the kind of value _getArgs writes into an array
 * whose length _argumentCount gives. _isValidFuncName is static and needs no instance, and native
 * SEH failures come back as NativeException.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace PrilaNex.net {
    internal class FuncDefWrapper {
        public FuncDefWrapper(IntPtr ptr) {
            Ptr = ptr;
        }

        public IntPtr Ptr {
            get;
            private set;
        }

        /// <summary>
        /// No UnmanagedFunctionPointer attribute, so this uses the platform default calling
        /// convention rather than ThisCall and passes no instance pointer; the result is an int,
        /// not a bool.
        /// </summary>
        private delegate int isValidFuncNameDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]string formula);
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate int argumentCountDelegate(IntPtr instance);
        /// <summary>
        /// Receives a caller-allocated pointer array with no length, so it must be sized
        /// beforehand, for example from _argumentCount; native code writes into the array in place.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void getArgsDelegate(IntPtr instance, [MarshalAs(UnmanagedType.LPArray)]IntPtr[] argPtrArray);
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        private delegate string sheetNameDelegate(IntPtr instance, IntPtr argPtr);
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        private delegate string getFuncNameDelegate(IntPtr instance);
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        private delegate string getAreaDelegate(IntPtr instance, IntPtr argPtr);
        /// <summary>
        /// The enum is read straight from the native return value, so ArgumentType, like
        /// RegionFuncType below, must share the native enum's size and values.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate ArgumentType getArgTypeDelegate(IntPtr instance, IntPtr argPtr);
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate RegionFuncType getRegFuncTypeDelegate(IntPtr instance, IntPtr argPtr);
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void destroyDelegate(IntPtr instance);

        /// <summary>
        /// Shared by every instance and null until Initialize runs; d_isValidFuncName is required
        /// even for the static _isValidFuncName.
        /// </summary>
        private static argumentCountDelegate d_argumentCount = null;
        private static getArgsDelegate d_getArgs = null;
        private static sheetNameDelegate d_sheetName = null;
        private static getFuncNameDelegate d_getFuncName = null;
        private static getAreaDelegate d_getArea = null;
        private static getArgTypeDelegate d_getArgType = null;
        private static getRegFuncTypeDelegate d_getRegFuncType = null;
        private static destroyDelegate d_destroy = null;
        private static isValidFuncNameDelegate d_isValidFuncName = null;


        /// <summary>
        /// Builds each field from the matching CallbackInfo pointer; a mismatch between a delegate
        /// signature and its native function goes unchecked and shows only when that call runs.
        /// </summary>
        public static void Initialize(ref CallbackInfo callbackInfo) {
            d_argumentCount =
                (argumentCountDelegate)Marshal.GetDelegateForFunctionPointer(
                    callbackInfo.FuncDefWrapper_argumentCount,
                    typeof(argumentCountDelegate));
            d_getArgs =
                (getArgsDelegate)Marshal.GetDelegateForFunctionPointer(
                    callbackInfo.FuncDefWrapper_getArgs,
                    typeof(getArgsDelegate));
            d_sheetName =
                (sheetNameDelegate)Marshal.GetDelegateForFunctionPointer(
                    callbackInfo.FuncDefWrapper_sheetName,
                    typeof(sheetNameDelegate));
            d_getFuncName =
                (getFuncNameDelegate)Marshal.GetDelegateForFunctionPointer(
                    callbackInfo.FuncDefWrapper_getFuncName,
                    typeof(getFuncNameDelegate));
            d_getArea =
                (getAreaDelegate)Marshal.GetDelegateForFunctionPointer(
                    callbackInfo.FuncDefWrapper_getArea, typeof(getAreaDelegate));
            d_getArgType =
                (getArgTypeDelegate)Marshal.GetDelegateForFunctionPointer(
                    callbackInfo.FuncDefWrapper_getArgType, typeof(getArgTypeDelegate));
            d_getRegFuncType =
                (getRegFuncTypeDelegate)Marshal.GetDelegateForFunctionPointer(
                    callbackInfo.FuncDefWrapper_getRegFuncType,
                    typeof(getRegFuncTypeDelegate));
            d_destroy =
                (destroyDelegate)Marshal.GetDelegateForFunctionPointer(
                    callbackInfo.FuncDefWrapper_destroy,
                    typeof(destroyDelegate));
            d_isValidFuncName =
                (isValidFuncNameDelegate)Marshal.GetDelegateForFunctionPointer(
                    callbackInfo.FuncDefWrapper_isValidFuncName,
                    typeof(isValidFuncNameDelegate));
        }

        /// <summary>
        /// Every wrapper below forwards to its delegate with Ptr first and converts SEHException
        /// into NativeException; DebuggerNonUserCode keeps the debugger from stepping into them.
        /// </summary>
        [DebuggerNonUserCode]
        public int _argumentCount() {
            try {
                return d_argumentCount(Ptr);
            } catch(SEHException) {
                throw new NativeException();
            }
        }

        /// <summary>
        /// argPtrArray must already exist and be large enough; the method fills it and returns
        /// nothing.
        /// </summary>
        [DebuggerNonUserCode]
        public void _getArgs(IntPtr[] argPtrArray) {
            try {
                d_getArgs(Ptr, argPtrArray);
            } catch(SEHException) {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode]
        public string _sheetName(IntPtr argPtr) {
            try {
                return d_sheetName(Ptr, argPtr);
            } catch(SEHException) {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode]
        public string _getFuncName() {
            try {
                return d_getFuncName(Ptr);
            } catch(SEHException) {
                throw new NativeException();
            }
        }

        /// <summary>
        /// The area text for one argument is produced natively and converted by StringMarshaler;
        /// the argument is identified only by argPtr.
        /// </summary>
        [DebuggerNonUserCode]
        public string _getArea(IntPtr argPtr) {
            try {
                return d_getArea(Ptr, argPtr);
            } catch(SEHException) {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode]
        public ArgumentType _getArgType(IntPtr argPtr) {
            try {
                return d_getArgType(Ptr, argPtr);
            } catch(SEHException) {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode]
        public RegionFuncType _getRegFuncType(IntPtr argPtr) {
            try {
                return d_getRegFuncType(Ptr, argPtr);
            } catch(SEHException) {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Hands Ptr to the native destroy entry; Ptr keeps its value afterwards, so this instance
        /// should not be used again.
        /// </summary>
        [DebuggerNonUserCode]
        public void _destroy() {
            try {
                d_destroy(Ptr);
            } catch(SEHException) {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Static because the native entry takes only the text; the native int is returned as is,
        /// not mapped to bool.
        /// </summary>
        [DebuggerNonUserCode]
        public static int _isValidFuncName(string formula) {
            try {
                return d_isValidFuncName(formula);
            } catch(SEHException) {
                throw new NativeException();
            }
        }
    }
}
