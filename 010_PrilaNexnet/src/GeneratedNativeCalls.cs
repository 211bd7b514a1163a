/*
 * Fixes the numbers behind the program's enums and lays out one struct of pointer-sized fields.
 * Almost every member has an explicit value, so its number does not depend on where it sits. The
 * two Activity status enums are the exception: their members are numbered from zero in declaration
 * order. The four GraphVertex enums share one integer split into bit ranges. GraphVertexTypeOffset
 * gives the starting bit of each range, and the other three enums put their values inside those
 * ranges. CallbackInfo keeps its fields in declaration order, so that order sets the offset of
 * every field.
 */
using System;

namespace PrilaNex.net
{
	#region Generated Native Enums

	/// <summary>
	/// Backed by int, with Success at 0 and the failure codes running without gaps from 1 to 32. A
	/// default ErrorCode therefore reads as Success, and every nonzero named member is a failure
	/// kind. An int outside 0..32 still casts to ErrorCode but matches no named member.
	/// </summary>
	public enum ErrorCode : int
	{
		Success = 0,
		UnknownException = 1,
		RowColOutOfBounds = 2,
		InvalidSheetName = 3,
		WorksheetDoesntExist = 4,
		HiddenSheet = 5,
		WorkbookNotOpen = 6,
		NoActiveWorksheet = 7,
		FileOpenFail = 8,
		FileDoesntExist = 9,
		InvalidFileName = 10,
		NoFileExtension = 11,
		NamedVariableException = 12,
		NamedVariableNotFound = 13,
		QueryDatabaseException = 14,
		QueryDatabaseNoResults = 15,
		DataFromPDFException = 16,
		InvalidPasswordException = 17,
		ExportDatabaseRowErrors = 18,
		ExportDatabaseRowDups = 19,
		ExportDatabaseException = 20,
		ExportDatabaseInvalidData = 21,
		DeleteRowsException = 22,
		ExportXmlNoRepeatElement = 23,
		ExportXmlInvalidID = 24,
		ExportXmlException = 25,
		NativeException = 26,
		PackageNotFound = 27,
		DestFileIsDir = 28,
		PackageCreateFailure = 29,
		ActiveDirectoryConfigNotFound = 30,
		ActiveDirectoryBindFailure = 31,
		ActiveDirectoryInvalidCredentials = 32,
	};
	
	/// <summary>
	/// Occupies bits 6 to 8, the range that starts at GraphVertexTypeOffset.GeneratorSubType. Each
	/// value is a small ordinal shifted left by 6: Child 0x80 is 2 &lt;&lt; 6 and SubLastChild
	/// 0x140 is 5 &lt;&lt; 6. After shifting a packed value right by 6, the low three bits give 0
	/// to 5.
	/// </summary>
	internal enum GraphVertexGeneratorSubType
	{
		Standalone = 0,
		/// <summary>
		/// None shares 0 with Standalone, so the two names are interchangeable, and turning the
		/// value back into text may give either name.
		/// </summary>
		None = Standalone,
		/// <summary>
		/// HasChildren is 0x40, which is 1 &lt;&lt; 6, the lowest bit of this range, so it never
		/// collides with the output subtype's 0x10 to 0x30.
		/// </summary>
		HasChildren = 0x0040,
		Child = 0x0080,
		SubChild = 0x00C0,
		LastChild = 0x0100,
		SubLastChild = 0x0140,
	};
	
	/// <summary>
	/// Occupies bits 4 and 5, starting at GraphVertexTypeOffset.OutputSubType. HasChildren, Child
	/// and LastChild are 1, 2 and 3 shifted left by 4, giving 0x10, 0x20 and 0x30. These fill the
	/// two bits exactly, so any further member would spill into bit 6, where the generator subtype
	/// starts.
	/// </summary>
	internal enum GraphVertexOutputSubType
	{
		Standalone = 0,
		/// <summary>
		/// As in the generator subtype, None aliases Standalone at 0, which is also the value with
		/// no bits set in this range.
		/// </summary>
		None = Standalone,
		HasChildren = 0x0010,
		Child = 0x0020,
		LastChild = 0x0030,
	};
	
	/// <summary>
	/// Sits at offset 0 and uses bits 0 and 1 unshifted. Its four values, 0 to 3, fill both bits,
	/// so a fifth position would spill into bit 2 and collide with GraphVertexType.
	/// </summary>
	internal enum GraphVertexPosition
	{
		Between = 0,
		First = 1,
		Last = 2,
		Only = 3,
	};
	
	/// <summary>
	/// Values are 1, 2 and 3 shifted left by the Type offset of 2, giving 4, 8 and 12 in bits 2 and
	/// 3. No member is 0, so a default value matches no name. OR-ed as ints, Dependent (8) |
	/// GraphVertexOutputSubType.Child (0x20) | GraphVertexPosition.Last (2) gives 0x2A, and (0x2A
	/// &gt;&gt; 2) &amp; 3 gives back 2, the unshifted Dependent.
	/// </summary>
	internal enum GraphVertexType
	{
		Precedent = 0x0001 << (int)GraphVertexTypeOffset.Type,
		Dependent = 0x0002 << (int)GraphVertexTypeOffset.Type,
		CurrentCell = 0x0003 << (int)GraphVertexTypeOffset.Type,
	};
	
