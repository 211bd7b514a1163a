/*
 * Presents the formula constants found in the workbook and keeps the explorer's current item in
 * step with the Excel selection. The constructor asks CalculationHandler for a native regions
 * handle; when it is IntPtr.Zero it returns early, so every list property stays null. Otherwise it
 * wraps the handle in FormulaRegions, loads it, and exposes its lists for binding. OnClosed must
 * run to release the native regions.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Data;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using static PrilaNex.net.CalculationHelper;
using static PrilaNex.net.TreeExtensions;

namespace PrilaNex.net {
	internal class ConstantExplorerContext:WindowContext {
		public ConstantExplorerContext() : base() {
			IntPtr formulaRegions = CalculationHandler._getConstFormulaRegions();
			if (formulaRegions == IntPtr.Zero) {
				return;
			}
			regions = new FormulaRegions(formulaRegions);
			regions.Load(true, false, false);						
			
			FormulaConstantsData = regions.Formulas;
			NamedVarSheet = regions.NamedVarSheet;
			NamedVarWorkbook = regions.NamedVarWorkbook;
			RootNodes = regions.RootNodes;
			FormulaConstants = new ListCollectionView(FormulaConstantsData);
			// Position -1 leaves no item current, so nothing is selected until the user picks a
			// cell or a row.
			FormulaConstants.MoveCurrentToPosition(-1);
		}
		private FormulaRegions regions;
		/// <summary>
		/// Nulling regions after _destroy means a second OnClosed call does not destroy the same
		/// regions twice.
		/// </summary>
		public override void OnClosed() {
			base.OnClosed();
			if (regions != null) {
				regions._destroy();
				regions = null;
			}
		}
		public ListCollectionView FormulaConstants
		{
			get;
			private set;
		}
		public List<CellRegion> FormulaConstantsData
		{
			get;
			private set;
		}
		public List<CellRegion> NamedVarSheet
		{
			get;
			private set;
		}
		public List<CellRegion> NamedVarWorkbook
		{
			get;
			private set;
		}

		public List<CellRegion> RootNodes
		{
			get;
			private set;
		}
		/// <summary>
		/// Only the top-left cell of the selection is matched: the first formula region on the
		/// active sheet whose area contains that cell becomes current, and if none does, the grid's
		/// cell selection is cleared.
		/// </summary>
		public override void OnMouseSelection(Area area) {
			// Area rows and columns are zero-based, like the regions' areas.
			int topRow = area.StartRow;
			int leftCol = area.StartCol;
			Microsoft.Office.Interop.Excel.Worksheet excelSheet = ((Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application).ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
			// FormulaConstantsData is null when the constructor found no regions handle.
			if (excelSheet == null || FormulaConstantsData == null) {
				return;
			}
			string currentSheetName = excelSheet.Name;
			var curObj = FormulaConstantsData.Find(region => 
				CaseInsensitiveComparer.Equals(currentSheetName, region.SheetName) &&
				region.AreaRegion.Intersects(new Area(topRow, leftCol))
			);
			if (curObj != null) {
				FormulaConstants.MoveCurrentTo(curObj);
			} else {
				(this.GetWindow() as ConstantExplorerWindow).formulaGrid.SelectedCells.Clear();
			}
		}
	}
}
