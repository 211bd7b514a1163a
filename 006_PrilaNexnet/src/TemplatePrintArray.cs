/*
 * Wraps three native objects whose entry points arrive as function pointers in a CallbackInfo
 * struct: a template-print collection, a template-cells collection and a spreadsheet host. Each
 * class's static Initialize turns those pointers into typed delegates kept in static fields, so
 * Initialize must run before any wrapper method is called, and every instance of a class then
 * shares the same delegates. Instance wrappers pass the stored native pointer Ptr as the
 * this-argument and rethrow any SEHException as a NativeException. The two collection classes
 * cache their element count in Load and build one managed TemplatePrint or TemplateCells per
 * element by calling several native getters on the same element pointer.
 */
namespace PrilaNex.net {
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Holds the native address of one template-print collection; every native call made through
    /// this class receives that address as its instance argument.
    /// </summary>
    class TemplatePrintArray {
        /// <summary>
        /// ThisCall makes the first parameter, instance, the native this-pointer, so every delegate
        /// in this class takes the collection address first and, where present, the element address
        /// second.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        delegate string templateSheetNameDelegate(IntPtr instance, IntPtr templPtr);
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        delegate string formatSheetNameDelegate(IntPtr instance, IntPtr templPtr);
        /// <summary>
        /// The Area is written by the native side into the caller's out variable; nothing is
        /// returned.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate void templateAreaDelegate(IntPtr instance, IntPtr templPtr, out Area area);
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate void printAreaDelegate(IntPtr instance, IntPtr templPtr, out Area area);
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate void printFormatAreaDelegate(IntPtr instance, IntPtr templPtr, out Area area);
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate IntPtr getPrintConditionDelegate(IntPtr instance, IntPtr templPtr);
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate IntPtr getTemplateConditionDelegate(IntPtr instance, IntPtr templPtr);
        /// <summary>
        /// IntPtr is blittable, so LPArray passes the array's own storage and native writes land
        /// directly in it; no length is passed, so the native side sees only the start address.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate void getDelegate(IntPtr instance,
                                       [MarshalAs(UnmanagedType.LPArray)] IntPtr[] templPtrArray);
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate IntPtr getElementDelegate(IntPtr instance, int i);
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate int countDelegate(IntPtr instance);
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate void destroyDelegate(IntPtr instance);

        /// <summary>
        /// Static, so these are shared by every instance and stay null until Initialize has run;
        /// calling a wrapper before that fails on the null delegate.
        /// </summary>
        static printAreaDelegate d_printArea;
        static templateAreaDelegate d_templateArea;
        static printFormatAreaDelegate d_printFormatArea;
        static templateSheetNameDelegate d_templateSheetName;
        static getPrintConditionDelegate d_getPrintCondition;
        static getTemplateConditionDelegate d_getTemplateCondition;
        static getDelegate d_get;
        static getElementDelegate d_getElement;
        static formatSheetNameDelegate d_formatSheetName;
        static countDelegate d_count;
        static destroyDelegate d_destroy;

        /// <summary>
        /// Stores the address only; no native call is made here, so count stays 0 until Load is
        /// called.
        /// </summary>
        public TemplatePrintArray(IntPtr ptr) {
            Ptr = ptr;
        }

        public IntPtr Ptr { get; private set; }

        /// <summary>
        /// Converts each entry point in callbackInfo into the matching delegate type; the delegate
        /// type must match the native signature exactly, including ThisCall, or calls will corrupt
        /// the stack.
        /// </summary>
        public static void Initialize(ref CallbackInfo callbackInfo) {
            d_printArea = (printAreaDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplatePrintArray_printArea,
                typeof(printAreaDelegate));
            d_templateArea = (templateAreaDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplatePrintArray_templateArea,
                typeof(templateAreaDelegate));
            d_printFormatArea = (printFormatAreaDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplatePrintArray_printFormatArea,
                typeof(printFormatAreaDelegate));
            d_templateSheetName = (templateSheetNameDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplatePrintArray_templateSheetName,
                typeof(templateSheetNameDelegate));
            d_getPrintCondition = (getPrintConditionDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplatePrintArray_getPrintCondition,
                typeof(getPrintConditionDelegate));
            d_getTemplateCondition = (getTemplateConditionDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplatePrintArray_getTemplateCondition,
                typeof(getTemplateConditionDelegate));
            d_get = (getDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplatePrintArray_get,
                typeof(getDelegate));
            d_getElement = (getElementDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplatePrintArray_getElement,
                typeof(getElementDelegate));
            d_formatSheetName = (formatSheetNameDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplatePrintArray_formatSheetName,
                typeof(formatSheetNameDelegate));
            d_count = (countDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplatePrintArray_count,
                typeof(countDelegate));
            d_destroy = (destroyDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplatePrintArray_destroy,
                typeof(destroyDelegate));
        }

