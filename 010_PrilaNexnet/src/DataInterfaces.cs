/*
 * Declares three contracts without behavior: a settable hidden-sheet flag, a disposable sheet
 * reader that yields cells through row and cell callbacks returning VisitCommand or as an
 * enumerable of XCellInfo, and a read-only two-range context.
 */
using System;
using System.Collections.Generic;

namespace PrilaNex.net
{
	public interface IDataFromExcelImpl
	{
		bool HiddenSheetCheck { get; set; }
	}

	public interface IDataFromX : IDisposable
	{
		object SheetNameOrIndex { get; }

		string ActualSheetName { get; }

		void VisitCells(bool loadSharedStrings, Func<int, VisitCommand> beforeRow, Func<int, int, object, string, VisitCommand> cellVisitor, Func<int, VisitCommand> afterRow);

		IEnumerable<XCellInfo> GetCells(bool loadSharedStrings);

		List<string> GetSheetNames();
	}

	internal interface IFilterTreeContext
	{
		RefEditValue LeftRange { get; }

		FilterTree.TabularRangeInfo LeftRangeInfo { get; }

		FilterTree.TabularRangeInfo RightRangeInfo { get; }

		bool IsCompareRows { get; }
	}
}
