using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System.Xml;
using PrilaNex.AppModel;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.Zip;

namespace PrilaNex.net
{
	/// <summary>
	/// OpenXML (OOXML) xlsx, xlsm file loader
	/// </summary>
	class DataFromOOXML : IDataFromX, IDisposable
	{
		private const string NOT_LOADED = "NOT_LOADED";
		#region extra information
		public string ActualSheetName { get; private set; }
		#endregion
		#region OpenXML attributes
		//OpenXML related attributes
		//~OpenXML stream
		private Stream Stream;
		//~opendocument
		private SpreadsheetDocument Doc;
		//~Worksheet and/or Chartsheet
		private WorksheetPart WsPart;
		private WorkbookPart WbPart { get { return Doc.WorkbookPart; } }
		//~shared string table
		private SharedStringTablePart SstrTable { get { return WbPart.SharedStringTablePart; } }
		private IEnumerable<Sheet> Sheets { get { return WbPart.Workbook.GetFirstChild<Sheets>().Elements<Sheet>(); } }
		#endregion
		#region private cells reading state
		private bool LoadSStr { get; set; }
		private bool SstrLoaded { get; set; }
		private int CurrentRowIndex { get; set; }
		private int CurrentColIndex { get; set; }
		private static Uri FixUri(string brokenUri)
		{
			return new Uri("http://broken-link/");
		}

		private string FileName { get; }
		private void LoadFileWithFixups(string fileName, string password, CreateHandlerSource source = CreateHandlerSource.DataFromExcel)
		{
			bool success = false;
			try
			{
				Stream = IDataFromXMethods.CreateStream(fileName, password, source);
				Doc = GetDoc(Stream);
				success = true;
			}
			catch (Exception ex) when (ex is OpenXmlPackageException && ex.InnerException is UriFormatException || ex is InvalidOperationException && ex.ToString().Contains("Specified part does not exist in the package"))
			{
				// The original stream is copied to a new temp file so the repair can rewrite the
				// zip without touching the source file; the copy then becomes the stream this
				// object owns, and the file is deleted when that stream is closed.
				Stream.Seek(0, SeekOrigin.Begin);
				FileStream copy = new FileStream(Path.Combine(PrilaNexNative._getTempDataPath(), Guid.NewGuid().ToString() + Path.GetExtension(fileName)), FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 4096, FileOptions.DeleteOnClose);
				Stream.CopyTo(copy);
				Stream.Close();
				Stream = copy;
				Stream.Seek(0, SeekOrigin.Begin);
				// The fixer reads from the current position and leaves it elsewhere, so the stream
				// is rewound before the repair and again before reopening.
				ExcelFileFixer.FixInvalidUriAndDeleteMissingRels(Stream, FixUri);
				Stream.Seek(0, SeekOrigin.Begin);
				Doc = GetDoc(Stream);
				success = true;
			}
			finally
			{
				if (!success && Stream != null)
				{
					Stream.Dispose();
				}
			}
		}
		public object SheetNameOrIndex { get; }
		#endregion

		#region constructor

		private readonly List<string> SstrCache = new List<string>();

		internal DataFromOOXML(IDataFromExcelImpl instance, string fileName, string password, CreateHandlerSource source)
		{
			FileName = fileName;
			SheetNameOrIndex = 1;
			LoadFileWithFixups(fileName, password, source);
			GetFirstWorksheetPart(instance);
		}

		internal DataFromOOXML(IDataFromExcelImpl instance, string fileName, string password, string sheetName)
		{
			FileName = fileName;
			SheetNameOrIndex = sheetName;
			LoadFileWithFixups(fileName, password);
			GetWorksheetPartByName(instance, sheetName);
		}

		internal DataFromOOXML(IDataFromExcelImpl instance, string fileName, string password, int sheetIndex)
		{
			FileName = fileName;
			SheetNameOrIndex = sheetIndex;
			LoadFileWithFixups(fileName, password);
			GetWorksheetPartById(instance, sheetIndex);
		}

		private static SpreadsheetDocument GetDoc(Stream stream)
		{
			return SpreadsheetDocument.Open(stream, false);
		}

