/*
 * Builds the table of function pointers that native code uses to call back into this managed
 * assembly. Initialize first passes the caller's CallbackInfo to the Initialize method of each
 * listed class. It then takes each static managed method, wraps it in a delegate of the matching
 * private delegate type, keeps that delegate in a static field, and writes the pointer from
 * Marshal.GetFunctionPointerForDelegate into the CallbackInfo field of the same name. The delegate
 * types at the end fix each callback's native signature: argument order, string conventions, array
 * sizes, and which values come back through out parameters.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using PrilaNex.AppModel;

namespace PrilaNex.net
{
    /// <summary>
    /// There is no access modifier, so the class is internal to this assembly. Its only state is
    /// the set of delegate fields that Initialize writes, and its only entry point is Initialize.
    /// </summary>
    static class InteropHelper
    {
        /// <summary>
        /// Each field of this form is named after the CallbackInfo member it backs, with a leading
        /// underscore. It holds the delegate whose pointer was written there. Native code keeps
        /// only the raw pointer, and that pointer does not keep the delegate alive. These static
        /// fields are therefore the references that stop the garbage collector from reclaiming the
        /// thunk. Removing or nulling one would leave native code with a pointer it must not call.
        /// </summary>
        static XlAutoOpenDelegate _XlAddIn_XlAutoOpen;


        /// <summary>
        /// XlAutoClose is held here for the same reason as XlAutoOpen: Initialize reads the field
        /// only once, to get the pointer, and afterwards the field exists only to keep the delegate
        /// reachable.
        /// </summary>
        static XlAutoCloseDelegate _XlAddIn_XlAutoClose;

        static XlAutoRemoveDelegate _XlAddIn_XlAutoRemove;
        /// <summary>
        /// The four COM-style entry points below, from DllRegisterServer to DllCanUnloadNow, are
        /// bound to XlAddIn just like the Excel add-in callbacks. All of them return plain int
        /// values.
        /// </summary>
        static DllRegisterServerDelegate _XlAddIn_DllRegisterServer;
        static DllUnregisterServerDelegate _XlAddIn_DllUnregisterServer;
        static DllGetClassObjectDelegate _XlAddIn_DllGetClassObject;
        static DllCanUnloadNowDelegate _XlAddIn_DllCanUnloadNow;
        static SyncMacroDelegate _XlAddIn_SyncMacro;
        /// <summary>
        /// CalculationCanceled and CalculationEnded are grouped with the XlAddIn callbacks because
        /// their targets are XlAddIn methods. They take no arguments, so the pointer is a bare
        /// notification.
        /// </summary>
        static CalculationCanceledDelegate _XlAddIn_CalculationCanceled;

        static CalculationEndedDelegate _XlAddIn_CalculationEnded;

        /// <summary>
        /// GetAppIDispatch is the last XlAddIn callback. Its delegate returns an IntPtr that passes
        /// through the marshaler unchanged.
        /// </summary>
        static GetAppIDispatchDelegate _XlAddIn_GetAppIDispatch;



        /// <summary>
        /// Ribbon command fields begin here. Every one of them is bound to a static method of
        /// PrilaNexRibbon, and they are set together in Initialize after the XlAddIn group.
        /// </summary>
        static WriteDefinedNamesDelegate _PrilaNexRibbon_WriteDefinedNames;

        static ReadDefinedNamesDelegate _PrilaNexRibbon_ReadDefinedNames;

        static GetOpenFileNameDelegate _PrilaNexRibbon_GetOpenFileName;

        static ManageLibrariesDelegate _PrilaNexRibbon_ManageLibraries;

        static ShowConstantFormulasDelegate _PrilaNexRibbon_ShowConstantFormulas;

        static ShowFormulasWithUnsupportedFuncsDelegate _PrilaNexRibbon_ShowFormulasWithUnsupportedFuncs;

        static EditDefineFunctionDelegate _PrilaNexRibbon_EditDefineFunction;

        static ViewDefineFunctionDelegate _PrilaNexRibbon_ViewDefineFunction;

        static ExportDefineFunctionDelegate _PrilaNexRibbon_ExportDefineFunction;

        static ShowNamedVariablesDelegate _PrilaNexRibbon_ShowNamedVariables;

        static ShowPrecedentsAndDependentsDelegate _PrilaNexRibbon_ShowPrecedentsAndDependents;

        /// <summary>
        /// ShowErrorMessage is the only ribbon delegate here whose type declares an optional
        /// parameter. See the note on ShowErrorMessageDelegate for what that default does and does
        /// not affect.
        /// </summary>
        static ShowErrorMessageDelegate _PrilaNexRibbon_ShowErrorMessage;

        static CreateRunCellButtonDelegate _PrilaNexRibbon_CreateRunCellButton;

        static PublishDelegate _PrilaNexRibbon_Publish;


        /// <summary>
        /// CalculationHelper fields begin here and run down to the IsInIndicativeMode field. Two
        /// more CalculationHelper fields, AddIOSheet and WaitForInput, are declared further down,
        /// after the OverlayLayer group.
        /// </summary>
        static SaveSelectionAndScrollPositionDelegate _CalculationHelper_SaveSelectionAndScrollPosition;

        static RestoreSelectionAndScrollPositionDelegate _CalculationHelper_RestoreSelectionAndScrollPosition;

        static OpenWorkbookDelegate _CalculationHelper_OpenWorkbook;

        static SaveWorkbookDelegate _CalculationHelper_SaveWorkbook;

        static HideCellCommentDelegate _CalculationHelper_HideCellComment;

        static CalculateSingleCellDelegate _CalculationHelper_CalculateSingleCell;

        static ClearSingleCellDelegate _CalculationHelper_ClearSingleCell;

        static GetActiveBookUsedRangeDelegate _CalculationHelper_GetActiveBookUsedRange;

        static PopulateSingleNameDelegate _CalculationHelper_PopulateSingleName;

        static PopulateNamesDelegate _CalculationHelper_PopulateNames;

        static PopulateTablesDelegate _CalculationHelper_PopulateTables;

        static PopulateSingleSheetNameDelegate _CalculationHelper_PopulateSingleSheetName;

        static PopulateSheetNamesDelegate _CalculationHelper_PopulateSheetNames;

        static PopulateSheetDelegate _CalculationHelper_PopulateSheet;

        static CreateNonBlankRangesDelegate _CalculationHelper_CreateNonBlankRanges;

        static ClearContinueCellsDelegate _CalculationHelper_ClearContinueCells;

        static ResetFormulaDelegate _CalculationHelper_ResetFormula;

        static AddFormulaDelegate _CalculationHelper_AddFormula;

        /// <summary>
        /// StartCalculation's delegate has no return value. Its single out int carries the result
        /// back to native code.
        /// </summary>
        static StartCalculationDelegate _CalculationHelper_StartCalculation;

        static AddLogEntryDelegate _CalculationHelper_AddLogEntry;

        static CompleteCalculationDelegate _CalculationHelper_CompleteCalculation;

        static CloseDbConnectionsDelegate _CalculationHelper_CloseDbConnections;

        static CloseLogAfterCalculationDelegate _CalculationHelper_CloseLogAfterCalculation;

        static GetActiveWorkbookNameDelegate _CalculationHelper_GetActiveWorkbookName;

        static GetCellCommentDelegate _CalculationHelper_GetCellComment;

        static SetCellCommentDelegate _CalculationHelper_SetCellComment;

        static ClearCalculationLogDelegate _CalculationHelper_ClearCalculationLog;

        static ShowCalculationLogDelegate _CalculationHelper_ShowCalculationLog;

        static SetupCalculationCompleteDelegate _CalculationHelper_SetupCalculationComplete;

        static CheckAreaAndClearFilterDelegate _CalculationHelper_CheckAreaAndClearFilter;

        static RegionFormatsDelegate _CalculationHelper_RegionFormats;

        static RegionBordersDelegate _CalculationHelper_RegionBorders;

        static RegionTablesDelegate _CalculationHelper_RegionTables;

        static ExtendNumberFormatsDelegate _CalculationHelper_ExtendNumberFormats;

        static ClearRegionFormatDelegate _CalculationHelper_ClearRegionFormat;

        static IsEnableDiagnosticsDelegate _CalculationHelper_IsEnableDiagnostics;

        static CloneWorkbookDelegate _CalculationHelper_CloneWorkbook;

        static CloseWorkbookDelegate _CalculationHelper_CloseWorkbook;

        static GetValidBookNameDelegate _CalculationHelper_GetValidBookName;

        static SetFormulaNameDelegate _CalculationHelper_SetFormulaName;

        static SetFormulaDelegate _CalculationHelper_SetFormula;

        static SetStringValueDelegate _CalculationHelper_SetStringValue;

        static PopulatePivotTablesDelegate _CalculationHelper_PopulatePivotTables;

        static CopyActiveWorkbookDelegate _CalculationHelper_CopyActiveWorkbook;

        static SaveCleanedExportSheetsSrcBookDelegate _CalculationHelper_SaveCleanedExportSheetsSrcBook;

        /// <summary>
        /// GetDataFromExcelAddin and GetDataFromExcelBlockAddin have delegate types whose parameter
        /// lists match the DataFunctions GetDataFromExcel and GetDataFromExcelBlock delegates.
        /// Native code chooses between the CalculationHelper and DataFunctions versions only by
        /// which CallbackInfo pointer it calls.
        /// </summary>
        static GetDataFromExcelAddinDelegate _CalculationHelper_GetDataFromExcelAddin;

        static GetDataFromExcelBlockAddinDelegate _CalculationHelper_GetDataFromExcelBlockAddin;

        static IsInIndicativeModeDelegate _CalculationHelper_IsInIndicativeMode;


        /// <summary>
        /// DisplayHelper has a single callback. Its delegate takes raw pointers to the inputs and
        /// outputs plus a count.
        /// </summary>
        static GetCellCoordinatesDelegate _DisplayHelper_GetCellCoordinates;

        /// <summary>
        /// OverlayLayer callbacks begin here: mouse position, selection, scrolling and double-click
        /// notifications. All of them are bound to static methods of OverlayLayer.
        /// </summary>
        static GetMousePositionDelegate _OverlayLayer_GetMousePosition;

        static NotifyMouseSelectionDelegate _OverlayLayer_NotifyMouseSelection;

        static ScrollIntoViewDelegate _OverlayLayer_ScrollIntoView;

        static NotifyDoubleClickDelegate _OverlayLayer_NotifyDoubleClick;

        /// <summary>
        /// These two fields belong to CalculationHelper even though they sit after the OverlayLayer
        /// fields. Initialize also sets them right after the OverlayLayer pointers. The placement
        /// changes nothing, because each pointer is independent of the others.
        /// </summary>
        static AddIOSheetDelegate _CalculationHelper_AddIOSheet;

        static WaitForInputDelegate _CalculationHelper_WaitForInput;

        /// <summary>
        /// Logger has one callback. Its delegate takes an enum severity and a string, and returns
        /// nothing, so native code gets no report of logging failures through this signature.
        /// </summary>
        static LogMessageDelegate _Logger_LogMessage;


        /// <summary>
        /// DataFunctions fields begin here and run to the end of the field list. Initialize sets
        /// them last, in the same order as they are declared.
        /// </summary>
        static QueryHtmlFileDelegate _DataFunctions_QueryHtmlFile;

        static GetDataFromExcelDelegate _DataFunctions_GetDataFromExcel;

        static GetDataFromExcelBlockDelegate _DataFunctions_GetDataFromExcelBlock;

        static ExportSheetsDelegate _DataFunctions_ExportSheets;

        static ExportDiagnosticsDelegate _DataFunctions_ExportDiagnostics;

        static ExportRangeToExcelDelegate _DataFunctions_ExportRangeToExcel;

        static ExportToDbfDelegate _DataFunctions_ExportToDbf;

        static GetDataFromDbfDelegate _DataFunctions_GetDataFromDbf;

        static GetFormatToApplyDelegate _DataFunctions_GetFormatToApply;

        static OpenExcelPackageDelegate _DataFunctions_OpenExcelPackage;

        static CloseExcelPackageDelegate _DataFunctions_CloseExcelPackage;

        static GetConnectionTypeDelegate _DataFunctions_GetConnectionType;

        static QueryDatabaseDelegate _DataFunctions_QueryDatabase;

        static ExportToDatabaseDelegate _DataFunctions_ExportToDatabase;

        static GetSheetNamesDelegate _DataFunctions_GetSheetNames;

        static ExtractZipDelegate _DataFunctions_ExtractZip;

        static GenerateXmlDelegate _DataFunctions_GenerateXml;

        static QueryXmlFileDelegate _DataFunctions_QueryXmlFile;

        static QueryJsonFileDelegate _DataFunctions_QueryJsonFile;

        static GetDataFromEmailDelegate _DataFunctions_GetDataFromEmail;

        static ReplaceXmlValuesDelegate _DataFunctions_ReplaceXmlValues;

        static ExportToXmlDelegate _DataFunctions_ExportToXml;

        static XmlToStringDelegate _DataFunctions_XmlToString;

        static ExportToHtmlDelegate _DataFunctions_ExportToHtml;

        static DeleteRowsFromTableDelegate _DataFunctions_DeleteRowsFromTable;

        static SendEmailDelegate _DataFunctions_SendEmail;

        static DataFromPDFDelegate _DataFunctions_DataFromPDF;

        static CreateDirectoryForFilePathDelegate _DataFunctions_CreateDirectoryForFilePath;

        static ExpandParameterizedMessageDelegate _DataFunctions_ExpandParameterizedMessage;

        static DownloadFileOverHttpDelegate _DataFunctions_DownloadFileOverHttp;

        /// <summary>
        /// The Amazon S3 and Azure transfer pairs have matching delegate shapes. Each pair has a
        /// transfer callback with an out error message, length and status, and a listing callback
        /// that reports through raw pointers.
        /// </summary>
        static AmazonS3FileTransferDelegate _DataFunctions_AmazonS3FileTransfer;

        static AmazonS3GetAllFilesDelegate _DataFunctions_AmazonS3GetAllFiles;

        static AzureBlobTransferDelegate _DataFunctions_AzureBlobTransfer;

        static AzureStorageGetAllFilesDelegate _DataFunctions_AzureStorageGetAllFiles;

        static GetCurrentUserDelegate _DataFunctions_GetCurrentUser;

        /// <summary>
        /// HttpStart and HttpRequest are linked through an int session value: HttpStartDelegate
        /// passes sessionId out, and HttpRequestDelegate takes a sessionId in.
        /// </summary>
        static HttpStartDelegate _DataFunctions_HttpStart;

        static HttpRequestDelegate _DataFunctions_HttpRequest;

        static FtpTransferFilesDelegate _DataFunctions_FtpTransferFiles;

        static FtpListDirectoryDelegate _DataFunctions_FtpListDirectory;

        static GetMergedCellsActualDelegate _DataFunctions_GetMergedCellsActual;

        static GetStaticPathDelegate _DataFunctions_GetStaticPath;

        static HashTextDelegate _DataFunctions_HashText;

        static Base64ConvertDelegate _DataFunctions_Base64Convert;

        static UrlEncodeDelegate _DataFunctions_UrlEncode;

        static MarkdownToHtmlDelegate _DataFunctions_MarkdownToHtml;

        static UniqueIdentifierDelegate _DataFunctions_UniqueIdentifier;

        /// <summary>
        /// This is the last delegate field. Every field above is written exactly once per
        /// Initialize call and is never cleared in this class.
        /// </summary>
        static GetADUserInfoDelegate _DataFunctions_GetADUserInfo;


        /// <summary>
        /// Fills the callback pointer members of the caller's CallbackInfo, which is passed by ref
        /// so every write lands in the caller's variable. The method expects to run once per load.
        /// A second call creates new delegates and overwrites every field, so this class no longer
        /// keeps alive the delegates behind pointers handed out by an earlier call. There is no
        /// exception handling: if any call throws, the members after that point keep whatever value
        /// they already had, and the exception reaches the caller.
        /// </summary>
        public static void Initialize(ref CallbackInfo callbackInfo)
        {
            // Call initialization methods of all classes with exported methods.
            XlCall.Initialize(ref callbackInfo);
            // Each class is handed the same ref parameter as XlCall above it. Whatever one of them
            // writes into callbackInfo is visible to the classes called after it and to the caller
            // once Initialize returns.
            NativeException.Initialize(ref callbackInfo);
            // The calls run strictly in the order written. Any class that depends on a member
            // another class sets must come after that class in this list.
            CalculationHandler.Initialize(ref callbackInfo);
            FormulaRegions.Initialize(ref callbackInfo);
            FormulaSubTexts.Initialize(ref callbackInfo);
            SubGraph.Initialize(ref callbackInfo);
            DataFlowGraph.Initialize(ref callbackInfo);
            FuncDefWrapper.Initialize(ref callbackInfo);
            NamedVarsRegions.Initialize(ref callbackInfo);
            ProgressListener.Initialize(ref callbackInfo);
            DefFuncManager.Initialize(ref callbackInfo);
            FuncLibrary.Initialize(ref callbackInfo);
            DefFuncInfo.Initialize(ref callbackInfo);
            OverlayLayer.Initialize(ref callbackInfo);
            LicenseManager.Initialize(ref callbackInfo);
            DefFuncCalculationInfo.Initialize(ref callbackInfo);
            PrilaNexNative.Initialize(ref callbackInfo);
            ExportRegions.Initialize(ref callbackInfo);
            ExportFormats.Initialize(ref callbackInfo);
            TemplatePrintArray.Initialize(ref callbackInfo);
            // This is the last class-level Initialize call. All of these calls happen before this
            // method writes any pointer below. While they run, the pointer members set further
            // down still hold whatever the caller put in them.
            TemplateCellsArray.Initialize(ref callbackInfo);

            // Setup XLL callback exports.
            _XlAddIn_XlAutoOpen = new XlAutoOpenDelegate(XlAddIn.XlAutoOpen);
            // GetFunctionPointerForDelegate returns a native-callable entry bound to the delegate
            // instance in the field just assigned. That field assignment must stay, because the
            // pointer alone keeps nothing alive.
            callbackInfo.XlAddIn_XlAutoOpen = Marshal.GetFunctionPointerForDelegate(_XlAddIn_XlAutoOpen);


            // Every pair below follows the same pattern as XlAutoOpen: create the delegate, store
            // it in its field, then publish its pointer. The field must be assigned before its
            // pointer is taken, since the pointer is read from the field.
            _XlAddIn_XlAutoClose = new XlAutoCloseDelegate(XlAddIn.XlAutoClose);
            callbackInfo.XlAddIn_XlAutoClose = Marshal.GetFunctionPointerForDelegate(_XlAddIn_XlAutoClose);

            // XlAutoRemove, like XlAutoOpen and XlAutoClose, has a short return value. It reaches
            // the native caller unchanged.
            _XlAddIn_XlAutoRemove = new XlAutoRemoveDelegate(XlAddIn.XlAutoRemove);
            callbackInfo.XlAddIn_XlAutoRemove = Marshal.GetFunctionPointerForDelegate(_XlAddIn_XlAutoRemove);

            // DllRegisterServer, DllUnregisterServer, DllGetClassObject and DllCanUnloadNow all
            // return int. The marshaler passes those values straight back without translation.
            _XlAddIn_DllRegisterServer = new DllRegisterServerDelegate(XlAddIn.DllRegisterServer);
            callbackInfo.XlAddIn_DllRegisterServer = Marshal.GetFunctionPointerForDelegate(_XlAddIn_DllRegisterServer);

            _XlAddIn_DllUnregisterServer = new DllUnregisterServerDelegate(XlAddIn.DllUnregisterServer);
            callbackInfo.XlAddIn_DllUnregisterServer = Marshal.GetFunctionPointerForDelegate(_XlAddIn_DllUnregisterServer);

            // DllGetClassObject returns its object through an out IntPtr. The marshaler copies
            // that value back to native memory when the call returns.
            _XlAddIn_DllGetClassObject = new DllGetClassObjectDelegate(XlAddIn.DllGetClassObject);
            callbackInfo.XlAddIn_DllGetClassObject = Marshal.GetFunctionPointerForDelegate(_XlAddIn_DllGetClassObject);

            _XlAddIn_DllCanUnloadNow = new DllCanUnloadNowDelegate(XlAddIn.DllCanUnloadNow);
            callbackInfo.XlAddIn_DllCanUnloadNow = Marshal.GetFunctionPointerForDelegate(_XlAddIn_DllCanUnloadNow);

            // SyncMacro takes a single double by value. Nothing is converted on the way in.
            _XlAddIn_SyncMacro = new SyncMacroDelegate(XlAddIn.SyncMacro);
            callbackInfo.XlAddIn_SyncMacro = Marshal.GetFunctionPointerForDelegate(_XlAddIn_SyncMacro);

            // CalculationCanceled and the CalculationEnded pointer set next are parameterless void
            // callbacks. Native code learns nothing from calling them apart from the fact that the
            // call returned.
            _XlAddIn_CalculationCanceled = new CalculationCanceledDelegate(XlAddIn.CalculationCanceled);
            callbackInfo.XlAddIn_CalculationCanceled = Marshal.GetFunctionPointerForDelegate(_XlAddIn_CalculationCanceled);

            _XlAddIn_CalculationEnded = new CalculationEndedDelegate(XlAddIn.CalculationEnded);
            callbackInfo.XlAddIn_CalculationEnded = Marshal.GetFunctionPointerForDelegate(_XlAddIn_CalculationEnded);

            // GetAppIDispatch hands back a raw IntPtr. Any reference counting on the value it
            // returns is up to XlAddIn.GetAppIDispatch, because IntPtr passes through the
            // marshaler as is.
            _XlAddIn_GetAppIDispatch = new GetAppIDispatchDelegate(XlAddIn.GetAppIDispatch);
            callbackInfo.XlAddIn_GetAppIDispatch = Marshal.GetFunctionPointerForDelegate(_XlAddIn_GetAppIDispatch);

            // Setup ribbon callback exports.
            _PrilaNexRibbon_WriteDefinedNames = new WriteDefinedNamesDelegate(PrilaNexRibbon.WriteDefinedNames);
            // WriteDefinedNames and ReadDefinedNames both take a file name marshaled as a
            // null-terminated UTF-16 string. Only ReadDefinedNames returns an ErrorCode;
            // WriteDefinedNames returns nothing.
            callbackInfo.PrilaNexRibbon_WriteDefinedNames = Marshal.GetFunctionPointerForDelegate(_PrilaNexRibbon_WriteDefinedNames);

            _PrilaNexRibbon_ReadDefinedNames = new ReadDefinedNamesDelegate(PrilaNexRibbon.ReadDefinedNames);
            callbackInfo.PrilaNexRibbon_ReadDefinedNames = Marshal.GetFunctionPointerForDelegate(_PrilaNexRibbon_ReadDefinedNames);

            _PrilaNexRibbon_GetOpenFileName = new GetOpenFileNameDelegate(PrilaNexRibbon.GetOpenFileName);
            // GetOpenFileName returns an IntPtr along with an out count, so native code receives
            // raw memory and a length instead of a marshaled string.
            callbackInfo.PrilaNexRibbon_GetOpenFileName = Marshal.GetFunctionPointerForDelegate(_PrilaNexRibbon_GetOpenFileName);

            _PrilaNexRibbon_ManageLibraries = new ManageLibrariesDelegate(PrilaNexRibbon.ManageLibraries);
            callbackInfo.PrilaNexRibbon_ManageLibraries = Marshal.GetFunctionPointerForDelegate(_PrilaNexRibbon_ManageLibraries);

            // Most ribbon callbacks from here to Publish take no arguments.
            // ShowPrecedentsAndDependents and ShowErrorMessage are the exceptions.
            _PrilaNexRibbon_ShowConstantFormulas = new ShowConstantFormulasDelegate(PrilaNexRibbon.ShowConstantFormulas);
            callbackInfo.PrilaNexRibbon_ShowConstantFormulas = Marshal.GetFunctionPointerForDelegate(_PrilaNexRibbon_ShowConstantFormulas);

            _PrilaNexRibbon_ShowFormulasWithUnsupportedFuncs = new ShowFormulasWithUnsupportedFuncsDelegate(PrilaNexRibbon.ShowFormulasWithUnsupportedFuncs);
            callbackInfo.PrilaNexRibbon_ShowFormulasWithUnsupportedFuncs = Marshal.GetFunctionPointerForDelegate(_PrilaNexRibbon_ShowFormulasWithUnsupportedFuncs);

            _PrilaNexRibbon_EditDefineFunction = new EditDefineFunctionDelegate(PrilaNexRibbon.EditDefineFunction);
            callbackInfo.PrilaNexRibbon_EditDefineFunction = Marshal.GetFunctionPointerForDelegate(_PrilaNexRibbon_EditDefineFunction);

            _PrilaNexRibbon_ViewDefineFunction = new ViewDefineFunctionDelegate(PrilaNexRibbon.ViewDefineFunction);
            callbackInfo.PrilaNexRibbon_ViewDefineFunction = Marshal.GetFunctionPointerForDelegate(_PrilaNexRibbon_ViewDefineFunction);

            _PrilaNexRibbon_ExportDefineFunction = new ExportDefineFunctionDelegate(PrilaNexRibbon.ExportDefineFunction);
            callbackInfo.PrilaNexRibbon_ExportDefineFunction = Marshal.GetFunctionPointerForDelegate(_PrilaNexRibbon_ExportDefineFunction);

            _PrilaNexRibbon_ShowNamedVariables = new ShowNamedVariablesDelegate(PrilaNexRibbon.ShowNamedVariables);
            callbackInfo.PrilaNexRibbon_ShowNamedVariables = Marshal.GetFunctionPointerForDelegate(_PrilaNexRibbon_ShowNamedVariables);

            _PrilaNexRibbon_ShowPrecedentsAndDependents = new ShowPrecedentsAndDependentsDelegate(PrilaNexRibbon.ShowPrecedentsAndDependents);
            callbackInfo.PrilaNexRibbon_ShowPrecedentsAndDependents = Marshal.GetFunctionPointerForDelegate(_PrilaNexRibbon_ShowPrecedentsAndDependents);

            _PrilaNexRibbon_ShowErrorMessage = new ShowErrorMessageDelegate(PrilaNexRibbon.ShowErrorMessage);
            // ShowErrorMessage is bound to a delegate type with an optional msg parameter. Native
            // callers still pass both arguments, because the default exists only for managed call
            // sites.
            callbackInfo.PrilaNexRibbon_ShowErrorMessage = Marshal.GetFunctionPointerForDelegate(_PrilaNexRibbon_ShowErrorMessage);

            _PrilaNexRibbon_CreateRunCellButton = new CreateRunCellButtonDelegate(PrilaNexRibbon.CreateRunCellButton);
            callbackInfo.PrilaNexRibbon_CreateRunCellButton = Marshal.GetFunctionPointerForDelegate(_PrilaNexRibbon_CreateRunCellButton);

            _PrilaNexRibbon_Publish = new PublishDelegate(PrilaNexRibbon.Publish);
            callbackInfo.PrilaNexRibbon_Publish = Marshal.GetFunctionPointerForDelegate(_PrilaNexRibbon_Publish);

            // Setup CalculationHelper callback exports.
            _CalculationHelper_SaveSelectionAndScrollPosition = new SaveSelectionAndScrollPositionDelegate(CalculationHelper.SaveSelectionAndScrollPosition);
            // SaveSelectionAndScrollPosition and RestoreSelectionAndScrollPosition are both
            // parameterless void callbacks. Any pairing between them is kept by their callers, not
            // by anything in this class.
            callbackInfo.CalculationHelper_SaveSelectionAndScrollPosition = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_SaveSelectionAndScrollPosition);

            _CalculationHelper_RestoreSelectionAndScrollPosition = new RestoreSelectionAndScrollPositionDelegate(CalculationHelper.RestoreSelectionAndScrollPosition);
            callbackInfo.CalculationHelper_RestoreSelectionAndScrollPosition = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_RestoreSelectionAndScrollPosition);

            _CalculationHelper_OpenWorkbook = new OpenWorkbookDelegate(CalculationHelper.OpenWorkbook);
            // OpenWorkbook and SaveWorkbook each take a path marshaled as LPWStr, a
            // null-terminated UTF-16 string, and return an ErrorCode.
            callbackInfo.CalculationHelper_OpenWorkbook = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_OpenWorkbook);

            _CalculationHelper_SaveWorkbook = new SaveWorkbookDelegate(CalculationHelper.SaveWorkbook);
            callbackInfo.CalculationHelper_SaveWorkbook = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_SaveWorkbook);

            _CalculationHelper_HideCellComment = new HideCellCommentDelegate(CalculationHelper.HideCellComment);
            callbackInfo.CalculationHelper_HideCellComment = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_HideCellComment);

            _CalculationHelper_CalculateSingleCell = new CalculateSingleCellDelegate(CalculationHelper.CalculateSingleCell);
            callbackInfo.CalculationHelper_CalculateSingleCell = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_CalculateSingleCell);

            _CalculationHelper_ClearSingleCell = new ClearSingleCellDelegate(CalculationHelper.ClearSingleCell);
            callbackInfo.CalculationHelper_ClearSingleCell = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_ClearSingleCell);

            _CalculationHelper_GetActiveBookUsedRange = new GetActiveBookUsedRangeDelegate(CalculationHelper.GetActiveBookUsedRange);
            // GetActiveBookUsedRange returns its two bounds through out ints. Native code reads
            // lastRow and lastCol after the call, alongside the ErrorCode.
            callbackInfo.CalculationHelper_GetActiveBookUsedRange = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_GetActiveBookUsedRange);

            _CalculationHelper_PopulateSingleName = new PopulateSingleNameDelegate(CalculationHelper.PopulateSingleName);
            callbackInfo.CalculationHelper_PopulateSingleName = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_PopulateSingleName);

            _CalculationHelper_PopulateNames = new PopulateNamesDelegate(CalculationHelper.PopulateNames);
            callbackInfo.CalculationHelper_PopulateNames = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_PopulateNames);

            _CalculationHelper_PopulateTables = new PopulateTablesDelegate(CalculationHelper.PopulateTables);
            callbackInfo.CalculationHelper_PopulateTables = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_PopulateTables);

            _CalculationHelper_PopulateSingleSheetName = new PopulateSingleSheetNameDelegate(CalculationHelper.PopulateSingleSheetName);
            callbackInfo.CalculationHelper_PopulateSingleSheetName = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_PopulateSingleSheetName);

            _CalculationHelper_PopulateSheetNames = new PopulateSheetNamesDelegate(CalculationHelper.PopulateSheetNames);
            callbackInfo.CalculationHelper_PopulateSheetNames = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_PopulateSheetNames);

            _CalculationHelper_PopulateSheet = new PopulateSheetDelegate(CalculationHelper.PopulateSheet);
            // PopulateSheet takes its bounds in the order startRow, endRow, startCol, endCol. That
            // is not the order used by the RegionFormats and RegionBorders callbacks.
            callbackInfo.CalculationHelper_PopulateSheet = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_PopulateSheet);

            _CalculationHelper_CreateNonBlankRanges = new CreateNonBlankRangesDelegate(CalculationHelper.CreateNonBlankRanges);
            callbackInfo.CalculationHelper_CreateNonBlankRanges = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_CreateNonBlankRanges);

            _CalculationHelper_ClearContinueCells = new ClearContinueCellsDelegate(CalculationHelper.ClearContinueCells);
            callbackInfo.CalculationHelper_ClearContinueCells = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_ClearContinueCells);

            _CalculationHelper_ResetFormula = new ResetFormulaDelegate(CalculationHelper.ResetFormula);
            callbackInfo.CalculationHelper_ResetFormula = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_ResetFormula);

            _CalculationHelper_AddFormula = new AddFormulaDelegate(CalculationHelper.AddFormula);
            callbackInfo.CalculationHelper_AddFormula = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_AddFormula);

            _CalculationHelper_StartCalculation = new StartCalculationDelegate(CalculationHelper.StartCalculation);
            // StartCalculation returns nothing. Its out continueCalculation int is the only value
            // that comes back.
            callbackInfo.CalculationHelper_StartCalculation = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_StartCalculation);

            _CalculationHelper_AddLogEntry = new AddLogEntryDelegate(CalculationHelper.AddLogEntry);
            callbackInfo.CalculationHelper_AddLogEntry = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_AddLogEntry);

            _CalculationHelper_CompleteCalculation = new CompleteCalculationDelegate(CalculationHelper.CompleteCalculation);
            // CompleteCalculation takes no arguments and returns an ErrorCode.
            callbackInfo.CalculationHelper_CompleteCalculation = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_CompleteCalculation);

            _CalculationHelper_CloseDbConnections = new CloseDbConnectionsDelegate(CalculationHelper.CloseDbConnections);
            // CloseDbConnections receives an OverallRunStatus enum by value, as its underlying
            // integer. Native code must use the same numeric values the enum defines.
            callbackInfo.CalculationHelper_CloseDbConnections = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_CloseDbConnections);

            _CalculationHelper_CloseLogAfterCalculation = new CloseLogAfterCalculationDelegate(CalculationHelper.CloseLogAfterCalculation);
            callbackInfo.CalculationHelper_CloseLogAfterCalculation = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_CloseLogAfterCalculation);

            _CalculationHelper_GetActiveWorkbookName = new GetActiveWorkbookNameDelegate(CalculationHelper.GetActiveWorkbookName);
            callbackInfo.CalculationHelper_GetActiveWorkbookName = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_GetActiveWorkbookName);

            _CalculationHelper_GetCellComment = new GetCellCommentDelegate(CalculationHelper.GetCellComment);
            // GetCellComment returns its text as an IntPtr plus an out count. SetCellComment, set
            // next, takes the comment as a marshaled string instead.
            callbackInfo.CalculationHelper_GetCellComment = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_GetCellComment);

            _CalculationHelper_SetCellComment = new SetCellCommentDelegate(CalculationHelper.SetCellComment);
            callbackInfo.CalculationHelper_SetCellComment = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_SetCellComment);

            _CalculationHelper_ClearCalculationLog = new ClearCalculationLogDelegate(CalculationHelper.ClearCalculationLog);
            callbackInfo.CalculationHelper_ClearCalculationLog = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_ClearCalculationLog);

            _CalculationHelper_ShowCalculationLog = new ShowCalculationLogDelegate(CalculationHelper.ShowCalculationLog);
            callbackInfo.CalculationHelper_ShowCalculationLog = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_ShowCalculationLog);

            _CalculationHelper_SetupCalculationComplete = new SetupCalculationCompleteDelegate(CalculationHelper.SetupCalculationComplete);
            callbackInfo.CalculationHelper_SetupCalculationComplete = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_SetupCalculationComplete);

            _CalculationHelper_CheckAreaAndClearFilter = new CheckAreaAndClearFilterDelegate(CalculationHelper.CheckAreaAndClearFilter);
            callbackInfo.CalculationHelper_CheckAreaAndClearFilter = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_CheckAreaAndClearFilter);

            _CalculationHelper_RegionFormats = new RegionFormatsDelegate(CalculationHelper.RegionFormats);
            // RegionFormats, RegionBorders and RegionTables each end with a formulaAddress string.
            // They differ in the parameters in between: RegionFormats adds a conditionPtr, and
            // RegionTables takes an Area plus int flags.
            callbackInfo.CalculationHelper_RegionFormats = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_RegionFormats);

            _CalculationHelper_RegionBorders = new RegionBordersDelegate(CalculationHelper.RegionBorders);
            callbackInfo.CalculationHelper_RegionBorders = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_RegionBorders);

            _CalculationHelper_RegionTables = new RegionTablesDelegate(CalculationHelper.RegionTables);
            callbackInfo.CalculationHelper_RegionTables = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_RegionTables);

            _CalculationHelper_ExtendNumberFormats = new ExtendNumberFormatsDelegate(CalculationHelper.ExtendNumberFormats);
            callbackInfo.CalculationHelper_ExtendNumberFormats = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_ExtendNumberFormats);

            _CalculationHelper_ClearRegionFormat = new ClearRegionFormatDelegate(CalculationHelper.ClearRegionFormat);
            callbackInfo.CalculationHelper_ClearRegionFormat = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_ClearRegionFormat);

            _CalculationHelper_IsEnableDiagnostics = new IsEnableDiagnosticsDelegate(CalculationHelper.IsEnableDiagnostics);
            // IsEnableDiagnostics reports its answer through an out int check, separately from the
            // ErrorCode it returns.
            callbackInfo.CalculationHelper_IsEnableDiagnostics = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_IsEnableDiagnostics);

            _CalculationHelper_CloneWorkbook = new CloneWorkbookDelegate(CalculationHelper.CloneWorkbook);
            callbackInfo.CalculationHelper_CloneWorkbook = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_CloneWorkbook);

            _CalculationHelper_CloseWorkbook = new CloseWorkbookDelegate(CalculationHelper.CloseWorkbook);
            callbackInfo.CalculationHelper_CloseWorkbook = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_CloseWorkbook);

            _CalculationHelper_GetValidBookName = new GetValidBookNameDelegate(CalculationHelper.GetValidBookName);
            // GetValidBookName passes its result out as an IntPtr and count. The input name goes
            // in through StringMarshaler.
            callbackInfo.CalculationHelper_GetValidBookName = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_GetValidBookName);

            _CalculationHelper_SetFormulaName = new SetFormulaNameDelegate(CalculationHelper.SetFormulaName);
            callbackInfo.CalculationHelper_SetFormulaName = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_SetFormulaName);

            _CalculationHelper_SetFormula = new SetFormulaDelegate(CalculationHelper.SetFormula);
            callbackInfo.CalculationHelper_SetFormula = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_SetFormula);

            _CalculationHelper_SetStringValue = new SetStringValueDelegate(CalculationHelper.SetStringValue);
            callbackInfo.CalculationHelper_SetStringValue = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_SetStringValue);

            _CalculationHelper_PopulatePivotTables = new PopulatePivotTablesDelegate(CalculationHelper.PopulatePivotTables);
            callbackInfo.CalculationHelper_PopulatePivotTables = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_PopulatePivotTables);

            _CalculationHelper_CopyActiveWorkbook = new CopyActiveWorkbookDelegate(CalculationHelper.CopyActiveWorkbook);
            callbackInfo.CalculationHelper_CopyActiveWorkbook = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_CopyActiveWorkbook);

            _CalculationHelper_SaveCleanedExportSheetsSrcBook = new SaveCleanedExportSheetsSrcBookDelegate(CalculationHelper.SaveCleanedExportSheetsSrcBook);
            // SaveCleanedExportSheetsSrcBook takes an LPWStr path. It returns an error message
            // pointer and count through out parameters named errorMsgOut and countOut.
            callbackInfo.CalculationHelper_SaveCleanedExportSheetsSrcBook = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_SaveCleanedExportSheetsSrcBook);

            _CalculationHelper_GetDataFromExcelAddin = new GetDataFromExcelAddinDelegate(CalculationHelper.GetDataFromExcelAddin);
            callbackInfo.CalculationHelper_GetDataFromExcelAddin = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_GetDataFromExcelAddin);

            _CalculationHelper_GetDataFromExcelBlockAddin = new GetDataFromExcelBlockAddinDelegate(CalculationHelper.GetDataFromExcelBlockAddin);
            callbackInfo.CalculationHelper_GetDataFromExcelBlockAddin = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_GetDataFromExcelBlockAddin);

            _CalculationHelper_IsInIndicativeMode = new IsInIndicativeModeDelegate(CalculationHelper.IsInIndicativeMode);
            // IsInIndicativeMode returns a plain int rather than an ErrorCode, so native code
            // receives the value with no separate status.
            callbackInfo.CalculationHelper_IsInIndicativeMode = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_IsInIndicativeMode);

            // Setup DisplayHelper callback exports.
            _DisplayHelper_GetCellCoordinates = new GetCellCoordinatesDelegate(DisplayHelper.GetCellCoordinates);
            // GetCellCoordinates reads from and writes to native memory through two IntPtr
            // arguments. Count is passed in so the callee knows how many entries those pointers
            // cover.
            callbackInfo.DisplayHelper_GetCellCoordinates = Marshal.GetFunctionPointerForDelegate(_DisplayHelper_GetCellCoordinates);


            // Setup OverlayLayer callback exports.
            _OverlayLayer_GetMousePosition = new GetMousePositionDelegate(OverlayLayer.GetMousePosition);
            // GetMousePosition returns its result only through four out ints: row, col, rowPixel
            // and colPixel.
            callbackInfo.OverlayLayer_GetMousePosition = Marshal.GetFunctionPointerForDelegate(_OverlayLayer_GetMousePosition);

            _OverlayLayer_NotifyMouseSelection = new NotifyMouseSelectionDelegate(OverlayLayer.NotifyMouseSelection);
            // NotifyMouseSelection takes an Area by value and a done flag as an int.
            callbackInfo.OverlayLayer_NotifyMouseSelection = Marshal.GetFunctionPointerForDelegate(_OverlayLayer_NotifyMouseSelection);

            _OverlayLayer_ScrollIntoView = new ScrollIntoViewDelegate(OverlayLayer.ScrollIntoView);
            callbackInfo.OverlayLayer_ScrollIntoView = Marshal.GetFunctionPointerForDelegate(_OverlayLayer_ScrollIntoView);

            _OverlayLayer_NotifyDoubleClick = new NotifyDoubleClickDelegate(OverlayLayer.NotifyDoubleClick);
            callbackInfo.OverlayLayer_NotifyDoubleClick = Marshal.GetFunctionPointerForDelegate(_OverlayLayer_NotifyDoubleClick);

            _CalculationHelper_AddIOSheet = new AddIOSheetDelegate(CalculationHelper.AddIOSheet);
            // AddIOSheet and WaitForInput belong to CalculationHelper but are published here. The
            // position has no effect on which pointer goes where, because each CallbackInfo member
            // is named explicitly.
            callbackInfo.CalculationHelper_AddIOSheet = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_AddIOSheet);

            _CalculationHelper_WaitForInput = new WaitForInputDelegate(CalculationHelper.WaitForInput);
            callbackInfo.CalculationHelper_WaitForInput = Marshal.GetFunctionPointerForDelegate(_CalculationHelper_WaitForInput);

            // Setup Logger callback exports.
            _Logger_LogMessage = new LogMessageDelegate(Logger.LogMessage);
            // Logger.LogMessage receives a LogSeverity enum by value and a message through
            // StringMarshaler.
            callbackInfo.Logger_LogMessage = Marshal.GetFunctionPointerForDelegate(_Logger_LogMessage);


            // Setup DataFunctions callback exports.
            _DataFunctions_QueryHtmlFile = new QueryHtmlFileDelegate(DataFunctions.QueryHtmlFile);
            // The DataFunctions pointers follow. Most of them take an argsPtr first and report
            // through resultPtr, or through out error message, length and status values.
            callbackInfo.DataFunctions_QueryHtmlFile = Marshal.GetFunctionPointerForDelegate(_DataFunctions_QueryHtmlFile);

            _DataFunctions_GetDataFromExcel = new GetDataFromExcelDelegate(DataFunctions.GetDataFromExcel);
            // GetDataFromExcel and GetDataFromExcelBlock have the same delegate shapes as the
            // CalculationHelper Addin variants published earlier, but they point at DataFunctions
            // methods.
            callbackInfo.DataFunctions_GetDataFromExcel = Marshal.GetFunctionPointerForDelegate(_DataFunctions_GetDataFromExcel);

            _DataFunctions_GetDataFromExcelBlock = new GetDataFromExcelBlockDelegate(DataFunctions.GetDataFromExcelBlock);
            callbackInfo.DataFunctions_GetDataFromExcelBlock = Marshal.GetFunctionPointerForDelegate(_DataFunctions_GetDataFromExcelBlock);

            _DataFunctions_ExportSheets = new ExportSheetsDelegate(DataFunctions.ExportSheets);
            callbackInfo.DataFunctions_ExportSheets = Marshal.GetFunctionPointerForDelegate(_DataFunctions_ExportSheets);

            _DataFunctions_ExportDiagnostics = new ExportDiagnosticsDelegate(DataFunctions.ExportDiagnostics);
            callbackInfo.DataFunctions_ExportDiagnostics = Marshal.GetFunctionPointerForDelegate(_DataFunctions_ExportDiagnostics);

            _DataFunctions_ExportRangeToExcel = new ExportRangeToExcelDelegate(DataFunctions.ExportRangeToExcel);
            callbackInfo.DataFunctions_ExportRangeToExcel = Marshal.GetFunctionPointerForDelegate(_DataFunctions_ExportRangeToExcel);

            _DataFunctions_ExportToDbf = new ExportToDbfDelegate(DataFunctions.ExportToDbf);
            callbackInfo.DataFunctions_ExportToDbf = Marshal.GetFunctionPointerForDelegate(_DataFunctions_ExportToDbf);

            _DataFunctions_GetDataFromDbf = new GetDataFromDbfDelegate(DataFunctions.GetDataFromDbf);
            callbackInfo.DataFunctions_GetDataFromDbf = Marshal.GetFunctionPointerForDelegate(_DataFunctions_GetDataFromDbf);

            _DataFunctions_GetFormatToApply = new GetFormatToApplyDelegate(DataFunctions.GetFormatToApply);
            callbackInfo.DataFunctions_GetFormatToApply = Marshal.GetFunctionPointerForDelegate(_DataFunctions_GetFormatToApply);

            _DataFunctions_OpenExcelPackage = new OpenExcelPackageDelegate(DataFunctions.OpenExcelPackage);
            // OpenExcelPackage returns an IntPtr through its out packagePtr. CloseExcelPackage,
            // set next, takes an IntPtr packagePtr in.
            callbackInfo.DataFunctions_OpenExcelPackage = Marshal.GetFunctionPointerForDelegate(_DataFunctions_OpenExcelPackage);

            _DataFunctions_CloseExcelPackage = new CloseExcelPackageDelegate(DataFunctions.CloseExcelPackage);
            callbackInfo.DataFunctions_CloseExcelPackage = Marshal.GetFunctionPointerForDelegate(_DataFunctions_CloseExcelPackage);

            _DataFunctions_GetConnectionType = new GetConnectionTypeDelegate(DataFunctions.GetConnectionType);
            callbackInfo.DataFunctions_GetConnectionType = Marshal.GetFunctionPointerForDelegate(_DataFunctions_GetConnectionType);

            _DataFunctions_QueryDatabase = new QueryDatabaseDelegate(DataFunctions.QueryDatabase);
            // QueryDatabase and ExportToDatabase take their connection and query strings through
            // StringMarshaler. Their error text comes back through out pointer and length, with no
            // out status code.
            callbackInfo.DataFunctions_QueryDatabase = Marshal.GetFunctionPointerForDelegate(_DataFunctions_QueryDatabase);

            _DataFunctions_ExportToDatabase = new ExportToDatabaseDelegate(DataFunctions.ExportToDatabase);
            callbackInfo.DataFunctions_ExportToDatabase = Marshal.GetFunctionPointerForDelegate(_DataFunctions_ExportToDatabase);

            _DataFunctions_GetSheetNames = new GetSheetNamesDelegate(DataFunctions.GetSheetNames);
            callbackInfo.DataFunctions_GetSheetNames = Marshal.GetFunctionPointerForDelegate(_DataFunctions_GetSheetNames);

            _DataFunctions_ExtractZip = new ExtractZipDelegate(DataFunctions.ExtractZip);
            callbackInfo.DataFunctions_ExtractZip = Marshal.GetFunctionPointerForDelegate(_DataFunctions_ExtractZip);

            _DataFunctions_GenerateXml = new GenerateXmlDelegate(DataFunctions.GenerateXml);
            callbackInfo.DataFunctions_GenerateXml = Marshal.GetFunctionPointerForDelegate(_DataFunctions_GenerateXml);

            _DataFunctions_QueryXmlFile = new QueryXmlFileDelegate(DataFunctions.QueryXmlFile);
            callbackInfo.DataFunctions_QueryXmlFile = Marshal.GetFunctionPointerForDelegate(_DataFunctions_QueryXmlFile);

            _DataFunctions_QueryJsonFile = new QueryJsonFileDelegate(DataFunctions.QueryJsonFile);
            callbackInfo.DataFunctions_QueryJsonFile = Marshal.GetFunctionPointerForDelegate(_DataFunctions_QueryJsonFile);

            _DataFunctions_GetDataFromEmail = new GetDataFromEmailDelegate(DataFunctions.GetDataFromEmail);
            callbackInfo.DataFunctions_GetDataFromEmail = Marshal.GetFunctionPointerForDelegate(_DataFunctions_GetDataFromEmail);

            _DataFunctions_ReplaceXmlValues = new ReplaceXmlValuesDelegate(DataFunctions.ReplaceXmlValues);
            callbackInfo.DataFunctions_ReplaceXmlValues = Marshal.GetFunctionPointerForDelegate(_DataFunctions_ReplaceXmlValues);

            _DataFunctions_ExportToXml = new ExportToXmlDelegate(DataFunctions.ExportToXml);
            callbackInfo.DataFunctions_ExportToXml = Marshal.GetFunctionPointerForDelegate(_DataFunctions_ExportToXml);

            _DataFunctions_XmlToString = new XmlToStringDelegate(DataFunctions.XmlToString);
            callbackInfo.DataFunctions_XmlToString = Marshal.GetFunctionPointerForDelegate(_DataFunctions_XmlToString);

            _DataFunctions_ExportToHtml = new ExportToHtmlDelegate(DataFunctions.ExportToHtml);
            callbackInfo.DataFunctions_ExportToHtml = Marshal.GetFunctionPointerForDelegate(_DataFunctions_ExportToHtml);

            _DataFunctions_DeleteRowsFromTable = new DeleteRowsFromTableDelegate(DataFunctions.DeleteRowsFromTable);
            callbackInfo.DataFunctions_DeleteRowsFromTable = Marshal.GetFunctionPointerForDelegate(_DataFunctions_DeleteRowsFromTable);

            _DataFunctions_SendEmail = new SendEmailDelegate(DataFunctions.SendEmail);
            // SendEmail is the DataFunctions callback whose string parameters are all plain LPWStr
            // rather than StringMarshaler.
            callbackInfo.DataFunctions_SendEmail = Marshal.GetFunctionPointerForDelegate(_DataFunctions_SendEmail);

            _DataFunctions_DataFromPDF = new DataFromPDFDelegate(DataFunctions.DataFromPDF);
            callbackInfo.DataFunctions_DataFromPDF = Marshal.GetFunctionPointerForDelegate(_DataFunctions_DataFromPDF);
            _DataFunctions_CreateDirectoryForFilePath = new CreateDirectoryForFilePathDelegate(DataFunctions.CreateDirectoryForFilePath);
            callbackInfo.DataFunctions_CreateDirectoryForFilePath = Marshal.GetFunctionPointerForDelegate(_DataFunctions_CreateDirectoryForFilePath);

            _DataFunctions_ExpandParameterizedMessage = new ExpandParameterizedMessageDelegate(DataFunctions.ExpandParameterizedMessage);
            // ExpandParameterizedMessage returns an IntPtr with an out length, the same
            // pointer-plus-length form used by CreateDirectoryForFilePath above it.
            callbackInfo.DataFunctions_ExpandParameterizedMessage = Marshal.GetFunctionPointerForDelegate(_DataFunctions_ExpandParameterizedMessage);

            _DataFunctions_DownloadFileOverHttp = new DownloadFileOverHttpDelegate(DataFunctions.DownloadFileOverHttp);
            callbackInfo.DataFunctions_DownloadFileOverHttp = Marshal.GetFunctionPointerForDelegate(_DataFunctions_DownloadFileOverHttp);

            _DataFunctions_AmazonS3FileTransfer = new AmazonS3FileTransferDelegate(DataFunctions.AmazonS3FileTransfer);
            callbackInfo.DataFunctions_AmazonS3FileTransfer = Marshal.GetFunctionPointerForDelegate(_DataFunctions_AmazonS3FileTransfer);

            _DataFunctions_AmazonS3GetAllFiles = new AmazonS3GetAllFilesDelegate(DataFunctions.AmazonS3GetAllFiles);
            callbackInfo.DataFunctions_AmazonS3GetAllFiles = Marshal.GetFunctionPointerForDelegate(_DataFunctions_AmazonS3GetAllFiles);

            _DataFunctions_AzureBlobTransfer = new AzureBlobTransferDelegate(DataFunctions.AzureBlobTransfer);
            callbackInfo.DataFunctions_AzureBlobTransfer = Marshal.GetFunctionPointerForDelegate(_DataFunctions_AzureBlobTransfer);

            _DataFunctions_AzureStorageGetAllFiles = new AzureStorageGetAllFilesDelegate(DataFunctions.AzureStorageGetAllFiles);
            callbackInfo.DataFunctions_AzureStorageGetAllFiles = Marshal.GetFunctionPointerForDelegate(_DataFunctions_AzureStorageGetAllFiles);

            _DataFunctions_GetCurrentUser = new GetCurrentUserDelegate(DataFunctions.GetCurrentUser);
            callbackInfo.DataFunctions_GetCurrentUser = Marshal.GetFunctionPointerForDelegate(_DataFunctions_GetCurrentUser);

            _DataFunctions_HttpStart = new HttpStartDelegate(DataFunctions.HttpStart);
            // HttpStart and HttpRequest are published one after the other. HttpRequest's sessionId
            // parameter has the same int type that HttpStart writes out.
            callbackInfo.DataFunctions_HttpStart = Marshal.GetFunctionPointerForDelegate(_DataFunctions_HttpStart);

            _DataFunctions_HttpRequest = new HttpRequestDelegate(DataFunctions.HttpRequest);
            callbackInfo.DataFunctions_HttpRequest = Marshal.GetFunctionPointerForDelegate(_DataFunctions_HttpRequest);

            _DataFunctions_FtpTransferFiles = new FtpTransferFilesDelegate(DataFunctions.FtpTransferFiles);
            callbackInfo.DataFunctions_FtpTransferFiles = Marshal.GetFunctionPointerForDelegate(_DataFunctions_FtpTransferFiles);

            _DataFunctions_FtpListDirectory = new FtpListDirectoryDelegate(DataFunctions.FtpListDirectory);
            callbackInfo.DataFunctions_FtpListDirectory = Marshal.GetFunctionPointerForDelegate(_DataFunctions_FtpListDirectory);

            _DataFunctions_GetMergedCellsActual = new GetMergedCellsActualDelegate(DataFunctions.GetMergedCellsActual);
            callbackInfo.DataFunctions_GetMergedCellsActual = Marshal.GetFunctionPointerForDelegate(_DataFunctions_GetMergedCellsActual);

            _DataFunctions_GetStaticPath = new GetStaticPathDelegate(DataFunctions.GetStaticPath);
            // GetStaticPath returns nothing. Every outcome, including the path, error text and
            // status, reaches native code through out parameters.
            callbackInfo.DataFunctions_GetStaticPath = Marshal.GetFunctionPointerForDelegate(_DataFunctions_GetStaticPath);

            _DataFunctions_HashText = new HashTextDelegate(DataFunctions.HashText);
            callbackInfo.DataFunctions_HashText = Marshal.GetFunctionPointerForDelegate(_DataFunctions_HashText);

            _DataFunctions_Base64Convert = new Base64ConvertDelegate(DataFunctions.Base64Convert);
            callbackInfo.DataFunctions_Base64Convert = Marshal.GetFunctionPointerForDelegate(_DataFunctions_Base64Convert);

            _DataFunctions_UrlEncode = new UrlEncodeDelegate(DataFunctions.UrlEncode);
            callbackInfo.DataFunctions_UrlEncode = Marshal.GetFunctionPointerForDelegate(_DataFunctions_UrlEncode);

            _DataFunctions_MarkdownToHtml = new MarkdownToHtmlDelegate(DataFunctions.MarkdownToHtml);
            callbackInfo.DataFunctions_MarkdownToHtml = Marshal.GetFunctionPointerForDelegate(_DataFunctions_MarkdownToHtml);

            _DataFunctions_UniqueIdentifier = new UniqueIdentifierDelegate(DataFunctions.UniqueIdentifier);
            callbackInfo.DataFunctions_UniqueIdentifier = Marshal.GetFunctionPointerForDelegate(_DataFunctions_UniqueIdentifier);

            _DataFunctions_GetADUserInfo = new GetADUserInfoDelegate(DataFunctions.GetADUserInfo);
            // This is the last pointer written. After this line every delegate field is set and
            // every matching CallbackInfo member holds a live pointer.
            callbackInfo.DataFunctions_GetADUserInfo = Marshal.GetFunctionPointerForDelegate(_DataFunctions_GetADUserInfo);
        }

        /// <summary>
        /// None of these delegate types carries UnmanagedFunctionPointerAttribute, so their
        /// pointers use the runtime's default platform calling convention for delegates, and native
        /// declarations must match it. Here the formula arrives through StringMarshaler, whose
        /// conversion rules live in that class. Height, width, row and col are ints copied as is,
        /// and the ErrorCode is returned as its underlying integer.
        /// </summary>
        delegate ErrorCode AddFormulaDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string formula, int height, int width, int row, int col);

        /// <summary>
        /// AddIOSheetDelegate has no arguments and no result; native code calls it only for the
        /// work done in CalculationHelper.AddIOSheet.
        /// </summary>
        delegate void AddIOSheetDelegate();

        /// <summary>
        /// sheetId passes through untouched as an IntPtr. StatusCategory travels as its enum's
        /// underlying integer. numOccurences is a plain int, so any range check belongs to the
        /// callee.
        /// </summary>
        delegate void AddLogEntryDelegate(IntPtr sheetId, int row, int col, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string message, int statusCode, StatusCategory category, int numOccurences);

        /// <summary>
        /// The two paths use different string conventions: s3Path goes through StringMarshaler,
        /// while filePath is a plain null-terminated UTF-16 string. Native code must pass each one
        /// in the form its attribute expects. upload is an int flag. Error text comes back as a
        /// pointer and length, and statusCode is copied back on return.
        /// </summary>
        delegate ErrorCode AmazonS3FileTransferDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string s3Path, [MarshalAs(UnmanagedType.LPWStr)]string filePath, int upload, out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode);

        /// <summary>
        /// argsPtr and details are opaque IntPtrs handed to the callee unchanged. directoryPath and
        /// pattern go through StringMarshaler. recursive is an int flag. The only direct result is
        /// the ErrorCode.
        /// </summary>
        delegate ErrorCode AmazonS3GetAllFilesDelegate(IntPtr argsPtr, IntPtr details, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string directoryPath, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string pattern, int recursive);

        /// <summary>
        /// Parameter for parameter this matches AmazonS3FileTransferDelegate, with azurePath in
        /// place of s3Path, including the mix of StringMarshaler and LPWStr strings.
        /// </summary>
        delegate ErrorCode AzureBlobTransferDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string azurePath, [MarshalAs(UnmanagedType.LPWStr)] string filePath, int upload, out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode);

        /// <summary>
        /// This matches AmazonS3GetAllFilesDelegate type for type, so the S3 and Azure listing
        /// callbacks share one calling shape.
        /// </summary>
        delegate ErrorCode AzureStorageGetAllFilesDelegate(IntPtr argsPtr, IntPtr details, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string directoryPath, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string pattern, int recursive);

        /// <summary>
        /// encode is an int flag. Output goes through resultPtr, a raw pointer the callee writes
        /// through, and not through an out parameter.
        /// </summary>
        delegate ErrorCode Base64ConvertDelegate(IntPtr argsPtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string inputText, int encode, IntPtr resultPtr);

        /// <summary>
        /// This is a parameterless void callback; the call itself is the whole signal.
        /// </summary>
        delegate void CalculateSingleCellDelegate();

        /// <summary>
        /// A notification with no data; it returns nothing, so native code learns nothing from the
        /// call beyond its return.
        /// </summary>
        delegate void CalculationCanceledDelegate();

        /// <summary>
        /// Like CalculationCanceledDelegate, this has no arguments and no return value.
        /// </summary>
        delegate void CalculationEndedDelegate();

        /// <summary>
        /// Area is passed by value as declared. Its layout, defined with Area, must match what
        /// native code pushes.
        /// </summary>
        delegate ErrorCode CheckAreaAndClearFilterDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string sheetName, Area area);

        /// <summary>
        /// workbookName is a null-terminated UTF-16 string. The void return means failures are not
        /// reported through this signature.
        /// </summary>
        delegate void ClearCalculationLogDelegate([MarshalAs(UnmanagedType.LPWStr)] string workbookName);

        /// <summary>
        /// sheetName goes through StringMarshaler and row and col are plain ints. The ErrorCode is
        /// the only result.
        /// </summary>
        delegate ErrorCode ClearContinueCellsDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string sheetName, int row, int col);

        /// <summary>
        /// This takes no arguments and returns only an ErrorCode, so the callee must get its target
        /// from state it already holds.
        /// </summary>
        delegate ErrorCode ClearRegionFormatDelegate();

        /// <summary>
        /// Parameterless and void, like CalculateSingleCellDelegate.
        /// </summary>
        delegate void ClearSingleCellDelegate();

        /// <summary>
        /// bookName is LPWStr. sheetNamesPtr is handed through as a raw pointer for the callee to
        /// read.
        /// </summary>
        delegate ErrorCode CloneWorkbookDelegate([MarshalAs(UnmanagedType.LPWStr)] string bookName, IntPtr sheetNamesPtr);

        /// <summary>
        /// OverallRunStatus arrives as its enum's underlying integer, so native values must match
        /// the enum exactly.
        /// </summary>
        delegate ErrorCode CloseDbConnectionsDelegate(OverallRunStatus status);

        /// <summary>
        /// packagePtr is an opaque IntPtr. The marshaler neither checks nor releases it, so its
        /// lifetime is up to the callee.
        /// </summary>
        delegate ErrorCode CloseExcelPackageDelegate(IntPtr packagePtr);

        /// <summary>
        /// Parameterless and void.
        /// </summary>
        delegate void CloseLogAfterCalculationDelegate();

        /// <summary>
        /// The book name uses LPWStr, as in CloneWorkbookDelegate.
        /// </summary>
        delegate ErrorCode CloseWorkbookDelegate([MarshalAs(UnmanagedType.LPWStr)] string bookName);

        /// <summary>
        /// No arguments; the ErrorCode is the whole result.
        /// </summary>
        delegate ErrorCode CompleteCalculationDelegate();

        /// <summary>
        /// The file name comes back as an IntPtr plus a length instead of a marshaled string.
        /// Native code reads the memory the callee points it to.
        /// </summary>
        delegate ErrorCode CopyActiveWorkbookDelegate(out IntPtr fileName, out int length);

        /// <summary>
        /// The return value is an IntPtr and the length comes through an out int. There is no
        /// ErrorCode here, so failure can only show through those two values.
        /// </summary>
        delegate IntPtr CreateDirectoryForFilePathDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string filePath, out int length);

        /// <summary>
        /// worksheetAddress is a raw pointer that goes to the callee unchanged.
        /// </summary>
        delegate ErrorCode CreateNonBlankRangesDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string sheetName, IntPtr worksheetAddress);

        /// <summary>
        /// Parameterless and void.
        /// </summary>
        delegate void CreateRunCellButtonDelegate();

        /// <summary>
        /// fileNamesPtr, passwordsPtr and optionsPtr are raw pointers. minPage and maxPage are
        /// plain ints with no range enforced by the marshaler. Output goes through resultPtr, with
        /// error text through the out pointer and length.
        /// </summary>
        delegate ErrorCode DataFromPDFDelegate(IntPtr argsPtr, IntPtr fileNamesPtr, IntPtr passwordsPtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string configFilePath, IntPtr optionsPtr, int minPage, int maxPage, IntPtr resultPtr, out IntPtr errorMsgPtr, out int errorMsgLength);

        /// <summary>
        /// The four strings use StringMarshaler. The column index, parameter, range and row-reader
        /// inputs are raw pointers. There is no out status code; errors come back as an ErrorCode
        /// plus the out message pointer and length.
        /// </summary>
        delegate ErrorCode DeleteRowsFromTableDelegate(IntPtr argsPtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string dbType, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string connection, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string tableName, IntPtr columnInfoPtr, IntPtr keyColIndsPtr, IntPtr outputColIndsPtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string query, IntPtr parameterValues, IntPtr parameterNames, IntPtr rangeValuePtr, IntPtr rowReaderPtr, IntPtr resultPtr, out IntPtr errorMsgPtr, out int errorMsgLength);

        /// <summary>
        /// The int result is returned to the native caller without translation.
        /// </summary>
        delegate int DllCanUnloadNowDelegate();

        /// <summary>
        /// ppunk is an out IntPtr copied back to native memory when the call returns. The int
        /// result passes through unchanged.
        /// </summary>
        delegate int DllGetClassObjectDelegate(Guid clsid, Guid iid, out IntPtr ppunk);

        /// <summary>
        /// Returns an int status straight to the caller.
        /// </summary>
        delegate int DllRegisterServerDelegate();

        /// <summary>
        /// Same shape as DllRegisterServerDelegate: no arguments and an int result.
        /// </summary>
        delegate int DllUnregisterServerDelegate();

        /// <summary>
        /// url and path go in through StringMarshaler. Two strings come back as pointer and length
        /// pairs, one for the final path and one for the error message, alongside statusCode.
        /// </summary>
        delegate ErrorCode DownloadFileOverHttpDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string url, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string path, out IntPtr finalPathPtr, out int finalPathLength, out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode);

        /// <summary>
        /// Parameterless and void.
        /// </summary>
        delegate void EditDefineFunctionDelegate();

        /// <summary>
        /// Two strings go in and a pointer comes out with an out length. No ErrorCode is returned.
        /// </summary>
        delegate IntPtr ExpandParameterizedMessageDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string templateMessage, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string originalMessage, out int length);

        /// <summary>
        /// Parameterless and void.
        /// </summary>
        delegate void ExportDefineFunctionDelegate();

        /// <summary>
        /// themeColors is marshaled as LPArray with SizeConst 10. On entry the marshaler builds a
        /// managed int[10] from the native pointer, reading exactly ten ints, so native code must
        /// supply at least ten. dstPath and initialSelect are LPWStr. createNew is an int flag. The
        /// error message pointer, length and status come back through out parameters.
        /// </summary>
        delegate ErrorCode ExportDiagnosticsDelegate(IntPtr argsPtr, IntPtr bookPtr, IntPtr namesMapPtr, ExportWorkbookType exportType, IntPtr packagePtr, [MarshalAs(UnmanagedType.LPWStr)] string dstPath, IntPtr formatOpsPtr, [MarshalAs(UnmanagedType.LPArray, SizeConst = 10)] int[] themeColors, int createNew, IntPtr usedAreasPtr, IntPtr blankValuesPtr, [MarshalAs(UnmanagedType.LPWStr)] string initialSelect, out IntPtr errorMsg, out int errorMsgLength, out int statusCode);

        /// <summary>
        /// This is the longest signature here. Two Area values go by value: formatArea, and
        /// optionsArea further along. The strings use StringMarshaler. replaceExistingFile,
        /// hasHeader and hasGroups are int flags, and gap, headerRows and footerRows are plain
        /// ints. Because every argument is positional, native code must keep this exact order.
        /// </summary>
        delegate ErrorCode ExportRangeToExcelDelegate(IntPtr argsPtr, IntPtr packagePtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string srcSheetName, IntPtr valuesPtr, Area formatArea, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string destPath, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string destinationSheetName, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string password, int replaceExistingFile, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string appendReference, int gap, IntPtr overwriteOptions, int hasHeader, IntPtr options, int headerRows, int footerRows, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string optionsSheetName, Area optionsArea, IntPtr colIndices, IntPtr rowIndices, IntPtr formatOpsPtr, IntPtr templatePrintArray, IntPtr templateCellsArray, int hasGroups, out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode);

        /// <summary>
        /// This has the same parameters as ExportDiagnosticsDelegate, plus readPassword and
        /// writePassword inserted before initialSelect. The ten-int themeColors rule applies here
        /// too.
        /// </summary>
        delegate ErrorCode ExportSheetsDelegate(IntPtr argsPtr, IntPtr bookPtr, IntPtr namesMapPtr, ExportWorkbookType exportType, IntPtr packagePtr, [MarshalAs(UnmanagedType.LPWStr)] string dstPath, IntPtr formatOpsPtr, [MarshalAs(UnmanagedType.LPArray, SizeConst = 10)] int[] themeColors, int createNew, IntPtr usedAreasPtr, IntPtr blankValuesPtr, [MarshalAs(UnmanagedType.LPWStr)] string readPassword, [MarshalAs(UnmanagedType.LPWStr)] string writePassword, [MarshalAs(UnmanagedType.LPWStr)] string initialSelect, out IntPtr errorMsg, out int errorMsgLength, out int statusCode);

        /// <summary>
        /// rows, cols, batchRangeRows and batchRangeCols are plain ints. The row readers and index
        /// lists are raw pointers. Errors come back through the ErrorCode and the out message
        /// pointer and length; there is no status code.
        /// </summary>
        delegate ErrorCode ExportToDatabaseDelegate(IntPtr argsPtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string dbType, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string connection, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string tableName, IntPtr columnInfoPtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string operation, int rows, int cols, IntPtr rowReaderPtr, IntPtr inputColIndsPtr, IntPtr outputColIndsPtr, IntPtr keyColIndsPtr, IntPtr batchColIndsPtr, int batchRangeRows, int batchRangeCols, IntPtr batchRowReaderPtr, IntPtr resultPtr, out IntPtr errorMsgPtr, out int errorMsgLength);

        /// <summary>
        /// rangeStartRow is a plain int. The values, column indices and options are raw pointers.
        /// filePath and fileType go through StringMarshaler.
        /// </summary>
        delegate ErrorCode ExportToDbfDelegate(IntPtr argsPtr, IntPtr valuesPtr, IntPtr colIndices, int rangeStartRow, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string filePath, IntPtr options, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string fileType, out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode);

        /// <summary>
        /// toFile is an int flag. Results go through resultPtr; there are no out error parameters,
        /// so the ErrorCode and whatever the callee writes through resultPtr are the only results.
        /// </summary>
        delegate ErrorCode ExportToHtmlDelegate(IntPtr argsPtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string templatePath, int toFile, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string filePath, IntPtr repeatTagsPtr, IntPtr valuesPtr, IntPtr staticValuesPtr, IntPtr resultPtr);

        /// <summary>
        /// The template and result paths go through StringMarshaler. The values arrive as raw
        /// pointers. The error text, length and status are returned through out parameters.
        /// </summary>
        delegate ErrorCode ExportToXmlDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string templatePath, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string resultPath, IntPtr valuesPtr, IntPtr staticValsPtr, out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode);

        /// <summary>
        /// dir is a plain int. The marshaler assigns it no meaning, so its accepted values are set
        /// by the callee.
        /// </summary>
        delegate ErrorCode ExtendNumberFormatsDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string sheetName, Area area, int dir);

        /// <summary>
        /// password goes through StringMarshaler like the other strings. overwrite is an int flag,
        /// and results go through resultPtr.
        /// </summary>
        delegate ErrorCode ExtractZipDelegate(IntPtr argsPtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string filePath, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string password, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string directory, int overwrite, IntPtr resultPtr);

        /// <summary>
        /// recursive is an int flag. fieldsPtr and resultPtr are raw pointers handed to the callee
        /// unchanged.
        /// </summary>
        delegate ErrorCode FtpListDirectoryDelegate(IntPtr argsPtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string name, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string directory, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string pattern, int recursive, IntPtr fieldsPtr, IntPtr resultPtr);

        /// <summary>
        /// uploadInt and overwrite are int flags. The source and destination path lists are raw
        /// pointers, while the two folder strings go through StringMarshaler.
        /// </summary>
        delegate ErrorCode FtpTransferFilesDelegate(IntPtr argsPtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string name, int uploadInt, IntPtr sourcePathsPtr, IntPtr destinationPathsPtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string destinationFolder, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string sourceFolder, int overwrite, IntPtr resultPtr);

        /// <summary>
        /// Only three arguments and no out parameters, so the returned ErrorCode is the only report
        /// native code receives.
        /// </summary>
        delegate ErrorCode GenerateXmlDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string templatePath, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string resultPath, IntPtr valuesPtr);

        /// <summary>
        /// identifiersPtr, detailsPtr and resultPtr are raw pointers. identifierType and configName
        /// go through StringMarshaler.
        /// </summary>
        delegate ErrorCode GetADUserInfoDelegate(IntPtr argsPtr, IntPtr identifiersPtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string identifierType, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string configName, IntPtr detailsPtr, IntPtr resultPtr);

        /// <summary>
        /// qualifiedSheetName goes in. lastRow and lastCol are copied back as out ints when the
        /// call returns.
        /// </summary>
        delegate ErrorCode GetActiveBookUsedRangeDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string qualifiedSheetName, out int lastRow, out int lastCol);

        /// <summary>
        /// Returns a pointer with an out count rather than a marshaled string; no ErrorCode
        /// accompanies it.
        /// </summary>
        delegate IntPtr GetActiveWorkbookNameDelegate(out int count);

        /// <summary>
        /// The IntPtr return passes straight to native code.
        /// </summary>
        delegate IntPtr GetAppIDispatchDelegate();

        /// <summary>
        /// Returns the comment as a pointer with an out count. Note the argument order here is
        /// sheetName, row, col, while SetCellCommentDelegate takes sheetName, comment, row, col.
        /// </summary>
        delegate IntPtr GetCellCommentDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string sheetName, int row, int col, out int count);

        /// <summary>
        /// cellRefsPtr and rectsPtr are raw pointers and count says how many entries they cover.
        /// Nothing is returned, so results can only go through rectsPtr.
        /// </summary>
        delegate void GetCellCoordinatesDelegate(IntPtr cellRefsPtr, IntPtr rectsPtr, int count);
        
        /// <summary>
        /// The connection type comes back as an out int next to the ErrorCode.
        /// </summary>
        delegate ErrorCode GetConnectionTypeDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string name, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string connectionString, out int type);

        /// <summary>
        /// Errors are reported twice: the returned ErrorCode and a separate out int errorCode.
        /// Native code receives both, plus the out message pointer and length.
        /// </summary>
        delegate ErrorCode GetCurrentUserDelegate(IntPtr argsPtr, IntPtr DetailsPtr, IntPtr resultPtr, out int errorCode, out IntPtr errorMsgPtr, out int errorMsgLength);

        /// <summary>
        /// This uses the same double error channel as GetCurrentUserDelegate. specRange is a raw
        /// pointer, and filePath goes through StringMarshaler.
        /// </summary>
        delegate ErrorCode GetDataFromDbfDelegate(IntPtr argsPtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string filePath, IntPtr specRange, IntPtr resultPtr, out int errorCode, out IntPtr errorMsgPtr, out int errorMsgLength);

        /// <summary>
        /// File paths and details arrive as raw pointers. The ErrorCode return and the out
        /// errorCode are separate values.
        /// </summary>
        delegate ErrorCode GetDataFromEmailDelegate(IntPtr argsPtr, IntPtr filePathsPtr, IntPtr DetailsPtr, IntPtr resultPtr, out int errorCode, out IntPtr errorMsgPtr, out int errorMsgLength);

        /// <summary>
        /// Type for type this is the same as GetDataFromExcelDelegate, but Initialize binds it to
        /// CalculationHelper.GetDataFromExcelAddin. hasRegion, isRegionAcross, discardBlankRows,
        /// isFirstFile and guessFileType are int flags. Area goes by value.
        /// </summary>
        delegate ErrorCode GetDataFromExcelAddinDelegate(IntPtr argsPtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string filePath, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string password, IntPtr sheetIndexOrNamePtr, int hasRegion, int isRegionAcross, Area area, IntPtr valuePtr, IntPtr optionsPtr, int headerType, int maxDataRows, int discardBlankRows, int isFirstFile, int guessFileType, out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode);

        /// <summary>
        /// This matches GetDataFromExcelBlockDelegate type for type and is bound to
        /// CalculationHelper. Unlike the non-block form it takes no password and no Area.
        /// </summary>
        delegate ErrorCode GetDataFromExcelBlockAddinDelegate(IntPtr argsPtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string filePath, IntPtr sheetIndexOrNamePtr, IntPtr blockValuePtr, IntPtr anchorValuePtr, IntPtr valuePtr, IntPtr optionsPtr, int headerType, int isFirstFile, int guessFileType, out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode);

        /// <summary>
        /// This is the DataFunctions counterpart of GetDataFromExcelBlockAddinDelegate. The block
        /// and anchor values arrive as raw pointers.
        /// </summary>
        delegate ErrorCode GetDataFromExcelBlockDelegate(IntPtr argsPtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string fileName, IntPtr sheetIndexOrNamePtr, IntPtr blockValuePtr, IntPtr anchorValuePtr, IntPtr valuePtr, IntPtr optionsPtr, int headerType, int isFirstFile, int guessFileType, out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode);

        /// <summary>
        /// This is the DataFunctions counterpart of GetDataFromExcelAddinDelegate. maxDataRows and
        /// headerType are plain ints, so any range rule lies with the callee.
        /// </summary>
        delegate ErrorCode GetDataFromExcelDelegate(IntPtr argsPtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string fileName, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string password, IntPtr sheetIndexOrNamePtr, int hasRegion, int isRegionAcross, Area area, IntPtr valuePtr, IntPtr optionsPtr, int headerType, int maxDataRows, int discardBlankRows, int isFirstFile, int guessFileType, out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode);

        /// <summary>
        /// Area goes by value and sheetName through StringMarshaler. packagePtr and resultPtr are
        /// passed on unchanged.
        /// </summary>
        delegate ErrorCode GetFormatToApplyDelegate(IntPtr argsPtr, Area area, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string sheetName, IntPtr packagePtr, IntPtr resultPtr);

        /// <summary>
        /// This one does not start with argsPtr; formatArea comes first. Results are written
        /// through mergedCellsPtr.
        /// </summary>
        delegate ErrorCode GetMergedCellsActualDelegate(Area formatArea, IntPtr packagePtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string sheetName, IntPtr mergedCellsPtr);

        /// <summary>
        /// All four results are out ints and copied back on return. There is no return value.
        /// </summary>
        delegate void GetMousePositionDelegate(out int row, out int col, out int rowPixel, out int colPixel);

        /// <summary>
        /// Returns a pointer with an out count, like GetActiveWorkbookNameDelegate.
        /// </summary>
        delegate IntPtr GetOpenFileNameDelegate(out int count);

        /// <summary>
        /// The sheet names go out through namesValPtr. The error text, length and status are out
        /// parameters.
        /// </summary>
        delegate ErrorCode GetSheetNamesDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string fileName, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string password, IntPtr namesValPtr, out IntPtr errorMsg, out int errorMsgLength, out int statusCode);

        /// <summary>
        /// This is void, so the folder path, error text and status code all come back through out
        /// parameters, and there is no ErrorCode to check.
        /// </summary>
        delegate void GetStaticPathDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string folderName, out IntPtr folderPath, out int length, out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode);


        /// <summary>
        /// The new name comes back as an out pointer and count, along with the ErrorCode.
        /// </summary>
        delegate ErrorCode GetValidBookNameDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string bookName, out IntPtr newBookNamePtr, out int count);

        /// <summary>
        /// All four inputs go through StringMarshaler. The hashed text and the error text each
        /// return as a pointer and length pair, plus statusCode.
        /// </summary>
        delegate ErrorCode HashTextDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string inputText, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string algorithm, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string inputType, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string outputType, out IntPtr outTextPtr, out int outTextLength, out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode);

        /// <summary>
        /// Parameterless and void.
        /// </summary>
        delegate void HideCellCommentDelegate();

        /// <summary>
        /// sessionId is a plain int with the type HttpStartDelegate writes out. contentType is an
        /// int. Headers and response headers arrive as raw pointers. The errors use the out
        /// message, length and status trio.
        /// </summary>
        delegate ErrorCode HttpRequestDelegate(IntPtr argsPtr, int sessionId, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string method, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string url, int contentType, IntPtr contentValPtr, IntPtr headerNamesPtr, IntPtr headerValuesPtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string filePath, IntPtr respHeaderNamesPtr, IntPtr resultPtr, out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode);

        /// <summary>
        /// name goes in and sessionId comes back as an out int, together with the usual error
        /// outputs.
        /// </summary>
        delegate ErrorCode HttpStartDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string name, out int sessionId, out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode);
        
        /// <summary>
        /// The answer is an out int named check; the ErrorCode reports only whether the call itself
        /// worked.
        /// </summary>
        delegate ErrorCode IsEnableDiagnosticsDelegate(out int check);

        /// <summary>
        /// Returns a bare int and has no error channel at all.
        /// </summary>
        delegate int IsInIndicativeModeDelegate();


        /// <summary>
        /// LogSeverity travels as its enum's underlying integer. The void return means logging
        /// failures are not reported back.
        /// </summary>
        delegate void LogMessageDelegate(LogSeverity severity, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string message);

        /// <summary>
        /// Parameterless and void.
        /// </summary>
        delegate void ManageLibrariesDelegate();

        /// <summary>
        /// namesPtr and valuesPtr are raw pointers handed in together, and the output goes through
        /// resultPtr.
        /// </summary>
        delegate ErrorCode MarkdownToHtmlDelegate(IntPtr argsPtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string inputText, IntPtr namesPtr, IntPtr valuesPtr, IntPtr resultPtr);

        /// <summary>
        /// Row and column arrive as plain ints.
        /// </summary>
        delegate void NotifyDoubleClickDelegate(int row, int col);

        /// <summary>
        /// Area goes by value. done is an int flag, so one callback serves both in-progress and
        /// finished selections.
        /// </summary>
        delegate void NotifyMouseSelectionDelegate(Area selectedArea, int done);

        /// <summary>
        /// workbookPath is LPWStr. The handle comes back through out packagePtr, copied to native
        /// memory on return.
        /// </summary>
        delegate ErrorCode OpenExcelPackageDelegate([MarshalAs(UnmanagedType.LPWStr)] string workbookPath, out IntPtr packagePtr);

        /// <summary>
        /// The path is LPWStr; the ErrorCode is the only result.
        /// </summary>
        delegate ErrorCode OpenWorkbookDelegate([MarshalAs(UnmanagedType.LPWStr)] string path);

        /// <summary>
        /// workbookAddress passes through unchanged.
        /// </summary>
        delegate ErrorCode PopulateNamesDelegate(IntPtr workbookAddress);

        /// <summary>
        /// handlerAddress passes through unchanged.
        /// </summary>
        delegate ErrorCode PopulatePivotTablesDelegate(IntPtr handlerAddress);

        /// <summary>
        /// Bounds come as startRow, endRow, startCol, endCol, while RegionFormatsDelegate and
        /// RegionBordersDelegate use startRow, startCol, endRow, endCol. All of them are plain
        /// ints, so swapping them would not be caught. valuesAlso is an int flag.
        /// </summary>
        delegate ErrorCode PopulateSheetDelegate(IntPtr handlerPtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string sheetName, IntPtr worksheetAddress, int startRow, int endRow, int startCol, int endCol, int valuesAlso);

        /// <summary>
        /// sheetName goes through StringMarshaler and worksheetAddress passes through unchanged.
        /// </summary>
        delegate ErrorCode PopulateSheetNamesDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string sheetName, IntPtr worksheetAddress);

        /// <summary>
        /// name goes through StringMarshaler and workbookAddress passes through unchanged.
        /// </summary>
        delegate ErrorCode PopulateSingleNameDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string name, IntPtr workbookAddress);

        /// <summary>
        /// Two strings then a raw pointer. sheetName comes before name, the reverse of the order a
        /// reader might expect from PopulateSingleNameDelegate.
        /// </summary>
        delegate ErrorCode PopulateSingleSheetNameDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string sheetName, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string name, IntPtr worksheetAddress);

        /// <summary>
        /// Same shape as PopulatePivotTablesDelegate: one raw pointer and an ErrorCode.
        /// </summary>
        delegate ErrorCode PopulateTablesDelegate(IntPtr handlerAddress);
        
        /// <summary>
        /// Parameterless and void.
        /// </summary>
        delegate void PublishDelegate();

        /// <summary>
        /// The five strings use StringMarshaler. The parameter values and names, the table mapping
        /// and the chosen headers arrive as raw pointers. The errors come back as an out pointer
        /// and length, with no status code.
        /// </summary>
        delegate ErrorCode QueryDatabaseDelegate(IntPtr argsPtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string connectionType, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string connectionStr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string queryType, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string query, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string source, IntPtr parameterValues, IntPtr parameterNames, IntPtr tableColMapping, IntPtr chosenHeadersPtr, IntPtr resultPtr, out IntPtr errorMsgPtr, out int errorMsgLength);
        
        /// <summary>
        /// isFile is an out parameter sitting between in parameters. The marshaler handles it by
        /// position, so native code must pass an int pointer in that slot. width and tableNumber
        /// are plain ints.
        /// </summary>
        delegate ErrorCode QueryHtmlFileDelegate(IntPtr argsPtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string fileLocation, out int isFile, int width, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string selector, IntPtr patternPtr, int tableNumber, IntPtr resultPtr, out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode);

        /// <summary>
        /// This has the same shape as QueryXmlFileDelegate minus namespacesPtr. excludeHeaders is
        /// an int flag, and isFile is again an out value in the middle of the list.
        /// </summary>
        delegate ErrorCode QueryJsonFileDelegate(IntPtr argsPtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string fileLocation, out int isFile, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string startNodePath, IntPtr columnHeadersPtr, int excludeHeaders, IntPtr resultPtr, out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode);

        /// <summary>
        /// This is like QueryJsonFileDelegate but with namespacesPtr inserted before resultPtr. The
        /// out isFile is written back on return.
        /// </summary>
        delegate ErrorCode QueryXmlFileDelegate(IntPtr argsPtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string fileLocation, out int isFile, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string startNodePath, IntPtr columnHeadersPtr, int excludeHeaders, IntPtr namespacesPtr, IntPtr resultPtr, out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode);

        /// <summary>
        /// fileName is LPWStr. Unlike WriteDefinedNamesDelegate, this one returns an ErrorCode.
        /// </summary>
        delegate ErrorCode ReadDefinedNamesDelegate([MarshalAs(UnmanagedType.LPWStr)] string fileName);

        /// <summary>
        /// Source and target bounds come as startRow, startCol, endRow, endCol. Both sheet names
        /// and formulaAddress go through StringMarshaler.
        /// </summary>
        delegate ErrorCode RegionBordersDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string sheetNameSource, int startRowSource, int startColSource, int endRowSource, int endColSource, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string sheetNameTarget, int startRowTarget, int startColTarget, int endRowTarget, int endColTarget, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string formulaAddress);

        /// <summary>
        /// This is like RegionBordersDelegate with a conditionPtr raw pointer added before
        /// formulaAddress.
        /// </summary>
        delegate ErrorCode RegionFormatsDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string sheetNameSource, int startRowSource, int startColSource, int endRowSource, int endColSource, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string sheetNameTarget, int startRowTarget, int startColTarget, int endRowTarget, int endColTarget, IntPtr conditionPtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string formulaAddress);

        /// <summary>
        /// header, totalRow, lastCol, firstCol, bandedRow and bandedCol are plain ints, which the
        /// callee treats as flags or values. The marshaler does no checking.
        /// </summary>
        delegate ErrorCode RegionTablesDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string tableStyle, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string sheetNameTarget, Area targetArea, int header, int totalRow, int lastCol, int firstCol, int bandedRow, int bandedCol, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string formulaAddress);

        /// <summary>
        /// wordFilePath goes through StringMarshaler. The values and static values are raw
        /// pointers, and the errors return through the out trio.
        /// </summary>
        delegate ErrorCode ReplaceXmlValuesDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string wordFilePath, IntPtr valuesPtr, IntPtr staticValsPtr, out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode);

        /// <summary>
        /// dirty is an int flag passed alongside the cell position.
        /// </summary>
        delegate ErrorCode ResetFormulaDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string sheetName, int row, int col, int dirty);

        /// <summary>
        /// Parameterless and void.
        /// </summary>
        delegate void RestoreSelectionAndScrollPositionDelegate();


        /// <summary>
        /// filePath is LPWStr. The error text comes back as errorMsgOut with countOut.
        /// </summary>
        delegate ErrorCode SaveCleanedExportSheetsSrcBookDelegate([MarshalAs(UnmanagedType.LPWStr)] string filePath, out IntPtr errorMsgOut, out int countOut);

        /// <summary>
        /// Parameterless and void.
        /// </summary>
        delegate void SaveSelectionAndScrollPositionDelegate();

        /// <summary>
        /// The path is LPWStr, as in OpenWorkbookDelegate.
        /// </summary>
        delegate ErrorCode SaveWorkbookDelegate([MarshalAs(UnmanagedType.LPWStr)] string path);

        /// <summary>
        /// viewRow, viewCol and direction are plain ints. Nothing is returned.
        /// </summary>
        delegate void ScrollIntoViewDelegate(int viewRow, int viewCol, int direction);

        /// <summary>
        /// Every string parameter here is plain LPWStr, unlike the StringMarshaler strings used by
        /// most DataFunctions callbacks. isHtml, appendTrail and relaxedValidation are int flags.
        /// The recipient lists, attachments and headers are raw pointers.
        /// </summary>
        delegate ErrorCode SendEmailDelegate(IntPtr argsPtr, [MarshalAs(UnmanagedType.LPWStr)] string from, IntPtr to, [MarshalAs(UnmanagedType.LPWStr)] string subject, [MarshalAs(UnmanagedType.LPWStr)] string emailBody, int isHtml, IntPtr emailAttachments, IntPtr cc, IntPtr bcc, [MarshalAs(UnmanagedType.LPWStr)] string filepath, [MarshalAs(UnmanagedType.LPWStr)] string inReplyToPath, int appendTrail, IntPtr msgHeaders, int relaxedValidation, IntPtr resultPtr);

        /// <summary>
        /// The argument order is sheetName, comment, row, col. That differs from
        /// GetCellCommentDelegate, where row and col follow sheetName directly.
        /// </summary>
        delegate void SetCellCommentDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string sheetName, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string comment, int row, int col);

        /// <summary>
        /// isArray and indicative are int flags. Area goes by value between sheetName and isArray.
        /// </summary>
        delegate ErrorCode SetFormulaDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string sheetName, Area area, int isArray, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string formula, int indicative);

        /// <summary>
        /// sheetName goes through StringMarshaler, followed by row and col.
        /// </summary>
        delegate ErrorCode SetFormulaNameDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string sheetName, int row, int col);

        /// <summary>
        /// value is LPWStr while row and col come first, the reverse of the sheet-first order
        /// elsewhere.
        /// </summary>
        delegate ErrorCode SetStringValueDelegate(int row, int col, [MarshalAs(UnmanagedType.LPWStr)] string value);

        /// <summary>
        /// Parameterless and void.
        /// </summary>
        delegate void SetupCalculationCompleteDelegate();

        /// <summary>
        /// Parameterless and void.
        /// </summary>
        delegate void ShowCalculationLogDelegate();

        /// <summary>
        /// Parameterless and void.
        /// </summary>
        delegate void ShowConstantFormulasDelegate();

        /// <summary>
        /// The msg = 0 default is applied by the C# compiler at managed call sites only. A native
        /// caller going through the function pointer always supplies both arguments.
        /// </summary>
        delegate void ShowErrorMessageDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string message, int msg = 0);

        /// <summary>
        /// Parameterless and void.
        /// </summary>
        delegate void ShowFormulasWithUnsupportedFuncsDelegate();


        /// <summary>
        /// Parameterless and void.
        /// </summary>
        delegate void ShowNamedVariablesDelegate();

        /// <summary>
        /// hasWorkbook is an int flag. The callback returns nothing.
        /// </summary>
        delegate void ShowPrecedentsAndDependentsDelegate(int hasWorkbook);

        /// <summary>
        /// handlerAddress and listenerAddress pass through unchanged, and sheetCount and singleCell
        /// are ints. The sole result, continueCalculation, is copied back as an out int.
        /// </summary>
        delegate void StartCalculationDelegate(IntPtr handlerAddress, IntPtr listenerAddress, int sheetCount, int singleCell, out int continueCalculation);

        /// <summary>
        /// A single double by value and no return value.
        /// </summary>
        delegate void SyncMacroDelegate(double dValue);

        /// <summary>
        /// format goes through StringMarshaler, and the output is written through resultPtr.
        /// </summary>
        delegate ErrorCode UniqueIdentifierDelegate(IntPtr argsPtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string format, IntPtr resultPtr);

        /// <summary>
        /// Unlike most DataFunctions delegates this has no argsPtr. It takes only the text and
        /// resultPtr.
        /// </summary>
        delegate ErrorCode UrlEncodeDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string inputText, IntPtr resultPtr);

        /// <summary>
        /// Parameterless and void.
        /// </summary>
        delegate void ViewDefineFunctionDelegate();

        /// <summary>
        /// message, key and inputType go through StringMarshaler. timeout is a plain int whose unit
        /// the callee decides. The result goes through resultPtr.
        /// </summary>
        delegate ErrorCode WaitForInputDelegate(IntPtr argsPtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string message, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string key, int timeout, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string inputType, IntPtr resultPtr);

        /// <summary>
        /// fileName is LPWStr. The void return means, unlike ReadDefinedNamesDelegate, no ErrorCode
        /// comes back.
        /// </summary>
        delegate void WriteDefinedNamesDelegate([MarshalAs(UnmanagedType.LPWStr)] string fileName);

        /// <summary>
        /// The short result is handed straight back to the native caller.
        /// </summary>
        delegate short XlAutoCloseDelegate();

        /// <summary>
        /// Same shape as XlAutoCloseDelegate: no arguments and a short result.
        /// </summary>
        delegate short XlAutoOpenDelegate();

        /// <summary>
        /// Same shape as XlAutoOpenDelegate and XlAutoCloseDelegate.
        /// </summary>
        delegate short XlAutoRemoveDelegate();

        /// <summary>
        /// This is like ExportToXmlDelegate without a resultPath or out error parameters. It takes
        /// argsPtr first and writes its output through resultPtr.
        /// </summary>
        delegate ErrorCode XmlToStringDelegate(IntPtr argsPtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string templatePath, IntPtr valuesPtr, IntPtr staticValsPtr, IntPtr resultPtr);
    }
}
