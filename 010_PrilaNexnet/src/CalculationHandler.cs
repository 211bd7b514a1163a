/*
 * Binds native function pointers, handed over once in a CallbackInfo structure, to typed managed
 * delegates, and exposes each one as a thin wrapper method. Initialize must run before any wrapper
 * is called, because it fills the static delegate fields that every instance and every static
 * wrapper shares. Instance wrappers pass the handle held in Ptr as the first native argument,
 * using the thiscall convention. Static wrappers call functions that take no such handle. Every
 * wrapper catches SEHException from the native call and throws NativeException in its place; other
 * exceptions pass through unchanged.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;


namespace PrilaNex.net
{
	#region <CalculationHandler>

	/// <summary>
	/// Holds one native handle and routes calls either against that handle or to native functions
	/// that need none. The class never allocates the handle itself, has no finalizer and does not
	/// implement IDisposable, so the handle is released only when _destroy is called. The static
	/// _create and _createAndLoad return an IntPtr of the type the constructor accepts.
	/// </summary>
	internal class CalculationHandler
	{
        #region <Constructors/Singleton>

        /// <summary>
        /// Stores the handle without checking it. IntPtr.Zero is accepted here and is first seen by
        /// native code on the first instance call.
        /// </summary>
        public CalculationHandler(IntPtr ptr)
        {
            Ptr = ptr;
        }

        /// <summary>
        /// Native instance pointer passed as the first argument of every thiscall delegate. Only
        /// the constructor sets it. _destroy does not reset it, so after destruction it still holds
        /// the old address.
        /// </summary>
        public IntPtr Ptr { get; private set; }

        /// <summary>
        /// Each delegate type mirrors one native signature, and its marshaling attributes decide
        /// how every argument crosses the boundary, so any change here must match the native side
        /// exactly. IntPtr[] is blittable, so the runtime pins the array and passes its address,
        /// and native writes land directly in the caller's array. No length travels with it, so the
        /// caller must size the array beforehand.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.ThisCall)]
        private delegate void getSheetIdsDelegate(
            IntPtr instance,
            [MarshalAs(UnmanagedType.LPArray)] IntPtr[] sheetIdsArray);
        /// <summary>
        /// The return value goes through StringMarshaler, which is located by the type-name string
        /// PrilaNex.net.StringMarshaler. Renaming or moving that class breaks every delegate in
        /// this class that names it.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        private delegate String getSheetNameDelegate(IntPtr instance, int index);
        /// <summary>
        /// This delegate has no UnmanagedFunctionPointer attribute and no instance argument, so it
        /// uses the platform default convention (stdcall on 32-bit Windows) and must bind to a free
        /// function with that convention rather than to a member function. The sheet name goes
        /// through StringMarshaler, while the formula crosses as a null-terminated UTF-16 LPWStr.
        /// </summary>
        private delegate void calculateSingleCellDelegate(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string sheetName,
            [MarshalAs(UnmanagedType.LPWStr)] string formula,
            int cellRow,
            int cellCol,
            int height,
            int width,
            int clearOnly);
        /// <summary>
        /// Besides the instance pointer, funcPtr is passed through untouched. The IntPtr result is
        /// handed back unchanged, so whatever it points at is owned and interpreted outside this
        /// class.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.ThisCall)]
        private delegate IntPtr calculateCellFormulaDelegate(
            IntPtr instance,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string sheetName,
            int cellRow,
            int cellCol,
            int height,
            int width,
            int getDefFuncCalInfo,
            IntPtr funcPtr,
            int skipTopLevelFunction);
        /// <summary>
        /// With an LPWStr parameter, the pointer that native code receives is valid only for the
        /// duration of the call, so the native side must not keep it after returning.
        /// </summary>
        private delegate void openDumpDelegate([MarshalAs(UnmanagedType.LPWStr)] string folder);
        private delegate void saveDumpDelegate([MarshalAs(UnmanagedType.LPWStr)] string folder);
        /// <summary>
        /// The argument order here is rowStart, rowEnd, colStart, colEnd. _getDependentRanges
        /// instead takes startRow, startCol, endRow, endCol, so each signature has to be followed
        /// on its own.
        /// </summary>
        private delegate void onCellsClearedDelegate([MarshalAs(UnmanagedType.LPWStr)] string sheetName, int rowStart, int rowEnd, int colStart, int colEnd);
        /// <summary>
        /// The first argument is a worksheet pointer, not the handler instance. Together with the
        /// default convention, this means the call needs no CalculationHandler object.
        /// </summary>
        private delegate void setConstantAreaDelegate(IntPtr pWorksheet, int row, int column, int height, int width, int isMerged);
        /// <summary>
        /// Both the handler pointer and the worksheet pointer are explicit arguments, because the
        /// wrapper is static and cannot supply Ptr. The caller has to pass a live handler pointer
        /// itself.
        /// </summary>
        private delegate void setCellFormulaDelegate(IntPtr handlerPtr, IntPtr pWorksheet, int rowFirst, int colFirst, int height, int width, [MarshalAs(UnmanagedType.LPWStr)] string formula, int mergeType);
        /// <summary>
        /// The name goes through StringMarshaler and the formula through LPWStr. The two strings
        /// therefore reach native code in potentially different forms.
        /// </summary>
        private delegate void setBookNamedVariableDelegate(IntPtr workbookPtr,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string name,
            [MarshalAs(UnmanagedType.LPWStr)] string formula);
        /// <summary>
        /// Returns a native pointer that this class does not keep. _setDataTableColumn is the
        /// member here that accepts a table pointer. The four data bounds follow the rowStart,
        /// rowEnd, colStart, colEnd order.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.ThisCall)]
        private delegate IntPtr setDataTableDelegate(
            IntPtr instance,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string name,
            int headersVisible,
            int totalsVisible,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string sheetName,
            int dataRowStart,
            int dataRowEnd,
            int dataColStart,
            int dataColEnd);
        /// <summary>
        /// Area is passed by value, so native code receives a copy laid out by the struct's own
        /// layout rules. Adding or reordering its fields changes what native code reads.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.ThisCall)]
        private delegate void setPivotTableDelegate(
            IntPtr instance,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string sheetName,
            Area area,
            [MarshalAs(UnmanagedType.LPWStr)] string formula);
        /// <summary>
        /// DataTableColumnTotalType crosses as its underlying integer. Any numeric value, named or
        /// not, is passed without a check.
        /// </summary>
        private delegate void setDataTableColumnDelegate(IntPtr tablePtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string name, DataTableColumnTotalType totalType);
        private delegate void setSheetNamedVariableDelegate(IntPtr pWorksheet,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string name,
            [MarshalAs(UnmanagedType.LPWStr)] string formula);
        /// <summary>
        /// create takes nothing. createAndLoad takes an int array with an explicit count that is
        /// never compared with the array's length, so count must not exceed that length.
        /// </summary>
        private delegate IntPtr createDelegate();
        private delegate IntPtr createAndLoadDelegate(
            [MarshalAs(UnmanagedType.LPArray)] int[] sheetsToNotLoadIndsArray,
            int count);
        /// <summary>
        /// Takes only the instance pointer and returns nothing, so there is no status for the
        /// wrapper to report.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.ThisCall)]
        private delegate void destroyDelegate(IntPtr instance);
        /// <summary>
        /// loadWorkbook, the two offsets and the Area are all forwarded as given. The IntPtr result
        /// is returned untouched; nothing here frees or tracks it.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.ThisCall)]
        private delegate IntPtr parseFormulaDelegate(
            IntPtr instance,
            [MarshalAs(UnmanagedType.LPWStr)] string formula,
            int loadWorkbook,
            int rowOffset,
            int colOffset,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string sheetName,
            Area area);
        /// <summary>
        /// For an LPWStr return value, the runtime copies the text into a managed string and then
        /// frees the native buffer with CoTaskMemFree. Native code must therefore allocate this
        /// string with the COM task allocator. A null return becomes a null string.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        private delegate String getUnqualifiedFormulaDelegate(IntPtr instance,
            [MarshalAs(UnmanagedType.LPWStr)] string formula,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string sheetName);
        /// <summary>
        /// swappingColsMap is an opaque pointer forwarded as is. The returned string follows the
        /// same LPWStr copy-and-free rule as the unqualified formula.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        private delegate String getColsSwappedFormulaStringDelegate(IntPtr instance,
            [MarshalAs(UnmanagedType.LPWStr)] string formula,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string activeOrTargetSheetName,
            IntPtr swappingColsMap);
        /// <summary>
        /// This delegate uses the default convention and carries no instance. Its bounds come in
        /// startRow, startCol, endRow, endCol order.
        /// </summary>
        private delegate IntPtr getDependentRangesDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string sheetName, int startRow, int startCol, int endRow, int endCol);
        /// <summary>
        /// Node text comes back in two ways: the formula as LPWStr, which the runtime copies and
        /// frees, and header, message, argument name and reference through StringMarshaler, whose
        /// cleanup that marshaler decides.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        private delegate String formulaNodeFormulaDelegate(IntPtr instance, IntPtr nodePtr);
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        private delegate String formulaNodeHeaderDelegate(IntPtr instance, IntPtr nodePtr);
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        private delegate String formulaNodeMessageDelegate(IntPtr instance, IntPtr nodePtr);
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        private delegate String formulaNodeArgNameDelegate(IntPtr instance, IntPtr nodePtr);
        /// <summary>
        /// ResultUsage is returned as its underlying integer. A value with no named member still
        /// converts without error.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.ThisCall)]
        private delegate ResultUsage formulaNodeUsageDelegate(IntPtr instance, IntPtr nodePtr);
        /// <summary>
        /// FormulaNodeType is converted the same way: an unnamed native value becomes an enum value
        /// outside the declared members rather than causing an error.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.ThisCall)]
		private delegate FormulaNodeType formulaNodeTypeDelegate(IntPtr instance, IntPtr nodePtr);
        /// <summary>
        /// Returns a plain int. Nothing on the managed side limits it, so a negative value reaches
        /// callers unchanged.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.ThisCall)]
        private delegate int formulaNodeChildrenCountDelegate(IntPtr instance, IntPtr nodePtr);
        /// <summary>
        /// The children array receives pointers written by native code, with no length passed. It
        /// must be sized beforehand, for instance from the count for the same node.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.ThisCall)]
        private delegate void formulaNodeChildrenDelegate(IntPtr instance, IntPtr nodePtr, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] childrenPtrArray);
        /// <summary>
        /// index and arrayTable are forwarded unchecked. The IntPtr result is returned raw, and any
        /// node it replaces is handled natively.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.ThisCall)]
        private delegate IntPtr replaceFormulaNodeChildDelegate(IntPtr instance, IntPtr parentnodePtr, int index, [MarshalAs(UnmanagedType.LPWStr)] string formula, int arrayTable);
        /// <summary>
        /// Returns void, so no string reaches managed code through this call.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.ThisCall)]
        private delegate void formulaNodeToStringDelegate(IntPtr instance, IntPtr nodePtr);
        /// <summary>
        /// Both the bracket and columns-or-location delegates return a raw Int32 that is passed
        /// back without interpretation.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.ThisCall)]
        private delegate Int32 formulaNodeBracketDelegate(IntPtr instance, IntPtr nodePtr);
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.ThisCall)]
        private delegate Int32 formulaNodeColumnsOrLocationDelegate(IntPtr instance, IntPtr nodePtr);
        /// <summary>
        /// Returns a pointer into native data for the node. The managed side neither copies nor
        /// frees it.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.ThisCall)]
        private delegate IntPtr formulaNodeValuePtrDelegate(IntPtr instance, IntPtr nodePtr);
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        private delegate String formulaNodeReferenceDelegate(IntPtr instance, IntPtr nodePtr);
        /// <summary>
        /// Int32[] without MarshalAs is marshaled as a C-style array of its elements. The separate
        /// count is what native code relies on, so it must match the array's length.
        /// </summary>
        private delegate Int32 doesPivotReferExternalDelegate(IntPtr bookPtr, [MarshalAs(UnmanagedType.LPWStr)] string sourceFormula, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string pivotSheetName, Int32[] sheetIndices, int count);
        /// <summary>
        /// A static, default-convention function with two raw pointers in and one out. Neither
        /// pointer is validated here.
        /// </summary>
        private delegate IntPtr getDiffDelegate(IntPtr bookPtr, IntPtr defFuncPtr);
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.ThisCall)]
        private delegate IntPtr getBookPtrDelegate(IntPtr instance);
        /// <summary>
        /// Two Area values are copied by value into the call, followed by an LPWStr formula and a
        /// StringMarshaler sheet name. The int result is returned without conversion to bool.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.ThisCall)]
        private delegate int isReportScalarDelegate(IntPtr instance, Area lookupArea, Area tableArea, [MarshalAs(UnmanagedType.LPWStr)] string reportFormula, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string sheetName);
        /// <summary>
        /// getSubGraph and the argument-free delegates that follow take no handle, so whatever data
        /// they read is chosen entirely by the native side.
        /// </summary>
        private delegate IntPtr getSubGraphDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string sheetName, int row, int col);
        private delegate IntPtr getDataFlowGraphDelegate();
        private delegate IntPtr getConstFormulaRegionsDelegate();
        /// <summary>
        /// The sheet name crosses through StringMarshaler and the formula as LPWStr, the same split
        /// used by getDefFuncArgsList.
        /// </summary>
        private delegate IntPtr getFormulaSubTextsDelegate(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string sheetName,
            int row, int col,
            [MarshalAs(UnmanagedType.LPWStr)] string formula);
        private delegate IntPtr getFormulasWithUnsupportedFuncsDelegate();
        private delegate IntPtr getAllFormulasDelegate();
        /// <summary>
        /// The sheet index array and its count must agree. ExportWorkbookType crosses as its
        /// underlying integer alongside the instance pointer.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.ThisCall)]
        private delegate IntPtr getExportFormulasDelegate(
            IntPtr instance, 
            [MarshalAs(UnmanagedType.LPArray)] int[] sheetIndsArray,
            int count, 
            ExportWorkbookType exportType);
        private delegate IntPtr getNamedVarsRegionsDelegate();
        /// <summary>
        /// This is the only argument-free delegate that returns a string. The string is produced by
        /// StringMarshaler rather than the LPWStr rules.
        /// </summary>
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        private delegate String getArrayFunctionNamesDelegate();
        private delegate IntPtr getDefFuncArgsListDelegate(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string sheetName,
            int row, int col,
            [MarshalAs(UnmanagedType.LPWStr)] string formula);

        /// <summary>
        /// XLREFX is both passed and returned by value, so its managed layout must match the native
        /// one exactly. The sheet name in these three region delegates is LPWStr, not
        /// StringMarshaler.
        /// </summary>
        private delegate XLREFX RegionDownDelegate([MarshalAs(UnmanagedType.LPWStr)] string sheetName, XLREFX rowArea);
        private delegate XLREFX RegionRightDelegate([MarshalAs(UnmanagedType.LPWStr)] string sheetName, XLREFX colArea);
        private delegate XLREFX RegionAcrossDelegate([MarshalAs(UnmanagedType.LPWStr)] string sheetName, XLREFX cellArea);
        /// <summary>
        /// Takes no arguments and returns nothing; it simply notifies native code.
        /// </summary>
        private delegate void onCalculationCompleteDelegate();

        /// <summary>
        /// The instance pointer, an int array and its count are passed. The count is forwarded as
        /// given.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.ThisCall)]
        private delegate IntPtr getFormulasToReplaceDelegate(
            IntPtr instance,
            [MarshalAs(UnmanagedType.LPArray)] int[] sheetIndsArray,
            int count);
        /// <summary>
        /// Returns a plain int result. The Area is copied by value.
        /// </summary>
        private delegate int isAreaRootDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string sheetName, Area area);
        /// <summary>
        /// The four out strings are produced by StringMarshaler's native-to-managed conversion
        /// after the call returns. Two input book names go through the same marshaler.
        /// </summary>
        private delegate void seriesComponentsDelegate([MarshalAs(UnmanagedType.LPWStr)] string formula,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string oldBookName,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string newBookName,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] out string name,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] out string xValues,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] out string values,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] out string bubbleValues);
        /// <summary>
        /// Same out-string shape as seriesComponents, minus the book names, and with an int result
        /// returned alongside the strings.
        /// </summary>
        private delegate int getSeriesComponentsDelegate([MarshalAs(UnmanagedType.LPWStr)] string formula,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] out string name,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] out string xValues,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] out string values,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] out string bubbleValues);

        /// <summary>
        /// These three checks return int rather than bool, leaving the interpretation of the value
        /// to the caller. blockHasArray takes its bounds in startRow, endRow, startCol, endCol
        /// order.
        /// </summary>
        private delegate int isValidFormulaDelegate([MarshalAs(UnmanagedType.LPWStr)] string formula);
        private delegate int cellHasFormulaDelegate([MarshalAs(UnmanagedType.LPWStr)] string sheetName, int row, int col);
        private delegate int blockHasArrayDelegate([MarshalAs(UnmanagedType.LPWStr)] String sheetName, int startRow, int endRow, int startCol, int endCol);

        /// <summary>
        /// Six out ints receive the parsed parts. The input string crosses through StringMarshaler.
        /// </summary>
        private delegate void parseStringAsDateTimeDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string value, out int year, out int month, out int day, out int hour, out int min, out int sec);

        /// <summary>
        /// The path crosses as LPWStr and nothing comes back, so a failure that native code does
        /// not raise as an SEH exception goes unreported.
        /// </summary>
        private delegate void exportBinToPathDelegate([MarshalAs(UnmanagedType.LPWStr)] string path);

        /// <summary>
        /// Both potential-info delegates return void and take one pointer, so any result can only
        /// be written through the memory that pointer refers to.
        /// </summary>
        private delegate void getPotentialExportInfoDelegate(IntPtr expressionValuePtr);

        private delegate void getPotentialInputsInfoDelegate(IntPtr expressionValuePtr);

        /// <summary>
        /// Thiscall with only the instance pointer. The IntPtr result is returned raw.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.ThisCall)]
		private delegate IntPtr getAllXFileInfosDelegate(IntPtr instance);

        /// <summary>
        /// Same shape as getAllXFileInfos: instance in, raw pointer out.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.ThisCall)]
        private delegate IntPtr exportDiagnosticsDelegate(IntPtr instance);

        /// <summary>
        /// One static field per native function, shared by all instances. Each stays null until
        /// Initialize assigns it. A wrapper called earlier fails with NullReferenceException, which
        /// the SEHException handler does not catch.
        /// </summary>
        private static getSheetIdsDelegate d_getSheetIds;
        private static getSheetNameDelegate d_getSheetName;
        private static calculateSingleCellDelegate d_calculateSingleCell;
        private static calculateCellFormulaDelegate d_calculateCellFormula;
        private static openDumpDelegate d_openDump;
        private static saveDumpDelegate d_saveDump;
        private static onCellsClearedDelegate d_onCellsCleared;
        private static setConstantAreaDelegate d_setConstantArea;
        private static setCellFormulaDelegate d_setCellFormula;
        private static setBookNamedVariableDelegate d_setBookNamedVariable;
        private static setDataTableDelegate d_setDataTable;
        private static setPivotTableDelegate d_setPivotTable;
        private static setDataTableColumnDelegate d_setDataTableColumn;
        private static setSheetNamedVariableDelegate d_setSheetNamedVariable;
        private static createDelegate d_create;
        private static createAndLoadDelegate d_createAndLoad;
        private static destroyDelegate d_destroy;
        private static parseFormulaDelegate d_parseFormula;
        private static getUnqualifiedFormulaDelegate d_getUnqualifiedFormula;
        private static getColsSwappedFormulaStringDelegate d_getColsSwappedFormulaString;
        private static getDependentRangesDelegate d_getDependentRanges;
        private static formulaNodeFormulaDelegate d_formulaNodeFormula;
        private static formulaNodeHeaderDelegate d_formulaNodeHeader;
        private static formulaNodeMessageDelegate d_formulaNodeMessage;
        private static formulaNodeArgNameDelegate d_formulaNodeArgName;
        private static formulaNodeUsageDelegate d_formulaNodeUsage;
        private static formulaNodeTypeDelegate d_formulaNodeType;
        private static formulaNodeChildrenCountDelegate d_formulaNodeChildrenCount;
        private static formulaNodeChildrenDelegate d_formulaNodeChildren;
        private static replaceFormulaNodeChildDelegate d_replaceFormulaNodeChild;
        private static formulaNodeToStringDelegate d_formulaNodeToString;
        private static formulaNodeBracketDelegate d_formulaNodeBracket;
        private static formulaNodeColumnsOrLocationDelegate d_formulaNodeColumnsOrLocation;
        private static formulaNodeValuePtrDelegate d_formulaNodeValuePtr;
        private static formulaNodeReferenceDelegate d_formulaNodeReference;
        private static doesPivotReferExternalDelegate d_doesPivotReferExternal;
        private static getDiffDelegate d_getDiff;
        private static getBookPtrDelegate d_getBookPtr;
        private static isReportScalarDelegate d_isReportScalar;
        private static getSubGraphDelegate d_getSubGraph;
        private static getDataFlowGraphDelegate d_getDataFlowGraph;
        private static getConstFormulaRegionsDelegate d_getConstFormulaRegions;
        private static getFormulaSubTextsDelegate d_getFormulaSubTexts;
        private static getFormulasWithUnsupportedFuncsDelegate d_getFormulasWithUnsupportedFuncs;
        private static getAllFormulasDelegate d_getAllFormulas;
        private static getExportFormulasDelegate d_getExportFormulas;
        private static getNamedVarsRegionsDelegate d_getNamedVarsRegions;
        private static getArrayFunctionNamesDelegate d_getArrayFunctionNames;
        private static getDefFuncArgsListDelegate d_getDefFuncArgsList;
        private static RegionDownDelegate d_RegionDown;
        private static RegionRightDelegate d_RegionRight;
        private static RegionAcrossDelegate d_RegionAcross;
        private static onCalculationCompleteDelegate d_onCalculationComplete;
        private static getFormulasToReplaceDelegate d_getFormulasToReplace;

        private static isAreaRootDelegate d_isAreaRoot;
        
        private static seriesComponentsDelegate d_seriesComponents;
        private static getSeriesComponentsDelegate d_getSeriesComponents;
        private static isValidFormulaDelegate d_isValidFormula;
        private static cellHasFormulaDelegate d_cellHasFormula;
        private static blockHasArrayDelegate d_blockHasArray;
        private static parseStringAsDateTimeDelegate d_parseStringAsDateTime;
        private static exportBinToPathDelegate d_exportBinToPath;
        private static getPotentialExportInfoDelegate d_getPotentialExportInfo;
        private static getPotentialInputsInfoDelegate d_getPotentialInputsInfo;
        private static getAllXFileInfosDelegate d_getAllXFileInfos;
        private static exportDiagnosticsDelegate d_exportDiagnostics;

        /// <summary>
        /// Converts every function pointer in callbackInfo into its delegate type. Passing the
        /// struct by ref avoids copying it, and it is only read. Calling Initialize again replaces
        /// every delegate for all existing instances at once. A zero pointer makes
        /// GetDelegateForFunctionPointer throw ArgumentNullException at that line, leaving earlier
        /// fields assigned and later ones null.
        /// </summary>
        public static void Initialize(ref CallbackInfo callbackInfo)
        {
            // The type in typeof must match the cast. Nothing compares it with the real native
            // signature, so a mismatch surfaces only when the function is called.
            d_getSheetIds = (getSheetIdsDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_getSheetIds, typeof(getSheetIdsDelegate));
            d_getSheetName = (getSheetNameDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_getSheetName, typeof(getSheetNameDelegate));
            d_calculateSingleCell = (calculateSingleCellDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_calculateSingleCell, typeof(calculateSingleCellDelegate));
            d_calculateCellFormula = (calculateCellFormulaDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_calculateCellFormula, typeof(calculateCellFormulaDelegate));
            d_openDump = (openDumpDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_openDump, typeof(openDumpDelegate));
            d_saveDump = (saveDumpDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_saveDump, typeof(saveDumpDelegate));
            d_onCellsCleared = (onCellsClearedDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_onCellsCleared, typeof(onCellsClearedDelegate));
            d_setConstantArea = (setConstantAreaDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_setConstantArea, typeof(setConstantAreaDelegate));
            d_setCellFormula = (setCellFormulaDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_setCellFormula, typeof(setCellFormulaDelegate));
            d_setBookNamedVariable = (setBookNamedVariableDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_setBookNamedVariable, typeof(setBookNamedVariableDelegate));
            d_setDataTable = (setDataTableDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_setDataTable, typeof(setDataTableDelegate));
            d_setPivotTable = (setPivotTableDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_setPivotTable, typeof(setPivotTableDelegate));
            d_setDataTableColumn = (setDataTableColumnDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_setDataTableColumn, typeof(setDataTableColumnDelegate));
            d_setSheetNamedVariable = (setSheetNamedVariableDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_setSheetNamedVariable, typeof(setSheetNamedVariableDelegate));
            // create and createAndLoad are bound like the rest. Handles they return are wrapped
            // later by whoever constructs a CalculationHandler.
            d_create = (createDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_create, typeof(createDelegate));
            d_createAndLoad = (createAndLoadDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_createAndLoad, typeof(createAndLoadDelegate));
            d_destroy = (destroyDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_destroy, typeof(destroyDelegate));
            d_parseFormula = (parseFormulaDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_parseFormula, typeof(parseFormulaDelegate));
            d_getUnqualifiedFormula = (getUnqualifiedFormulaDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_getUnqualifiedFormula, typeof(getUnqualifiedFormulaDelegate));
            d_getColsSwappedFormulaString = (getColsSwappedFormulaStringDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_getColsSwappedFormulaString, typeof(getColsSwappedFormulaStringDelegate));
            d_getDependentRanges = (getDependentRangesDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_getDependentRanges, typeof(getDependentRangesDelegate));
            d_formulaNodeFormula = (formulaNodeFormulaDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_formulaNodeFormula, typeof(formulaNodeFormulaDelegate));
            d_formulaNodeHeader = (formulaNodeHeaderDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_formulaNodeHeader, typeof(formulaNodeHeaderDelegate));
            d_formulaNodeMessage = (formulaNodeMessageDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_formulaNodeMessage, typeof(formulaNodeMessageDelegate));
            d_formulaNodeArgName = (formulaNodeArgNameDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_formulaNodeArgName, typeof(formulaNodeArgNameDelegate));
            d_formulaNodeUsage = (formulaNodeUsageDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_formulaNodeUsage, typeof(formulaNodeUsageDelegate));
            d_formulaNodeType = (formulaNodeTypeDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_formulaNodeType, typeof(formulaNodeTypeDelegate));
            d_formulaNodeChildrenCount = (formulaNodeChildrenCountDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_formulaNodeChildrenCount, typeof(formulaNodeChildrenCountDelegate));
            d_formulaNodeChildren = (formulaNodeChildrenDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_formulaNodeChildren, typeof(formulaNodeChildrenDelegate));
            d_replaceFormulaNodeChild = (replaceFormulaNodeChildDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_replaceFormulaNodeChild, typeof(replaceFormulaNodeChildDelegate));
            d_formulaNodeToString = (formulaNodeToStringDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_formulaNodeToString, typeof(formulaNodeToStringDelegate));
            d_formulaNodeBracket = (formulaNodeBracketDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_formulaNodeBracket, typeof(formulaNodeBracketDelegate));
            d_formulaNodeColumnsOrLocation = (formulaNodeColumnsOrLocationDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_formulaNodeColumnsOrLocation, typeof(formulaNodeColumnsOrLocationDelegate));
            d_formulaNodeValuePtr = (formulaNodeValuePtrDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_formulaNodeValuePtr, typeof(formulaNodeValuePtrDelegate));
            d_formulaNodeReference = (formulaNodeReferenceDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_formulaNodeReference, typeof(formulaNodeReferenceDelegate));
            d_doesPivotReferExternal = (doesPivotReferExternalDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_doesPivotReferExternal, typeof(doesPivotReferExternalDelegate));
            d_getDiff = (getDiffDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_getDiff, typeof(getDiffDelegate));
            d_getBookPtr = (getBookPtrDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_getBookPtr, typeof(getBookPtrDelegate));
            d_isReportScalar = (isReportScalarDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_isReportScalar, typeof(isReportScalarDelegate));
            d_getSubGraph = (getSubGraphDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_getSubGraph, typeof(getSubGraphDelegate));
            d_getDataFlowGraph = (getDataFlowGraphDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_getDataFlowGraph, typeof(getDataFlowGraphDelegate));
            d_getConstFormulaRegions = (getConstFormulaRegionsDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_getConstFormulaRegions, typeof(getConstFormulaRegionsDelegate));
            d_getFormulaSubTexts = (getFormulaSubTextsDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_getFormulaSubTexts, typeof(getFormulaSubTextsDelegate));
            d_getFormulasWithUnsupportedFuncs = (getFormulasWithUnsupportedFuncsDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_getFormulasWithUnsupportedFuncs, typeof(getFormulasWithUnsupportedFuncsDelegate));
            d_getAllFormulas = (getAllFormulasDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_getAllFormulas, typeof(getAllFormulasDelegate));
            d_getExportFormulas = (getExportFormulasDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_getExportFormulas, typeof(getExportFormulasDelegate));
            d_getNamedVarsRegions = (getNamedVarsRegionsDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_getNamedVarsRegions, typeof(getNamedVarsRegionsDelegate));
            d_getArrayFunctionNames = (getArrayFunctionNamesDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_getArrayFunctionNames, typeof(getArrayFunctionNamesDelegate));
            d_getDefFuncArgsList = (getDefFuncArgsListDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_getDefFuncArgsList, typeof(getDefFuncArgsListDelegate));
            d_RegionDown = (RegionDownDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_RegionDown, typeof(RegionDownDelegate));
            d_RegionRight = (RegionRightDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_RegionRight, typeof(RegionRightDelegate));
            d_RegionAcross = (RegionAcrossDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_RegionAcross, typeof(RegionAcrossDelegate));
            d_onCalculationComplete = (onCalculationCompleteDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_onCalculationComplete, typeof(onCalculationCompleteDelegate));
            d_getFormulasToReplace = (getFormulasToReplaceDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_getFormulasToReplace, typeof(getFormulasToReplaceDelegate));
            d_isAreaRoot = (isAreaRootDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_isAreaRoot, typeof(isAreaRootDelegate));
            d_seriesComponents = (seriesComponentsDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_seriesComponents, typeof(seriesComponentsDelegate));
            d_getSeriesComponents = (getSeriesComponentsDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_getSeriesComponents, typeof(getSeriesComponentsDelegate));
            d_isValidFormula = (isValidFormulaDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_isValidFormula, typeof(isValidFormulaDelegate));
            d_cellHasFormula = (cellHasFormulaDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_cellHasFormula, typeof(cellHasFormulaDelegate));
            d_blockHasArray = (blockHasArrayDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_blockHasArray, typeof(blockHasArrayDelegate));
            d_parseStringAsDateTime = (parseStringAsDateTimeDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_parseStringAsDateTime, typeof(parseStringAsDateTimeDelegate));
            d_exportBinToPath = (exportBinToPathDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_exportBinToPath, typeof(exportBinToPathDelegate));
            d_getPotentialExportInfo = (getPotentialExportInfoDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_getPotentialExportInfo, typeof(getPotentialExportInfoDelegate));
            d_getPotentialInputsInfo = (getPotentialInputsInfoDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_getPotentialInputsInfo, typeof(getPotentialInputsInfoDelegate));
            d_getAllXFileInfos = (getAllXFileInfosDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_getAllXFileInfos, typeof(getAllXFileInfosDelegate));
            // exportDiagnostics is the last assignment. Any delegate field added above needs its
            // own line here, or it stays null.
            d_exportDiagnostics = (exportDiagnosticsDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.CalculationHandler_exportDiagnostics, typeof(exportDiagnosticsDelegate));
        }
        #endregion

        #region <NonManaged Calls>

        /// <summary>
        /// DebuggerNonUserCode makes a debugger with Just My Code step over this method and report
        /// exceptions at the caller. The catch converts SEHException, which the runtime uses for
        /// native structured exceptions it does not map to a more specific type, into
        /// NativeException. The original exception is not attached, so its error code does not
        /// reach the caller.
        /// </summary>
        [DebuggerNonUserCode]
        public void _getSheetIds(IntPtr[] sheetIdsArray)
        {
            try
            {
                d_getSheetIds(Ptr, sheetIdsArray);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// The index is passed without a range check. An out-of-range value is handled, or not, by
        /// native code.
        /// </summary>
        [DebuggerNonUserCode]
        public String _getSheetName(int index)
        {
            try
            {
                return d_getSheetName(Ptr, index);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Static and handle-free, so this can run without any CalculationHandler instance, as long
        /// as Initialize has been called.
        /// </summary>
        [DebuggerNonUserCode]
        public static void _calculateSingleCell(String sheetName, String formula, int cellRow, int cellCol, int height, int width, int clearOnly)
        {
            try
            {
                d_calculateSingleCell(sheetName, formula, cellRow, cellCol, height, width, clearOnly);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Forwards all eight arguments after Ptr in the same order, and returns the native pointer
        /// unchanged.
        /// </summary>
        [DebuggerNonUserCode]
        public IntPtr _calculateCellFormula(String sheetName, int cellRow, int cellCol, int height, int width, int getDefFuncCalInfo, IntPtr funcPtr, int skipTopLevelFunction)
        {
            try
            {
                return d_calculateCellFormula(Ptr, sheetName, cellRow, cellCol, height, width, getDefFuncCalInfo, funcPtr, skipTopLevelFunction);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Opening and saving a dump both hand a folder path to native code. Failures other than
        /// SEH exceptions are not visible here.
        /// </summary>
        [DebuggerNonUserCode]
        public static void _openDump(String folder)
        {
            try
            {
                d_openDump(folder);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Mirrors _openDump with its own delegate, so the two can bind to different native
        /// functions.
        /// </summary>
        [DebuggerNonUserCode]
        public static void _saveDump(String folder)
        {
            try
            {
                d_saveDump(folder);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Forwards the cleared block in rowStart, rowEnd, colStart, colEnd order with no check
        /// that start precedes end.
        /// </summary>
        [DebuggerNonUserCode]
        public static void _onCellsCleared(String sheetName, int rowStart, int rowEnd, int colStart, int colEnd)
        {
            try
            {
                d_onCellsCleared(sheetName, rowStart, rowEnd, colStart, colEnd);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// isMerged is an int flag forwarded as is. Any nonzero or zero value reaches native code
        /// unchanged.
        /// </summary>
        [DebuggerNonUserCode]
        public static void _setConstantArea(IntPtr pWorksheet, int row, int column, int height, int width, int isMerged)
        {
            try
            {
                d_setConstantArea(pWorksheet, row, column, height, width, isMerged);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Passes handlerPtr explicitly rather than Ptr, so the caller may target any handler,
        /// including one that was never wrapped in this class.
        /// </summary>
        [DebuggerNonUserCode]
        public static void _setCellFormula(IntPtr handlerPtr, IntPtr pWorksheet, int rowFirst, int colFirst, int height, int width, String formula, int mergeType)
        {
            try
            {
                d_setCellFormula(handlerPtr, pWorksheet, rowFirst, colFirst, height, width, formula, mergeType);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// workbookPtr is supplied by the caller, because no instance is involved.
        /// </summary>
        [DebuggerNonUserCode]
        public static void _setBookNamedVariable(IntPtr workbookPtr, string name, string formula)
        {
            try
            {
                d_setBookNamedVariable(workbookPtr, name, formula);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Adds Ptr in front of the eight arguments. The returned table pointer is not stored on
        /// this object.
        /// </summary>
        [DebuggerNonUserCode]
        public IntPtr _setDataTable(string name, int headersVisible, int totalsVisible, string sheetName, int dataRowStart, int dataRowEnd, int dataColStart, int dataColEnd)
        {
            try
            {
                return d_setDataTable(Ptr, name, headersVisible, totalsVisible, sheetName, dataRowStart, dataRowEnd, dataColStart, dataColEnd);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Area is copied into the call. Changes native code makes to its copy are not seen by the
        /// caller.
        /// </summary>
        [DebuggerNonUserCode]
        public void _setPivotTable(string sheetName, Area area, string formula)
        {
            try
            {
                d_setPivotTable(Ptr, sheetName, area, formula);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// totalType is forwarded as an integer, including values not named in the enum.
        /// </summary>
        [DebuggerNonUserCode]
        public static void _setDataTableColumn(IntPtr tablePtr, string name, DataTableColumnTotalType totalType)
        {
            try
            {
                d_setDataTableColumn(tablePtr, name, totalType);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Like _setBookNamedVariable, but scoped by a worksheet pointer instead of a workbook
        /// pointer.
        /// </summary>
        [DebuggerNonUserCode]
        public static void _setSheetNamedVariable(IntPtr pWorksheet, string name, string formula)
        {
            try
            {
                d_setSheetNamedVariable(pWorksheet, name, formula);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Returns the native pointer without wrapping it. A zero result is returned as is, and
        /// nothing here checks it.
        /// </summary>
        [DebuggerNonUserCode]
        public static IntPtr _create()
        {
            try
            {
                return d_create();
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// A null array is marshaled as a null pointer, and count is forwarded untouched in either
        /// case.
        /// </summary>
        [DebuggerNonUserCode]
        public static IntPtr _createAndLoad(int[] sheetsToNotLoadIndsArray, int count)
        {
            try
            {
                return d_createAndLoad(sheetsToNotLoadIndsArray, count);
            }
            catch (SEHException)
            {
				throw new NativeException();
			}
        }

        /// <summary>
        /// Ptr keeps its value after this call, so any further instance call on this object, or a
        /// second _destroy, passes the same address to native code again.
        /// </summary>
        [DebuggerNonUserCode]
        public void _destroy()
        {
            try
            {
                d_destroy(Ptr);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// sheetName and area travel together with the offsets. The resulting pointer belongs to
        /// whatever native structure produced it.
        /// </summary>
        [DebuggerNonUserCode]
        public IntPtr _parseFormula(string formula, int loadWorkbook, int rowOffset, int colOffset, string sheetName, Area area)
        {
            try
            {
                return d_parseFormula(Ptr, formula, loadWorkbook, rowOffset, colOffset, sheetName, area);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// A null native return becomes a null string, so callers must allow for null as well as
        /// text.
        /// </summary>
        [DebuggerNonUserCode]
        public String _getUnqualifiedFormula(string formula, string sheetName)
        {
            try
            {
                return d_getUnqualifiedFormula(Ptr, formula, sheetName);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// The map pointer is forwarded opaque. Only native code reads its contents.
        /// </summary>
        [DebuggerNonUserCode]
        public String _getColsSwappedFormulaString(string formula, string activeOrTargetSheetName, IntPtr swappingColsMap)
        {
            try
            {
                return d_getColsSwappedFormulaString(Ptr, formula, activeOrTargetSheetName, swappingColsMap);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Static and handle-free, with bounds in startRow, startCol, endRow, endCol order.
        /// </summary>
        [DebuggerNonUserCode]
        public static IntPtr _getDependentRanges(string sheetName, int startRow, int startCol, int endRow, int endCol)
        {
            try
            {
                return d_getDependentRanges(sheetName, startRow, startCol, endRow, endCol);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// nodePtr is not checked against zero before being passed along with Ptr.
        /// </summary>
        [DebuggerNonUserCode]
        public string _formulaNodeFormula(IntPtr nodePtr)
        {
            try
            {
                return d_formulaNodeFormula(Ptr, nodePtr);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// The header string comes from StringMarshaler; a null result, if the marshaler produces
        /// one, is returned as is.
        /// </summary>
        [DebuggerNonUserCode]
        public String _formulaNodeHeader(IntPtr nodePtr)
        {
            try
            {
                return d_formulaNodeHeader(Ptr, nodePtr);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Same path as _formulaNodeHeader, bound to a separate native function.
        /// </summary>
        [DebuggerNonUserCode]
        public String _formulaNodeMessage(IntPtr nodePtr)
        {
            try
            {
                return d_formulaNodeMessage(Ptr, nodePtr);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Also uses StringMarshaler for its return, unlike _formulaNodeFormula.
        /// </summary>
        [DebuggerNonUserCode]
        public string _formulaNodeArgName(IntPtr nodePtr)
        {
            try
            {
                return d_formulaNodeArgName(Ptr, nodePtr);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Returns the enum directly. An unnamed integer from native code passes through.
        /// </summary>
        [DebuggerNonUserCode]
        public ResultUsage _formulaNodeUsage(IntPtr nodePtr)
        {
            try
            {
                return d_formulaNodeUsage(Ptr, nodePtr);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// As with usage, the FormulaNodeType value is not validated against the declared members.
        /// </summary>
        [DebuggerNonUserCode]
        public FormulaNodeType _formulaNodeType(IntPtr nodePtr)
        {
            try
            {
                return d_formulaNodeType(Ptr, nodePtr);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Pairs with _formulaNodeChildren: the count for a node is what the children array for
        /// that node needs to hold.
        /// </summary>
        [DebuggerNonUserCode]
        public int _formulaNodeChildrenCount(IntPtr nodePtr)
        {
            try
            {
                return d_formulaNodeChildrenCount(Ptr, nodePtr);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Native code fills childrenPtrArray in place. An array shorter than the node's child
        /// count is not detected here.
        /// </summary>
        [DebuggerNonUserCode]
        public void _formulaNodeChildren(IntPtr nodePtr, IntPtr[] childrenPtrArray)
        {
            try
            {
                d_formulaNodeChildren(Ptr, nodePtr, childrenPtrArray);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// The returned pointer is passed straight back. The old child is dealt with on the native
        /// side.
        /// </summary>
        [DebuggerNonUserCode]
        public IntPtr _replaceFormulaNodeChild(IntPtr parentnodePtr, int index, string formula, int arrayTable)
        {
            try
            {
                return d_replaceFormulaNodeChild(Ptr, parentnodePtr, index, formula, arrayTable);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Nothing is returned, so any output from this call stays on the native side.
        /// </summary>
        [DebuggerNonUserCode]
        public void _formulaNodeToString(IntPtr nodePtr)
        {
            try
            {
                d_formulaNodeToString(Ptr, nodePtr);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Returns the native Int32 unchanged.
        /// </summary>
        [DebuggerNonUserCode]
        public int _formulaNodeBracket(IntPtr nodePtr)
        {
            try
            {
                return d_formulaNodeBracket(Ptr, nodePtr);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Also returns an unconverted Int32, with no range applied on the managed side.
        /// </summary>
        [DebuggerNonUserCode]
        public int _formulaNodeColumnsOrLocation(IntPtr nodePtr)
        {
            try
            {
                return d_formulaNodeColumnsOrLocation(Ptr, nodePtr);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// The pointer returned is not owned by this class and is never freed here.
        /// </summary>
        [DebuggerNonUserCode]
        public IntPtr _formulaNodeValuePtr(IntPtr nodePtr)
        {
            try
            {
                return d_formulaNodeValuePtr(Ptr, nodePtr);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// The reference string arrives through StringMarshaler, like header, message and argument
        /// name.
        /// </summary>
        [DebuggerNonUserCode]
        public String _formulaNodeReference(IntPtr nodePtr)
        {
            try
            {
                return d_formulaNodeReference(Ptr, nodePtr);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }        

        /// <summary>
        /// sheetIndices and count are forwarded together. Agreement between them is up to the
        /// caller.
        /// </summary>
        [DebuggerNonUserCode]
        public static int _doesPivotReferExternal(IntPtr bookPtr, String sourceFormula, string pivotSheetName, Int32[] sheetIndices, int count)
        {
            try
            {
                return d_doesPivotReferExternal(bookPtr, sourceFormula, pivotSheetName, sheetIndices, count);
            }
            catch (SEHException)
            {
				throw new NativeException();
			}
        }

        /// <summary>
        /// Both pointers are supplied by the caller, and the result pointer is returned raw.
        /// </summary>
        [DebuggerNonUserCode]
        public static IntPtr _getDiff(IntPtr bookPtr, IntPtr defFuncPtr)
        {
            try
            {
                return d_getDiff(bookPtr, defFuncPtr);
            }
            catch (SEHException)
            {
				throw new NativeException();
			}
        }

        /// <summary>
        /// Returns the IntPtr the native side gives for this handle, without caching it.
        /// </summary>
        [DebuggerNonUserCode]
        public IntPtr _getBookPtr()
        {
            try
            {
                return d_getBookPtr(Ptr);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Both Area arguments are copied into the call. The int result is not converted to bool.
        /// </summary>
        [DebuggerNonUserCode]
        public int _isReportScalar(Area lookupArea, Area tableArea, String reportFormula, string sheetName)
        {
            try
            {
                return d_isReportScalar(Ptr, lookupArea, tableArea, reportFormula, sheetName);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Works from a single cell given by sheet, row and column, with no handle involved.
        /// </summary>
        [DebuggerNonUserCode]
        public static IntPtr _getSubGraph(String sheetName, int row, int col)
        {
            try
            {
                return d_getSubGraph(sheetName, row, col);
            }
            catch (SEHException)
            {
				throw new NativeException();
			}
        }

        /// <summary>
        /// Takes no arguments, so repeated calls differ only if native state has changed between
        /// them.
        /// </summary>
        [DebuggerNonUserCode]
        public static IntPtr _getDataFlowGraph()
        {
            try
            {
                return d_getDataFlowGraph();
            }
            catch (SEHException)
            {
				throw new NativeException();
			}
        }

        /// <summary>
        /// Same argument-free, pointer-returning shape as _getDataFlowGraph.
        /// </summary>
        [DebuggerNonUserCode]
        public static IntPtr _getConstFormulaRegions()
        {
            try
            {
                return d_getConstFormulaRegions();
            }
            catch (SEHException)
            {
				throw new NativeException();
			}
        }

        /// <summary>
        /// The row and column are forwarded unchecked together with the formula text.
        /// </summary>
        [DebuggerNonUserCode]
        public static IntPtr _getFormulaSubTexts(string sheetName, int row, int col, string formula)
        {
            try
            {
                return d_getFormulaSubTexts(sheetName, row, col, formula);
            }
            catch (SEHException)
            {
				throw new NativeException();
			}
        }

        /// <summary>
        /// Another argument-free query that returns a raw native pointer.
        /// </summary>
        [DebuggerNonUserCode]
        public static IntPtr _getFormulasWithUnsupportedFuncs()
        {
            try
            {
                return d_getFormulasWithUnsupportedFuncs();
            }
            catch (SEHException)
            {
				throw new NativeException();
			}
        }

        /// <summary>
        /// Returns a pointer to native data with no accompanying size, so its layout must be known
        /// to the reader.
        /// </summary>
        [DebuggerNonUserCode]
        public static IntPtr _getAllFormulas()
        {
            try
            {
                return d_getAllFormulas();
            }
            catch (SEHException)
            {
				throw new NativeException();
			}
        }

        /// <summary>
        /// Routes through Ptr, unlike most of the argument-free formula queries, which are static.
        /// </summary>
        [DebuggerNonUserCode]
        public IntPtr _getExportFormulas(int[] sheetIndsArray, int count, ExportWorkbookType exportType)
        {
            try
            {
                return d_getExportFormulas(Ptr, sheetIndsArray, count, exportType);
            }
            catch (SEHException)
            {
				throw new NativeException();
			}
        }

        /// <summary>
        /// Static and argument-free. The pointer result is returned unchanged.
        /// </summary>
        [DebuggerNonUserCode]
        public static IntPtr _getNamedVarsRegions()
        {
            try
            {
                return d_getNamedVarsRegions();
            }
            catch (SEHException)
            {
				throw new NativeException();
			}
        }

        /// <summary>
        /// Returns a managed string built by StringMarshaler, and may return null if that marshaler
        /// does so.
        /// </summary>
        [DebuggerNonUserCode]
        public static String _getArrayFunctionNames()
        {
            try
            {
                return d_getArrayFunctionNames();
            }
            catch (SEHException)
            {
				throw new NativeException();
			}
        }

        /// <summary>
        /// Mirrors _getFormulaSubTexts in its arguments but binds to a different native function.
        /// </summary>
        [DebuggerNonUserCode]
        public static IntPtr _getDefFuncArgsList(string sheetName, int row, int col, string formula)
        {
            try
            {
                return d_getDefFuncArgsList(sheetName, row, col, formula);
            }
            catch (SEHException)
            {
				throw new NativeException();
			}
        }

        /// <summary>
        /// The XLREFX struct is copied in and a new one is copied out. The argument itself is never
        /// modified.
        /// </summary>
        [DebuggerNonUserCode]
        public static XLREFX _RegionDown(String sheetName, XLREFX rowArea)
        {
            try
            {
                return d_RegionDown(sheetName, rowArea);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Same by-value in and out behaviour as _RegionDown, bound to its own native function.
        /// </summary>
        [DebuggerNonUserCode]
        public static XLREFX _RegionRight(String sheetName, XLREFX colArea)
        {
            try
            {
                return d_RegionRight(sheetName, colArea);
            }
            catch (SEHException)
            {
				throw new NativeException();
			}
        }

        /// <summary>
        /// Completes the set of three region calls, each taking an LPWStr sheet name.
        /// </summary>
        [DebuggerNonUserCode]
        public static XLREFX _RegionAcross(String sheetName, XLREFX cellArea)
        {
            try
            {
                return d_RegionAcross(sheetName, cellArea);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// A notification with no arguments or result; only an SEH failure is visible to the
        /// caller.
        /// </summary>
        [DebuggerNonUserCode]
        public static void _onCalculationComplete()
        {
            try
            {
                d_onCalculationComplete();
            }
            catch (SEHException)
            {
				throw new NativeException();
			}
        }

        /// <summary>
        /// Instance call, with the sheet index array and count passed after Ptr.
        /// </summary>
        [DebuggerNonUserCode]
        public IntPtr _getFormulasToReplace(int[] sheetIndsArray, int count)
        {
            try
            {
                return d_getFormulasToReplace(Ptr, sheetIndsArray, count);
            }
            catch (SEHException)
            {
				throw new NativeException();
			}
        }

        /// <summary>
        /// The Area is copied by value and the int result returned raw.
        /// </summary>
        [DebuggerNonUserCode]
        public static int _isAreaRoot(String sheetName, Area area)
        {
            try
            {
                return d_isAreaRoot(sheetName, area);
            }
            catch (SEHException)
            {
				throw new NativeException();
			}
        }

        /// <summary>
        /// The out parameters must be definitely assigned before normal return; the catch satisfies
        /// C# by throwing, so callers never see partly set values from a failed call.
        /// </summary>
        [DebuggerNonUserCode]
        public static void _seriesComponents(
            string formula, string oldBookName, string newBookName, out string name, out string xValues, out string values, out string bubbleValues)
        {
            try
            {
                d_seriesComponents(formula, oldBookName, newBookName, out name, out xValues, out values, out bubbleValues);
            }
            catch (SEHException)
            {
				throw new NativeException();
			}
        }

        /// <summary>
        /// Returns the native int as well as the four out strings.
        /// </summary>
        [DebuggerNonUserCode]
        public static int _getSeriesComponents(string formula, out string name, out string xValues, out string values, out string bubbleValues)
        {
            try
            {
                return d_getSeriesComponents(formula, out name, out xValues, out values, out bubbleValues);
            }
            catch (SEHException)
            {
				throw new NativeException();
			}
        }

        /// <summary>
        /// Returns the native int unchanged. Zero and nonzero are left for the caller to interpret.
        /// </summary>
        [DebuggerNonUserCode]
        public static int _isValidFormula(String formula)
        {
            try
            {
                return d_isValidFormula(formula);
            }
            catch (SEHException)
            {
				throw new NativeException();
			}
        }

        /// <summary>
        /// Row and column are forwarded as given, with an LPWStr sheet name.
        /// </summary>
        [DebuggerNonUserCode]
        public static int _cellHasFormula(string sheetName, int row, int col)
        {
            try
            {
                return d_cellHasFormula(sheetName, row, col);
            }
            catch (SEHException)
            {
				throw new NativeException();
			}
        }

        /// <summary>
        /// The bounds go in startRow, endRow, startCol, endCol order, which differs from
        /// _getDependentRanges.
        /// </summary>
        [DebuggerNonUserCode]
        public static int _blockHasArray(String sheetName, int startRow, int endRow, int startCol, int endCol)
        {
            try
            {
                return d_blockHasArray(sheetName, startRow, endRow, startCol, endCol);
            }
            catch (SEHException)
            {
				throw new NativeException();
			}
        }

        /// <summary>
        /// All six parts are out parameters, filled by native code only when the call returns
        /// normally.
        /// </summary>
        [DebuggerNonUserCode]
        public static void _parseStringAsDateTime(
            string value, out int year, out int month, out int day, out int hour, out int min, out int sec)
        {
            try
            {
                d_parseStringAsDateTime(value, out year, out month, out day, out hour, out min, out sec);
            }
            catch (SEHException)
            {
				throw new NativeException();
			}
        }

        /// <summary>
        /// The path is passed as LPWStr and no result is returned.
        /// </summary>
        [DebuggerNonUserCode]
        public static void _exportBinToPath(string path)
        {
            try
            {
                d_exportBinToPath(path);
            }
            catch (SEHException)
            {
				throw new NativeException();
			}
        }

        /// <summary>
        /// The pointer is forwarded unchanged. Results, if any, are written through it.
        /// </summary>
        [DebuggerNonUserCode]
        public static void _getPotentialExportInfo(IntPtr expressionValuePtr)
        {
            try
            {
                d_getPotentialExportInfo(expressionValuePtr);
            }
            catch (SEHException)
            {
				throw new NativeException();
			}
        }

        /// <summary>
        /// Same shape as _getPotentialExportInfo, bound to a separate native function.
        /// </summary>
        [DebuggerNonUserCode]
        public static void _getPotentialInputsInfo(IntPtr expressionValuePtr)
        {
            try
            {
                d_getPotentialInputsInfo(expressionValuePtr);
            }
            catch (SEHException)
            {
				throw new NativeException();
			}
        }


        /// <summary>
        /// An instance call with only Ptr. The returned pointer is not freed here.
        /// </summary>
        [DebuggerNonUserCode]
        public IntPtr _getAllXFileInfos()
        {
            try
            {
                return d_getAllXFileInfos(Ptr);
            }
            catch (SEHException)
            {
				throw new NativeException();
			}
        }

        /// <summary>
        /// The last instance wrapper: it passes Ptr alone and hands back the raw result.
        /// </summary>
        [DebuggerNonUserCode]
        public IntPtr _exportDiagnostics()
        {
            try
            {
                return d_exportDiagnostics(Ptr);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }
        #endregion
    }
	#endregion
}
