/*
 * Describes one block of worksheet cells or one named variable in Excel, and can read its formula
 * and relative A1 address from the active workbook through the Excel-DNA host Application. The
 * three constructors fill different members: the first takes a region with its conversion data,
 * the second pairs an area with a function name and argument type, and the third pairs it with a
 * display value. GetRange resolves SheetName in the active workbook, so every constructor sets
 * SheetName before calling it.
 */
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using PrilaNex.AppModel;
using System;

namespace PrilaNex.net
{
	internal class CellRegion
	{
		/// <summary>
		/// With getFormula false, Formula and Ranges stay null. With it true, an empty NamedVar
		/// reads the area itself, while a non-empty one reads the named variable's value and leaves
		/// Ranges null.
		/// </summary>
		public CellRegion(Area area, string sheet, string namedVar, FormulaConversionType convType, string convFormulaRC, bool getFormula, string remarks = "", FormulaClassification classification = FormulaClassification.Calculate, bool isArrayFormula = false)
		{
			AreaRegion = area;
			SheetName = sheet;
			NamedVar = namedVar;

			FormulaClassification = classification;
			Remarks = remarks;


			ConversionType = convType;
			ConvertedTo = convFormulaRC;
			IsArrayFormula = isArrayFormula;

			if (getFormula)
			{
				if (string.IsNullOrEmpty(NamedVar))
				{
                
					Range selectedRange = GetRange(area);
					// Only the top-left cell's formula is read. An area covering A1:A3 gives the
					// formula of A1, while Ranges becomes "A1:A3".
					Formula = selectedRange.Cells[1, 1].Formula;

					Ranges = selectedRange.get_Address(false, false, XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
				}
				else
				{
					Formula = GetNamedVariable(sheet, NamedVar); 
				}
			}
		}

		public CellRegion(string sheetName, Area area, string functionName, string argType)
		{
			SheetName = sheetName;
			AreaRegion = area;
			Formula = functionName;
			ConvertedTo = argType;

			var selectedRange = GetRange(area);
			Ranges = selectedRange.get_Address(false, false, XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
		}

		public CellRegion(string sheetName, Area area, string value)
		{
			SheetName = sheetName;
			AreaRegion = area;
			Value = value;

			var selectedRange = GetRange(area);
			Ranges = selectedRange.get_Address(false, false, XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
		}

		/// <summary>
		/// Area coordinates are zero-based and Excel cells are one-based. StartRow 0, StartCol 0,
		/// EndRow 4, EndCol 2 become cells (1,1) and (5,3), which is the range A1:C5.
		/// </summary>
		public Range GetRange(Area area)
		{
			Worksheet printSheet = ((Worksheet)((Application)ExcelDnaUtil.Application).ActiveWorkbook.Worksheets[SheetName]);
			Range firstCell = printSheet.Cells[area.StartRow + 1, area.StartCol + 1] as Range;
			Range lastCell = printSheet.Cells[area.EndRow + 1, area.EndCol + 1] as Range;
			return printSheet.Range[firstCell, lastCell];
		}

		public string GetNamedVariable(string sheetName, string namedVar)
		{
            Application application = (Application)ExcelDnaUtil.Application;

            // An empty sheet name means a workbook-level name; otherwise the name is looked up in
            // the worksheet's own Names collection.
            if (string.IsNullOrEmpty(sheetName))
            {
                Microsoft.Office.Interop.Excel.Workbook workbook = application.ActiveWorkbook;
                return workbook.Names.Item(namedVar, Type.Missing, Type.Missing).Value;
            }

            Worksheet sheet = ((Worksheet)application.ActiveWorkbook.Worksheets[SheetName]);
            return sheet.Names.Item(namedVar, Type.Missing, Type.Missing).Value;
            
		}

		public Area AreaRegion { get; set; }

		public string SheetName { get; set; }

		public string NamedVar { get; private set; }

		public string Formula { get; private set; }

		public string Ranges { get; private set; }

		public FormulaClassification FormulaClassification { get; private set; }

		public string Remarks { get; private set; }

		public FormulaConversionType ConversionType { get; private set; }

		public string ConvertedTo { get; set; }

		public bool  IsArrayFormula { get; set; }

		public string Value { get; set; }
	}
}