		private struct CellInfo
		{
			public int ColIndex { get; set; }
			public object Value { get; set; }
			public string Text { get; set; }
		}

		private void GetWorksheetPart(IDataFromExcelImpl instance, Sheet sheet)
		{
			bool success = false;
			try
			{
				if (sheet == null)
				{
					throw new FunctionStatusException(-21003,
						string.Format(CultureInfo.InvariantCulture, "Sheet {0} does not exist in the {1}",
							SheetNameOrIndex, StructuredMessage.FilePath(FileName)), ErrorType.NullIntersection);
				}
				// Hidden sheets still load; the caller is only told through HiddenSheetCheck.
				if (sheet.State != null && sheet.State == SheetStateValues.Hidden)
				{
					if (instance != null) instance.HiddenSheetCheck = true;
				}
				string sheetid = sheet.Id;
				WsPart = WbPart.GetPartById(sheetid) as WorksheetPart;
				ActualSheetName = sheet.Name;
				success = true;
			}
			finally
			{
				if (!success && Stream != null)
				{
					Stream.Dispose();
				}
			}
		}

		private void GetFirstWorksheetPart(IDataFromExcelImpl instance)
		{
			// With no worksheets this passes null, and GetWorksheetPart throws -21003.
			Sheet firstSheet = Sheets.FirstOrDefault(s => { try { return WbPart.GetPartById(s.Id) is WorksheetPart; } catch { return false; } });
			GetWorksheetPart(instance, firstSheet);
		}

		private void GetWorksheetPartByName(IDataFromExcelImpl instance, string sheetName)
		{
			Sheet sheetByName = Sheets.FirstOrDefault(s => (string)s.Name == sheetName);
			GetWorksheetPart(instance, sheetByName);
		}

		private void GetWorksheetPartById(IDataFromExcelImpl instance, int sheetIndex)
		{
			// The index is 1-based and counts only sheets backed by a WorksheetPart, so
			// chartsheets and unresolvable ids are skipped: with sheets [Chart1, Data, Sum], index
			// 2 selects Sum.
			Sheet sheetById = Sheets
				.Where(s => { try { return WbPart.GetPartById(s.Id) is WorksheetPart; } catch { return false; } })
				.Where((s, i) => { return (i + 1) == sheetIndex; })
				.FirstOrDefault();
			GetWorksheetPart(instance, sheetById);
		}
		#endregion

		#region public methods
		/// <summary>
		/// Gets the sheet names
		/// </summary>
		/// <returns></returns>
		public List<string> GetSheetNames()
		{
			return Sheets.Select(s => s.Name?.InnerText).ToList();
		}
		#endregion
		#region SharedStringTable Cache
		private void LoadSstrTable()
		{
			using (OpenXmlReader reader = OpenXmlReader.Create(SstrTable))
			{
				while (reader.Read())
				{
					if (reader.ElementType == typeof(SharedStringItem))
					{
						// Shared string items are siblings, so they are read in one pass and the
						// scan stops after them.
						do
						{
							SharedStringItem item = reader.LoadCurrentElement() as SharedStringItem;
							SstrCache.Add(XmlConvert.DecodeName(item.InnerText));
						} while (reader.ReadNextSibling());
						// table in one part
						break;
					}
					if (reader.ElementType == typeof(SharedStringTable))
					{
						if (reader.HasAttributes)
						{
							OpenXmlAttribute uniqueCount = reader.Attributes
								.FirstOrDefault((OpenXmlAttribute a) => { return a.LocalName == "uniqueCount"; });
							// uniqueCount only pre-sizes the cache; a missing or non-numeric count
							// leaves growth to Add.
							if (Int32.TryParse(uniqueCount.Value, out int size) && size > SstrCache.Capacity)
							{
								SstrCache.Capacity = size;
							}
						}
					}
				}
			}
		}

		private string GetSstr(int index)
		{
			if (LoadSStr)
			{
				if (!SstrLoaded)
				{
					LoadSstrTable();
					SstrLoaded = true;
				}
				// Throws when the index exceeds the table; GetCellInfo turns that into a cell read
				// error.
				return SstrCache[index];
			}
			// With shared strings disabled, every shared-string cell yields this marker instead of
			// its text, so the table is never read.
			return NOT_LOADED;
		}
		#endregion

