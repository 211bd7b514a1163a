// Stand-in for the enumerations of Microsoft.Office.Interop.Excel and Microsoft.Office.Core that
// PrilaNex.net names, with Excel's own values.
namespace Microsoft.Office.Interop.Excel
{
    public enum XlFileFormat { xlCSV = 6, xlTextPrinter = 36, xlTextWindows = 20, xlHtml = 44, xlWebArchive = 45, xlOpenXMLWorkbook = 51, xlOpenXMLWorkbookMacroEnabled = 52, xlExcel12 = 50, xlExcel8 = 56 }
    public enum XlSearchDirection { xlNext = 1, xlPrevious = 2 }
    public enum Constants { xlAutomatic = -4105, xlBottom = -4107, xlLeft = -4131, xlNone = -4142, xlRight = -4152, xlTop = -4160 }
    public enum XlConsolidationFunction { xlAverage = -4106, xlCount = -4112, xlCountNums = -4113, xlDistinctCount = 11, xlMax = -4136, xlMin = -4139, xlProduct = -4149, xlStDev = -4155, xlStDevP = -4156, xlSum = -4157, xlVar = -4164, xlVarP = -4165 }
    public enum XlUnderlineStyle { xlUnderlineStyleNone = -4142, xlUnderlineStyleSingle = 2 }
    public enum XlLineStyle { xlContinuous = 1, xlLineStyleNone = -4142 }
    public enum XlFormControl { xlButtonControl = 0 }
    public enum XlBuiltInDialog { xlDialogSaveAs = 5, xlDialogFunctionWizard = 450 }
    public enum XlBordersIndex { xlDiagonalDown = 5, xlDiagonalUp = 6, xlEdgeLeft = 7, xlEdgeTop = 8, xlEdgeBottom = 9, xlEdgeRight = 10, xlInsideVertical = 11, xlInsideHorizontal = 12 }
    public enum XlPasteSpecialOperation { xlPasteSpecialOperationNone = -4142 }
    public enum XlSearchOrder { xlByRows = 1, xlByColumns = 2 }
    public enum XlCellType { xlCellTypeConstants = 2, xlCellTypeFormulas = -4123 }
    public enum XlReferenceStyle { xlA1 = 1, xlR1C1 = -4150 }
    public enum XlFormatConditionType { xlExpression = 2 }
    public enum XlSaveAsAccessMode { xlNoChange = 1 }
    public enum XlDirection { xlDown = -4121, xlToLeft = -4159, xlToRight = -4161, xlUp = -4162 }
    public enum XlSheetVisibility { xlSheetHidden = 0, xlSheetVeryHidden = 2, xlSheetVisible = -1 }
    public enum XlFindLookIn { xlFormulas = -4123, xlValues = -4163 }
    public enum XlLookAt { xlWhole = 1, xlPart = 2 }
    public enum XlPivotTableSourceType { xlDatabase = 1 }
    public enum XlColorIndex { xlColorIndexAutomatic = -4105, xlColorIndexNone = -4142 }
    public enum XlPasteType { xlPasteValues = -4163 }
    public enum XlCalculation { xlCalculationAutomatic = -4105, xlCalculationManual = -4135, xlCalculationSemiautomatic = 2 }
    public enum XlTableStyleElementType { xlWholeTable = 0, xlHeaderRow = 1, xlTotalRow = 2, xlFirstColumn = 3, xlLastColumn = 4, xlRowStripe1 = 5, xlRowStripe2 = 6, xlColumnStripe1 = 7, xlColumnStripe2 = 8 }
}

namespace Microsoft.Office.Core
{
    public enum MsoThemeColorSchemeIndex { msoThemeDark1 = 1, msoThemeLight1 = 2, msoThemeDark2 = 3, msoThemeLight2 = 4, msoThemeAccent1 = 5, msoThemeAccent2 = 6, msoThemeAccent3 = 7, msoThemeAccent4 = 8, msoThemeAccent5 = 9, msoThemeAccent6 = 10 }
    public enum MsoAppLanguageID { msoLanguageIDUI = 2 }
}
