using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using PrilaNex.net;
using Xunit;

namespace PrilaNex.Tests.Net
{
    /// <summary>
    /// The references a RefEdit box holds in F2 mode (ListRefCells), read against the active cell
    /// of an Excel workbook and written back as the box shows them.
    /// </summary>
    [Collection("NativeEngine")]
    public class WindowsRefCellsTests
    {
        static Range ActiveCellOnData()
        {
            var app = new Application();
            ExcelApplication.Current = app;
            ExcelDnaUtil.Application = app;
            Microsoft.Office.Interop.Excel.Workbook book = app.Workbooks.Add();
            Worksheet data = book.ActiveSheet;
            data.Name = "Data";
            Worksheet other = book.Worksheets.Add(After: data);
            other.Name = "Other Sheet";
            return data.Range["C3"];
        }

        [Fact]
        public void ReferencesAreReadAndWrittenBackWithTheirSheetsAndDollars()
        {
            Range active = ActiveCellOnData();
            var refs = new ListRefCells(active, "A1:B2,'Other Sheet'!$D$4,Data!C5");

            Assert.False(refs.IsError());
            Assert.Equal(4, refs.Cells.Count);
            Assert.Equal(4, refs.Cells[2].Row);
            Assert.Equal(4, refs.Cells[2].Column);
            Assert.True(refs.Cells[2].RowAbsolute && refs.Cells[2].ColumnAbsolute);
            Assert.Equal("Other Sheet", refs.Cells[2].Sheet.Name);
            // The active cell's own sheet is not written back.
            Assert.Equal("A1:B2,'Other Sheet'!$D$4,C5", refs.ToString());
        }

        [Fact]
        public void SecondCornerOfARangeIsOnTheFirstCornersSheet()
        {
            var refs = new ListRefCells(ActiveCellOnData(), "'Other Sheet'!A1:B2");
            Assert.Equal("Other Sheet", refs.Cells[1].Sheet.Name);
            Assert.Equal("'Other Sheet'!A1:B2", refs.ToString());
        }

        [Fact]
        public void SheetNamesOtherThanWordsAreWrittenBackQuoted()
        {
            Range active = ActiveCellOnData();
            Worksheet dashed = active.Application.ActiveWorkbook.Worksheets.Add();
            dashed.Name = "Q-1";
            Worksheet quoted = active.Application.ActiveWorkbook.Worksheets.Add();
            quoted.Name = "O'Brien";
            var refs = new ListRefCells(active, "'Q-1'!A1,'O''Brien'!B2");

            Assert.False(refs.IsError());
            Assert.Equal("O'Brien", refs.Cells[1].Sheet.Name);
            Assert.Equal("'Q-1'!A1,'O''Brien'!B2", refs.ToString());
        }

        [Fact]
        public void UnknownSheetOrBadReferenceIsAnError()
        {
            Assert.True(new ListRefCells(ActiveCellOnData(), "Nowhere!A1").IsError());
            Assert.True(new ListRefCells(ActiveCellOnData(), "A1:1B").IsError());
            Assert.True(new ListRefCells(ActiveCellOnData(), "").IsError());
        }
    }
}