		#region string to number plus handling shared strings
		/// <summary>
		/// Converts the text into a double, throws FormatException if not numeric
		/// </summary>
		/// <param name="text"></param>
		/// <returns></returns>
		private double ParseNumberOrDate(string text)
		{
			return Double.Parse(text, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Gets the shared string table value referenced by the cell
		/// </summary>
		/// <param name="valText"></param>
		/// <returns></returns>
		private string GetSharedStringFromText(string valText)
		{
			int index = Int32.Parse(valText);
			return GetSstr(index);
		}
		#endregion

		#region Cell behavior

		private object FromErrorString(string errorStr)
		{
			switch (errorStr)
			{
				// Each known error literal maps to an error code; any other error text throws, and
				// GetCellInfo wraps that as error -21006 for the cell.
				case "#NULL!":
					return ErrorType.NullIntersection.ToErrorCode();
				//!<  "#DIV/0!"
				case "#DIV/0!":
					return ErrorType.DivZero.ToErrorCode();
				//!<  "#VALUE!"
				case "#VALUE!":
					return ErrorType.Value.ToErrorCode();
				//!<  "#REF!"
				case "#REF!":
					return ErrorType.Reference.ToErrorCode();
				//!<  "#NAME?"
				case "#NAME?":
					return ErrorType.Name.ToErrorCode();
				//!<  "#NUM!"
				case "#NUM!":
					return ErrorType.Number.ToErrorCode();
				//!<  "#N/A"
				case "#N/A":
					return ErrorType.NotAvailable.ToErrorCode();
				//!<  "#GETTING_DATA"
				case "#GETTING_DATA":
					return ErrorType.GettingData.ToErrorCode();
				default:
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Gets the value of the cell by converting the data in the cell.
		/// </summary>
		/// <param name="cell"></param>
		/// <returns></returns>
		private object GetValue(Cell cell)
		{
			String valText;
			// Inline strings are checked before CellValue because they carry their text in the is
			// element, not in v.
			if (cell.InlineString != null)
			{
				// no SST reference, the text is the value in the cell
				valText = cell.InlineString.Text?.Text ?? cell.InlineString.InnerText;
				// because inline strings are encoded for Excel compliance, decode them here
				if (valText != null) valText = XmlConvert.DecodeName(valText);
				return valText;
			}
			if (cell != null && cell.CellValue != null)
			{
				valText = cell.CellValue.InnerText;
				// A cell with no t attribute holds a number or a serial date, parsed with the
				// invariant culture so "1.5" reads the same under any locale.
				if (cell.DataType == null || !cell.DataType.HasValue)
				{ // numbers/dates are false type which means no type
					return ParseNumberOrDate(valText);
				}
				switch (cell.DataType.Value)
				{
					case CellValues.Boolean: //!<     Boolean data type.
						// Booleans are stored as "1" or "0"; any other text reads as false.
						return valText == "1";
					case CellValues.Number: //!<  Number data type.
					case CellValues.Date: //!< Date data type.
						return ParseNumberOrDate(valText);
					case CellValues.Error: //!<    Error data type.
						return FromErrorString(valText);
					case CellValues.InlineString: //!<   String data type that refers to an inline string in worksheet cells.
					case CellValues.String: //!<  String data type holding the text of a formula result.
						return XmlConvert.DecodeName(valText);
					case CellValues.SharedString: //!< The cell value refers to a string in the shared string table.
						return GetSharedStringFromText(valText);
					default:
						return null;
				}
			}
			return null;
		}
		#endregion

		/// <summary>
		/// Gets the column index, the value and the text of the cell
		/// </summary>
		/// <param name="cell"></param>
		/// <returns></returns>
		private void GetCellInfo(Cell cell, out int colIndex, out object value, out string valText)
		{
			try
			{
				colIndex = GetColIndex(cell);
				value = GetValue(cell);
				valText = value as string;
				if (valText == null)
				{
					// For non-string values the raw stored text is kept, for example "0.1" rather
					// than a reformatted double; the formatter is used only when the cell has no
					// CellValue.
					valText = cell?.CellValue?.InnerText ?? CellValueFormatter.CellValueToStr(value);
				}
			}
			catch (Exception e) when (!(e is FunctionStatusException))
			{
				string r = cell?.CellReference?.Value ?? "";
				throw new FunctionStatusException(-21006,
					string.Format(CultureInfo.InvariantCulture, "Cell {0} in {1}, sheet {2} could not be read", r,
						StructuredMessage.FilePath(FileName), SheetNameOrIndex), ErrorType.Value);
			}
		}

		/// <summary>
		/// Converts the A1 format cell reference into a zero-based Tuple{int, int} of row, col index
		/// </summary>
		/// <param name="cellRef"></param>
		/// <returns></returns>
		private Tuple<int, int> ParseCellReference(string cellRef)
		{
			OfficeOpenXml.ExcelCellAddress address = new OfficeOpenXml.ExcelCellAddress(cellRef);
			// EPPlus addresses are 1-based; "B3" gives (2, 1).
			return System.Tuple.Create(address.Row - 1, address.Column - 1);
		}

		private int GetRowIndex(Row rowElement)
		{
			if (rowElement.RowIndex != null)
			{
				// RowIndex is 1-based in the file; a row without it takes the previous row index
				// plus one, so rows 3, (none), 7 give 2, 3, 6.
				CurrentRowIndex = ((int)rowElement.RowIndex.Value) - 1;
			}
			// The post-increment returns this row's index and leaves the next implicit row ready.
			return CurrentRowIndex++;
		}

		private int GetColIndex(Cell cell)
		{
			StringValue cellRef = cell.CellReference;
			if (cellRef != null && cellRef.HasValue && cellRef.Value != null)
			{
				string r = cellRef.Value;
				int colIndex = ParseCellReference(r).Item2;
				// Cells without a reference continue from the last explicit column;
				// ProcessRowElement resets the counter to 0 before each row.
				CurrentColIndex = colIndex;
			}
			return CurrentColIndex++;
		}

		/// <summary>
		/// Processes a row and calls the delegation function (the visitor) of each cell if it exists
		/// </summary>
		/// <param name="rowElement"></param>
		/// <param name="beforeRow"></param>
		/// <param name="cellVisitor"></param>
		/// <param name="afterRow"></param>
		/// <returns>false if the visit has been aborted</returns>
		private bool ProcessRowElement(Row rowElement,
			Func<int, VisitCommand> beforeRow,
			Func<int, int, object, string, VisitCommand> cellVisitor,
			Func<int, VisitCommand> afterRow)
		{
			int rowIndex = GetRowIndex(rowElement);
			CurrentColIndex = 0;
			var command = beforeRow(rowIndex);
			switch (command)
			{
				case VisitCommand.ABORT:
					return false;
				case VisitCommand.NEXT_ROW:
					return true;
				case VisitCommand.NEXT_CELL:
					foreach (OpenXmlElement child in rowElement.ChildElements)
					{
						// Every row child is cast to Cell, so any other element in a row throws
						// InvalidCastException here.
						Cell cell = (Cell)child;
						GetCellInfo(cell, out int col, out object value, out string text);
						var cmd = cellVisitor(rowIndex, col, value, text);
						if (cmd == VisitCommand.ABORT)
						{
							return false;
						}
						if (cmd == VisitCommand.NEXT_ROW)
						{
							break;
						}
						if (cmd == VisitCommand.NEXT_CELL)
						{
							continue;
						}
						// A visitor result other than ABORT, NEXT_ROW or NEXT_CELL throws.
						throw new NotImplementedException();
					}
					// afterRow is skipped when a cell visit returns ABORT, but runs after NEXT_ROW
					// breaks out of the cells.
					command = afterRow(rowIndex);
					switch (command)
					{
						case VisitCommand.ABORT:
							return false;
						case VisitCommand.NEXT_ROW:
							return true;
						case VisitCommand.NEXT_CELL:
							return true;
					}
					break;
			}
			// Reached when beforeRow or afterRow returns an unlisted command.
			throw new NotImplementedException();
		}

		/// <summary>
		/// Visits each row then in each row visits each cell in row
		/// the row visit function is called before and after the cell visit function is called for that row
		/// </summary>
		/// <param name="loadSharedStrings"></param>
		/// <param name="beforeRow">before row function</param>
		/// <param name="cellVisitor">cell visit function</param>
		/// <param name="afterRow">after row function</param>
		public void VisitCells(bool loadSharedStrings,
			Func<int, VisitCommand> beforeRow,
			Func<int, int, object, string, VisitCommand> cellVisitor,
			Func<int, VisitCommand> afterRow)
		{
			LoadSStr = loadSharedStrings;
			// The row and column counters are reset so a second visit numbers rows from zero
			// again.
			CurrentRowIndex = 0;
			CurrentColIndex = 0;
			using (OpenXmlReader reader = OpenXmlReader.Create(WsPart))
			{
				while (reader.Read())
				{
					if (reader.ElementType == typeof(Row))
					{
						do
						{
							Row rowElement = reader.LoadCurrentElement() as Row;
							bool proceed = ProcessRowElement(rowElement, beforeRow, cellVisitor, afterRow);
							if (!proceed) return;
						} while (reader.ReadNextSibling());
						// Rows are siblings inside sheetData, so once the first row sequence ends
						// there are no more rows to read.
						return;
					}
				}
			}
		}

		/// <summary>
		/// Gets the cells.
		/// </summary>
		/// <param name="loadSharedStrings"></param>
		/// <returns></returns>
		public IEnumerable<XCellInfo> GetCells(bool loadSharedStrings)
		{
			// One XCellInfo instance is reused for every yield; the consumer sets SkipRow on it to
			// skip the rest of the row.
			XCellInfo cellInfo = new XCellInfo();
			LoadSStr = loadSharedStrings;
			CurrentRowIndex = 0;
			CurrentColIndex = 0;
			using (OpenXmlReader reader = OpenXmlReader.Create(WsPart))
			{
				while (reader.Read())
				{
					if (reader.ElementType == typeof(Row))
					{
						do
						{
							cellInfo.SkipRow = false;
							Row rowElement = reader.LoadCurrentElement() as Row;
							cellInfo.Row = GetRowIndex(rowElement);
							CurrentColIndex = 0;
							OpenXmlElementList cells = rowElement.ChildElements;
							foreach (OpenXmlElement child in cells)
							{
								Cell cell = (Cell)child;
								GetCellInfo(cell, out int colIndex, out object value, out string valText);
								cellInfo.Col = colIndex;
								cellInfo.Value = value;
								cellInfo.Text = valText;
								yield return cellInfo;
								if (cellInfo.SkipRow)
								{
									break;
								}
							}
						} while (reader.ReadNextSibling());
						yield break;
					}
				}
			}
		}

		#region IDisposable Support
		private bool disposedValue = false;

		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					// The document is disposed before the stream it was opened on.
					Doc.Dispose();
					Stream.Dispose();
				}
				disposedValue = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}
		#endregion

		public static class ExcelFileFixer
		{
			// Works on the package as a zip archive to replace invalid external URIs and to delete
			// relation entries pointing to missing parts, which would otherwise make the
			// SpreadsheetDocument class fail when opening the document
			public static void FixInvalidUriAndDeleteMissingRels(Stream fs, Func<string, Uri> invalidUriHandler)
			{
				XNamespace relNs = "http://schemas.openxmlformats.org/package/2006/relationships";
				using (var zip = new ZipFile(fs))
				{
					// The zip must not close the temp stream, since the caller reopens the package
					// from it after the repair.
					zip.IsStreamOwner = false;
					bool updateMode = false;
					// Entries are snapshotted with ToList because Delete and Add change the
					// archive while it is being scanned.
					foreach (ZipEntry zipEntry in zip.Cast<ZipEntry>().ToList())
					{
						if (zipEntry.Name.EndsWith(".rels"))
						{
							// This part of the package is a relations item; scan it for broken URI
							XDocument relsXDoc = null;
							bool relsXDocChanged = false;
							using (Stream relsStream = zip.GetInputStream(zipEntry))
							{
								try
								{
									relsXDoc = XDocument.Load(relsStream);
									if (relsXDoc.Root != null && relsXDoc.Root.Name.Namespace == relNs)
									{
										// This is a valid .rels XML document, look for Relationship elements that have a
										// Target attribute with a broken URI
										foreach (var rel in relsXDoc
											.Descendants(relNs + "Relationship")
											.Where(r => r.Attribute("Target") != null)
											.ToList())
										{
											string target = (string)rel.Attribute("Target");
											string targetMode = (string)rel.Attribute("TargetMode");

											// If a URI is unparseable, Uri.TryCreate will return false.
											Uri targetUri;
											// An unparseable target leaves targetUri null, which
											// is the test below.
											Uri.TryCreate(target, UriKind.RelativeOrAbsolute, out targetUri);

											if (targetMode == "External")
											{
												if (targetUri == null)
												{
													// Only external targets get a placeholder URI;
													// broken internal ones are kept unless they resolve
													// to a missing entry.
													Uri newUri = invalidUriHandler(target);
													rel.Attribute("Target").Value = newUri.ToString();
													relsXDocChanged = true;
												}
											}
											else
											{
												// Only relative internal targets are resolved
												// against the zip; absolute ones are left alone.
												if (targetUri?.IsAbsoluteUri == false)
												{
													string relEntryName = GetRelTargetEntryName(zipEntry.Name, target);
													// We can use ZIP lib API to see if a entry exists in the package
													if (zip.GetEntry(relEntryName) == null)
													{
														// The local URI pointed to a entry that doesn't exist
														// Delete the relation element to fix the package
														rel.Remove();
														relsXDocChanged = true;
													}
												}
											}
										}
									}
								}
								catch (System.Xml.XmlException)
								{
									// A .rels entry that is not well-formed XML is skipped and
									// left unchanged.
									continue;
								}
							}
							// If the .rels XML has changed, re-upload it back into the excel file to fix it
							if (relsXDocChanged)
							{
								// The package is opened with zip IsStreamOwner = false,
								// so closing the zip leaves the package's stream open.
								if (updateMode == false)
								{
									// The update is started once, on the first changed .rels, and
									// committed once after all entries are processed.
									zip.BeginUpdate();
									updateMode = true;
								}
								string name = zipEntry.Name;
								zip.Delete(name);

								// The replacement entry is read from this memory stream when
								// CommitUpdate runs, so the stream must stay open until then.
								MemoryStream newRelMemoryStream = new MemoryStream();
								relsXDoc.Save(newRelMemoryStream);
								newRelMemoryStream.Seek(0, SeekOrigin.Begin);

								zip.Add(new StaticDataSource(newRelMemoryStream), name);
							}
						}
					}
					if (updateMode == true)
					{
						zip.CommitUpdate();
					}
				}
			}

			private static string GetRelTargetEntryName(string relEntryName, string target)
			{
				// A target starting with "/" is relative to the package root
				if (target.StartsWith("/"))
				{
					// Zip entry names carry no leading slash: "/xl/workbook.xml" becomes
					// "xl/workbook.xml".
					return target.Substring(1);
				}
				// Path.GetDirectoryName returns "\" separators, hence the replace below
				string relBasePath = Path.GetDirectoryName(Path.GetDirectoryName(relEntryName));
				// Remove any of the URL parent '..' and adjust the relBasePath accordingly
				while (target.StartsWith("../"))
				{
					target = target.Substring(3);
					// Each leading "../" moves up one folder: from
					// "xl/worksheets/_rels/sheet1.xml.rels", "../media/a.png" gives
					// "xl/media/a.png".
					relBasePath = Path.GetDirectoryName(relBasePath);
				}
				if (relBasePath.Length > 0)
				{
					return (relBasePath.Replace("\\", "/") + "/" + target);
				}
				return target;
			}
		}

		private class StaticDataSource : IStaticDataSource
		{
			private Stream stream;
			public StaticDataSource(Stream stream)
			{
				this.stream = stream;
			}
			public Stream GetSource()
			{
				return stream;
			}
		}
	}
}
