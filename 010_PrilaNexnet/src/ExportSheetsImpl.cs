/*
 * Exports selected worksheets from a source workbook into a destination .xlsx file. A new
 * destination is made by copying the source file, then deleting and renaming sheets. An existing
 * destination is opened instead, and each exported sheet replaces the one at its old position. The
 * constructor reads from native handles the sheet-name map, the blank-value rules, the theme
 * colors and the per-sheet regions and formats. ProcessBook then prepares the destination and runs
 * each sheet through several steps: ranges, names, view, conditional formats, format patterns,
 * column settings and chart sources. It then moves footer rows and columns, applies protection,
 * handles workbook-level names and passwords, and saves. Dispose releases the destination package.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using PrilaNex.AppModel;
using OfficeOpenXml;
using System.IO;
using System.Security;
using System.Data.OleDb;
using OfficeOpenXml.FormulaParsing.Excel.Functions.DateTime;
using System.Xml;
using System.Drawing;
using OfficeOpenXml.Drawing.Chart;

namespace PrilaNex.net
{
  public class ExportSheetsImpl : IDisposable
  {
    /// <summary>
    /// Current-culture, case-insensitive comparer used for every sheet-name and defined-name lookup
    /// in this class, so "Sheet1" and "SHEET1" resolve to the same entry.
    /// </summary>
    internal static readonly StringComparer COMP = StringComparer.CurrentCultureIgnoreCase;

    /// <summary>
    /// Cell-type codes passed to setCellType in NpoiValue for numeric, string and error cells.
    /// </summary>
    private const int PoiCellTypeNumeric = 0;
    private const int PoiCellTypeString = 1;
    private const int PoiCellTypeError = 5;

    /// <summary>
    /// Native handles kept for the life of the object; they are wrapped by ExpressionValue or
    /// passed back to PrilaNexNative when regions are loaded and chart formulas are rewritten.
    /// </summary>
    private readonly IntPtr bookPtr;
    private readonly IntPtr argsPtr;
    private readonly IntPtr oldToNewSheetNameMapPtr;
    private readonly IntPtr formatOpsPtr;
    private readonly FileInfo destFileInfo;
    private readonly IntPtr usedAreasPtr;
    /// <summary>
    /// Set by the constructor from the blank-values argument; only SetValue passes these two flags
    /// on to EPPlusValue.
    /// </summary>
    private readonly bool naToBlank;
    private readonly bool emptyToBlank;
    private readonly ExportWorkbookType exportBookType;
    public readonly BookColorScheme colorScheme;
    /// <summary>
    /// Resolved from a GCHandle in the constructor and read as the source of sheet copies, theme
    /// colors and column settings.
    /// </summary>
    private readonly ExcelPackage srcPackage;
    /// <summary>
    /// Keyed by source sheet name; it holds only the rows flagged for export, and its enumeration
    /// order drives the per-sheet loops in ProcessBook.
    /// </summary>
    private readonly Dictionary<string, SheetExportInfo> oldToNewSheetNameMap = new Dictionary<string, SheetExportInfo>(COMP);
    /// <summary>
    /// Defined names removed from every collection passed to ProcessNamedVars, after the
    /// region-specific updates, so they go from both sheet and workbook scope.
    /// </summary>
    private List<string> NamedVarsToRemove = new List<string>()
      { "Print_Area", "Print_Titles", "_FilterDatabase", "_xlnm._FilterDatabase", "_xlnm.Criteria", "_xlnm.Extract",
        "_xlnm.Consolidate_Area", "_xlnm.Database", "_xlnm.Sheet_Title", "_xlfn.AVERAGEIF", "_xlfn.AVERAGEIFS",
        "_xlfn.CUBEKPIMEMBER", "_xlfn.CUBEMEMBER", "_xlfn.CUBEMEMBERPROPERTY", "_xlfn.CUBERANKEDMEMBER",
        "_xlfn.CUBESET", "_xlfn.CUBESETCOUNT", "_xlfn.CUBEVALUE", "_xlfn.COUNTIFS", "_xlfn.IFERROR", "_xlfn.SUMIFS"};
    /// <summary>
    /// Per-sheet regions and formats keyed by source sheet name; the empty-string key holds
    /// workbook-scope names read by ProcessGlobalNamedVar.
    /// </summary>
    private readonly Dictionary<string, SheetData> dataMap = new Dictionary<string, SheetData>(COMP);
    private bool CreateNew { get; }
    /// <summary>
    /// True when the destination file does not exist yet or a fresh file was requested; ProcessBook
    /// uses it to choose between copying the whole source file and merging into the existing file.
    /// </summary>
    private bool IsNewBook => !destFileInfo.Exists || CreateNew;

    private ExcelWorkbook SrcBook => srcPackage.Workbook;
    private ExcelWorkbook DestBook => destPackage.Workbook;
    /// <summary>
    /// Always returns a non-null entry, adding an empty SheetData (with empty lists) on first use
    /// of a sheet name.
    /// </summary>
    private SheetData GetOrCreateSheetData(string sheetName)
    {
      if (dataMap.ContainsKey(sheetName))
        return dataMap[sheetName];
      SheetData result = new SheetData();
      dataMap.Add(sheetName, result);
      return result;
    }
    /// <summary>
    /// Returns null for a sheet that has no regions and no formats; ProcessSheet relies on that to
    /// skip range, name and column work.
    /// </summary>
    private SheetData GetSheetData(string sheetName)
    {
      if (dataMap.ContainsKey(sheetName))
        return dataMap[sheetName];
      return null;
    }
    /// <summary>
    /// readPassword opens an existing destination; writePassword encrypts the saved file and is
    /// also tried as a fallback for opening.
    /// </summary>
    private string readPassword;
    private string writePassword;
    /// <summary>
    /// Name of the sheet selected just before saving; no sheet is selected by it when no name
    /// matches.
    /// </summary>
    private string initialSelect;
    /// <summary>
    /// Null until LoadDestPackage runs from one of the Prepare methods in ProcessBook.
    /// </summary>
    private ExcelPackage destPackage;
    private bool disposedValue;

    /// <summary>
    /// Blank values may be a scalar or an array. Any #N/A in them turns on naToBlank and any empty
    /// string turns on emptyToBlank, so {#N/A, ""} sets both, while a scalar 0 sets neither. The
    /// order of the later steps matters: the name map, destFileInfo and srcPackage must all exist
    /// before LoadSheetData runs.
    /// </summary>
    public ExportSheetsImpl
      (IntPtr argsPtr,
      IntPtr bookPtr,
      IntPtr oldToNewSheetNameMapPtr,
      ExportWorkbookType exportBookType,
      IntPtr packagePtr,
      string destPath,
      IntPtr formatOpsPtr,
      int[] themeColorInts,
      bool createNew,
      IntPtr usedAreasPtr,
      IntPtr blankValuesPtr,
      string readPassword,
      string writePassword,
      string initialSelect)
    {
      this.argsPtr = argsPtr;
      this.bookPtr = bookPtr;
      this.oldToNewSheetNameMapPtr = oldToNewSheetNameMapPtr;
      this.exportBookType = exportBookType;
      this.formatOpsPtr = formatOpsPtr;
      CreateNew = createNew;
      this.usedAreasPtr = usedAreasPtr;
      var blanks = new ExpressionValue(blankValuesPtr);
      if (blanks.IsArray)
      {
        for (int r = 0; r < blanks.Rows; r++)
        {
          for (int c = 0; c < blanks.Cols; c++)
          {
            var val = blanks.GetArrayCellValue(r, c);
            if (val is ErrorWrapper er && er.ToErrorType() == ErrorType.NA)
              naToBlank = true;
            else if (val as string == "")
              emptyToBlank = true;
          }
        }
      }
      else if (blanks.IsError(ErrorType.NA))
        naToBlank = true;
      else if (blanks.ScalarValue as string == "")
        emptyToBlank = true;
      this.readPassword = readPassword;
      this.writePassword = writePassword;
      this.initialSelect = initialSelect;
      // Only IOException, which includes an overlong path, is turned into a function status; other
      // exceptions from FileInfo propagate unchanged.
      try
      {
        destFileInfo = new FileInfo(destPath);
      }
      catch (IOException e)
      {
        throw new FunctionStatusException(-999999, e.Message);
      }
      LoadNamesMap(oldToNewSheetNameMapPtr);
      // packagePtr must be a GCHandle whose target is an ExcelPackage, otherwise the cast throws.
      srcPackage = (ExcelPackage)GCHandle.FromIntPtr(packagePtr).Target;
      // The workbook's own theme is preferred; the integer colors from the caller are only the
      // fallback.
      var test = srcPackage.Workbook.GetThemeColors();
      if (test != null)
        colorScheme = new BookColorScheme(test);
      else
      {
        Logger.LogMessage(LogSeverity.Warning, "Failed to obtain theme colors from the workbook");
        colorScheme = GetThemeColors(themeColorInts);
      }
      LoadSheetData(); // Must happen after destFileInfo and srcPackage have been loaded
    }

    /// <summary>
    /// Turns an Excel theme index plus tint into an RGB color. It converts the theme color to hue,
    /// luminance and saturation, shifts the luminance by the tint, and converts back.
    /// </summary>
    public class BookColorScheme
    {
      private readonly Color[] primaryColors;
      struct HlsColor
      {
        public double A;
        public double H;
        public double L;
        public double S;
      }
      internal BookColorScheme(Color[] colors)
      {
        // Only the first ten colors are kept, matching the 0..9 index range accepted by GetRgb.
        primaryColors = colors.Take(10).ToArray();
      }
      /// <summary>
      /// Index and tint are range-checked first. Tint 0 keeps the color, and a negative tint scales
      /// luminance down. A positive tint pulls it toward white: with L 0.5 and tint 0.4, 127.5*0.6
      /// + (255-153) = 178.5, so L becomes 0.7.
      /// </summary>
      public Color GetRgb(int themeIndex, double tint)
      {
        if (themeIndex < 0 || themeIndex > 9 || tint < -1 || tint > 1)
          throw new FunctionStatusException(-32009, "Invalid color encountered");
        var mainColor = primaryColors[themeIndex];
        var hlsColor = RgbToHls(mainColor);
        hlsColor.L = CalcLumValue(hlsColor.L * 255d, tint) / 255d;
        return HlsToRgb(hlsColor);
      }
      /// <summary>
      /// Works on channels scaled to 0..1. Gray (all channels equal) returns early with H and S
      /// zero and L equal to the channel value, which also avoids dividing by a zero delta.
      /// </summary>
      private HlsColor RgbToHls(Color rgbColor)
      {
        HlsColor hlsColor = new HlsColor();
        var red = rgbColor.R / 255d;
        var grn = rgbColor.G / 255d;
        var blu = rgbColor.B / 255d;
        var alp = rgbColor.A / 255d;
        
        var colorMin = Math.Min(red, Math.Min(grn, blu));
        var colorMax = Math.Max(red, Math.Max(grn, blu));
        var delta = colorMax - colorMin;

        if (colorMax == colorMin)
        {
          hlsColor.H = 0;
          hlsColor.S = 0;
          hlsColor.L = colorMax;
          hlsColor.A = alp;
          return hlsColor;
        }

        hlsColor.L = (colorMin + colorMax) / 2;
        // Saturation uses a different denominator below and above mid luminance. For pure red
        // (255,0,0), L is 0.5, so the second form gives 1/(2-1-0) = 1.
        if (hlsColor.L < 0.5) hlsColor.S = delta / (colorMax + colorMin);
        else hlsColor.S = delta / (2.0 - colorMax - colorMin);

        // These three checks are not exclusive; when two channels tie for maximum, the later check
        // wins (red = green = max uses the green formula).
        if (red == colorMax) hlsColor.H = (grn - blu) / delta;
        if (grn == colorMax) hlsColor.H = (2.0) + (blu - red) / delta;
        if (blu == colorMax) hlsColor.H = (4.0) + (red - grn) / delta;
        hlsColor.H = hlsColor.H * 60;
        if (hlsColor.H < 0) hlsColor.H += 360;
        hlsColor.A = alp;
        return hlsColor;
      }

      /// <summary>
      /// Zero saturation gives gray directly. Otherwise t1 and t2 are the upper and lower bounds,
      /// and the hue is offset by +1/3, 0 and -1/3 for red, green and blue. For red with L 0.5 and
      /// S 1, t1 is 1 and t2 is 0, which gives 1, 0 and 0, so the result is (255,0,0). Casting to
      /// int truncates rather than rounds.
      /// </summary>
      private Color HlsToRgb(HlsColor hlsColor)
      {
        if (hlsColor.S == 0)
          return Color.FromArgb((int)(hlsColor.A * 255), (int)(hlsColor.L * 255), (int)(hlsColor.L * 255), (int)(hlsColor.L * 255));

        double t1, t2;
        if (hlsColor.L < 0.5)
          t1 = hlsColor.L * (1 + hlsColor.S);
        else
          t1 = hlsColor.L + hlsColor.S - hlsColor.L * hlsColor.S;
        t2 = 2 * hlsColor.L - t1;
        var H = hlsColor.H / 360;
        var t3 = H + (1.0 / 3.0);
        var red = SetColor(t1, t2, t3);
        var t3_ = H;
        var green = SetColor(t1, t2, t3_);
        var t3__ = H - (1.0 / 3.0);
        var blue = SetColor(t1, t2, t3__);
        return Color.FromArgb((int)(hlsColor.A * 255), (int)(red * 255), (int)(green * 255), (int)(blue * 255));
      }

      /// <summary>
      /// Wraps t3 into 0..1, then picks one of four hue segments: rising ramp, flat t1, falling
      /// ramp, flat t2. With t1 1 and t2 0, t3 2/3 falls into the last segment and gives 0.
      /// </summary>
      private double SetColor(double t1, double t2, double t3)
      {
        if (t3 < 0) t3 += 1.0;
        if (t3 > 1) t3 -= 1.0;
        double data;
        if (6.0 * t3 < 1)
          data = t2 + (t1 - t2) * 6.0 * t3;
        else if (2.0 * t3 < 1)
          data = t1;
        else if (3.0 * t3 < 2) data = (t2 + (t1 - t2) * ((2.0 / 3.0) - t3) * 6.0);
        else
          data = t2;
        return data;
      }

      /// <summary>
      /// lum is on a 0..255 scale. A negative tint scales it toward 0; a positive tint scales it
      /// toward 255, e.g. lum 100 with tint 0.5 gives 50 + 127.5 = 177.5.
      /// </summary>
      private double CalcLumValue(double lum, double tint)
      {
        double result = 0;
        if (tint < 0)
        {
          result = lum * (1.0 + tint);
        }
        else
        {
          result = lum * (1.0 - tint) + (255 - 255 * (1.0 - tint));
        }
        return result;
      }
    }

    /// <summary>
    /// Each integer is split lowest byte first. The lowest byte becomes the red argument of
    /// Color.FromArgb, the next byte green and the third blue, so 255 (0x0000FF) gives pure red.
    /// Bytes above the third are dropped.
    /// </summary>
    public static BookColorScheme GetThemeColors(int[] colorInts)
    {
      var result = colorInts
        .Select(ci =>
        {
          var blu = ci % 256;
          ci /= 256;
          var grn = ci % 256;
          ci /= 256;
          var red = ci % 256;
          return Color.FromArgb(blu, grn, red);
        })
        .ToArray();
      return new BookColorScheme(result);
    }

    /// <summary>
    /// Array columns are: 0 old name, 1 new name, 2 include flag, 3 protect value, 4 footer rows, 5
    /// footer columns. The counter advances for every row, including excluded ones, so Index stays
    /// the row position used later to read usedAreas. A repeated old name, ignoring case, makes Add
    /// throw.
    /// </summary>
    private void LoadNamesMap(IntPtr oldToNewSheetNameMapPtr)
    {
      var valuep = new ExpressionValue(oldToNewSheetNameMapPtr);
      int c = 0;
      for (int r = 0; r < valuep.Rows; r++)
      {
        if ((bool)valuep.GetArrayCellValue(r, 2))
          oldToNewSheetNameMap.Add(valuep.GetArrayCellValue(r, 0) as string, new SheetExportInfo(valuep.GetArrayCellValue(r, 1) as string, valuep.GetArrayCellValue(r, 3), (double)valuep.GetArrayCellValue(r, 4), (double)valuep.GetArrayCellValue(r, 5), c));
        c++;
      }
    }


    /// <summary>
    /// Refresh is needed because the file may have been deleted or copied since destFileInfo was
    /// created.
    /// </summary>
    private void LoadDestPackage()
    {
      destFileInfo.Refresh();
      // Example: an existing file with no read password but a write password "x" is first opened
      // without a password, then retried with "x" if that throws.
      string altPassword = !CreateNew && string.IsNullOrEmpty(readPassword) ? writePassword : "";
      try
      {
        try
        {
          destPackage = IsNewBook || string.IsNullOrEmpty(readPassword)
            ? new ExcelPackage(destFileInfo, PrilaNexNative._getTempDataPath())
            : new ExcelPackage(destFileInfo, readPassword, PrilaNexNative._getTempDataPath());
        }
        catch when (!string.IsNullOrEmpty(altPassword))
        {
          destPackage = new ExcelPackage(destFileInfo, altPassword, PrilaNexNative._getTempDataPath());
        }
      }
      catch (Exception ex)
      {
        // The message distinguishes a failed creation, a failed open without any password, and a
        // failed open with a password.
        var pwAction = CreateNew ? "could not be created." : string.IsNullOrEmpty(readPassword) && string.IsNullOrEmpty(altPassword) ? "could not be opened" : "could not be opened with the specified password";
        throw new FunctionStatusException(-32011, StructuredMessage.FilePath(destFileInfo.FullName) + " " + pwAction + ".\n" + ex.Message, ErrorType.Value);
      }
    }

    /// <summary>
    /// Regions from the native side are grouped per sheet and split into cell ranges and defined
    /// names; formats are grouped by target sheet. A sheet with only formats still gets a SheetData
    /// whose range and name lists stay empty.
    /// </summary>
    private void LoadSheetData()
    {
      var exportRegions = new ExportRegions(PrilaNexNative._getExportRegions(bookPtr, oldToNewSheetNameMapPtr, exportBookType));
      var regions = exportRegions.Load().Value;
      var sheetToRangesMap = regions.GroupBy(r => r.SheetName, COMP);
      foreach (var g in sheetToRangesMap)
      {
        var rangesOnly = g.Where(r => !r.IsNamedVar).ToList();
        var namesOnly = g.Where(r => r.IsNamedVar).ToList();
        SheetData data = GetOrCreateSheetData(g.Key);
        data.Ranges = rangesOnly;
        data.NamedVars = namesOnly;
      }

      var exportFormats = new ExportFormats(formatOpsPtr);
      var formats = exportFormats.Load().Value;
      var sheetToFormatsMap = formats.GroupBy(f => f.TargetSheetName, COMP);
      foreach (var g in sheetToFormatsMap)
      {
        var data = GetOrCreateSheetData(g.Key);
        data.Formats = g;
      }
    }

    /// <summary>
    /// Maps error wrappers to EPPlus error values, with Blank becoming null and #N/A becoming null
    /// only when naToBlank is set. Error kinds not listed keep the wrapper. Empty strings become
    /// null when emptyToBlank is set. Text longer than 32767 characters is cut to that length and
    /// reported under errorCode. Any other value is returned as it is.
    /// </summary>
    public static object EPPlusValue(IntPtr argsPtr, object val, int errorCode, bool naToBlank = false, bool emptyToBlank = false)
    {
      if (val is ErrorWrapper ew)
        switch (ew.ToErrorType())
        {
          case ErrorType.Blank:
            val = null;
            break;
          case ErrorType.Div0:
            val = DataFunctions.ExcelErrorValue.Div0;
            break;
          case ErrorType.Value:
            val = DataFunctions.ExcelErrorValue.Value;
            break;
          case ErrorType.Ref:
            val = DataFunctions.ExcelErrorValue.Ref;
            break;
          case ErrorType.Name:
            val = DataFunctions.ExcelErrorValue.Name;
            break;
          case ErrorType.Num:
            val = DataFunctions.ExcelErrorValue.Num;
            break;
          case ErrorType.NA:
            val = naToBlank ? null : (object)DataFunctions.ExcelErrorValue.NA;
            break;
          case ErrorType.GettingData:
            val = DataFunctions.ExcelErrorValue.GettingData;
            break;
        }
      else if (val as string is string str)
      {
        if (emptyToBlank && str.Length == 0)
          val = null;
        else if (str.Length > 32767)
        {
          val = str.Substring(0, 32767);
          DataFunctions.ReportStatus(argsPtr, errorCode, "Text in some cells exceeds Excel's limit of 32767 characters");
        }
      }
      return val;
    }
    /// <summary>
    /// Uses the same error and text rules as EPPlusValue but with POI error codes, and GettingData
    /// is written as #N/A. A cell is then created and typed. Errors get their code. A double
    /// becomes numeric unless date is set, and an int becomes numeric. A date value must be a boxed
    /// double to pass the cast. Everything else becomes a string cell, left empty for null.
    /// </summary>
    public static void NpoiValue(IntPtr argsPtr, object val, int errorCode, org.apache.poi.ss.usermodel.Row row, org.apache.poi.ss.usermodel.CellStyle style, int cellNumber, bool date, bool naToBlank = false, bool emptyToBlank = false)
    {
      bool error = false;
      if (val is ErrorWrapper ew)
        switch (ew.ToErrorType())
        {
          case ErrorType.Blank:
            val = null;
            break;
          case ErrorType.Div0:
            val = org.apache.poi.ss.usermodel.FormulaError.DIV0.getCode();
            error = true;
            break;
          case ErrorType.Value:
            val = org.apache.poi.ss.usermodel.FormulaError.VALUE.getCode();
            error = true;
            break;
          case ErrorType.Ref:
            val = org.apache.poi.ss.usermodel.FormulaError.REF.getCode();
            error = true;
            break;
          case ErrorType.Name:
            val = org.apache.poi.ss.usermodel.FormulaError.NAME.getCode();
            error = true;
            break;
          case ErrorType.Num:
            val = org.apache.poi.ss.usermodel.FormulaError.NUM.getCode();
            error = true;
            break;
          case ErrorType.NA:
            if (naToBlank)
              val = null;
            else
            {
              val = org.apache.poi.ss.usermodel.FormulaError.NA.getCode();
              error = true;
            }
            break;
          case ErrorType.GettingData:
            val = org.apache.poi.ss.usermodel.FormulaError.NA.getCode();
            error = true;
            break;
        }
      else if (val as string is string str)
      {
        if (emptyToBlank && str.Length == 0)
          val = null;
        else if (str.Length > 32767)
        {
          val = str.Substring(0, 32767);
          DataFunctions.ReportStatus(argsPtr, errorCode, "Text in some cells exceeds Excel's limit of 32767 characters");
        }
      }
      var cell = row.createCell(cellNumber);
      cell.setCellStyle(style);
      if (error)
      {
        cell.setCellType(PoiCellTypeError);
        cell.setCellErrorValue((byte)val);
      }
      else if (val is double && !date)
      {
        cell.setCellType(PoiCellTypeNumeric);
        cell.setCellValue(Convert.ToDouble(val));
      }
      else if (val is int)
      {
        cell.setCellType(PoiCellTypeNumeric);
        cell.setCellValue((double)(int)val);
      }
      else if (date && val != null)
      {
        cell.setCellType(PoiCellTypeNumeric);
        cell.setCellValue((double)val);
      }
      else
      {
        cell.setCellType(PoiCellTypeString);
        if (val != null)
          cell.setCellValue((string)val);
      }
    }

    /// <summary>
    /// Areas are zero-based while EPPlus cells are one-based, so StartRow 0, StartCol 0 maps to A1.
    /// </summary>
    public static ExcelRange FromArea(ExcelWorksheet sheet, Area area)
    {
      return sheet.Cells[area.StartRow + 1, area.StartCol + 1, area.EndRow + 1, area.EndCol + 1];
    }

    /// <summary>
    /// The cached values are written after the formula. Array index = sheet row - valueStartRow -
    /// 1, so valueStartRow is the zero-based row of the first array element. For example,
    /// valueStartRow 4 and sheet row 6 read array row 1. naToBlank and emptyToBlank are not passed,
    /// so formula cells keep #N/A and empty strings as cached values.
    /// </summary>
    private void SetFormulaAndValue(ExcelRange range, string formula, bool isArrayFormula, ExpressionValue value, int valueStartRow, int valueStartCol)
    {
      // formula is already transformed for array formula
      if (isArrayFormula)
        range.CreateArrayFormula(formula);
      else
      {
        // A merged range gets its formula only in its top-left cell, and the value loop below then
        // covers just that cell.
        if (range.Merge)
          range = range.Worksheet.Cells[range.Start.Row, range.Start.Column];
        range.Formula = formula;
      }
      if (value.IsArray)
      {
        for (var rangeRow = range.Start.Row; rangeRow <= range.End.Row; rangeRow++)
        {
          for (var rangeCol = range.Start.Column; rangeCol <= range.End.Column; rangeCol++)
            range.Worksheet.SetValue(rangeRow, rangeCol, EPPlusValue(argsPtr, value.GetArrayCellValue(rangeRow - valueStartRow - 1, rangeCol - valueStartCol - 1), 32010));
        }
      }
      else
        range.Worksheet.SetValue(range.Start.Row, range.Start.Column, EPPlusValue(argsPtr, value.ScalarValue, 32010));
    }
    /// <summary>
    /// Each cell copies the R1C1 formula of the cell above (down) or to the left (right). Because
    /// rows and columns are walked in increasing order, every cell copies from one just written, so
    /// the formula chains from the seed cell next to the range. For example, filling B3:B5 down
    /// copies B2 into B3, then B3 into B4, then B4 into B5. A null value leaves the range untouched
    /// after the array formula is removed.
    /// </summary>
    private void FillFormula(ExcelRange range, ExpressionValue value, int valueStartRow, int valueStartCol, bool down)
    {
      RemoveArrayFormula(range);
      if (value.IsNull())
        return;
      if (value.IsArray)
      {
        //Copy the R1C1 formula to update the row or column numbers properly
        for (var rangeRow = range.Start.Row; rangeRow <= range.End.Row; rangeRow++)
        {
          for (var rangeCol = range.Start.Column; rangeCol <= range.End.Column; rangeCol++)
          {
            var src = range.Worksheet.Cells[rangeRow - (down ? 1 : 0), rangeCol - (down ? 0 : 1)];
            range.Worksheet.Cells[rangeRow, rangeCol].FormulaR1C1 = src.FormulaR1C1;
            range.Worksheet.SetValue(rangeRow, rangeCol, EPPlusValue(argsPtr, value.GetArrayCellValue(rangeRow - valueStartRow - 1, rangeCol - valueStartCol - 1), 32010));
          }
        }
      }
      else
      {
        var src = range.Worksheet.Cells[range.Start.Row - (down ? 1 : 0), range.Start.Column - (down ? 0 : 1)];
        range.FormulaR1C1 = src.FormulaR1C1;
        range.Worksheet.SetValue(range.Start.Row, range.Start.Column, EPPlusValue(argsPtr, value.ScalarValue, 32010));
      }
    }
    /// <summary>
    /// A scalar goes only into the top-left cell; an array is spread over the range with the same
    /// index rule as SetFormulaAndValue. Here the naToBlank and emptyToBlank flags are applied.
    /// </summary>
    private void SetValue(ExcelRange range, ExpressionValue value, bool isArrayFormula, int valueStartRow, int valueStartCol)
    {
      RemoveArrayFormula(range); // Clears range[0,0]
      var sheet = range.Worksheet;
      if (!value.IsArray)
        sheet.Cells[range.Start.Row, range.Start.Column].Value = EPPlusValue(argsPtr, value.ScalarValue, 32010, naToBlank, emptyToBlank);
      else
      {
        for (var rangeRow = range.Start.Row; rangeRow <= range.End.Row; rangeRow++)
        {
          for (var rangeCol = range.Start.Column; rangeCol <= range.End.Column; rangeCol++)
            sheet.Cells[rangeRow, rangeCol].Value = EPPlusValue(argsPtr, value.GetArrayCellValue(rangeRow - valueStartRow - 1, rangeCol - valueStartCol - 1), 32010, naToBlank, emptyToBlank);
        }
      }
    }

    /// <summary>
    /// Clears the array formula covering the range's first cell. It then checks the block starting
    /// on the row right after it in the same column, and keeps clearing only while that block's
    /// formula begins with "_xll.ContinueArray.SK(". This removes a chain of stacked continuation
    /// blocks and stops at any other array formula.
    /// </summary>
    private static ExcelWorksheet RemoveArrayFormula(ExcelRange range)
    {
      var sheet = range.Worksheet;
      var removeMe = sheet.GetArrayFormulaRange(range.Start.Row, range.Start.Column);
      while (removeMe != null)
      {
        sheet.Cells[removeMe.Start.Row, removeMe.Start.Column].Clear(true);
        removeMe.Clear(true);
        removeMe = sheet.GetArrayFormulaRange(removeMe.End.Row + 1, range.Start.Column);
        if (removeMe != null && !removeMe.Formula.StartsWith("_xll.ContinueArray.SK(", StringComparison.InvariantCultureIgnoreCase))
          removeMe = null;
      }
      return sheet;
    }
    /// <summary>
    /// Runs two passes over the same regions. Fills must run after the first pass, because they
    /// copy formulas from neighbouring cells that the first pass writes. In each pass the
    /// copy-format pattern is built before the contents change and applied after.
    /// </summary>
    private void ProcessRanges(ExcelWorksheet sheet, IEnumerable<ExportRegion> ranges)
    {
      foreach (var r in ranges)
      {
        var range = FromArea(sheet, r.Area);
        var rangeCopyFormat = GetCopyFormatToApply(range, r.FormatType);
        switch (r.ConversionType)
        {
          case FormulaConversionType.Removed:
            range.Clear(false);
            break;
          case FormulaConversionType.Reference:
            SetFormulaAndValue(range, r.ConvertedFormula, r.IsArrayFormula, r.Value, r.ValueStartRow, r.ValueStartCol);
            break;
          case FormulaConversionType.Value:
            SetValue(range, r.Value, r.IsArrayFormula, r.ValueStartRow, r.ValueStartCol);
            break;
        }
        if (rangeCopyFormat != null)
          rangeCopyFormat.Item1.SetStyle(rangeCopyFormat.Item2);
      }

      foreach (var r in ranges)
      {
        var range = FromArea(sheet, r.Area);
        var rangeCopyFormat = GetCopyFormatToApply(range, r.FormatType);
        switch (r.ConversionType)
        {
          case FormulaConversionType.FillDown:
            FillFormula(range, r.Value, r.ValueStartRow, r.ValueStartCol, true);
            break;
          case FormulaConversionType.FillRight:
            FillFormula(range, r.Value, r.ValueStartRow, r.ValueStartCol, false);
            break;
        }
        if (rangeCopyFormat != null)
          rangeCopyFormat.Item1.SetStyle(rangeCopyFormat.Item2);
      }
    }

    /// <summary>
    /// Returns one row or one column of the range, offset from its start; for B2:D5, row offset -1
    /// gives B1:D1 and column offset 0 gives B2:B5.
    /// </summary>
    private ExcelRange GetRowOrColRange(ExcelRange range, int rowOrCol, bool getRow)
    {
      if (getRow)
        return range.Worksheet.Cells[range.Start.Row + rowOrCol, range.Start.Column, range.Start.Row + rowOrCol, range.End.Column];
      else
        return range.Worksheet.Cells[range.Start.Row, range.Start.Column + rowOrCol, range.End.Row, range.Start.Column + rowOrCol];
    }
    /// <summary>
    /// Returns the pattern and the range it should be applied to, or null when no format applies
    /// (RowAbove on row 1, SecondRow on a single row, or an unlisted type). For RowColumn the first
    /// row and column are excluded, so B2:E6 takes its pattern from C3 and applies it to C3:E6.
    /// </summary>
    private Tuple<IFormatPattern, ExcelRange> GetCopyFormatToApply(ExcelRange range, CopyFormatType formatType)
    {
      switch (formatType)
      {
        case CopyFormatType.RowAbove:
          if (range.Start.Row > 1)
            return Tuple.Create((IFormatPattern)new NumberFormatCopyPattern(GetRowOrColRange(range, -1, true), true), range);
          break;
        case CopyFormatType.FirstRow:
          return Tuple.Create((IFormatPattern)new NumberFormatCopyPattern(GetRowOrColRange(range, 0, true), true), range);
        case CopyFormatType.SecondRow:
          if (range.Rows > 1)
          {
            // The second row's format is applied from the second row to the last, leaving the
            // first row (often a header) unchanged.
            var row = range.Start.Row + 1;
            var dataRows = range.Worksheet.Cells[row, range.Start.Column, range.End.Row, range.End.Column];
            return Tuple.Create((IFormatPattern)new NumberFormatCopyPattern(GetRowOrColRange(range, 1, true), true), dataRows);
          }
          break;
        case CopyFormatType.Column:
          return Tuple.Create((IFormatPattern)new NumberFormatCopyPattern(GetRowOrColRange(range, 0, false), false), range);
        case CopyFormatType.RowColumn:
          var dataRange = range.Worksheet.Cells[range.Start.Row + 1, range.Start.Column + 1, range.End.Row, range.End.Column];
          return Tuple.Create((IFormatPattern)new NumberFormatRowColCopyPattern(dataRange.Worksheet.Cells[dataRange.Start.Row, dataRange.Start.Column]), dataRange);
      }
      return null;
    }
    private void AddNamedVar(ExcelNamedRangeCollection namedVarCollection, string name, string formula)
    {
      // The lookup ignores case.
      var nameRange = namedVarCollection.FirstOrDefault(r => COMP.Equals(r.Name, name));
      // Calling "Add" will overwrite existing cell names but not worksheet names. Calling "AddFormula" is necessary for missing worksheet names
      if (nameRange == null)
        namedVarCollection.AddFormula(name, formula);
      else if (nameRange.IsName)
        nameRange.Formula = formula;
      else
        nameRange.Address = formula;
    }
    /// <summary>
    /// For converted names the leading "=" is stripped. Names with PrilaNex Formula, Picker, Input
    /// or Output prefixes are deleted when their formula starts with the matching function, and
    /// PrilaNexFormat is always deleted. Other names are added or updated, with a Slicer_ name
    /// whose formula is an empty string literal set to #N/A. In workbook scope, chart names that
    /// became #NULL! are recorded as "[0]!name", and chart series that refer to them are deleted.
    /// </summary>
    private void ProcessNamedVars(ExcelNamedRangeCollection namedVarCollection, IEnumerable<ExportRegion> namedVars, bool deleteChartSeries = false)
    {
      HashSet<string> alreadyDeleted = new HashSet<string>();
      foreach (var n in namedVars)
      {
        if (n.ConversionType == FormulaConversionType.Reference)
        {
          var transformed = n.ConvertedFormula.StartsWith("=") ? n.ConvertedFormula.Substring(1) : n.ConvertedFormula;
          if (((n.NamedVar.StartsWith("PrilaNexFormula", StringComparison.OrdinalIgnoreCase) && transformed.StartsWith("Formula.SK(")) ||
               (n.NamedVar.StartsWith("PrilaNexPicker", StringComparison.OrdinalIgnoreCase) && transformed.StartsWith("INDEX(")) ||
               (n.NamedVar.StartsWith("PrilaNexInput", StringComparison.OrdinalIgnoreCase) && transformed.StartsWith("INDEX(")) ||
               (n.NamedVar.StartsWith("PrilaNexOutput", StringComparison.OrdinalIgnoreCase) && transformed.StartsWith("INDEX(")) ||
               (StringUtils.EqualsI(n.NamedVar, "PrilaNexFormat"))))
            namedVarCollection.Remove(n.NamedVar);
          else
          {
            if (n.NamedVar.StartsWith("Slicer_") && transformed == "\"\"")
              transformed = "#N/A";

            AddNamedVar(namedVarCollection, n.NamedVar, transformed);
            if (deleteChartSeries && StringUtils.EqualsI(transformed, "#NULL!") && n.NamedVar.StartsWith("PrilaNexChart."))
              alreadyDeleted.Add($"[0]!{n.NamedVar}");
          }
        }
        else if (n.ConversionType == FormulaConversionType.Removed)
          namedVarCollection.Remove(n.NamedVar);
      }
      foreach (var name in NamedVarsToRemove)
        namedVarCollection.Remove(name);

      if (deleteChartSeries)
      {
        foreach (var sheet in DestBook.Worksheets)
        {
          foreach (var chart in sheet.Drawings.OfType<ExcelChart>())
          {
            var toRemove = new List<int>();
            int count = 0;
            foreach (var series in chart.Series.OfType<ExcelChartSerie>())
            {
              if (alreadyDeleted.Contains(series.XSeries) || alreadyDeleted.Contains(series.Series))
                toRemove.Add(count);
              count++;
            }
            // Indices are deleted from highest to lowest so earlier deletions do not shift later
            // ones; for {1, 3}, series 3 goes first, then 1.
            for (int i = toRemove.Count - 1; i >= 0; i--)
              chart.Series.Delete(toRemove[i]);
          }
        }
      }
    }

    /// <summary>
    /// Selects A1 and, when the first sheetView already has a topLeftCell attribute, resets it to
    /// A1 so the sheet opens scrolled to the top-left corner.
    /// </summary>
    private void SetViewAndActiveCell(ExcelWorksheet sheet)
    {
      sheet.Select(ExcelCellBase.GetAddress(1, 1));
      XmlNodeList list = sheet.WorksheetXml.GetElementsByTagName("sheetView");
      if (list != null && list.Count > 0)
      {
        // Then focus at A1 or 'topLeftCell'
        var tlNode = list[0].Attributes["topLeftCell"];
        if (tlNode != null)
          tlNode.Value = "A1";
      }
    }

    /// <summary>
    /// Looks up a sheet in the source workbook by name.
    /// </summary>
    public ExcelWorksheet GetWorksheet(string sheetName)
    {
      return SrcBook.Worksheets[sheetName];
    }

    /// <summary>
    /// GetOrCreateSheetData gives an empty format list for sheets without formats. Each pattern is
    /// built with this instance and applied to its target area in the destination sheet.
    /// </summary>
    private void ApplyFormatFunctions(ExcelWorksheet srcSheet, ExcelWorksheet destSheet)
    {
      var data = GetOrCreateSheetData(srcSheet.Name);
      var formats = data.Formats;
      foreach (var format in formats)
      {
        var destRange = FromArea(destSheet, format.TargetArea);
        var ptn = format.FormatPattern(this);
        ptn.SetStyle(destRange);
      }
    }

    /// <summary>
    /// The order of steps matters. Removing the conditional formats runs before
    /// ApplyFormatFunctions, so only rules already present in the copied sheet are searched. Column
    /// widths and hidden flags are copied from the source for columns 1 through its last used
    /// column, but only when the sheet has export data and the source has a dimension.
    /// </summary>
    private void ProcessSheet(ExcelWorksheet srcSheet, ExcelWorksheet destSheet)
    {
      bool isChartSheet = destSheet is ExcelChartsheet;

      if (!isChartSheet)
      {
        foreach (var pvt in destSheet.PivotTables)
          pvt.CacheDefinition.CacheDefinitionXml.DocumentElement.SetAttribute("refreshOnLoad", "1");
      }

      var data = GetSheetData(srcSheet.Name);
      if (data != null)
      {
        ProcessRanges(destSheet, data.Ranges);
        ProcessNamedVars(destSheet.Names, data.NamedVars);
      }
      if (!isChartSheet)
        SetViewAndActiveCell(destSheet); // Chartsheets do not have 'views'

      RemovePrilaNexConditionalFormatting(destSheet);
      ApplyFormatFunctions(srcSheet, destSheet);
      if (data != null && srcSheet.Dimension != null)
      {
        for (int col = 1; col <= srcSheet.Dimension.End.Column; col++)
        {
          var colSettings = srcSheet.Column(col);
          var destColSettings = destSheet.Column(col);
          destColSettings.Width = colSettings.Width;
          destColSettings.Hidden = colSettings.
            Hidden;
        }
      }
      FixChartSourceFormulas(srcSheet, destSheet);
    }

    /// <summary>
    /// The default namespace manager is extended with the xm prefix so that extension-list formulas
    /// can be matched by XPath.
    /// </summary>
    private void RemovePrilaNexConditionalFormatting(ExcelWorksheet destSheet)
    {
      var nsm = destPackage.CreateDefaultNSM();
      nsm.AddNamespace("xm", "http://schemas.microsoft.com/office/excel/2006/main");

      // Conditional formats whose rule starts with "IF(PrilaNexFormat," are removed. Extended rules
      // keep the formula in xm:f; if none are found, plain rules in d:formula are searched.
      var removeNodes = destSheet.WorksheetXml.SelectNodes("//xm:f", nsm).Cast<XmlNode>().Where(f => f.InnerText.StartsWith("IF(PrilaNexFormat,", StringComparison.InvariantCultureIgnoreCase) && f.ParentNode?.ParentNode?.LocalName == "conditionalFormatting").Select(f => f.ParentNode.ParentNode).Distinct().ToList();
      if (removeNodes.Count == 0)
        removeNodes = destSheet.WorksheetXml.SelectNodes("//d:formula", nsm).Cast<XmlNode>().Where(f => f.InnerText.StartsWith("IF(PrilaNexFormat,", StringComparison.InvariantCultureIgnoreCase) && f.ParentNode?.ParentNode?.LocalName == "conditionalFormatting").Select(f => f.ParentNode.ParentNode).Distinct().ToList();
      if (removeNodes.Count > 0)
      {
        // Only the container of the first removed element is checked; if it ends up empty it is
        // removed from its own parent too.
        var parent = removeNodes[0].ParentNode;
        foreach (var rm in removeNodes)
          rm.ParentNode.RemoveChild(rm);
        if (parent.ChildNodes.Count == 0)
          parent.ParentNode.RemoveChild(parent);
      }
    }
    /// <summary>
    /// Snaps a width to a 1/7 step for widths of at least 1 and to a 1/12 step below that. Width 10
    /// gives 65/7 rounded to 9.29, a 0.71 gap rounded to 5/7, and a result of about 10.714. Width
    /// 0.5 gives 4/12 = 0.33, a 0.17 gap rounded to 2/12, and a result of about 0.667. A
    /// non-positive intermediate width returns 0.
    /// </summary>
    private static double GetTrueColumnWidth(double dblWidth)
    {
      double dblLenRes = 1;
      if (dblWidth >= 1)
      {
        dblLenRes = Math.Round((Math.Round((7 * (dblWidth - 0)), 0) - 5) / 7, 2);
      }
      else
      {
        dblLenRes = Math.Round((Math.Round((12 * (dblWidth - 0)), 0) - Math.Round((5 * dblWidth), 0)) / 12, 2);
      }
      var diff = dblWidth - dblLenRes;

      var dif = 0d;
      if (dblWidth >= 1)
      {
        dif = Math.Round((7 * diff - 0), 0) / 7;
      }
      else
      {
        dif = Math.Round((12 * diff - 0), 0) / 12 + 0;
      }

      if (dblLenRes > 0)
      {
        return dblWidth + dif;
      }
      return 0F;
    }



    /// <summary>
    /// Rewrites the header, X and Y source addresses of every chart series in the destination sheet
    /// through the native formula fixer; empty series strings are left alone.
    /// </summary>
    private void FixChartSourceFormulas(ExcelWorksheet srcSheet, ExcelWorksheet destSheet)
    {
      destSheet.Drawings.Where(d => d is ExcelChart).Select(d => d as ExcelChart).SelectMany(c => c.Series.OfType<ExcelChartSerie>()).ToList().ForEach(s =>
      {
        if (s.HeaderAddress != null)
          s.HeaderAddress = new ExcelAddressBase(FixChartSourceFormula(s.HeaderAddress.Address));
        if (!string.IsNullOrEmpty(s.XSeries))
          s.XSeries = FixChartSourceFormula(s.XSeries);
        if (!string.IsNullOrEmpty(s.Series))
          s.Series = FixChartSourceFormula(s.Series);
      });
    }

    /// <summary>
    /// The native fixer is always given a formula with a leading "=", which is prepended when
    /// missing.
    /// </summary>
    private string FixChartSourceFormula(string source)
    {
      if (!source.StartsWith("="))
        source = "=" + source;
      return PrilaNexNative._fixSourceFormula(bookPtr, source, oldToNewSheetNameMapPtr);
    }

    /// <summary>
    /// Workbook-scope names live under the empty sheet key, and this is the only call that enables
    /// chart-series deletion.
    /// </summary>
    private void ProcessGlobalNamedVar()
    {
      var data = GetSheetData(string.Empty);
      if (data == null)
        return;
      ProcessNamedVars(DestBook.Names, data.NamedVars, true);
    }

    /// <summary>
    /// The source sheet is added as a copy at the end. If a sheet with the same name (ignoring
    /// case) already exists, it is deleted and the new sheet is moved back to its position. For
    /// example, replacing B in [A, B, C] gives [A, C, B] after the add, then [A, B, C] after
    /// MoveAfter A. A name not present before stays last.
    /// </summary>
    private ExcelWorksheet AddSheetToAlreadyExistingBook(ExcelWorksheet srcSheet, string destSheetName)
    {
      ExcelWorksheet beforeSheet = null, sheetToDelete = null;
      foreach (var candidateBeforeSheet in DestBook.Worksheets)
      {
        if (COMP.Equals(candidateBeforeSheet.Name, destSheetName))
        {
          sheetToDelete = candidateBeforeSheet;
          break;
        }
        beforeSheet = candidateBeforeSheet;
      }
      if (sheetToDelete != null)
        DestBook.Worksheets.Delete(sheetToDelete);
      // Add the sheet, copying the worksheet as is.  We will transform it later.
      var result = DestBook.Worksheets.Add(destSheetName, srcSheet);
      if (srcSheet.Hidden != eWorkSheetHidden.Visible)
        result.Hidden = srcSheet.Hidden;
      if (sheetToDelete != null)
      {
        if (beforeSheet != null)
          DestBook.Worksheets.MoveAfter(result.Name, beforeSheet.Name);
        else
          DestBook.Worksheets.MoveToStart(result.Name);
      }
      return result;
    }

    /// <summary>
    /// Opens the existing file and adds every exported source sheet under its new name, replacing
    /// any sheet already using that name.
    /// </summary>
    private void PrepareDestBookIfAlreadyExisting()
    {
      LoadDestPackage();

      foreach (var pair in oldToNewSheetNameMap)
      {
        var srcName = pair.Key;
        var destName = pair.Value.NewName;
        var srcSheet = SrcBook.Worksheets[srcName];
        AddSheetToAlreadyExistingBook(srcSheet, destName);
      }
    }

    /// <summary>
    /// Deleting and refreshing first keeps the FileInfo state current for the following
    /// LoadDestPackage.
    /// </summary>
    private void CopySrcFileToDest()
    {
      destFileInfo.Delete();
      destFileInfo.Refresh();
      File.Copy(srcPackage.File.FullName, destFileInfo.FullName, true);
    }

    /// <summary>
    /// After the unmapped sheets are deleted, every remaining sheet name is a key of the map, so
    /// the rename lookup below finds each one.
    /// </summary>
    private void PrepareDestBookIfNew()
    {
      CopySrcFileToDest(); // In this case the entire contents of srcSheetName includes cells outside the selection.
      LoadDestPackage();
      DestBook.Worksheets.Where(s => !oldToNewSheetNameMap.ContainsKey(s.Name)).ToList().ForEach(s => DestBook.Worksheets.Delete(s));
      // We must rename anyway because destination sheets don't get deleted in the file.
      DestBook.Worksheets.ToList().ForEach(s => s.Name = oldToNewSheetNameMap[s.Name].NewName);
    }

    /// <summary>
    /// Moves the first footerRows rows to the bottom by copying them below rowMax and then deleting
    /// them. With rowMax 10 and footerRows 2, rows 1-2 are copied to 11-12 and end up at 9-10.
    /// Columns are handled the same way. A count of zero, or one not below the used size, leaves
    /// that direction alone.
    /// </summary>
    private void HandleFooters(int rowMax, int colMax, ExcelWorksheet destSheet, int footerRows, int footerCols)
    {
      bool fooRowsBreakRow = footerRows > 0 && footerRows < rowMax;
      bool fooColsBreakCol = footerCols > 0 && footerCols < colMax;

      if (fooRowsBreakRow)
      {
        destSheet.Cells[1, 1, footerRows, colMax].Copy(destSheet.Cells[rowMax + 1, 1, rowMax + footerRows, colMax], null, true); // Copy the header to the bottom
        destSheet.DeleteRow(1, footerRows);
      }

      if (fooColsBreakCol)
      {
        destSheet.Cells[1, 1, rowMax, footerCols].Copy(destSheet.Cells[1, colMax + 1, rowMax, colMax + footerCols]); // Copy the left column to the right 
        destSheet.DeleteColumn(1, footerCols);
      }
    }

    /// <summary>
    /// Prepares the destination, then processes each mapped sheet. Diagnostic exports only select
    /// the first sheet and skip footers and protection. Other exports read each sheet's used rows
    /// and columns from the usedAreas row at its map Index. Workbook names, calculation settings,
    /// encryption and the initial selection are applied just before saving.
    /// </summary>
    public void ProcessBook()
    {
      if (IsNewBook)
        PrepareDestBookIfNew();
      else
        PrepareDestBookIfAlreadyExisting();

      foreach (var pair in oldToNewSheetNameMap)
      {
        var srcName = pair.Key;
        var destName = pair.Value.NewName;
        var srcSheet = SrcBook.Worksheets[srcName];
        var destSheet = DestBook.Worksheets[destName];
        ProcessSheet(srcSheet, destSheet);
      }
      if (exportBookType == ExportWorkbookType.Diagnostic)
        DestBook.Worksheets[1]?.Select();
      else
      {
        var usedAreas = new ExpressionValue(usedAreasPtr);
        foreach (var pair in oldToNewSheetNameMap)
        {
          var srcName = pair.Key;
          var destName = pair.Value.NewName;
          var srcSheet = SrcBook.Worksheets[srcName];
          var destSheet = DestBook.Worksheets[destName];
          int rowMax = (int)(double)usedAreas.GetArrayCellValue(pair.Value.Index, 0);
          int colMax = (int)(double)usedAreas.GetArrayCellValue(pair.Value.Index, 1);
          HandleFooters(rowMax, colMax, destSheet, pair.Value.FooterRows, pair.Value.FooterCols);

          // The protect value sets the sheet's protected state; the object and scenario editing
          // permissions are switched off, and a password is set only when the map supplied a
          // string.
          if (pair.Value.Protect)
          {
            destSheet.Protection.IsProtected = true;
            destSheet.Protection.AllowEditObject = false;
            destSheet.Protection.AllowEditScenarios = false;
            if (pair.Value.Password != null)
              destSheet.Protection.SetPassword(pair.Value.Password);
          }
        }
      }
      ProcessGlobalNamedVar();
      destPackage.Workbook.CalcMode = ExcelCalcMode.Automatic;
      // An empty write password sets the password to null, so the file is saved without
      // encryption.
      destPackage.Encryption.Password = string.IsNullOrEmpty(writePassword) ? null : writePassword;
      destPackage.Workbook.FullCalcOnLoad = false;
      destPackage.Workbook.Worksheets.FirstOrDefault(sheet => StringUtils.EqualsI(sheet.Name, initialSelect))?.Select();

      destPackage.Save();
    }
    /// <summary>
    /// disposedValue makes repeated calls harmless; only destPackage is released here.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (!disposedValue)
      {
        if (disposing)
        {
          if (destPackage != null)
            destPackage.Dispose();
        }
        disposedValue = true;
      }
    }
    /// <summary>
    /// Every list starts empty, so code that reads the lists can enumerate them without null
    /// checks.
    /// </summary>
    private class SheetData
    {
      public IEnumerable<ExportRegion> Ranges { get; set; } = new List<ExportRegion>();
      public IEnumerable<ExportRegion> NamedVars { get; set; } = new List<ExportRegion>();
      public IEnumerable<ExportFormat> Formats { get; set; } = new List<ExportFormat>();
    }
    /// <summary>
    /// Reads one row of the name map. A bool protect value is used as given. A string means
    /// protected with that string as password, and any other value, including null, means protected
    /// without a password. Footer counts are truncated to int. Index is the map row position.
    /// </summary>
    private class SheetExportInfo
    {
      public SheetExportInfo(string newName, object protect, double fooRows, double fooCols, int index)
      {
        NewName = newName;
        Protect = (protect as bool?) ?? true;
        Password = protect as string;
        FooterRows = (int)fooRows;
        FooterCols = (int)fooCols;
        Index = index;
      }
      public string NewName { get; }
      public bool Protect { get; }
      public string Password { get; }
      public int FooterRows { get; }
      public int FooterCols { get; }
      public int Index { get; }
    }
    #region IDisposable Support
    public void Dispose()
    {
      Dispose(true);
    }
    #endregion
  }
}
