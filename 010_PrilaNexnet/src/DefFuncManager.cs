/*
 * Gives managed code access to a set of native functions through static wrappers. Initialize reads
 * one function pointer per operation from a CallbackInfo value and turns each one into a typed
 * delegate held in a static field. Each wrapper passes its arguments to its delegate. If the
 * native call raises a structured exception that reaches managed code as SEHException, the wrapper
 * throws NativeException instead. The delegates are static and shared by all instances, so
 * Initialize must run before any wrapper is called. A later call to Initialize replaces the
 * delegates for everyone.
 */
using System;
using System.Runtime.InteropServices;

namespace PrilaNex.net
{
    class DefFuncManager
    {
        /// <summary>
        /// Each delegate below must match its native function's parameter order and types exactly,
        /// because nothing checks them at run time. None of them carries UnmanagedFunctionPointer,
        /// so the platform's default unmanaged calling convention applies. LPWStr parameters arrive
        /// as null-terminated UTF-16 buffers that are only valid for the length of the call, so
        /// native code must copy any text it wants to keep.
        /// </summary>
        private delegate IntPtr loadLibraryDelegate([MarshalAs(UnmanagedType.LPWStr)] string name);
        /// <summary>
        /// The PrilaNexErrorCode result is marshaled as the enum's underlying integer, so that type
        /// must have the same width as the native return type. The out IntPtr is whatever the
        /// native side writes; it is not converted.
        /// </summary>
        private delegate PrilaNexErrorCode loadFunctionDelegate(IntPtr libraryPtr, [MarshalAs(UnmanagedType.LPWStr)] string path, out IntPtr ptr);
        /// <summary>
        /// Returns an int and also writes a pointer through the out parameter, so a single call
        /// yields two values.
        /// </summary>
        private delegate int getLocalFunctionCountDelegate([MarshalAs(UnmanagedType.LPWStr)] string workbookName, out IntPtr libraryFuncPtr);
        /// <summary>
        /// An IntPtr[] is blittable, so the marshaler pins it and hands native code the address of
        /// its first element; anything native writes into it is visible in the managed array
        /// afterwards. No length is passed, so the caller must supply an array at least as long as
        /// the native side fills.
        /// </summary>
        private delegate void getLocalFunctionsDelegate([MarshalAs(UnmanagedType.LPWStr)] string workbookName, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] functionPtrsArray);
        /// <summary>
        /// bookName goes through LPWStr, but funcName goes through the custom marshaler named in
        /// the attribute. Two string parameters in the same signature can therefore reach native
        /// code in different forms, and the attribute has to stay in step with what the native
        /// function expects.
        /// </summary>
        private delegate int isLambdaFunctionDelegate([MarshalAs(UnmanagedType.LPWStr)] string bookName, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string funcName);
        private delegate void activateWorkbookDelegate([MarshalAs(UnmanagedType.LPWStr)] string name);
        private delegate void deactivateWorkbookDelegate([MarshalAs(UnmanagedType.LPWStr)] string name);
        private delegate void renameWorkbookDelegate([MarshalAs(UnmanagedType.LPWStr)] string oldName, [MarshalAs(UnmanagedType.LPWStr)] string newName);
        private delegate void closeWorkbookDelegate([MarshalAs(UnmanagedType.LPWStr)] string name);
        /// <summary>
        /// The array is passed as a pinned pointer together with an explicit count, which native
        /// code relies on for the array's length; a count larger than the array would read past its
        /// end. useHelpApp and hasVBAMacros are plain ints and are passed through unchanged.
        /// </summary>
        private delegate uint saveFunctionsDelegate([MarshalAs(UnmanagedType.LPWStr)] string folderPath, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] functionPtrsArray, int count, [MarshalAs(UnmanagedType.LPWStr)] string excelbookPath, int useHelpApp, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string macro, int hasVBAMacros);
        /// <summary>
        /// Returns a raw pointer with no string or struct conversion, so its meaning and lifetime
        /// are up to the caller.
        /// </summary>
        private delegate IntPtr getActiveWorkbookDelegate();
        private delegate void removeLoneRegionsDelegate([MarshalAs(UnmanagedType.LPArray)] IntPtr[] funcPtrsArray, int count);
        /// <summary>
        /// sheetName uses the custom marshaler while formula uses LPWStr; row and col are passed as
        /// raw ints with no range check on this side.
        /// </summary>
        private delegate int updateDefinedFunctionDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string sheetName, int row, int col, [MarshalAs(UnmanagedType.LPWStr)] string formula);
        private delegate int hasExportFunctionsDelegate();
        private delegate int getErrorInLastCalcFlagDelegate();
        private delegate void setActiveFunctionDelegate([MarshalAs(UnmanagedType.LPWStr)] string calcBookPath, int isLibFunc, [MarshalAs(UnmanagedType.LPWStr)] string relativePath, [MarshalAs(UnmanagedType.LPWStr)] string libName, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string funcName);
        private delegate void registerAllFunctionsDelegate();
        private delegate void unregisterAllFunctionsDelegate();
        private delegate IntPtr getDefinedFunctionByLookupDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string funcName);
        private delegate void writeFunctionToBinDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string funcName, [MarshalAs(UnmanagedType.LPWStr)] string binPath, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string sheetName);
        private delegate int definedFunctionReturnsArrayDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string funcName, int isArrayFormula);
        /// <summary>
        /// The IntPtr result is returned unconverted, as it is for the other pointer-returning
        /// delegates.
        /// </summary>
        private delegate IntPtr debugDefinedFunctionDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string funcName, int invokedIndirectly);
        private delegate int isDebugModeDelegate([MarshalAs(UnmanagedType.LPWStr)] string bookName);

        /// <summary>
        /// Only stores the pointer; it neither calls Initialize nor touches the static delegates,
        /// so creating an instance does not make the wrappers usable.
        /// </summary>
        public DefFuncManager(IntPtr ptr)
        {
            Ptr = ptr;
        }

        public IntPtr Ptr { get; private set; }

        /// <summary>
        /// These fields stay null until Initialize runs. Calling a wrapper before then throws
        /// NullReferenceException, which the wrappers' SEHException handlers do not catch.
        /// </summary>
        private static loadLibraryDelegate d_loadLibrary;
        private static loadFunctionDelegate d_loadFunction;
        private static getLocalFunctionCountDelegate d_getLocalFunctionCount;
        private static getLocalFunctionsDelegate d_getLocalFunctions;
        private static isLambdaFunctionDelegate d_isLambdaFunction;
        private static activateWorkbookDelegate d_activateWorkbook;
        private static deactivateWorkbookDelegate d_deactivateWorkbook;
        private static renameWorkbookDelegate d_renameWorkbook;
        private static closeWorkbookDelegate d_closeWorkbook;
        private static saveFunctionsDelegate d_saveFunctions;
        private static getActiveWorkbookDelegate d_getActiveWorkbook;
        private static removeLoneRegionsDelegate d_removeLoneRegions;
        private static updateDefinedFunctionDelegate d_updateDefinedFunction;
        private static hasExportFunctionsDelegate d_hasExportFunctions;
        private static getErrorInLastCalcFlagDelegate d_getErrorInLastCalcFlag;
        private static setActiveFunctionDelegate d_setActiveFunction;
        private static registerAllFunctionsDelegate d_registerAllFunctions;
        private static unregisterAllFunctionsDelegate d_unregisterAllFunctions;
        private static getDefinedFunctionByLookupDelegate d_getDefinedFunctionByLookup;
        private static writeFunctionToBinDelegate d_writeFunctionToBin;
        private static definedFunctionReturnsArrayDelegate d_definedFunctionReturnsArray;
        private static debugDefinedFunctionDelegate d_debugDefinedFunction;
        private static isDebugModeDelegate d_isDebugMode;

        /// <summary>
        /// Assigns the fields one after another. Marshal.GetDelegateForFunctionPointer throws
        /// ArgumentNullException for IntPtr.Zero, so if for example the tenth pointer is zero, the
        /// first nine fields are set and the rest stay null (or keep their previous delegates).
        /// Adding a native function needs a delegate type, a field, a line here and a wrapper.
        /// </summary>
        public static void Initialize(ref CallbackInfo callbackInfo)
        {
            d_loadLibrary = Marshal.GetDelegateForFunctionPointer<loadLibraryDelegate>(callbackInfo.DefFuncManager_loadLibrary);
            d_loadFunction = Marshal.GetDelegateForFunctionPointer<loadFunctionDelegate>(callbackInfo.DefFuncManager_loadFunction);
            d_getLocalFunctionCount = Marshal.GetDelegateForFunctionPointer<getLocalFunctionCountDelegate>(callbackInfo.DefFuncManager_getLocalFunctionCount);
            d_getLocalFunctions = Marshal.GetDelegateForFunctionPointer<getLocalFunctionsDelegate>(callbackInfo.DefFuncManager_getLocalFunctions);
            d_isLambdaFunction = Marshal.GetDelegateForFunctionPointer<isLambdaFunctionDelegate>(callbackInfo.DefFuncManager_isLambdaFunction);
            d_activateWorkbook = Marshal.GetDelegateForFunctionPointer<activateWorkbookDelegate>(callbackInfo.DefFuncManager_activateWorkbook);
            d_deactivateWorkbook = Marshal.GetDelegateForFunctionPointer<deactivateWorkbookDelegate>(callbackInfo.DefFuncManager_deactivateWorkbook);
            d_renameWorkbook = Marshal.GetDelegateForFunctionPointer<renameWorkbookDelegate>(callbackInfo.DefFuncManager_renameWorkbook);
            d_closeWorkbook = Marshal.GetDelegateForFunctionPointer<closeWorkbookDelegate>(callbackInfo.DefFuncManager_closeWorkbook);
            d_saveFunctions = Marshal.GetDelegateForFunctionPointer<saveFunctionsDelegate>(callbackInfo.DefFuncManager_saveFunctions);
            d_getActiveWorkbook = Marshal.GetDelegateForFunctionPointer<getActiveWorkbookDelegate>(callbackInfo.DefFuncManager_getActiveWorkbook);
            d_removeLoneRegions = Marshal.GetDelegateForFunctionPointer<removeLoneRegionsDelegate>(callbackInfo.DefFuncManager_removeLoneRegions);
            d_updateDefinedFunction = Marshal.GetDelegateForFunctionPointer<updateDefinedFunctionDelegate>(callbackInfo.DefFuncManager_updateDefinedFunction);
            d_hasExportFunctions = Marshal.GetDelegateForFunctionPointer<hasExportFunctionsDelegate>(callbackInfo.DefFuncManager_hasExportFunctions);
            d_getErrorInLastCalcFlag = Marshal.GetDelegateForFunctionPointer<getErrorInLastCalcFlagDelegate>(callbackInfo.DefFuncManager_getErrorInLastCalcFlag);
            d_setActiveFunction = Marshal.GetDelegateForFunctionPointer<setActiveFunctionDelegate>(callbackInfo.DefFuncManager_setActiveFunction);
            d_registerAllFunctions = Marshal.GetDelegateForFunctionPointer<registerAllFunctionsDelegate>(callbackInfo.DefFuncManager_registerAllFunctions);
            d_unregisterAllFunctions = Marshal.GetDelegateForFunctionPointer<unregisterAllFunctionsDelegate>(callbackInfo.DefFuncManager_unregisterAllFunctions);
            d_getDefinedFunctionByLookup = Marshal.GetDelegateForFunctionPointer<getDefinedFunctionByLookupDelegate>(callbackInfo.DefFuncManager_getDefinedFunctionByLookup);
            d_writeFunctionToBin = Marshal.GetDelegateForFunctionPointer<writeFunctionToBinDelegate>(callbackInfo.DefFuncManager_writeFunctionToBin);
            d_definedFunctionReturnsArray = Marshal.GetDelegateForFunctionPointer<definedFunctionReturnsArrayDelegate>(callbackInfo.DefFuncManager_definedFunctionReturnsArray);
            d_debugDefinedFunction = Marshal.GetDelegateForFunctionPointer<debugDefinedFunctionDelegate>(callbackInfo.DefFuncManager_debugDefinedFunction);
            d_isDebugMode = Marshal.GetDelegateForFunctionPointer<isDebugModeDelegate>(callbackInfo.DefFuncManager_isDebugMode);
        }

        #region Wrappers

        /// <summary>
        /// DebuggerNonUserCode marks each wrapper as non-user code, so with Just My Code enabled
        /// the debugger steps over it. Only SEHException is replaced; any other exception,
        /// including marshaling errors, propagates unchanged. The NativeException is built with no
        /// arguments, so the SEHException is not attached to it.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode()]
        public static IntPtr _loadLibrary(string name)
        {
            try
            {
                return d_loadLibrary(name);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        public static PrilaNexErrorCode _loadFunction(IntPtr libraryPtr, string path, out IntPtr ptr)
        {
            try
            {
                // If the native call raises an exception, the method exits by throwing, so the
                // caller never reads ptr on that path.
                return d_loadFunction(libraryPtr, path, out ptr);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        public static int _getLocalFunctionCount(string workbookName, out IntPtr libraryFuncPtr)
        {
            try
            {
                // The count result and libraryFuncPtr both come from this single native call;
                // nothing here checks that the count is non-negative.
                return d_getLocalFunctionCount(workbookName, out libraryFuncPtr);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        public static void _getLocalFunctions(string workbookName, IntPtr[] functionPtrsArray)
        {
            try
            {
                // Native code writes straight into the caller's pinned array, so the array has to
                // be allocated before this call.
                d_getLocalFunctions(workbookName, functionPtrsArray);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        public static int _isLambdaFunction(string bookName, string funcName)
        {
            try
            {
                return d_isLambdaFunction(bookName, funcName);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        public static void _activateWorkbook(string name)
        {
            try
            {
                d_activateWorkbook(name);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        public static void _deactivateWorkbook(string name)
        {
            try
            {
                d_deactivateWorkbook(name);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        public static void _renameWorkbook(string oldName, string newName)
        {
            try
            {
                d_renameWorkbook(oldName, newName);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        public static void _closeWorkbook(string name)
        {
            try
            {
                d_closeWorkbook(name);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        public static uint _saveFunctions(string folderPath, IntPtr[] functionPtrsArray, int count, string excelbookPath, int useHelpApp, string macro, int hasVBAMacros)
        {
            try
            {
                // The uint result is returned as is, with no interpretation on this side.
                return d_saveFunctions(folderPath, functionPtrsArray, count, excelbookPath, useHelpApp, macro, hasVBAMacros);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        public static IntPtr _getActiveWorkbook()
        {
            try
            { 
                // The returned pointer may be IntPtr.Zero; this wrapper passes it back without
                // checking.
                return d_getActiveWorkbook();
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        public static void _removeLoneRegions(IntPtr[] funcPtrsArray, int count)
        {
            try
            {
                // count is trusted as the number of valid elements in funcPtrsArray.
                d_removeLoneRegions(funcPtrsArray, count);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        public static int _updateDefinedFunction(string sheetName, int row, int col, string formula)
        {
            try
            {
                // The int result goes straight to the caller; any meaning it carries is set by the
                // native side.
                return d_updateDefinedFunction(sheetName, row, col, formula);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        public static int _hasExportFunctions()
        {
            try
            {
                return d_hasExportFunctions();
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        public static int _getErrorInLastCalcFlag()
        {
            try
            {
                return d_getErrorInLastCalcFlag();
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        public static void _setActiveFunction(string calcBookPath, int isLibFunc, string relativePath, string libName, string funcName)
        {
            try
            {
                // All five arguments are converted for this call only; the native side must copy
                // any string it keeps after returning.
                d_setActiveFunction(calcBookPath, isLibFunc, relativePath, libName, funcName);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        public static void _registerAllFunctions()
        {
            try
            {
                // Takes and returns nothing, so an SEHException, rethrown as NativeException, is
                // the only failure the caller can see.
                d_registerAllFunctions();
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        public static void _unregisterAllFunctions()
        {
            try
            {
                d_unregisterAllFunctions();
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        public static IntPtr _getDefinedFunctionByLookup(string funcName)
        {
            try
            {
                // Returns whatever pointer the native lookup produces, with no null check before
                // handing it back.
                return d_getDefinedFunctionByLookup(funcName);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        public static void _writeFunctionToBin(string funcName, string binPath, string sheetName)
        {
            try
            {
                d_writeFunctionToBin(funcName, binPath, sheetName);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        public static int _definedFunctionReturnsArray(string funcName, int isArrayFormula)
        {
            try
            {
                return d_definedFunctionReturnsArray(funcName, isArrayFormula);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        public static IntPtr _debugDefinedFunction(string funcName, int invokedIndirectly)
        {
            try
            {
                // invokedIndirectly is passed as a raw int, so the caller chooses its numeric
                // value.
                return d_debugDefinedFunction(funcName, invokedIndirectly);
            } catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        public static int _isDebugMode(string bookName)
        {
            try
            {
                // Returns the native int unchanged.
                return d_isDebugMode(bookName);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        #endregion
    }
}