	/// <summary>
	/// Each member is the starting bit of one range in a packed vertex value, used through an int
	/// cast as in GraphVertexType. The gaps between offsets (2, 2 and 2) are the widths held by
	/// Position, Type and OutputSubType. GeneratorSubType, the highest range, spans three bits.
	/// </summary>
	internal enum GraphVertexTypeOffset
	{
		Position = 0,
		Type = 2,
		OutputSubType = 4,
		GeneratorSubType = 6,
	};
	
	/// <summary>
	/// Plain ordinals from None (0) to FunctionDefinition (10), not bit flags. Precedent (6) and
	/// Dependent (1) are separate numbers, so a value of this type names a single kind, not a
	/// combination.
	/// </summary>
	internal enum GraphEdgeType
	{
		None = 0,
		Dependent = 1,
		PotentialDependent = 2,
		OutputArea = 3,
		FillFormula = 4,
		FunctionCall = 5,
		Precedent = 6,
		PotentialPrecedent = 7,
		Generator = 8,
		FillInput = 9,
		FunctionDefinition = 10,
	};
	
	/// <summary>
	/// Numbered 0 to 3 in declaration order from Loading to Applying, so comparing the numbers
	/// follows that order; for example, Calculating (2) is greater than Analyzing (1).
	/// </summary>
	internal enum CalcStatus
	{
		Loading = 0,
		Analyzing = 1,
		Calculating = 2,
		Applying = 3,
	};
	
	/// <summary>
	/// Its eight values match the first eight of ExpressionValueType by name and number. A cast
	/// from CellValueType to ExpressionValueType therefore lands on the member with the same name.
	/// The reverse cast only lands on a named member for values below 8.
	/// </summary>
	internal enum CellValueType
	{
		Blank = 0,
		Missing = 1,
		Pending = 2,
		Number = 3,
		InPlaceString = 4,
		AllocString = 5,
		Boolean = 6,
		Error = 7,
	};
	
	internal enum ExpressionValueType
	{
		Blank = 0,
		Missing = 1,
		Pending = 2,
		Number = 3,
		InPlaceString = 4,
		AllocString = 5,
		Boolean = 6,
		Error = 7,
		/// <summary>
		/// Array (8) and Area (9) exist only in this enum; cast to CellValueType they match no
		/// named member.
		/// </summary>
		Array = 8,
		Area = 9,
	};
	
	/// <summary>
	/// Calculate is 0, so a default-initialized field or array element of this type reads as
	/// Calculate, not as an unset state.
	/// </summary>
	internal enum FormulaClassification
	{
		Calculate = 0,
		Import = 1,
		Export = 2,
	};
	
	/// <summary>
	/// None at 0 is the default, and the other nine kinds run from 1 to 9 without gaps, so any int
	/// in 0..9 casts to a named member.
	/// </summary>
	internal enum FormulaConversionType
	{
		None = 0,
		Removed = 1,
		Reference = 2,
		Value = 3,
		FillDown = 4,
		FillRight = 5,
		Input = 6,
		Generated = 7,
		Label = 8,
		Result = 9,
	};

	/// <summary>
	/// Operator, Operation and LeafNode are one node type: a binary operator node, whose header
	/// stands between its two children.
	/// </summary>
	internal enum FormulaNodeType
	{
		Operator = 0,
		Operation = Operator,
		LeafNode = Operator,
		FunctionCall = 1,
		ArrayString = 2,
		ArrayTable = 3,
		TableRef = 4,
		Primitive = 5,
		Sequence = 6,
		Error = 7,
		/// <summary>
		/// UnaryOperator is 8, not 0, so it is separate from the three names that share value 0.
		/// </summary>
		UnaryOperator = 8,
		CellReference = 9,
		Number = 10,
	};

	/// <summary>
	/// None at 0 is the default; Sum through Var take 1 to 8, and Custom is 9, the highest value.
	/// </summary>
	internal enum DataTableColumnTotalType
	{
		None = 0,
		Sum = 1,
		Average = 2,
		Count = 3,
		CountNums = 4,
		Min = 5,
		Max = 6,
		StdDev = 7,
		Var = 8,
		Custom = 9,
	};

	/// <summary>
	/// Plain ordinals, not bit flags. Read is 0, so OR-ing it changes nothing, and ReadWrite (2) is
	/// its own value rather than Read | Write, which would be 1. Any (3) is likewise a separate
	/// member, not a combination.
	/// </summary>
	internal enum FileAccessPurpose
	{
		Read = 0,
		Write = 1,
		ReadWrite = 2,
		Any = 3,
	};