        /// <summary>
        /// Every wrapper below follows the same shape: forward to the delegate with Ptr, then
        /// replace a native structured exception with a NativeException that carries no inner
        /// exception, so the SEH details are dropped. DebuggerNonUserCode lets the debugger step
        /// over these frames.
        /// </summary>
        [DebuggerNonUserCode]
        public void _printArea(IntPtr templPtr, out Area area) {
            try {
                // The out parameter is passed straight through, so area holds whatever the native
                // call wrote.
                d_printArea(Ptr, templPtr, out area);
            } catch (SEHException) {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode]
        public void _templateArea(IntPtr templPtr, out Area area) {
            try {
                d_templateArea(Ptr, templPtr, out area);
            } catch (SEHException) {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode]
        public void _printFormatArea(IntPtr templPtr, out Area area) {
            try {
                d_printFormatArea(Ptr, templPtr, out area);
            } catch (SEHException) {
                throw new NativeException();
            }
        }

        /// <summary>
        /// The returned native string is converted to a managed string by the StringMarshaler
        /// custom marshaler named in the delegate's return attribute.
        /// </summary>
        [DebuggerNonUserCode]
        public string _templateSheetName(IntPtr templPtr) {
            try {
                return d_templateSheetName(Ptr, templPtr);
            } catch (SEHException) {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Returns the raw native pointer; getTemplatePrintElement wraps it in an ExpressionValue.
        /// </summary>
        [DebuggerNonUserCode]
        public IntPtr _getPrintCondition(IntPtr templPtr) {
            try {
                return d_getPrintCondition(Ptr, templPtr);
            } catch (SEHException) {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode]
        public IntPtr _getTemplateCondition(IntPtr templPtr) {
            try {
                return d_getTemplateCondition(Ptr, templPtr);
            } catch (SEHException) {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Fills the caller's array in place through the pinned buffer described on the delegate;
        /// the array must already exist and be sized by the caller.
        /// </summary>
        [DebuggerNonUserCode]
        public void _get(IntPtr[] templPtrArray) {
            try {
                d_get(Ptr, templPtrArray);
            } catch (SEHException) {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Forwards i unchecked; any bounds handling happens on the native side.
        /// </summary>
        [DebuggerNonUserCode]
        public IntPtr _getElement(int i) {
            try {
                return d_getElement(Ptr, i);
            } catch (SEHException) {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode]
        public string _formatSheetName(IntPtr templPtr) {
            try {
                return d_formatSheetName(Ptr, templPtr);
            } catch (SEHException) {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Queries the native collection each time it is called, unlike the count property, which
        /// holds the value read by Load.
        /// </summary>
        [DebuggerNonUserCode]
        public int _count() {
            try {
                return d_count(Ptr);
            } catch (SEHException) {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Ptr is left unchanged by this call, and other wrappers on the same object still forward
        /// that address.
        /// </summary>
        [DebuggerNonUserCode]
        public void _destroy() {
            try {
                d_destroy(Ptr);
            } catch (SEHException) {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Reads the element count once and returns this so construction and loading can be
        /// chained, for example new TemplatePrintArray(p).Load().count.
        /// </summary>
        public TemplatePrintArray Load() {
            count = _count();
            return this;
        }

        /// <summary>
        /// Fetches the element address once, then makes seven native reads against that same
        /// address and gathers them into one TemplatePrint; a NativeException from any read stops
        /// the build and no partial object is returned.
        /// </summary>
        public TemplatePrint getTemplatePrintElement(int i) {
            var inetTemplPrint = _getElement(i);
            _printArea(inetTemplPrint, out var printArea);
            _templateArea(inetTemplPrint, out var templArea);
            _printFormatArea(inetTemplPrint, out var printFormatArea);
            var sheetName = _templateSheetName(inetTemplPrint);
            var formatSheetName = _formatSheetName(inetTemplPrint);
            // Both condition pointers are wrapped as they come from native code; ExpressionValue
            // is built from the raw pointer alone.
            var printCondition = new ExpressionValue(_getPrintCondition(inetTemplPrint));
            var templateCondition = new ExpressionValue(_getTemplateCondition(inetTemplPrint));

            return new TemplatePrint(printArea, templArea, printFormatArea, sheetName, formatSheetName, printCondition, templateCondition);
        }

        /// <summary>
        /// Set only by Load; it is 0 before Load and is not refreshed if the native collection
        /// changes later.
        /// </summary>
        public int count { get; private set; }
    }

    /// <summary>
    /// Same wrapper pattern as TemplatePrintArray, over a native collection of template-cells
    /// entries.
    /// </summary>
    class TemplateCellsArray {
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate void printCellAreaDelegate(IntPtr instance, IntPtr templPtr, out Area area);
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate void templateCellAreaDelegate(IntPtr instance, IntPtr templPtr, out Area area);
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        delegate string templateSheetNameDelegate(IntPtr instance, IntPtr templPtr);
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate IntPtr dataArrayDelegate(IntPtr instance, IntPtr templPtr);
        /// <summary>
        /// Returns a native int flag; getTemplateCellsElement turns it into a bool.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate int isMergedDelegate(IntPtr instance, IntPtr templPtr);
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate void getDelegate(IntPtr instance,
                                       [MarshalAs(UnmanagedType.LPArray)] IntPtr[] templPtrArray);
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate IntPtr getElementDelegate(IntPtr instance, int i);
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate int countDelegate(IntPtr instance);
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate void destroyDelegate(IntPtr instance);

        /// <summary>
        /// Shared across instances and null until Initialize runs; these are separate from the
        /// identically named fields in TemplatePrintArray.
        /// </summary>
        static printCellAreaDelegate d_printCellArea;
        static templateCellAreaDelegate d_templateCellArea;
        static templateSheetNameDelegate d_templateSheetName;
        static dataArrayDelegate d_dataArray;
        static isMergedDelegate d_isMerged;
        static getDelegate d_get;
        static getElementDelegate d_getElement;
        static countDelegate d_count;
        static destroyDelegate d_destroy;

        /// <summary>
        /// Stores the native address only; count stays 0 until Load.
        /// </summary>
        public TemplateCellsArray(IntPtr ptr) {
            Ptr = ptr;
        }

        public IntPtr Ptr { get; private set; }

        /// <summary>
        /// Builds one delegate per entry point; each must match its native signature, ThisCall
        /// included.
        /// </summary>
        public static void Initialize(ref CallbackInfo callbackInfo) {
            d_printCellArea = (printCellAreaDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplateCellsArray_printCellArea,
                typeof(printCellAreaDelegate));
            d_templateCellArea = (templateCellAreaDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplateCellsArray_templateCellArea,
                typeof(templateCellAreaDelegate));
            d_templateSheetName = (templateSheetNameDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplateCellsArray_templateSheetName,
                typeof(templateSheetNameDelegate));
            d_dataArray = (dataArrayDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplateCellsArray_dataArray,
                typeof(dataArrayDelegate));
            d_isMerged = (isMergedDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplateCellsArray_isMerged,
                typeof(isMergedDelegate));
            d_get = (getDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplateCellsArray_get,
                typeof(getDelegate));
            d_getElement = (getElementDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplateCellsArray_getElement,
                typeof(getElementDelegate));
            d_count = (countDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplateCellsArray_count,
                typeof(countDelegate));
            d_destroy = (destroyDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplateCellsArray_destroy,
                typeof(destroyDelegate));
        }

        [DebuggerNonUserCode]
        public void _printCellArea(IntPtr templPtr, out Area area) {
            try {
                d_printCellArea(Ptr, templPtr, out area);
            } catch (SEHException) {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode]
        public void _templateCellArea(IntPtr templPtr, out Area area) {
            try {
                d_templateCellArea(Ptr, templPtr, out area);
            } catch (SEHException) {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode]
        public string _templateSheetName(IntPtr templPtr) {
            try {
                return d_templateSheetName(Ptr, templPtr);
            } catch (SEHException) {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Returns the raw pointer that getTemplateCellsElement wraps in an ExpressionValue.
        /// </summary>
        [DebuggerNonUserCode]
        public IntPtr _dataArray(IntPtr templPtr) {
            try {
                return d_dataArray(Ptr, templPtr);
            } catch (SEHException) {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Raw int from native code; any nonzero value means true in getTemplateCellsElement.
        /// </summary>
        [DebuggerNonUserCode]
        public int _isMerged(IntPtr templPtr) {
            try {
                return d_isMerged(Ptr, templPtr);
            } catch (SEHException) {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Writes into the caller-sized array through the pinned buffer, as in
        /// TemplatePrintArray._get.
        /// </summary>
        [DebuggerNonUserCode]
        public void _get(IntPtr[] templPtrArray) {
            try {
                d_get(Ptr, templPtrArray);
            } catch (SEHException) {
                throw new NativeException();
            }
        }

        /// <summary>
        /// i is forwarded without a range check.
        /// </summary>
        [DebuggerNonUserCode]
        public IntPtr _getElement(int i) {
            try {
                return d_getElement(Ptr, i);
            } catch (SEHException) {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Live native query, separate from the cached count property.
        /// </summary>
        [DebuggerNonUserCode]
        public int _count() {
            try {
                return d_count(Ptr);
            } catch (SEHException) {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Ptr keeps its value after this call.
        /// </summary>
        [DebuggerNonUserCode]
        public void _destroy() {
            try {
                d_destroy(Ptr);
            } catch (SEHException) {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Caches the count and returns this for chaining.
        /// </summary>
        public TemplateCellsArray Load() {
            count = _count();
            return this;
        }

        /// <summary>
        /// Gets the element address once and runs five native reads on it to build one
        /// TemplateCells; an exception in any read stops the build.
        /// </summary>
        public TemplateCells getTemplateCellsElement(int i) {
            var inetTemplCells = _getElement(i);
            _printCellArea(inetTemplCells, out var printCellArea);
            _templateCellArea(inetTemplCells, out var templArea);
            var dataArray = new ExpressionValue(_dataArray(inetTemplCells));
            var sheetName = _templateSheetName(inetTemplCells);
            // The int flag becomes bool by comparing with zero, so 2 gives true and 0 gives false.
            bool isMerged = _isMerged(inetTemplCells) != 0;

            return new TemplateCells(printCellArea, templArea, sheetName, dataArray, isMerged);
        }

        /// <summary>
        /// Assigned only in Load; 0 until then.
        /// </summary>
        public int count { get; private set; }
    }

    /// <summary>
    /// Wraps a native host object; unlike the collection classes, two of its entry points,
    /// setupWorkbook and setToolParentPath, take no instance and are exposed as static methods.
    /// </summary>
    class SpreadsheetCoreHost {
        static setupWorkbookDelegate d_setupWorkbook;
        static destroyDelegate d_destroy;
        static setRangeValuesDelegate d_setRangeValues;
        static getCalculatedValuesDelegate d_getCalculatedValues;
        static runWorkbookDelegate d_runWorkbook;
        static setToolParentPathDelegate d_setToolParentPath;
        static analyzeDelegate d_analyze;

        /// <summary>
        /// Stores the native host address; no native call happens here.
        /// </summary>
        public SpreadsheetCoreHost(IntPtr ptr) {
            Ptr = ptr;
        }

        public IntPtr Ptr { get; private set; }

        /// <summary>
        /// Must run before any host method, static ones included, since every wrapper reads these
        /// delegates.
        /// </summary>
        public static void Initialize(ref CallbackInfo callbackInfo) {
            d_setupWorkbook = (setupWorkbookDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.SpreadsheetCoreHost_setupWorkbook,
                typeof(setupWorkbookDelegate));
            d_destroy = (destroyDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.SpreadsheetCoreHost_destroy,
                typeof(destroyDelegate));
            d_setRangeValues = (setRangeValuesDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.SpreadsheetCoreHost_setRangeValues,
                typeof(setRangeValuesDelegate));
            d_getCalculatedValues = (getCalculatedValuesDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.SpreadsheetCoreHost_getCalculatedValues,
                typeof(getCalculatedValuesDelegate));
            d_runWorkbook = (runWorkbookDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.SpreadsheetCoreHost_runWorkbook,
                typeof(runWorkbookDelegate));
            d_setToolParentPath = (setToolParentPathDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.SpreadsheetCoreHost_setToolParentPath,
                typeof(setToolParentPathDelegate));
            d_analyze = (analyzeDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.SpreadsheetCoreHost_analyze,
                typeof(analyzeDelegate));
        }

        /// <summary>
        /// Has no UnmanagedFunctionPointer attribute, so it uses the platform default calling
        /// convention and takes no instance; the path is passed as a UTF-16 string, unlike the
        /// other strings here, which go through StringMarshaler.
        /// </summary>
        delegate IntPtr setupWorkbookDelegate([MarshalAs(UnmanagedType.LPWStr)] string workbookPath);
        [DebuggerNonUserCode]
        public static IntPtr _setupWorkbook(string workbookPath) {
            try {
                return d_setupWorkbook(workbookPath);
            } catch (SEHException) {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Single ThisCall parameter: the host address.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate void destroyDelegate(IntPtr instance);
        /// <summary>
        /// Ptr is not cleared after the native destroy call.
        /// </summary>
        [DebuggerNonUserCode]
        public void _destroy() {
            try {
                d_destroy(Ptr);
            } catch (SEHException) {
                throw new NativeException();
            }
        }

        /// <summary>
        /// The rectangle is given as a start row and column plus height and width, and values is a
        /// raw pointer passed through untouched; no argument is checked here.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate void setRangeValuesDelegate(IntPtr instance,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
                string sheetName, int row, int col, int height, int width, IntPtr values);
        /// <summary>
        /// Forwards all six arguments in order; the wrapper does no validation.
        /// </summary>
        [DebuggerNonUserCode]
        public void _setRangeValues(string sheetName, int row, int col, int height, int width, IntPtr values) {
            try {
                d_setRangeValues(Ptr, sheetName, row, col, height, width, values);
            } catch (SEHException) {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Returns void, so any result can only come back through the memory at expressionValuePtr,
        /// which the caller supplies.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate void getCalculatedValuesDelegate(IntPtr instance,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
                string sheetName, int row, int col, int height, int width, IntPtr expressionValuePtr);
        /// <summary>
        /// Passes the caller's pointer unchanged; the caller owns that memory.
        /// </summary>
        [DebuggerNonUserCode]
        public void _getCalculatedValues(string sheetName, int row, int col, int height, int width, IntPtr expressionValuePtr) {
            try {
                d_getCalculatedValues(Ptr, sheetName, row, col, height, width, expressionValuePtr);
            } catch (SEHException) {
                throw new NativeException();
            }
        }
        
        /// <summary>
        /// After the file name come thirteen raw pointers, forwarded unchanged; the enum return is
        /// marshalled as its underlying integer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate PrilaNex.AppModel.OverallRunStatus runWorkbookDelegate(IntPtr instance,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
                string diagWbFileName,
                IntPtr redirectedPaths,
                IntPtr reportStatus,
                IntPtr reportProgress,
                IntPtr shouldCancel,
                IntPtr startActivity,
                IntPtr waitForActivity,
                IntPtr sendEmail,
                IntPtr storeFile,
                IntPtr loadFile,
                IntPtr getCurrentUser,
                IntPtr waitForInput,
                IntPtr createDocumentLink,
                IntPtr grantRight);
        /// <summary>
        /// The wrapper holds no references to whatever the thirteen pointers address, so the caller
        /// must keep them valid for the whole native run.
        /// </summary>
        [DebuggerNonUserCode]
        public PrilaNex.AppModel.OverallRunStatus _runWorkbook(string diagWbFileName,
                IntPtr redirectedPaths,
                IntPtr reportStatus,
                IntPtr reportProgress,
                IntPtr shouldCancel,
                IntPtr startActivity,
                IntPtr waitForActivity,
                IntPtr sendEmail,
                IntPtr storeFile,
                IntPtr loadFile,
                IntPtr getCurrentUser,
                IntPtr waitForInput,
                IntPtr createDocumentLink,
                IntPtr grantRight) {
            try {
                // Argument order here must match the delegate's parameter order exactly, since
                // every one of them after the file name is an untyped IntPtr and a swap would
                // still compile.
                return d_runWorkbook(Ptr, diagWbFileName, redirectedPaths,
                                     reportStatus, reportProgress, shouldCancel, startActivity,
                                     waitForActivity, sendEmail, storeFile, loadFile, getCurrentUser, waitForInput,
                                     createDocumentLink, grantRight);
            } catch (SEHException) {
                throw new NativeException();
            }
        }

        /// <summary>
        /// No ThisCall and no instance parameter, so this entry point is called with the platform
        /// default convention and only the path; the path is converted by StringMarshaler.
        /// </summary>
        delegate void setToolParentPathDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
                                                    string toolsParentPath);
        /// <summary>
        /// Static because no host instance is involved.
        /// </summary>
        [DebuggerNonUserCode]
        public static void _setToolParentPath(string toolsParentPath) {
            try {
                d_setToolParentPath(toolsParentPath);
            } catch (SEHException) {
                throw new NativeException();
            }
        }

        /// <summary>
        /// resultPtr is passed through raw; the native call returns nothing, so its output can only
        /// go through that pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate void analyzeDelegate(IntPtr instance, IntPtr resultPtr);
        /// <summary>
        /// The caller supplies and owns the memory at resultPtr.
        /// </summary>
        [DebuggerNonUserCode]
        public void _analyze(IntPtr resultPtr) {
            try {
                d_analyze(Ptr, resultPtr);
            } catch (SEHException) {
                throw new NativeException();
            }
        }
    }
}
