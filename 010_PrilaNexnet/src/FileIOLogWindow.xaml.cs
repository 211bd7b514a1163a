/*
 * Lists each file path in a calculation log's file I/O record with the cells, written as
 * sheet!address, recorded against it. The window passes the log to its base through a
 * FileIOLogContext.
 */
using System.Collections.Generic;
using System.Linq;

namespace PrilaNex.net
{
	/// <summary>
	/// Interaction logic for FileIOLogWindow.xaml
	/// </summary>
	internal partial class FileIOLogWindow : PrilaNexWindow
	{
		public FileIOLogWindow(CalculationLog log)
		: base(new FileIOLogContext(log))
		{
			InitializeComponent();
		}
	}

	internal class FileIOLogContext:WindowContext
	{
		Dictionary<string, List<FileIOEntry>> FileNameToLogEntryDict { get; }
		public FileIOLogContext(CalculationLog log)
		{
			FileNameToLogEntryDict = log.FileIOLog;
			// ToList copies the entries, so changes the log makes to its lists later do not reach
			// FileInfos.
			FileInfos = FileNameToLogEntryDict
				.Select(p => new FileInfo
				{
					Path = p.Key,
					Formulas=p.Value.Select(v=>v.CellSheet+"!"+v.CellAddress).ToList()
				})
				.ToList();
		}

		internal class FileInfo : PropertyChangedNotifier
		{
			public string Path { get; set; }
			public List<string> Formulas { get; set; }
		}

		public List<FileInfo> FileInfos { get; }
	}
}
