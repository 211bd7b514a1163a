// IDataFromExcelImpl and IDataFromX, moved from DataInterfaces.cs: the data readers need them, and that
// file's third interface, IFilterTreeContext, is the windows' (it names RefEditValue and FilterTree), so
// the readers build without waiting for the windows. DataInterfaces.cs stays out of the build.
using System;
using System.Collections.Generic;

namespace PrilaNex.net
{
	public interface IDataFromExcelImpl
	{
		bool HiddenSheetCheck { get; set; }
	}

	/// <summary>
	/// Disposable, so a reader should be disposed after its cells have been read.
	/// </summary>
	public interface IDataFromX : IDisposable
	{
		object SheetNameOrIndex { get; }

		string ActualSheetName { get; }

		/// <summary>
		/// Row callbacks receive a row index, and the cell visitor receives two indices, the value
		/// and a string. The VisitCommand each callback returns tells the reader how to continue.
		/// </summary>
		void VisitCells(bool loadSharedStrings, Func<int, VisitCommand> beforeRow, Func<int, int, object, string, VisitCommand> cellVisitor, Func<int, VisitCommand> afterRow);

		IEnumerable<XCellInfo> GetCells(bool loadSharedStrings);

		List<string> GetSheetNames();
	}
}