	/// <summary>
	/// Numbering starts at 1, so default(BaseParameterTypes), and any zero-initialized field of
	/// this type, is 0. That value matches no named member, and every comparison against a named
	/// value is false for it.
	/// </summary>
	public enum BaseParameterTypes
	{
		Date =  1,
		Checkable =  2,
		Number =  3,
		Text =  4,
		Folder =  5,
		ConnectionString =  6,
		Files =  7,
		VariableFiles =  8,
		FixedArray =  9,
		FixedWithLableAndHeader = 10,
		FixedWithHeader = 11,
		FixedWithLable = 12,
		VariableRowWithHeader = 13,
		VariableColWithLable = 14,
		VariableRow = 15,
		VariableCol = 16,
		VariableArray = 17,
	};
	
	/// <summary>Input and ReferenceArgument are one value: an argument read from a range.</summary>
	public enum ArgumentType
	{
		Input = 0,
		ReferenceArgument = Input,
		/// <summary>
		/// Because Input and ReferenceArgument share 0, the enum has only two distinct values, 0
		/// and 1, despite having three names.
		/// </summary>
		Result = 1,
	};
	
	/// <summary>
	/// Possible area relationships.
	/// </summary>
	public enum AreaRelation
	{
		/// <summary>
		/// ContainedBy is 0, so a default AreaRelation reads as ContainedBy, not as Disjoint.
		/// </summary>
		ContainedBy = 0,
		Equals = 1,
		Contains = 2,
		Intersects = 3,
		Disjoint = 4,
	}
	
	/// <summary>
	/// None at 0 is the default; the other five kinds take 1 to 5.
	/// </summary>
	public enum CopyFormatType
	{
		None = 0,
		RowAbove = 1,
		FirstRow = 2,
		SecondRow = 3,
		Column = 4,
		RowColumn = 5,
	};
	
	/// <summary>
	/// Only two values, 0 and 1; an uninitialized field of this type holds DataFromExcel.
	/// </summary>
	public enum CreateHandlerSource 
	{
		DataFromExcel = 0,
		SheetNames = 1,
	};
	
	/// <summary>
	/// EditDefinition at 0 is the default; ViewCells and Export follow as 1 and 2.
	/// </summary>
	public enum DefFuncWindowType
	{
		EditDefinition = 0,
		ViewCells = 1,
		Export = 2,
	};
	
	/// <summary>
	/// Represents the visibility level of a function
	/// </summary>
	public enum FunctionVisibility : int
	{
		/// <summary>
		/// Backed by int with Public at 0, so a zero-initialized visibility is Public. Values rise
		/// to NotExported at 3, so comparing the numbers orders the members from Public to
		/// NotExported.
		/// </summary>
		Public = 0,
		Internal = 1,
		Private = 2,
		NotExported = 3,
	};
	
	/// <summary>
	/// None is 0, Warning 1 and Error 2, so comparing the numbers ranks Error above Warning above
	/// None.
	/// </summary>
	public enum ExportMessageType
	{
		None = 0,
		Warning = 1,
		Error = 2,
	};
	
	/// <summary>
	/// Values at 0 is the default; BuiltinFormulas (1) and Diagnostic (2) follow.
	/// </summary>
	public enum ExportWorkbookType
	{
		Values = 0,
		BuiltinFormulas = 1,
		Diagnostic = 2,
	};
	
	/// <summary>
	/// XLS is 0, XLSX 1 and XML 2; since XLS is 0, an unset FileType field reads as XLS.
	/// </summary>
	public enum FileType
	{
		XLS = 0,
		XLSX = 1,
		XML = 2,
	};
	
	
	/// <summary>
	/// Upper-case members valued 0 to 3, with TABLE as the zero default.
	/// </summary>
	internal enum ExportFormatType
	{
		TABLE = 0,
		BORDER = 1,
		AREA = 2,
		MERGE = 3,
	};

	/// <summary>
	/// Members have no explicit values, so C# numbers them 0 to 4 in declaration order (FilesInUse
	/// 0 through Changed 4). Inserting or reordering a member renumbers every member after it,
	/// which changes the meaning of any stored or exchanged number.
	/// </summary>
	public enum ActivityLocalStatus
	{
		FilesInUse,
		Missing,
		Unchanged,
		NeedsReview,
		Changed,
	};
	/// <summary>
	/// Also numbered implicitly, from Offline (0) to Conflicting (7). Unknown is 6, not 0 or the
	/// last value, so the default value is Offline.
	/// </summary>
	public enum ActivityServerStatus
	{
		Offline,
		MissingLocal,
		MissingOnServer,
		Current,
		BehindServer,
		AheadOfServer,
		Unknown,
		Conflicting,
	};
	
	#endregion // Generated Native Enums

	#region Generated Callback Info

