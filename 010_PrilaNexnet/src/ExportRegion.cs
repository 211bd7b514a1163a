/*
 * Holds one region read from the native side, with every field fixed at construction: the sheet,
 * an optional named variable, the converted formula, the area and where its values start, the
 * conversion type, the value, an array flag and the copy format type.
 */
using OfficeOpenXml;

namespace PrilaNex.net
{
  using fmt = System.String;

  internal class ExportRegion
  {
    public ExportRegion(fmt sheetName, fmt namedVar, fmt convertedFormula, Area area, int valueStartRow, int valueStartCol,
                        FormulaConversionType conversionType, System.IntPtr valuePtr, int isArrayFormula, CopyFormatType formatType)
    {
      SheetName = sheetName ?? fmt.Empty;

      NamedVar = namedVar;
      ConvertedFormula = convertedFormula;
      Area = area;
      ValueStartRow = valueStartRow;
      ValueStartCol = valueStartCol;
      ConversionType = conversionType;
      // Relies on NamedVar being assigned above; named-variable regions get no Value, and all
      // others wrap valuePtr.
      Value = IsNamedVar ? null : new ExpressionValue(valuePtr);
      // Only the native value 1 means true; 0, 2 or -1 all give false.
      IsArrayFormula = isArrayFormula == 1;

      FormatType = formatType;
    }

    public fmt SheetName { get; private set; }

    public fmt NamedVar { get; private set; }

    public fmt ConvertedFormula { get; private set; }

    public Area Area { get; private set; }

    public int ValueStartRow { get; }

    public int ValueStartCol { get; }

    public FormulaConversionType ConversionType { get; private set; }

    public ExpressionValue Value { get; private set; }

    public bool IsArrayFormula { get; private set; }

    public bool IsNamedVar
    {
      // A null namedVar makes this throw, so the constructor needs a non-null name, empty for
      // none.
      get { return NamedVar.Length != 0; }
    }

    public CopyFormatType FormatType { get; private set; }
  }
}