	/// <summary>
	/// Holds one IntPtr per named entry, each IntPtr.Zero until it is assigned. As a struct without
	/// a StructLayout attribute it is laid out sequentially, so each field's offset is its position
	/// times IntPtr.Size. In a 64-bit process, XlCall_Echo, the fourth field, sits at offset 24.
	/// The struct is copied by value, so setting a field on a copy leaves the original unchanged.
	/// </summary>
	public struct CallbackInfo
	{
		/// <summary>
		/// Fields are grouped by the text before the underscore, with the groups placed one after
		/// another. Adding an entry inside a group instead of at the end moves every later field by
		/// IntPtr.Size.
		/// </summary>
		public IntPtr XlCall_GetName;
		public IntPtr XlCall_SetName;
		public IntPtr XlCall_GetHwnd;
		public IntPtr XlCall_Echo;
		public IntPtr XlCall_New;
		public IntPtr XlCall_WorkbookInsert;
		public IntPtr XlCall_FileClose;
		public IntPtr XlCall_GetWorkspace;
		public IntPtr XlCall_RunningOnClusterIsString;
		public IntPtr XlCall_EventRegister;
		public IntPtr XlCall_Run;
		public IntPtr XlCall_Register;
		public IntPtr XlCall_Unregister;
		/// <summary>
		/// NativeException_handle stands alone between the XlCall and CalculationHandler groups.
		/// Removing it would shift every later field, starting with CalculationHandler_openDump,
		/// down by IntPtr.Size.
		/// </summary>
		public IntPtr NativeException_handle;
		public IntPtr CalculationHandler_openDump;
		public IntPtr CalculationHandler_saveDump;
		public IntPtr CalculationHandler_getSheetIds;
		public IntPtr CalculationHandler_getSheetName;
		public IntPtr CalculationHandler_onCellsCleared;
		public IntPtr CalculationHandler_setConstantArea;
		public IntPtr CalculationHandler_setCellFormula;
		public IntPtr CalculationHandler_setBookNamedVariable;
		public IntPtr CalculationHandler_setDataTable;
		public IntPtr CalculationHandler_setPivotTable;
		public IntPtr CalculationHandler_setDataTableColumn;
		public IntPtr CalculationHandler_setSheetNamedVariable;
		public IntPtr CalculationHandler_create;
		public IntPtr CalculationHandler_calculateSingleCell;
		public IntPtr CalculationHandler_calculateCellFormula;
		public IntPtr CalculationHandler_destroy;
		public IntPtr CalculationHandler_parseFormula;
		public IntPtr CalculationHandler_formulaNodeFormula;
		public IntPtr CalculationHandler_formulaNodeHeader;
		public IntPtr CalculationHandler_formulaNodeMessage;
		public IntPtr CalculationHandler_formulaNodeArgName;
		public IntPtr CalculationHandler_formulaNodeType;
		public IntPtr CalculationHandler_formulaNodeChildrenCount;
		public IntPtr CalculationHandler_formulaNodeChildren;
		public IntPtr CalculationHandler_replaceFormulaNodeChild;
		public IntPtr CalculationHandler_formulaNodeToString;
		public IntPtr CalculationHandler_formulaNodeBracket;
		public IntPtr CalculationHandler_formulaNodeColumnsOrLocation;
		public IntPtr CalculationHandler_formulaNodeUsage;
		public IntPtr CalculationHandler_formulaNodeValuePtr;
		public IntPtr CalculationHandler_formulaNodeReference;
		public IntPtr CalculationHandler_getConstFormulaRegions;
		public IntPtr CalculationHandler_getDefFuncArgsList;
		public IntPtr CalculationHandler_getFormulasWithUnsupportedFuncs;
		public IntPtr CalculationHandler_getAllFormulas;
		public IntPtr CalculationHandler_getNamedVarsRegions;
		public IntPtr CalculationHandler_getSubGraph;
		public IntPtr CalculationHandler_getDataFlowGraph;
		public IntPtr CalculationHandler_getFormulaSubTexts;
		public IntPtr CalculationHandler_getArrayFunctionNames;
		public IntPtr CalculationHandler_RegionDown;
		public IntPtr CalculationHandler_RegionRight;
		public IntPtr CalculationHandler_RegionAcross;
		public IntPtr CalculationHandler_onCalculationComplete;
		public IntPtr CalculationHandler_getFormulasToReplace;
		public IntPtr CalculationHandler_isAreaRoot;
		public IntPtr CalculationHandler_doesPivotReferExternal;
		public IntPtr CalculationHandler_getExportFormulas;
		public IntPtr CalculationHandler_createAndLoad;
		public IntPtr CalculationHandler_getDiff;
		public IntPtr CalculationHandler_seriesComponents;
		public IntPtr CalculationHandler_getSeriesComponents;
		public IntPtr CalculationHandler_isValidFormula;
		public IntPtr CalculationHandler_parseStringAsDateTime;
		public IntPtr CalculationHandler_getBookPtr;
		public IntPtr CalculationHandler_cellHasFormula;
		public IntPtr CalculationHandler_blockHasArray;
		public IntPtr CalculationHandler_getUnqualifiedFormula;
		public IntPtr CalculationHandler_getColsSwappedFormulaString;
		public IntPtr CalculationHandler_getDependentRanges;
		public IntPtr CalculationHandler_exportBinToPath;
		public IntPtr CalculationHandler_getPotentialExportInfo;
		public IntPtr CalculationHandler_getPotentialInputsInfo;
		public IntPtr CalculationHandler_getAllXFileInfos;
		public IntPtr CalculationHandler_exportDiagnostics;
		public IntPtr CalculationHandler_isReportScalar;
		public IntPtr FormulaRegions_regionSheetName;
		public IntPtr FormulaRegions_regionNamedVar;
		public IntPtr FormulaRegions_regionRemarks;
		public IntPtr FormulaRegions_regionClassification;
		public IntPtr FormulaRegions_regionContainsArrayFormula;
		public IntPtr FormulaRegions_getConstants;
		public IntPtr FormulaRegions_regionConvFormulaRC;
		public IntPtr FormulaRegions_regionfType;
		public IntPtr FormulaRegions_regionCount;
		public IntPtr FormulaRegions_getRegions;
		public IntPtr FormulaRegions_areaCount;
		public IntPtr FormulaRegions_getAreas;
		public IntPtr FormulaRegions_destroy;
		public IntPtr FormulaSubTexts_subTextsCount;
		public IntPtr FormulaSubTexts_getFormulaSubTexts;
		public IntPtr FormulaSubTexts_getSubText;
		public IntPtr FormulaSubTexts_getColorIndex;
		public IntPtr FormulaSubTexts_rangesCount;
		public IntPtr FormulaSubTexts_getPrecedentRanges;
		public IntPtr FormulaSubTexts_getSheetName;
		public IntPtr FormulaSubTexts_getArea;
		public IntPtr FormulaSubTexts_getRangeColorIndex;
		public IntPtr FormulaSubTexts_getOutputVecCount;
		public IntPtr FormulaSubTexts_getOutputVec;
		public IntPtr FormulaSubTexts_destroy;
		public IntPtr SubGraph_vertexCount;
		public IntPtr SubGraph_getVertex;
		public IntPtr SubGraph_destroy;
		public IntPtr DataFlowGraph_subGraphCount;
		public IntPtr DataFlowGraph_subGraphFuncName;
		public IntPtr DataFlowGraph_vertexCount;
		public IntPtr DataFlowGraph_getVertex;
		public IntPtr DataFlowGraph_getVertexDependents;
		public IntPtr DataFlowGraph_getVertexInfo;
		public IntPtr DataFlowGraph_destroy;
		public IntPtr FuncDefWrapper_argumentCount;
		public IntPtr FuncDefWrapper_getFuncName;
		public IntPtr FuncDefWrapper_getArgs;
		public IntPtr FuncDefWrapper_sheetName;
		public IntPtr FuncDefWrapper_getArea;
		public IntPtr FuncDefWrapper_getArgType;
		public IntPtr FuncDefWrapper_getRegFuncType;
		public IntPtr FuncDefWrapper_destroy;
		public IntPtr FuncDefWrapper_isValidFuncName;
		public IntPtr NamedVarsRegions_regionSheetName;
		public IntPtr NamedVarsRegions_regionNamedVar;
		public IntPtr NamedVarsRegions_regionCount;
		public IntPtr NamedVarsRegions_getRegions;
		public IntPtr NamedVarsRegions_isError;
		public IntPtr NamedVarsRegions_hasConstant;
		public IntPtr NamedVarsRegions_isUsed;
		public IntPtr NamedVarsRegions_isCircular;
		public IntPtr NamedVarsRegions_destroy;
		public IntPtr ProgressListener_requestCancellation;
		public IntPtr ProgressListener_getProgress;
		public IntPtr DefFuncManager_loadLibrary;
		public IntPtr DefFuncManager_loadFunction;
		public IntPtr DefFuncManager_getLocalFunctionCount;
		public IntPtr DefFuncManager_getLocalFunctions;
		public IntPtr DefFuncManager_activateWorkbook;
		public IntPtr DefFuncManager_deactivateWorkbook;
		public IntPtr DefFuncManager_renameWorkbook;
		public IntPtr DefFuncManager_closeWorkbook;
		public IntPtr DefFuncManager_getActiveWorkbook;
		public IntPtr DefFuncManager_saveFunctions;
		public IntPtr DefFuncManager_removeLoneRegions;
		public IntPtr DefFuncManager_updateDefinedFunction;
		public IntPtr DefFuncManager_hasExportFunctions;
		public IntPtr DefFuncManager_getErrorInLastCalcFlag;
		public IntPtr DefFuncManager_isLambdaFunction;
		public IntPtr DefFuncManager_setActiveFunction;
		public IntPtr DefFuncManager_registerAllFunctions;
		public IntPtr DefFuncManager_unregisterAllFunctions;
		public IntPtr DefFuncManager_getDefinedFunctionByLookup;
		public IntPtr DefFuncManager_writeFunctionToBin;
		public IntPtr DefFuncManager_definedFunctionReturnsArray;
		public IntPtr DefFuncManager_debugDefinedFunction;
		public IntPtr DefFuncManager_isDebugMode;
		public IntPtr FuncLibrary_unload;
		public IntPtr FuncLibrary_deleteFunction;
		public IntPtr FuncLibrary_updateFunction;
		public IntPtr DefFuncInfo_name;
		public IntPtr DefFuncInfo_getReferencedFunctions;
		public IntPtr DefFuncInfo_cell;
		public IntPtr DefFuncInfo_openAsWorkbook;
		public IntPtr DefFuncInfo_getVisibility;
		public IntPtr DefFuncInfo_setVisibility;
		public IntPtr DefFuncInfo_getLibrary;
		public IntPtr DefFuncInfo_getRegionsInGraph;
		public IntPtr DefFuncInfo_getDefFuncCapturedRegions;
		public IntPtr DefFuncInfo_getMacro;
		public IntPtr DefFuncInfo_getNameAndDetails;
		public IntPtr DefFuncInfo_getDescription;
		public IntPtr DefFuncInfo_getParametersDescription;
		public IntPtr OverlayLayer_create;
		public IntPtr OverlayLayer_destroy;
		public IntPtr OverlayLayer_addRange;
		public IntPtr OverlayLayer_clearRanges;
		public IntPtr OverlayLayer_updateVisibleRanges;
		public IntPtr OverlayLayer_deleteRange;
		public IntPtr OverlayLayer_enable;
		public IntPtr OverlayLayer_disable;
		public IntPtr LicenseManager_getDetails;
		public IntPtr LicenseManager_activate;
		public IntPtr LicenseManager_getIdentifier;
		public IntPtr LicenseManager_loadLicenseResponse;
		public IntPtr LicenseManager_getVersionStr;
		public IntPtr DefFuncCalculationInfo_getArgumentCount;
		public IntPtr DefFuncCalculationInfo_getArgumentInfo;
		public IntPtr DefFuncCalculationInfo_getInputValuePtr;
		public IntPtr DefFuncCalculationInfo_getDefinitionCell;
		public IntPtr DefFuncCalculationInfo_setOutputValueSize;
		public IntPtr DefFuncCalculationInfo_getFuncName;
		public IntPtr DefFuncCalculationInfo_getCallingCell;
		public IntPtr PrilaNexNative_getCellValueString;
		public IntPtr PrilaNexNative_fetchRowFromRowReader;
		public IntPtr PrilaNexNative_setOutCellValueString;
		public IntPtr PrilaNexNative_downloadUrlToFile;
		public IntPtr PrilaNexNative_getHttpResponse;
		public IntPtr PrilaNexNative_createExpressionValue;
		public IntPtr PrilaNexNative_createExpressionValueArray;
		public IntPtr PrilaNexNative_appendRowToExpressionValue;
		public IntPtr PrilaNexNative_loadChunk;
		public IntPtr PrilaNexNative_destroyExpressionValue;
		public IntPtr PrilaNexNative_convertFormulaToRC;
		public IntPtr PrilaNexNative_setTempDataPath;
		public IntPtr PrilaNexNative_getTempDataPath;
		public IntPtr PrilaNexNative_getToolsParentPath;
		public IntPtr PrilaNexNative_resolveFilePath;
		public IntPtr PrilaNexNative_getExportRegions;
		public IntPtr PrilaNexNative_processOptions;
		public IntPtr PrilaNexNative_checkCancellationAndReportProgress;
		public IntPtr PrilaNexNative_fixSourceFormula;
		public IntPtr PrilaNexNative_setMaxChunksInMemory;
		public IntPtr PrilaNexNative_reportStatus;
		public IntPtr PrilaNexNative_setStatusMessage;
		public IntPtr ExportRegions_sheetName;
		public IntPtr ExportRegions_namedVar;
		public IntPtr ExportRegions_convertedFormula;
		public IntPtr ExportRegions_area;
		public IntPtr ExportRegions_isArrayFormula;
		public IntPtr ExportRegions_valuePtr;
		public IntPtr ExportRegions_conversionType;
		public IntPtr ExportRegions_formatType;
		public IntPtr ExportRegions_count;
		public IntPtr ExportRegions_get;
		public IntPtr ExportRegions_destroy;
		public IntPtr ExportFormats_sourceSheetName;
		public IntPtr ExportFormats_targetSheetName;
		public IntPtr ExportFormats_sourceArea;
		public IntPtr ExportFormats_targetArea;
		public IntPtr ExportFormats_conditionValue;
		public IntPtr ExportFormats_tableStyle;
		public IntPtr ExportFormats_headerValue;
		public IntPtr ExportFormats_totalRowValue;
		public IntPtr ExportFormats_firstColValue;
		public IntPtr ExportFormats_lastColValue;
		public IntPtr ExportFormats_bandedRowsValue;
		public IntPtr ExportFormats_bandedColsValue;
		public IntPtr ExportFormats_rowsToMerge;
		public IntPtr ExportFormats_colsToMerge;
		public IntPtr ExportFormats_exportFormatType;
		public IntPtr ExportFormats_count;
		public IntPtr ExportFormats_get;
		public IntPtr ExportFormats_destroy;
		public IntPtr TemplatePrintArray_printArea;
		public IntPtr TemplatePrintArray_templateArea;
		public IntPtr TemplatePrintArray_printFormatArea;
		public IntPtr TemplatePrintArray_templateSheetName;
		public IntPtr TemplatePrintArray_formatSheetName;
		public IntPtr TemplatePrintArray_getPrintCondition;
		public IntPtr TemplatePrintArray_getTemplateCondition;
		public IntPtr TemplatePrintArray_get;
		public IntPtr TemplatePrintArray_getElement;
		public IntPtr TemplatePrintArray_count;
		public IntPtr TemplatePrintArray_destroy;
		public IntPtr TemplateCellsArray_printCellArea;
		public IntPtr TemplateCellsArray_templateCellArea;
		public IntPtr TemplateCellsArray_templateSheetName;
		public IntPtr TemplateCellsArray_dataArray;
		public IntPtr TemplateCellsArray_isMerged;
		public IntPtr TemplateCellsArray_get;
		public IntPtr TemplateCellsArray_getElement;
		public IntPtr TemplateCellsArray_count;
		public IntPtr TemplateCellsArray_destroy;
		/// <summary>
		/// Nothing in the struct ties a group to its place. Moving the XlAddIn entries, or any
		/// other group, changes the offset of every field between the old and new positions.
		/// </summary>
		public IntPtr XlAddIn_XlAutoOpen;
		public IntPtr XlAddIn_XlAutoClose;
		public IntPtr XlAddIn_XlAutoRemove;
		public IntPtr XlAddIn_DllRegisterServer;
		public IntPtr XlAddIn_DllUnregisterServer;
		public IntPtr XlAddIn_DllGetClassObject;
		public IntPtr XlAddIn_DllCanUnloadNow;
		public IntPtr XlAddIn_SyncMacro;
		public IntPtr XlAddIn_CalculationCanceled;
		public IntPtr XlAddIn_CalculationEnded;
		public IntPtr XlAddIn_GetAppIDispatch;
		public IntPtr PrilaNexRibbon_WriteDefinedNames;
		public IntPtr PrilaNexRibbon_ReadDefinedNames;
		public IntPtr PrilaNexRibbon_GetOpenFileName;
		public IntPtr PrilaNexRibbon_ManageLibraries;
		public IntPtr PrilaNexRibbon_ShowConstantFormulas;
		public IntPtr PrilaNexRibbon_ShowFormulasWithUnsupportedFuncs;
		public IntPtr PrilaNexRibbon_ShowExportSheets;
		public IntPtr PrilaNexRibbon_EditDefineFunction;
		public IntPtr PrilaNexRibbon_ViewDefineFunction;
		public IntPtr PrilaNexRibbon_ExportDefineFunction;
		public IntPtr PrilaNexRibbon_ShowNamedVariables;
		public IntPtr PrilaNexRibbon_ShowPrecedentsAndDependents;
		public IntPtr PrilaNexRibbon_ShowDebugDefFunc;
		public IntPtr PrilaNexRibbon_ShowErrorMessage;
		public IntPtr PrilaNexRibbon_CreateRunCellButton;
		public IntPtr PrilaNexRibbon_Publish;
		public IntPtr CalculationHelper_SaveSelectionAndScrollPosition;
		public IntPtr CalculationHelper_RestoreSelectionAndScrollPosition;
		public IntPtr CalculationHelper_OpenWorkbook;
		public IntPtr CalculationHelper_SaveWorkbook;
		public IntPtr CalculationHelper_HideCellComment;
		public IntPtr CalculationHelper_CalculateSingleCell;
		public IntPtr CalculationHelper_ClearSingleCell;
		public IntPtr CalculationHelper_GetActiveBookUsedRange;
		public IntPtr CalculationHelper_PopulateSingleName;
		public IntPtr CalculationHelper_PopulateNames;
		public IntPtr CalculationHelper_PopulateTables;
		public IntPtr CalculationHelper_PopulateSingleSheetName;
		public IntPtr CalculationHelper_PopulateSheetNames;
		public IntPtr CalculationHelper_PopulateSheet;
		public IntPtr CalculationHelper_CreateNonBlankRanges;
		public IntPtr CalculationHelper_ClearContinueCells;
		public IntPtr CalculationHelper_ResetFormula;
		public IntPtr CalculationHelper_AddFormula;
		public IntPtr CalculationHelper_StartCalculation;
		public IntPtr CalculationHelper_AddLogEntry;
		public IntPtr CalculationHelper_CompleteCalculation;
		public IntPtr CalculationHelper_CloseDbConnections;
		public IntPtr CalculationHelper_CloseLogAfterCalculation;
		public IntPtr CalculationHelper_GetActiveWorkbookName;
		public IntPtr CalculationHelper_GetCellComment;
		public IntPtr CalculationHelper_SetCellComment;
		public IntPtr CalculationHelper_ClearCalculationLog;
		public IntPtr CalculationHelper_ShowCalculationLog;
		public IntPtr CalculationHelper_SetupCalculationComplete;
		public IntPtr CalculationHelper_CheckAreaAndClearFilter;
		public IntPtr CalculationHelper_RegionFormats;
		public IntPtr CalculationHelper_RegionBorders;
		public IntPtr CalculationHelper_RegionTables;
		public IntPtr CalculationHelper_ExtendNumberFormats;
		public IntPtr CalculationHelper_ClearRegionFormat;
		public IntPtr CalculationHelper_IsEnableDiagnostics;
		public IntPtr CalculationHelper_CloneWorkbook;
		public IntPtr CalculationHelper_CloseWorkbook;
		public IntPtr CalculationHelper_GetValidBookName;
		public IntPtr CalculationHelper_SetFormulaName;
		public IntPtr CalculationHelper_SetFormula;
		public IntPtr CalculationHelper_SetStringValue;
		public IntPtr CalculationHelper_PopulatePivotTables;
		public IntPtr CalculationHelper_CopyActiveWorkbook;
		public IntPtr CalculationHelper_SaveCleanedExportSheetsSrcBook;
		public IntPtr CalculationHelper_GetDataFromExcelAddin;
		public IntPtr CalculationHelper_GetDataFromExcelBlockAddin;
		public IntPtr CalculationHelper_IsInIndicativeMode;
		public IntPtr DisplayHelper_GetCellCoordinates;
		/// <summary>
		/// These four OverlayLayer entries sit apart from the other OverlayLayer fields higher up,
		/// and CalculationHelper_AddIOSheet and CalculationHelper_WaitForInput below sit apart from
		/// their own group. As everywhere in this struct, position, not prefix, sets the offset.
		/// </summary>
		public IntPtr OverlayLayer_GetMousePosition;
		public IntPtr OverlayLayer_NotifyMouseSelection;
		public IntPtr OverlayLayer_ScrollIntoView;
		public IntPtr OverlayLayer_NotifyDoubleClick;
		public IntPtr CalculationHelper_AddIOSheet;
		public IntPtr CalculationHelper_WaitForInput;
		public IntPtr Logger_LogMessage;
		public IntPtr DataFunctions_QueryHtmlFile;
		public IntPtr DataFunctions_GetDataFromExcel;
		public IntPtr DataFunctions_GetDataFromExcelBlock;
		public IntPtr DataFunctions_ExportSheets;
		public IntPtr DataFunctions_ExportDiagnostics;
		public IntPtr DataFunctions_ExportRangeToExcel;
		public IntPtr DataFunctions_ExportToDbf;
		public IntPtr DataFunctions_GetDataFromDbf;
		public IntPtr DataFunctions_GetFormatToApply;
		public IntPtr DataFunctions_OpenExcelPackage;
		public IntPtr DataFunctions_CloseExcelPackage;
		public IntPtr DataFunctions_GetConnectionType;
		public IntPtr DataFunctions_QueryDatabase;
		public IntPtr DataFunctions_ExportToDatabase;
		public IntPtr DataFunctions_GetSheetNames;
		public IntPtr DataFunctions_ExtractZip;
		public IntPtr DataFunctions_GenerateXml;
		public IntPtr DataFunctions_QueryXmlFile;
		public IntPtr DataFunctions_QueryJsonFile;
		public IntPtr DataFunctions_GetDataFromEmail;
		public IntPtr DataFunctions_ReplaceXmlValues;
		public IntPtr DataFunctions_ExportToXml;
		public IntPtr DataFunctions_XmlToString;
		public IntPtr DataFunctions_ExportToHtml;
		public IntPtr DataFunctions_DeleteRowsFromTable;
		public IntPtr DataFunctions_SendEmail;
		public IntPtr DataFunctions_DataFromPDF;
		public IntPtr DataFunctions_CreateDirectoryForFilePath;
		public IntPtr DataFunctions_ExpandParameterizedMessage;
		public IntPtr DataFunctions_DownloadFileOverHttp;
		public IntPtr DataFunctions_AmazonS3FileTransfer;
		public IntPtr DataFunctions_AmazonS3GetAllFiles;
		public IntPtr DataFunctions_AzureBlobTransfer;
		public IntPtr DataFunctions_AzureStorageGetAllFiles;
		public IntPtr DataFunctions_GetCurrentUser;
		public IntPtr DataFunctions_HttpStart;
		public IntPtr DataFunctions_HttpRequest;
		public IntPtr DataFunctions_FtpTransferFiles;
		public IntPtr DataFunctions_FtpListDirectory;
		public IntPtr DataFunctions_GetMergedCellsActual;
		public IntPtr DataFunctions_GetStaticPath;
		public IntPtr DataFunctions_HashText;
		public IntPtr DataFunctions_Base64Convert;
		public IntPtr DataFunctions_UrlEncode;
		public IntPtr DataFunctions_MarkdownToHtml;
		public IntPtr DataFunctions_UniqueIdentifier;
		public IntPtr DataFunctions_GetADUserInfo;
		public IntPtr SpreadsheetCoreHost_setupWorkbook;
		public IntPtr SpreadsheetCoreHost_destroy;
		public IntPtr SpreadsheetCoreHost_setRangeValues;
		public IntPtr SpreadsheetCoreHost_getCalculatedValues;
		public IntPtr SpreadsheetCoreHost_runWorkbook;
		public IntPtr SpreadsheetCoreHost_setToolParentPath;
		/// <summary>
		/// This is the last field; appending new entries after it is the only change that leaves
		/// every existing offset as it is.
		/// </summary>
		public IntPtr SpreadsheetCoreHost_analyze;
	}

	#endregion // Generated Callback Info
}
