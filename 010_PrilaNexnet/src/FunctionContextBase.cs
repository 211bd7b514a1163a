/*
 * Provides dialog-based editors for a family of ".SK" worksheet functions and the helpers those
 * editors share. Open and Create check the selected or given cell, parse any matching formula
 * through Handler, and pick a concrete context by the function's name (Open also picks a window).
 * The constructor fills each context either from the selection or from the parsed node through
 * LoadFormulaHelper. On accept, the context validates its input, may ask for a blank target range,
 * rebuilds FormulaText, writes it into ReferenceCell and records metadata in a workbook name of
 * the form "PrilaNexFormula<n>". A static cache of those names is shared by all contexts;
 * CreateFormulaInfoCache and ClearFormulaInfoNameCache switch it on and off.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.IO;

using System.Text.RegularExpressions;
using System.Windows.Media;

using System.Linq;

using Microsoft.Office.Interop.Excel;
using System.Xml.Linq;
using PrilaNex.AppModel;
using System.Globalization;
using Application = Microsoft.Office.Interop.Excel.Application;
using Action = System.Action;

namespace PrilaNex.net
{
	/// <summary>
	/// Base for every function editor context. A subclass supplies the two Load hooks, builds
	/// FormulaText in UpdateFormula and does its own work in OnAccept; this class runs the dialog,
	/// target-range and write-back sequence around those hooks.
	/// </summary>
	internal abstract class FunctionContextBase : WindowContext
	{

		public const int FormulaVersion = 1; // increment on synatx changes 

		/// <summary>
		/// Called from the constructor only when no formula node is passed, that is, when a new
		/// formula is being authored.
		/// </summary>
		protected abstract void LoadFromSelection(Microsoft.Office.Interop.Excel.Range selection);
		/// <summary>
		/// Called from the constructor when editing an existing formula, after ReferenceCell,
		/// ExistingFunction and minimalContext are set, so overrides can read all three.
		/// </summary>
		protected abstract void LoadExistingFormula(LoadFormulaHelper loader);

		/// <summary>
		/// Metadata names are this prefix followed by an integer, e.g. PrilaNexFormula3. Names
		/// whose suffix does not parse as an int are ignored by both lookup paths.
		/// </summary>
		private const string FormulaInfoNamePrefix = "PrilaNexFormula";

	/// <summary>
	/// Shared by all contexts: highest metadata-name number seen while filling the cache, used to
	/// number the next new name.
	/// </summary>
	private static int cachedFormulaNum = 0;
		/// <summary>
		/// Key is "=Formula.SK(&lt;address&gt;," and the value is the workbook name plus its
		/// arguments after the address. A null dictionary means caching is off and each lookup
		/// scans book.Names.
		/// </summary>
		private static Dictionary<string, Tuple<Microsoft.Office.Interop.Excel.Name, string[]>> formulaInfoNameCache;
		/// <summary>
		/// Set after the first lookup has loaded every workbook name into the cache, so the scan
		/// runs once per cache lifetime.
		/// </summary>
		private static bool formulaInfoNameCacheFilled = false;

		/// <summary>
		/// Stays false for new formulas, because only the existing-formula branch of the
		/// constructor assigns it.
		/// </summary>
		protected bool minimalContext;


		public abstract void UpdateFormula();
		/// <summary>
		/// A zero formulaNodePtr means a new formula. If any step throws, OnClosed runs before the
		/// exception is rethrown, so a half-built context is torn down and never handed to a
		/// window.
		/// </summary>
		protected FunctionContextBase(Range selection, IntPtr formulaNodePtr, bool minimalContext, object additionalParameter = null)
		{
			SetAdditionalParameter(additionalParameter);

			try
			{

				AcceptCommand = new DelegateCommand(OnAcceptCommandExecuted);
				IsNew = formulaNodePtr == (IntPtr)0;
				if (IsNew)
				{
					LoadFromSelection(selection);
				}
				else
				{

					// Editing always starts from the top-left cell of the selection, whatever its
					// size.
					selection = selection.get__Default(1, 1) as Range;
					_FormulaText = selection.Formula;

					// For an array formula, ReferenceCell becomes the top-left cell of the whole
					// array block, so a later write replaces the block from its anchor rather than
					// from the clicked cell.
					if (CalculationHelper.Has_Array(selection))
					{
						ReferenceCell = selection.CurrentArray.get__Default(1, 1) as Range;
					}
					else { ReferenceCell = selection; }

					// Name of the function at the root of the parsed node, e.g. "VLOOKUP.SK".
					ExistingFunction = Handler._formulaNodeHeader(formulaNodePtr);

					LoadFormulaHelper loader = new LoadFormulaHelper(this, formulaNodePtr);
					this.minimalContext = minimalContext;
					LoadExistingFormula(loader);
				}
			}catch
			{
				OnClosed();
				throw;
			}
		}

		protected virtual void SetAdditionalParameter(object additionalParameter)
		{
		}

		public bool IsNew { get; private set; }

		public string ExistingFunction { get; private set; }

		/// <summary>
		/// For an existing formula, the window title gains the cell's full address, so the user can
		/// see which cell is being edited.
		/// </summary>
		public override void OnLoaded(object sender, RoutedEventArgs e)
		{
			base.OnLoaded(sender, e);
			if (!IsNew)
			{
				PrilaNexWindow window = sender as PrilaNexWindow;
				if (window != null)
				{
					window.Title += " (" + CalculationHelper.FullAddress(ReferenceCell) + ")";
				}
			}
		}

		/// <summary>
		/// Drops trailing commas only, so empty optional arguments at the end vanish: "F(a,b,,,"
		/// becomes "F(a,b". The loop stops at the first character from the end that is not a comma;
		/// an empty builder is left as is.
		/// </summary>
		protected static void TrimFormula(StringBuilder sb)
		{
			for (int i = sb.Length - 1; i >= 0; i--)
			{
				if (sb[i] != ',') { break; }
				sb.Remove(i, 1);
			}
		}

		/// <summary>
		/// The default writes results as an array formula (see SetFormulaFinal) and chooses the
		/// "results" wording of the location prompt; subclasses return false to write a plain
		/// formula.
		/// </summary>
		public virtual bool IsArrayFormula()
		{
			return true;
		}


		/// <summary>
		/// Evaluates formulaText and returns its value; the parsed node is discarded.
		/// </summary>
		protected object RunFormula(string formulaText)
		{
			IntPtr temp;
			return RunFormulaActual(formulaText, false, out temp);
		}

		/// <summary>
		/// Parses and calculates with skipTopLevel set and returns the parsed node pointer instead
		/// of the value.
		/// </summary>
		protected IntPtr LoadChildFormula(string formulaText)
		{
			IntPtr retFormula;
			RunFormulaActual(formulaText, true, out retFormula);
			return retFormula;
		}

		/// <summary>
		/// The result of CreateHandler is passed to the parser as a 1/0 flag. The out node is set
		/// even when parsing yields an error node, in which case DBNull.Value is returned and
		/// nothing is calculated.
		/// </summary>
		private object RunFormulaActual(string formulaText, bool skipTopLevel, out IntPtr formula)
		{
			bool docreated = CreateHandler(false);

			

			Range cell = ReferenceCell;
			// A new formula whose target cell already holds a value is evaluated in a cell beyond
			// the sheet's used range. Cells is relative to the used range's first cell, so for a
			// used range A1:C10 this picks D1, or A11 when no column is free to the right.
			if (IsNew && cell.Value2 != null)
			{
				Range initialRange = cell.Worksheet.UsedRange;
				if (initialRange.Column + initialRange.Columns.Count < cell.Worksheet.Columns.Count)
				{
					cell = (Range)initialRange.Cells[1, initialRange.Columns.Count + 1];
				}
				else
				{
					cell = (Range)initialRange.Cells[initialRange.Rows.Count + 1, 1];
				}
			}


			formula = Handler._parseFormula("=" + formulaText, docreated ? 1 : 0, 0, 0, null, Area.Empty());
			if (Handler._formulaNodeType(formula) == FormulaNodeType.Error)
			{
				return DBNull.Value;
			}



			CalculationHelper.RunCalculation(() =>
			{
				// Row and column are passed zero-based, e.g. cell C5 becomes (4, 2).
				Handler._calculateCellFormula(cell.Worksheet.Name, cell.Row - 1, cell.Column - 1, 0, 0, 0, (IntPtr)0, skipTopLevel ? 1 : 0);
                });

			ExpressionValue value = new ExpressionValue(Handler._formulaNodeValuePtr(formula));
			// Array results are returned as the ExpressionValue itself; scalars are unwrapped, so
			// callers must check for both shapes.
			if (value.IsArray) { return value; }
			return value.ScalarValue;
		}

		/// <summary>
		/// Entry point for opening an editor on the current selection. functionName may be a
		/// comma-separated list of accepted function names; an empty name accepts whatever function
		/// the selected cell holds.
		/// </summary>
		public static void Open(string functionName, string additionalParam, bool fromDataFlowWindow = false)
		{
			CalculationHelper.HideCellComment();
			Range selection = ((Application)ExcelDnaUtil.Application).Selection as Range;
			// Non-range selections and selections of more than one area are ignored without a
			// message.
			if (selection == null) { return; }
			if (selection.Areas.Count > 1) { return; }

			int arrayHeight = 0;
			int arrayWidth = 0;
			IntPtr formulaPtr = IntPtr.Zero;
			bool isExisting = false;

			// The existing-formula path needs exactly one selected cell holding a formula; any
			// other selection opens the editor for a new formula.
			if ((long)selection.CountLarge == 1L && CalculationHelper.Has_Formula(selection))
			{
				Range formulaCell = selection;
				// For an array formula, the anchor cell is parsed and the array's height and width
				// are passed to the calculation so the whole block is evaluated.
				if (CalculationHelper.Has_Array(formulaCell))
				{
					Range arrayRange = formulaCell.CurrentArray;
					formulaCell = arrayRange.get_Resize(1, 1);
					arrayHeight = arrayRange.Rows.Count;
					arrayWidth = arrayRange.Columns.Count;
				}
				CreateHandler(false);
				string cellFormula = getFormula(formulaCell);
				formulaPtr = Handler._parseFormula(cellFormula, 1, 0, 0, null, Area.Empty());
				string header = Handler._formulaNodeHeader(formulaPtr);
				if (string.IsNullOrEmpty(functionName)) { functionName = header; }
				string[] functionNames = functionName?.Split(',');
				// The cell counts as existing only if its root is a function call whose name is in
				// the list, compared case-insensitively; e.g. a list "VLOOKUP.SK,COMPAREROWS.SK"
				// accepts a cell holding =CompareRows.SK(...).
				if (Handler._formulaNodeType(formulaPtr) == FormulaNodeType.FunctionCall && functionNames.Contains(header, StringComparer.InvariantCultureIgnoreCase))
				{
					functionName = header;
					selection = formulaCell;
					CalculationHelper.RunCalculation(() =>
					{
						Handler._calculateCellFormula((formulaCell.Parent as Worksheet).Name, formulaCell.Row - 1, formulaCell.Column - 1, arrayHeight, arrayWidth, 0, IntPtr.Zero, 1);
					});
					isExisting = true;
				}
				else
				{
					// A mismatched formula is dropped, so the editor opens empty for a new formula
					// on that selection.
					formulaPtr = IntPtr.Zero;
				}
			}

			if (!isExisting)
			{
				// For a new formula only the first listed name is used:
				// "VLOOKUP.SK,COMPAREROWS.SK" opens the VLOOKUP.SK editor.
				functionName = functionName?.Split(',').ElementAtOrDefault(0);
			}

			PrilaNexWindow window = null;
			try
			{
				// Names are compared in upper case, so any casing stored in the cell matches its
				// case label.
				switch (functionName.ToUpperInvariant())
				{
					case "DATAFROMTEXT.SK":
						window = new DataFromTextWindow(new DataFromTextContext(selection, formulaPtr, false));
						break;
					case "DATAFROMDATABASE.SK":
						window = new DataFromDatabaseWindow(new DataFromDatabaseContext(selection, formulaPtr, false));
						break;
					case "DATAFROMEXCEL.SK":
						window = new DataFromExcelWindow(new DataFromExcelContext(selection, formulaPtr, false));
						break;
					case "DATAFROMPDF.SK":
						// PDF support depends on extra components; when they are missing, no
						// window is made and the error is shown only if the call did not come from
						// the data flow window.
						string error = DataFunctions.ValidatePdfDependencies();
						if (string.IsNullOrEmpty(error))
						{
							window = new DataFromPdfWindow(new DataFromPdfContext(selection, formulaPtr, false));
						}
						else if (!fromDataFlowWindow)
						{
							PrilaNexRibbon.ShowErrorMessage(error);
						}
						break;
					case "STACKCOLUMNS.SK":
					case "STACKROWS.SK":
						window = new StackWindow(new StackContext(selection, formulaPtr, false));
						break;
					case "RESHAPEROWS.SK":
					case "RESHAPECOLUMNS.SK":
						window = new ReshapeWindow(new ReshapeContext(selection, formulaPtr, false));
						break;
					case "PIVOTTABLE.SK":
						window = new PivotTableWindow(new PivotTableContext(selection, formulaPtr, additionalParam, false));
						break;
					case "SELECTROWS.SK":
						window = new FilterUIWindow(new FilterUIContext(selection, formulaPtr, additionalParam, false));
						break;
					case "COMPAREROWS.SK":
					case "VLOOKUP.SK":
						window = new VLookupWindow(new VLookupContext(selection, formulaPtr, functionName, false));
						break;
					case "VLOOKUP2D.SK":
						window = new VLookup2DWindow(new VLookup2DContext(selection, formulaPtr, false));
						break;
					case "REMOVEDUPLICATES.SK":
						window = new RemoveDuplicateFunctionWindow(new RemoveDuplicateFunctionContext(selection, formulaPtr, false));
						break;
					case "TEXTTOCOLUMNS.SK":
						window = new TextToColumnsWindow(new TextToColumnsContext(selection, formulaPtr, false));
						break;
					case "REGEXSEARCH.SK":
						window = new TextToColumnsWindow(new TextToColumnsContext(selection, formulaPtr, false));
						break;
					case "REGEXREPLACE.SK":
						window = new RegexReplaceWindow(new RegexReplaceContext(selection, formulaPtr, false));
						break;
					case "COMBINATIONS.SK":
						window = new CaseGenWindow(new CaseGenContext(selection, formulaPtr, false));
						break;
					case "FILLDOWN.SK":
						window = new FillDownWindow(new FillDownContext(selection, formulaPtr, false));
						break;
					case "EXPORTTOEXCEL.SK":
						window = new ExportToExcelWindow(new ExportToExcelContext(selection, formulaPtr, false, null));
						break;
					case "EXPORTTODBF.SK":
						window = new ExportToDbfWindow(new ExportToDbfContext(selection, formulaPtr, false, null));
						break;
					case "EXPORTROWS.SK":
						window = new ExportRowsWindow(new ExportRowsContext(selection, formulaPtr, false));
						break;
					case "EXPORTTOTEXT.SK":
						window = new ExportToTextWindow(new ExportToTextContext(selection, formulaPtr, false, null));
						break;
					case "EXPORTSHEETS.SK":
						window = new ExportWorksheetsWindow(new ExportWorksheetsContext(selection, formulaPtr, false));
						break;
					case "GETALLFILES.SK":
						window = new GetAllFilesWindow(new GetAllFilesContext(selection, formulaPtr, false));
						break;
					case "FORMATASTABLE.SK":
						window = new FormatAsTableWindow(new FormatAsTableContext(selection, formulaPtr, false));
						break;
					case "FORMATBORDERS.SK":
						window = new FormatBordersWindow(new FormatBordersContext(selection, formulaPtr, false));
						break;
					case "FORMATCELLCONTENTS.SK":
						window = new FormatCellContentWindow(new FormatCellContentContext(selection, formulaPtr, false));
						break;
					case "EXPORTTOWORD.SK":
						window = new ExportToWordWindow(new ExportToWordContext(selection, formulaPtr, false));
						break;
					case "EXPORTTODATABASE.SK":
						window = new ExportToDatabaseWindow(new ExportToDatabaseContext(selection, formulaPtr, false));
						break;
					case "DELETEROWSFROMTABLE.SK":
						window = new DeleteRowsFromTableWindow(new DeleteRowsFromTableContext(selection, formulaPtr, false));
						break;
					case "STOREFILE.SK":
						window = new StoreFileWindow(new StoreFileContext(selection, formulaPtr, false));
						break;
					case "SENDEMAIL.SK":
						window = new SendEmailWindow(new SendEmailContext(selection, formulaPtr, false));
						break;
					case "MARKDOWNTOHTML.SK":
						window = new MarkdownToHtmlWindow(new MarkdownToHtmlContext(selection, formulaPtr, false));
						break;
					case "STARTACTIVITY.SK":
						window = new StartActivityWindow(new StartActivityContext(selection, formulaPtr, false));
						break;
					case "EXTRACTZIP.SK":
						window = new ExtractZipWindow(new ExtractZipContext(selection, formulaPtr, false));
						break;
					case "DATAFROMEMAIL.SK":
						window = new DataFromEmailWindow(new DataFromEmailContext(selection, formulaPtr, false));
						break;
					case "GETCURRENTUSER.SK":
						window = new GetCurrentUserWindow(new GetCurrentUserContext(selection, formulaPtr, false));
						break;
					case "HTTPREQUEST.SK":
						window = new HttpRequestWindow(new HttpRequestContext(selection, formulaPtr, false));
						break;
					case "QUEUEACTIVITY.SK":
						window = new QueueActivityWindow(new QueueActivityContext(selection, formulaPtr, false));
						break;
					default:
						// Names without an editor of their own go to the formula explorer, and the
						// method returns here, without reaching the handler and dialog steps
						// below.
						PrilaNexRibbon.ExploreFormula(formulaPtr, 0);
						return;
				}
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception ex)
			{
				// Other failures are logged with the function name; the message box is suppressed
				// when called from the data flow window.
				Logger.LogException(LogSeverity.Error, ex, "Exception in UI for " + functionName);
				if (!fromDataFlowWindow)
				{
					PrilaNexRibbon.ShowErrorMessage("Failed to load the editor");
				}
			}

			// Without a window, the parse handler is destroyed. A call from the data flow window
			// reopens that window, so the user returns to where they started.
			if (window == null)
			{
				DestroyHandler();
				if (fromDataFlowWindow)
				{
					new DataFlowWindow().ShowDialog();
				}
			}
			else
			{
				window.FromDataFlow = fromDataFlowWindow;
				window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
				window.ShowDialog();
			}
		}

		/// <summary>
		/// Set to true only while SetFormulaFinal writes the formula on the normal (not data flow)
		/// accept path.
		/// </summary>
		public static bool SelectRange { get; private set; }
		public bool Accepted { get; private set; }
		/// <summary>
		/// Runs the commit sequence: rebuild FormulaText, reject an invalid formula, run OnAccept
		/// under manual calculation, then write the formula and its metadata name. Accepted is set
		/// before UpdateFormula, so the override sees the context as accepted while building the
		/// text.
		/// </summary>
		protected virtual void AcceptActual()
		{
			Accepted = true;
			UpdateFormula();

		// A result of zero means the formula is invalid; the text is shown to the user and the
		// accept is undone through the cancel hook.
		if (CalculationHandler._isValidFormula(FormulaText) == 0)
		{
			ReporError("The formula is invalid. " + FormulaText);
			Accepted = false;
			OnAcceptCommandCancelled();
			return;
		}

			// ExcelEventHandlers.IsCalculating is raised while OnAccept runs and lowered on each
			// exit path below.
			ExcelEventHandlers.IsCalculating = true;

			Accepted = TryAccept();

		// The data flow flag is read from the current dialog before RaiseCanceled is called.
		bool fromdataflow =  PrilaNexWindow.CurrentDialog.FromDataFlow;
		RaiseCanceled();
		// With an after-close action, in a sub-window, or when OnAccept failed, nothing is written
		// to the worksheet and no metadata name is updated.
		if (AfterCloseAction != null || (isSubWindow || !Accepted))
		{
			
		ExcelEventHandlers.IsCalculating = false;
			return;

		}
		
			// From the data flow window, the formula is written first and the workbook's default
			// macro is then run through Application.Run.
			if (fromdataflow)
		{
				SetFormulaFinal();
			ExcelEventHandlers.IsCalculating = false;

			ReferenceCell.Application.Run(DefFuncContext.PrilaNexDefaultMacro);
		}
			else
			{

			// On the normal path the flag is lowered before the write, and SelectRange marks the
			// span of SetFormulaFinal.
			ExcelEventHandlers.IsCalculating = false;

			SelectRange = true;
				SetFormulaFinal();
				SelectRange = false;
			}


			// fromUI is true, so the first stored argument of the metadata name becomes "1" for
			// every formula accepted through the editor.
			UpdateFormulaInfoName(ReferenceCell, false, true);

		}

		public virtual void OnSubFormulaAccepted(FunctionContextBase subFormulaContext)
		{
		}

		/// <summary>
		/// Turns on the shared name cache with nothing loaded; the first lookup loads it from the
		/// workbook's names.
		/// </summary>
		public static void CreateFormulaInfoCache()
		{
			formulaInfoNameCache = new Dictionary<string, Tuple<Microsoft.Office.Interop.Excel.Name, string[]>>();
			formulaInfoNameCacheFilled = false;
			cachedFormulaNum = 0;
		}

		/// <summary>
		/// Does nothing while caching is off. The number is tracked for every name with the prefix,
		/// but a name enters the cache only when its RefersTo has the form
		/// =Formula.SK(address,arg,...) with at least one argument after the address. A later name
		/// with the same address replaces an earlier cache entry.
		/// </summary>
		private static void AddNameToFormulaInfoCache(Microsoft.Office.Interop.Excel.Name name)
		{
			if (formulaInfoNameCache == null) { return; }

			string nameAddress = name.Name;
			int formulaNumber;
			if (nameAddress.StartsWith(FormulaInfoNamePrefix))
			{
				if (int.TryParse(nameAddress.Substring(FormulaInfoNamePrefix.Length), out formulaNumber))
				{
					cachedFormulaNum = Math.Max(formulaNumber, cachedFormulaNum);

					string formula = (name.RefersTo as string).Trim();
					const string prm = "=Formula.SK(";
					if (formula != null && formula.StartsWith(prm) && formula.EndsWith(")"))
					{
						var args = formula.Substring(prm.Length, formula.Length - prm.Length - 1).SplitCSV(',');
						if (args.Count > 1)
						{
							// Example: "=Formula.SK(<addr>,1,x)" is stored under
							// "=Formula.SK(<addr>," with arguments ["1","x"], the same key that
							// GetFormulaInfoArgs and UpdateFormulaInfoName build.
							formulaInfoNameCache[prm + args[0] + ","] = Tuple.Create(name, args.Skip(1).ToArray());
						}
					}
				}
			}

		}

		/// <summary>
		/// Finds the metadata name for a formula prefix and its stored arguments. formulaNum is
		/// only used by callers when no name is found, so the cached path reports -1 on a hit and
		/// the highest known number on a miss.
		/// </summary>
		private static Microsoft.Office.Interop.Excel.Name GetExistingFormulaInfoName(Microsoft.Office.Interop.Excel.Workbook book, string formulaPrefix, out string[] args, out int formulaNum)
		{

			if (formulaInfoNameCache != null)
			{
				if (!formulaInfoNameCacheFilled)
				{
					foreach (Microsoft.Office.Interop.Excel.Name name in book.Names)
					{
						AddNameToFormulaInfoCache(name);
					}
					formulaInfoNameCacheFilled = true;
				}

				Tuple<Microsoft.Office.Interop.Excel.Name, string[]> data;
				if (formulaInfoNameCache.TryGetValue(formulaPrefix, out data))
				{
					formulaNum = -1;//we dont care
					args = data.Item2;
					return data.Item1; ;
				}

				args = null;
				formulaNum = cachedFormulaNum;
				return null;

			}

				// Without the cache, each workbook name is checked in order and the first match is
				// returned. On a miss the loop has seen every name, so formulaNum is then the
				// highest number in the workbook, or 0 if there is none.
				formulaNum = 0;
			args = null;
			
			foreach (Microsoft.Office.Interop.Excel.Name name in book.Names)
			{
				string nameAddress = name.Name;
				int formulaNumber;
				// Names containing '!' (sheet-level names) are skipped on this path.
				if (!nameAddress.Contains('!') && nameAddress.StartsWith(FormulaInfoNamePrefix))
				{
					if (int.TryParse(nameAddress.Substring(FormulaInfoNamePrefix.Length), out formulaNumber))
					{
						formulaNum = Math.Max(formulaNumber, formulaNum);

						string formula = name.RefersTo as string;
						if (formula != null && formula.StartsWith(formulaPrefix) && formula.EndsWith(")"))
						{
							// The prefix and the closing parenthesis are cut off before splitting:
							// "=Formula.SK(<addr>,1,x)" yields ["1","x"].
							args = formula.Substring(formulaPrefix.Length, formula.Length - formulaPrefix.Length - 1).SplitCSV(',').ToArray();
							return name;
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Turns caching off; later lookups scan the workbook's names directly again.
		/// </summary>
		public static void ClearFormulaInfoNameCache()
		{

			formulaInfoNameCache = null;
			formulaInfoNameCacheFilled = false;
			cachedFormulaNum = 0;
		}

		/// <summary>
		/// Returns the arguments stored for the cell in the active workbook after its address, or
		/// null when the cell has no metadata name.
		/// </summary>
		public static string[] GetFormulaInfoArgs(Range formulaCell)
		{
			Microsoft.Office.Interop.Excel.Workbook book = (ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application).ActiveWorkbook;
			string rangeAddress = CalculationHelper.FullAddress(formulaCell, true, true);
			string formulaPrefix = "=Formula.SK(" + rangeAddress + ",";
			string[] args;
			int formulaNum;
			GetExistingFormulaInfoName(book, formulaPrefix, out args, out formulaNum);
			return args;
		}

		/// <summary>
		/// Creates, rewrites or deletes the hidden "PrilaNexFormula&lt;n&gt;" name that stores
		/// metadata for formulaCell as "=Formula.SK(&lt;address&gt;,args...)". args defaults to the
		/// stored arguments and then to a single empty slot. When fromUI is set, slot 0 is forced
		/// to "1".
		/// </summary>
		public static void UpdateFormulaInfoName(Range formulaCell, bool delete, bool fromUI, string[] args = null)
		{
			Microsoft.Office.Interop.Excel.Workbook book = (ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application).ActiveWorkbook;
			string rangeAddress = CalculationHelper.FullAddress(formulaCell, true, true);
			string formulaPrefix = "=Formula.SK(" + rangeAddress + ",";
			string[] args_;
			int formulaNum;
			Microsoft.Office.Interop.Excel.Name name = GetExistingFormulaInfoName(book, formulaPrefix, out args_, out formulaNum);
			// Explicit args take priority, then the stored ones; with neither, one empty slot is
			// written, giving "=Formula.SK(<addr>,)".
			if (args == null) { args = args_; }
			if (args == null || args.Length == 0) { args = new string[1] { "" }; }
			if (delete)
			{
				// Deleting a cell that has no metadata name does nothing.
				if (name != null)
				{
					name.Delete();
				}
			}
			else
			{
				if (fromUI)
				{
					args[0] = "1";
				}
				string formula = formulaPrefix + string.Join(",", args) + ")";
				if (name == null)
				{
					// New names are numbered one past the highest existing number, e.g.
					// PrilaNexFormula7 when PrilaNexFormula6 is the highest. cachedFormulaNum is kept
					// in step so the next add in this session does not reuse the number.
					name = book.Names.Add(FormulaInfoNamePrefix + (formulaNum + 1).ToString(CultureInfo.InvariantCulture), formula, false);
					cachedFormulaNum++;
					// Registers the new name, so later lookups in the same cached session find it
					// without a rescan.
					AddNameToFormulaInfoCache(name);
				}
				else
				{
					//formula should reference our range
					if (name.RefersTo != formula)
					{
						// RefersTo is written only when the text differs, which avoids needless
						// changes to the workbook's names.
						name.RefersTo = formula;
					}
				}
			}
		}

		/// <summary>
		/// Writes FormulaText into ReferenceCell, as an array formula when IsArrayFormula is true
		/// and otherwise as a plain formula.
		/// </summary>
		private void SetFormulaFinal()
		{
			if (IsArrayFormula())
			{
				ArrayHelpers.SetArrayFormula(ReferenceCell, FormulaText);
			}
			else
			{
				bool currentCalcState = ExcelEventHandlers.IsCalculating;
				// In a cell with Text format ("@"), Excel keeps a typed formula as literal text,
				// so the format is switched to General first. IsCalculating is raised only around
				// that change and then restored.
				if (ReferenceCell.NumberFormat == "@")
				{
					ExcelEventHandlers.IsCalculating = true;
					ReferenceCell.NumberFormat = "General";
					ExcelEventHandlers.IsCalculating = currentCalcState;
				}
				ReferenceCell.Formula = FormulaText;
			}
		}

		protected virtual void OnAccept(){}

		/// <summary>
		/// Runs OnAccept with Excel's calculation set to manual, so the edits made there do not
		/// trigger a recalculation each. The user's own mode is restored in the finally block; a
		/// workbook already in manual mode is not touched.
		/// </summary>
		private bool TryAccept()
		{
			try
			{
				Application app = (Application)ExcelDnaUtil.Application;
				XlCalculation xlCalculation = app.Calculation;
				if (xlCalculation != Microsoft.Office.Interop.Excel.XlCalculation.xlCalculationManual)
				{
					app.Calculation = XlCalculation.xlCalculationManual;
				}
				try
				{
					OnAccept();
				}
				finally
				{
					if (xlCalculation != Microsoft.Office.Interop.Excel.XlCalculation.xlCalculationManual)
					{
						app.Calculation = xlCalculation;
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				// Any exception from OnAccept is logged and reported, and the accept counts as
				// failed, so AcceptActual writes nothing.
				Logger.LogException(LogSeverity.Error, ex);
PrilaNexRibbon.ShowErrorMessage("An unexpected error occurred. This session of Excel may be unstable. Save your work and restart Excel.");
				return false;
			}
		}

		public string FormulaText
		{
			get { return _FormulaText; }
			protected set
			{
				_FormulaText = value;
				RaisePropertyChanged("FormulaText");
			}
		}
		private string _FormulaText;

		public string FormulaCellTitle { get { return "Select target cell"; } }

		/// <summary>
		/// A new formula still needs a target range after this step, so its button reads "Next"; an
		/// existing formula is committed at once.
		/// </summary>
		public string AcceptCommandText
		{
			get
			{
				if (IsNew)
				{
					return "Next";
				}
				return "OK";
			}
		}

		public DelegateCommand AcceptCommand { get; private set; }

		/// <summary>
		/// A non-null string is shown as an error and cancels the accept before any target range is
		/// asked for.
		/// </summary>
		protected virtual string Validate()
		{
			return null;
		}

		/// <summary>
		/// Size of the result block in cells; it sizes the target-range prompt and the suggested
		/// initial range.
		/// </summary>
		protected virtual void GetResultSize(out int height, out int width)
		{
			height = 1;
			width = 1;
		}

		public const string LabelStyle = "SK Argument Label";
		public const string ValueStyle = "SK Argument Value";
		/// <summary>
		/// Applies a named cell style. If that fails, the style is assumed missing: it is created
		/// in the workbook with fixed formatting and applied again. Only the two known names can be
		/// created this way, and a second failure is ignored.
		/// </summary>
		public void SetCellStyle(Range range, string style)
		{
			try
			{
				range.Style = style;
			}
			catch
			{
				Microsoft.Office.Interop.Excel.Workbook parent = range.Worksheet.Parent as Microsoft.Office.Interop.Excel.Workbook;
				try
				{
					switch (style)
					{
					case LabelStyle:
						{
							Microsoft.Office.Interop.Excel.Style labelStyle = parent.Styles.Add(LabelStyle);
							labelStyle.Font.Color = 8355711;
							labelStyle.Font.Italic = true;
							labelStyle.Font.Underline = true;
							break;
						}
					case ValueStyle:
						{
							Microsoft.Office.Interop.Excel.Style valueStyle = parent.Styles.Add(ValueStyle);
							valueStyle.Interior.Color = 10079487;
							valueStyle.Font.Color = 7749439;
							valueStyle.Borders.Color = 8355711;
							valueStyle.Borders.LineStyle = XlLineStyle.xlContinuous;
							valueStyle.Borders[XlBordersIndex.xlDiagonalUp].LineStyle = XlLineStyle.xlLineStyleNone;
							valueStyle.Borders[XlBordersIndex.xlDiagonalDown].LineStyle = XlLineStyle.xlLineStyleNone;
							break;
						}
					}
					range.Style = style;
				}
				catch { }
			}
            }

		/// <summary>
		/// Returns true only when a message was shown, so callers can use the result directly as
		/// the cancel test.
		/// </summary>
		private bool ReporError(string error)
		{
			if (!string.IsNullOrEmpty(error))
			{
				MessageBox.Show(PrilaNexWindow.CurrentDialog, error, "PrilaNex...", MessageBoxButton.OK, MessageBoxImage.Hand);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Called with the top-left cell of the chosen target; an override may replace the range
		/// through the ref parameter or return an error that cancels the accept.
		/// </summary>
		protected virtual string OnTargetCellSelected(ref Range range)
		{
			return null;
		}

		protected virtual Range GetPreferredTarget()
		{
			return ReferenceCell;
		}

		/// <summary>
		/// Returning true means the subclass has handled the accept itself; the standard flow stops
		/// and the cancel hook runs.
		/// </summary>
		protected virtual bool OnAcceptCommandExecutedOverride()
		{
			return false;
		}

		protected virtual string ResultLocationPrompt
		{
			get
			{
				if (!IsArrayFormula())
				{
					return "Select a blank range where the formula will be written";
				}
				return "Select a blank range where the results will be written.";
			}
		}

		protected virtual string ResultLocationOKText { get { return "Finish"; } }

		/// <summary>
		/// Extra check on a picked target range, run after the blank and protection checks pass;
		/// null accepts it.
		/// </summary>
		protected virtual string CustomValidateResultRangeSelection(RefEditValue selection) { return null; }

		protected virtual void OnAcceptCommandCancelled()
		{

		}

		/// <summary>
		/// When false, a new formula is committed to the existing ReferenceCell without asking for
		/// a target range.
		/// </summary>
		protected virtual bool PromptForLocation { get { return true; } }

		/// <summary>
		/// Handles the accept button. Validation runs first. An existing formula is committed in
		/// place; a new one first asks the user for a blank target range of the result size, and
		/// only the range picker's callback goes on to AcceptActual.
		/// </summary>
		private void OnAcceptCommandExecuted(DelegateCommand command)
		{
			if (OnAcceptCommandExecutedOverride() || ReporError(Validate()))
			{
				OnAcceptCommandCancelled();
				return;
			}

			Application app = (Application)ExcelDnaUtil.Application;
			if (IsNew && PromptForLocation)
			{
				int height, width;
				GetResultSize(out height, out width);
				RefEditWindow.Context editContext = new RefEditWindow.Context(ResultLocationPrompt, null, RefEditMode.RawRange, height, width, false)
				{
					ShowNewSheet = true,
					OKText = ResultLocationOKText,
					CancelText = "Back"
				};

				// A picked range is accepted only if it is a real range with no non-empty cells on
				// an unprotected sheet. The "new sheet" option skips these checks, because the new
				// sheet is empty.
				Func<RefEditValue, string> validate = (RefEditValue selection) =>
				{
					if (editContext.CreateNewSheet) { return null; }
					Microsoft.Office.Interop.Excel.Range range = selection.EvaluatedValue as Microsoft.Office.Interop.Excel.Range;
					if (range == null || range.Application.WorksheetFunction.CountA(range) > 0)
					{
						return "Please select a blank range";
					}

					if (range.Worksheet.ProtectContents)
						return "Selected range is on a protected sheet.To make changes, unprotect the sheet.";

					return CustomValidateResultRangeSelection(selection);
				};

				// The preferred target, resized to the result size, is offered as a starting
				// suggestion only when it is entirely blank; otherwise no suggestion is given and
				// its sheet is activated so the picker opens there.
				Range initialRange = (GetPreferredTarget() ?? ReferenceCell).get_Resize(height, width);
				Worksheet initialWorksheet = initialRange.Worksheet;
				if (app.WorksheetFunction.CountA(initialRange) != 0)
					initialRange = null;

				if (initialRange == null)
				{

					if (app.ActiveSheet.Name != initialWorksheet.Name)
						initialWorksheet.Select(Type.Missing);
				}

				RefEdit.SelectDataRange(
					() => { return RefEditValue.FromRange(initialRange, this, true, true); },
					editContext, validate,
					(selection, hasHeaders) =>
					{
						// A null selection means the user pressed Back, so the accept is cancelled
						// and the editor stays open.
						if (selection == null) { 
							OnAcceptCommandCancelled(); 
							return;	
						}
						Range range;
						if (editContext.CreateNewSheet)
						{
							Sheets sheets = app.ActiveWorkbook.Sheets;
							// The new sheet is added after the last sheet, and its A1 becomes the
							// target.
							Worksheet newSheet = sheets.Add(After: sheets[sheets.Count]) as Worksheet;
							range = newSheet.Cells[1, 1];
						}
						else
						{
							range = selection.EvaluatedValue as Range;
						}
						if (range != null)
						{
							// Only the anchor cell is kept; the array write in SetFormulaFinal
							// spreads the results from there.
							range = range.get_Resize(1, 1);

							if (ReporError(OnTargetCellSelected(ref range)))
							{
								OnAcceptCommandCancelled();
								return;
							}

							// ReferenceCell must point at the chosen target before AcceptActual,
							// because both the formula write and the metadata name use it.
							ReferenceCell = range;
							AcceptActual();
						}
					}, null, null, true);
			}
			else
			{
				AcceptActual();
			}

		}

		/// <summary>
		/// Subclasses that do not override BuildDescriptionOverride get an empty list instead of
		/// the exception.
		/// </summary>
		public List<KeyValuePair<string, string>> BuildDescription()
		{
			try
			{
				return BuildDescriptionOverride();
			}
			catch (NotImplementedException)
			{
				return new List<KeyValuePair<string, string>>();
			}
		}
		protected virtual List<KeyValuePair<string, string>> BuildDescriptionOverride() { throw new NotImplementedException(); }
		/// <summary>
		/// Like BuildDescription, this returns an empty list when the subclass has no override.
		/// </summary>
		public List<Range> GetInputDataRange()
		{
			try
			{
				return GetInputDataRangeOverride();
			}
			catch (NotImplementedException)
			{
				return new List<Range>();
			}
		}
		protected virtual List<Range> GetInputDataRangeOverride() { throw new NotImplementedException(); }
		/// <summary>
		/// Builds a context for an existing formula without opening a window. Null inputs return
		/// null, and a missing Handler throws. The range's sheet and top-left cell are selected
		/// first. Function calls are calculated over the range's full size. Names without a case
		/// below, or a context that cancels, give null.
		/// </summary>
		public static FunctionContextBase Create(string formula, Range range, bool minimalContext = false)
		{
			if (formula == null || range == null) { return null; }
			if (Handler == null) { throw new NotImplementedException("Handler must not be null"); }
			range.Worksheet.Select(true);
                (range.get__Default(1, 1) as Range).Select();

			Application app = (Application)ExcelDnaUtil.Application;

			IntPtr formulaPtr = Handler._parseFormula("=" + formula, 1, 0, 0, null, Area.Empty());
			string header = Handler._formulaNodeHeader(formulaPtr);
			if (Handler._formulaNodeType(formulaPtr) == FormulaNodeType.FunctionCall)
			{
				CalculationHelper.RunCalculation(() =>
				{
					Handler._calculateCellFormula(range.Worksheet.Name, range.Row - 1, range.Column - 1, range.Rows.Count, range.Columns.Count, 0, (IntPtr)0, 1);
				});
			}

			FunctionContextBase functionContext = null;
			try
			{

				switch (header.ToUpperInvariant())
				{
					case "DATAFROMTEXT.SK":
						functionContext = new DataFromTextContext(range, formulaPtr, minimalContext);
						break;
					case "DATAFROMDATABASE.SK":
						functionContext = new DataFromDatabaseContext(range, formulaPtr, minimalContext);
						break;
					case "DATAFROMEXCEL.SK":
						functionContext = new DataFromExcelContext(range, formulaPtr, minimalContext);
						break;
					case "DATAFROMPDF.SK":
						string error = DataFunctions.ValidatePdfDependencies();
						if (string.IsNullOrEmpty(error))
						{
							functionContext = new DataFromPdfContext(range, formulaPtr, minimalContext);
						}
						break;
					case "STACKCOLUMNS.SK":
					case "STACKROWS.SK":
						functionContext = new StackContext(range, formulaPtr, minimalContext);
						break;
					case "RESHAPEROWS.SK":
					case "RESHAPECOLUMNS.SK":
						functionContext = new ReshapeContext(range, formulaPtr, minimalContext);
						break;
					case "PIVOTTABLE.SK":
						functionContext = new PivotTableContext(range, formulaPtr, null, minimalContext);
						break;
					case "SELECTROWS.SK":
						functionContext = new FilterUIContext(range, formulaPtr, null, minimalContext);
						break;
					case "COMPAREROWS.SK":
					case "VLOOKUP.SK":
						functionContext = new VLookupContext(range, formulaPtr, null, minimalContext);
						break;
					case "VLOOKUP2D.SK":
						functionContext = new VLookup2DContext(range, formulaPtr, minimalContext);
						break;
					case "REMOVEDUPLICATES.SK":
						functionContext = new RemoveDuplicateFunctionContext(range, formulaPtr, minimalContext);
						break;
					case "TEXTTOCOLUMNS.SK":
						functionContext = new TextToColumnsContext(range, formulaPtr, minimalContext);
						break;
					case "COMBINATIONS.SK":
						functionContext = new CaseGenContext(range, formulaPtr, minimalContext);
						break;
					case "REGEXREPLACE.SK":
						functionContext = new RegexReplaceContext(range, formulaPtr, minimalContext);
						break;
					case "FILLDOWN.SK":
						functionContext = new FillDownContext(range, formulaPtr, minimalContext);
						break;
					case "EXPORTTOEXCEL.SK":
						functionContext = new ExportToExcelContext(range, formulaPtr, minimalContext);
						break;
					case "EXPORTTODBF.SK":
						functionContext = new ExportToDbfContext(range, formulaPtr, minimalContext);
						break;
					case "EXPORTROWS.SK":
						functionContext = new ExportRowsContext(range, formulaPtr, minimalContext);
						break;
					case "EXPORTTOTEXT.SK":
						functionContext = new ExportToTextContext(range, formulaPtr, minimalContext);
						break;
					case "EXPORTSHEETS.SK":
						functionContext = new ExportWorksheetsContext(range, formulaPtr, minimalContext);
						break;
					case "EXPORTTOWORD.SK":
						functionContext = new ExportToWordContext(range, formulaPtr, minimalContext);
						break;
					case "EXPORTTODATABASE.SK":
						functionContext = new ExportToDatabaseContext(range, formulaPtr, minimalContext);
						break;
					case "DELETEROWSFROMTABLE.SK":
						functionContext = new DeleteRowsFromTableContext(range, formulaPtr, minimalContext);
						break;
					case "STOREFILE.SK":
						functionContext = new StoreFileContext(range, formulaPtr, minimalContext);
						break;
				}
			}
			catch (OperationCanceledException)
			{
			}
			return functionContext;
		}

		/// <summary>
		/// State for a file or folder path argument. The path comes either as literal text
		/// (FileNames) or from a cell range (PathRange). DisplayFileNames is the text the user
		/// sees, relative to the workbook folder when UseRelativePath is set. createRawPreview is
		/// called whenever the effective paths change.
		/// </summary>
		internal class FilePathsArgument : PropertyChangedNotifier
		{


			private WindowContext context;
			public Action createRawPreview;
			public FilePathsArgument(WindowContext context, Action createRawPreview, string fileFilter, bool isSaveFile = false, bool showWarning = false, bool IsFolderPath = false)
			{
				this.context = context;
				this.createRawPreview = createRawPreview;
				_IsFolder = IsFolderPath;
				_PathRange = RefEditValue.Empty(context);
				_IsSaveFile = isSaveFile;
				BrowseFileCommand = new DelegateCommand(OnBrowseFileCommandExecuted);
				_fileFilter = fileFilter;
				_ShowWarning = showWarning;
			}

			public bool WriteFileName { get; set; } = true;
			public bool WriteFileNamesLabel { get; set; } = true;

			/// <summary>
			/// A constant string argument becomes the single file name. A constant array leaves the
			/// names unchanged and only clears the range. Any other argument is treated as a
			/// reference: a single path cell is read through InterpretRangeAsPath, and any other
			/// range is listed cell by cell.
			/// </summary>
			public void Load(LoadFormulaHelper loader, int argIndex = 0)
			{
				ExpressionValue argValue;
				IntPtr argument = loader.Arguments.ElementAtOrDefault(argIndex);
				if (argument != (IntPtr)0)
				{
					if (Handler._formulaNodeType(argument) == FormulaNodeType.Primitive)
					{
						argValue = new ExpressionValue(Handler._formulaNodeValuePtr(argument));
						if (!argValue.IsArray)
						{
							_PreviewFilePath = _FileNames = argValue.ScalarValue as string;
							_HasMultipleFiles = false;
						}
						_PathRange = RefEditValue.Empty(context);
					}
					else
					{
						_PathRange = RefEditValue.FromFormulaText(Handler._formulaNodeFormula(argument), context);
						Range range = _PathRange.EvaluatedValue as Range;
						if (range != null)
						{
							if (!this.InterpretRangeAsPath(range, false, false))
							{
								PopulateFilenames();
							}
						}
					}
				}
			}


			/// <summary>
			/// Reads a path from the range's top-left cell. A plain formula is recalculated first
			/// so Value2 is current. With dequote, a value such as "C:\a b\c.xlsx" written in
			/// quotes counts without them. Returns false and leaves the state unchanged unless the
			/// range is one cell, or one merged row, holding a file system path or URI.
			/// </summary>
			public bool InterpretRangeAsPath(Range range, bool resetPathRange = true, bool createPreview = true, bool WriteLabel = false, bool dequote = false)
			{
				if (CalculationHelper.Has_Formula(range) && !CalculationHelper.Has_Array(range))
				{
					range.Calculate();
				}
				string str = range.get_Resize(1, 1).Value2 as string;
				// dequote: a path written in quotes ("C:\a b\c.xlsx") counts without them.
				if (dequote && str != null && str.Length > 1 && str[0] == '"' && str[str.Length - 1] == '"')
					str = str.Substring(1, str.Length - 2);


				object mergeCells = range.MergeCells;
				if (range.Rows.Count == 1 && (range.Columns.Count == 1 || true.Equals(mergeCells)))
				{
					if ((PathHelper.IsFileSystemPath(str) || PathHelper.IsUri(str)))
					{
						if (CalculationHelper.Has_Formula(range))
						{
							// A path computed by a formula sets WriteFileName, UseRelativePath and
							// ShowBrowse to the same value, true only when that formula holds a
							// relative path; a constant path is taken as absolute with browsing
							// allowed.
							WriteFileName = UseRelativePath = ShowBrowse = (bool)PathHelper.IsRelativePath(range.Formula);
						}
						else
						{
							WriteFileName = true;
							ShowBrowse = true;
							UseRelativePath = false;
						}
						WriteFileNamesLabel = WriteLabel;
						if (resetPathRange)
						{
							_PathRange = RefEditValue.FromRange(range, context, true, true);
							RaisePropertyChanged("PathRange");
							RaisePropertyChanged("ShowTextBox");
						}
						PopulateFilenames();
						if (createPreview)
						{
							createRawPreview();
						}
						return true;
					}
				}
				return false;
			}

			/// <summary>
			/// Lists each cell of PathRange on its own line, e.g. A1:A3 gives three lines. The
			/// first becomes the preview path, and more than one line switches the argument to
			/// multiple-file mode. A merged single-row range stops after its first cell, because
			/// the merge holds one value. The fields are set directly, so the FileNames setter's
			/// preview rebuild does not run here.
			/// </summary>
			internal void PopulateFilenames()
			{
				Range range = PathRange.EvaluatedValue as Range;
				if (range == null) { return; }

				StringBuilder sb = new StringBuilder();
				int rangeIndex = 0;
				foreach (Range cell in range)
				{
					if (rangeIndex > 0) { sb.AppendLine(); }
					string cellFile = CellValueFormatter.CellValueToStr(cell.Value2);
					if (rangeIndex == 0) { _PreviewFilePath = cellFile; }
					sb.Append(cellFile);
					rangeIndex++;
					if(true.Equals(cell.MergeCells) && range.Rows.Count == 1)
						break;
				}
					_FileNames = sb.ToString();
				UpdateDisplayFileNames();
					RaisePropertyChanged("FileNames");
					RaisePropertyChanged("ShowTextBox");
					RaisePropertyChanged("PreviewFilePath");

				HasMultipleFiles = rangeIndex > 1;
			}

			/// <summary>
			/// Chooses a save dialog instead of an open dialog in OnBrowseFileCommandExecuted.
			/// </summary>
			private bool _IsSaveFile;

			/// <summary>
			/// When true, choosing a file asks for confirmation before the path is taken.
			/// </summary>
			private bool _ShowWarning;

			private bool _IsFolder;
			public bool IsFolder
			{
				get { return _IsFolder; }
				set
				{
					_IsFolder = value;
					RaisePropertyChanged("IsFolder");
				}
			}

			public DelegateCommand BrowseFileCommand { get; private set; }

			/// <summary>
			/// The folder dialog updates FileNames only on OK. The file dialog updates FileNames
			/// only on OK and after the optional overwrite warning. Inside an activity, the path
			/// becomes relative.
			/// </summary>
			private void OnBrowseFileCommandExecuted(DelegateCommand command)
			{
				LocalActivityInfo activityInfo = WindowContext.GetCurrentActivityInfo();

				if (_IsFolder)
				{
					var path = new FolderSelectDialog();
					path.Title = "Select a Folder";

					if (activityInfo != null) { path.InitialDirectory = activityInfo.DirectoryPath; }

					if (!path.ShowDialog())
						return;
					FileNames = path.FileName;
					if (activityInfo != null)
					{
						UseRelativePath = true;
					}
				}
				else
				{
					System.Windows.Forms.FileDialog fileDialog = _IsSaveFile ? new System.Windows.Forms.SaveFileDialog() as System.Windows.Forms.FileDialog :
						new System.Windows.Forms.OpenFileDialog();

					fileDialog.Filter = fileFilter;
					fileDialog.FilterIndex = 1;

					if (activityInfo != null) { fileDialog.InitialDirectory = activityInfo.DirectoryPath; }

					if (fileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
					{
						// A No answer leaves the previous path untouched.
						if (_ShowWarning && MessageBox.Show("You are about to modify the file. Are you sure you want to continue?", "PrilaNex...", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
						{
							return;
						}
						FileNames = fileDialog.FileName;
						if (activityInfo != null)
						{
							UseRelativePath = true;
						}
					}
				}
			}



			/// <summary>
			/// The text box is shown only when the path is typed rather than taken from a range,
			/// and some name is present.
			/// </summary>
			public bool ShowTextBox { get { return PathRange.IsBlank && !string.IsNullOrEmpty(FileNames); } }

			/// <summary>
			/// Assigning a new range re-reads the file names and rebuilds the preview;
			/// SetPathRangeInternal below swaps the range and notifies without either step.
			/// </summary>
			public RefEditValue PathRange
			{
				get { return _PathRange; }
				set
				{
					_PathRange = value;
					PopulateFilenames();
					createRawPreview();

					RaisePropertyChanged("PathRange");
					RaisePropertyChanged("ShowTextBox");
				}
			}
			internal void SetPathRangeInternal(RefEditValue value)
			{
				_PathRange = value;
				RaisePropertyChanged("PathRange");
				RaisePropertyChanged("ShowTextBox");
			}
			private RefEditValue _PathRange;

			public string PreviewFilePath
			{
				get { return _PreviewFilePath; }
				set
				{
					_PreviewFilePath = value;
					RaisePropertyChanged("PreviewFilePath");
				}
			}
			private string _PreviewFilePath;



			public string fileFilter
			{
				get { return _fileFilter; }
				set
				{
					_fileFilter = value;
					RaisePropertyChanged("fileFilter");
				}
			}
			private string _fileFilter;

			/// <summary>
			/// An equal value is ignored. Otherwise the preview path takes the whole new text, the
			/// display text is recomputed, and the argument returns to single-file mode.
			/// </summary>
			public string FileNames
			{
				get { return _FileNames; }
				set
				{
					if (_FileNames != value)
					{
						PreviewFilePath = _FileNames = value;
						UpdateDisplayFileNames();
						RaisePropertyChanged("FileNames");
						RaisePropertyChanged("ShowTextBox");
						RaisePropertyChanged("HasFile");
						HasMultipleFiles = false;
						createRawPreview();
					}
				}
			}

			/// <summary>
			/// In relative mode, each newline-separated path is converted by
			/// PathHelper.RelativePath against the folder of the active workbook, and the lines are
			/// joined again; otherwise the display text is the full text.
			/// </summary>
			private void UpdateDisplayFileNames()
			{
				if(UseRelativePath && _FileNames != null)
				{

					string workbookPath = (ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application).ActiveWorkbook.FullName;
					workbookPath = Path.GetDirectoryName(workbookPath);
					string path = string.Empty;
					int i = 0;
					foreach (string file in _FileNames.Split(new string[] { Environment.NewLine }, StringSplitOptions.None))
					{
						if (i > 0)
							path += Environment.NewLine;
						path += PathHelper.RelativePath(file, workbookPath);
						i++;
					}
					_DisplayFileNames = path;

				}
				else
				{
					_DisplayFileNames = _FileNames;
				}
				RaisePropertyChanged("DisplayFileNames");
			}

			/// <summary>
			/// The reverse of UpdateDisplayFileNames: in relative mode each line is prefixed with
			/// the workbook folder and a backslash, so "data\a.csv" under folder C:\w becomes
			/// "C:\w\data\a.csv".
			/// </summary>
			public string DisplayFileNames
			{
				get { return _DisplayFileNames; }
				set
				{
					if (_DisplayFileNames != value)
					{
						_DisplayFileNames = value;

						if(UseRelativePath)
						{

							string workbookPath = (ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application).ActiveWorkbook.FullName;
							workbookPath = Path.GetDirectoryName(workbookPath);
							string path = string.Empty;
							int i = 0;
							foreach (string file in _DisplayFileNames.Split(new string[] { Environment.NewLine }, StringSplitOptions.None))
							{
								if (i > 0)
									path += Environment.NewLine;
								path += workbookPath + "\\" + file;
								i++;
							}
							_FileNames = path;
						}
						else
						{
							_FileNames = _DisplayFileNames;
						}
						RaisePropertyChanged("DisplayFileNames");
						RaisePropertyChanged("FileNames");
						RaisePropertyChanged("ShowTextBox");
						RaisePropertyChanged("HasFile");
						HasMultipleFiles = false;
						createRawPreview();
					}
				}
			}

			private string _FileNames;
			private string _DisplayFileNames;

			/// <summary>
			/// True only when some path text exists and no file error has been set.
			/// </summary>
			public bool HasFile { get { return !string.IsNullOrEmpty(FileNames) && FileError == null; } }

			/// <summary>A path has been given, typed or read from a range.</summary>
			public bool IsInitialized { get { return !string.IsNullOrEmpty(FileNames); } }

			public string FileError
			{
				get
				{
					return _FileError;
				}
				set
				{
					_FileError = value;
					RaisePropertyChanged("FileError");
					RaisePropertyChanged("HasFile");
				}
			}
			private string _FileError;

			/// <summary>
			/// Setting true also forces FileCount to MultipleFiles; setting false leaves FileCount
			/// as it is.
			/// </summary>
			public bool HasMultipleFiles {
				get { return _HasMultipleFiles; }
				private set { _HasMultipleFiles = value;
					if(HasMultipleFiles)
						FileCount = MultipleFiles;
					RaisePropertyChanged("HasMultipleFiles"); } }

			private bool _HasMultipleFiles;

			public bool ShowBrowse
			{
				get { return _ShowBrowse; }
				set
				{
					_ShowBrowse = value;
					RaisePropertyChanged("ShowBrowse");
				}
			}

			private bool _ShowBrowse;

			/// <summary>
			/// Relative paths need a saved workbook to resolve against; if the active workbook has
			/// no path, the flag is reset to false with a message. The display text is refreshed in
			/// every case.
			/// </summary>
			public bool UseRelativePath
			{
				get { return _UseRelativePath; }
				set
				{
					_UseRelativePath = value;
					if(_UseRelativePath && string.IsNullOrEmpty((ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application).ActiveWorkbook.Path))
					{
						_UseRelativePath = false;
						MessageBox.Show("Cannot use relative path before saving the current workbook", "Relative Path Error", MessageBoxButton.OK);
					}
					UpdateDisplayFileNames();
					RaisePropertyChanged("UseRelativePath");
				}
			}
			private bool _UseRelativePath;

			/// <summary>
			/// MultipleFiles hides Browse and stops the file name being written. SingleFile
			/// re-reads the top-left cell of the path range as one path, or, when there is no range
			/// and no range text, restores Browse and the written name. Any other value is only
			/// stored.
			/// </summary>
			public string FileCount
			{
				get { return _FileCount; }
				set
				{
					if (_FileCount == value) { return; }
					_FileCount = value;

					if (FileCount == MultipleFiles)
					{
						ShowBrowse = false;
						WriteFileName = false;
					}
					else if (FileCount == SingleFile)
					{
						Range range = _PathRange.EvaluatedValue as Range;
						if (range != null)
						{
							range = range.get_Resize(1, 1);
							InterpretRangeAsPath(range, true, false);
						}
						else if (String.IsNullOrEmpty(_PathRange.DisplayText))
						{
							ShowBrowse = true;
							WriteFileName = true;
						}
					}

					RaisePropertyChanged("FileCount");
					RaisePropertyChanged("ImportSingleFile");
				}
			}

			/// <summary>
			/// Every argument starts in single-file mode.
			/// </summary>
			private string _FileCount = SingleFile;

			public const string SingleFile = "a single file";

			public const string MultipleFiles = "multiple files";
			public bool ImportSingleFile
			{
				get
				{
					return FileCount == SingleFile;
				}
			}
		}

		/// <summary>
		/// Wraps a parsed function call node, giving indexed access to its child nodes. A trailing
		/// Headers.SK(...) call is taken off the count: for F(a,b,Headers.SK(1,0)), Arguments has 3
		/// entries, Headers is [1,0] and ArgumentCount is 2. Headers is null when no such call is
		/// present.
		/// </summary>
		internal class LoadFormulaHelper
		{
			private WindowContext context;

			public LoadFormulaHelper(WindowContext context, IntPtr formulaNodePtr)
			{
				this.context = context;
				_FormulaPtr = formulaNodePtr;

				int n = Handler._formulaNodeChildrenCount(formulaNodePtr);

				Arguments = new IntPtr[n];
				Handler._formulaNodeChildren(formulaNodePtr, Arguments);

				bool found;
				Headers = LoadHeaderInfo(out found);

				ArgumentCount = Arguments.Length - (found ? 1 : 0);
		}

			private IntPtr _FormulaPtr;

			public readonly IntPtr[] Arguments;

			public readonly int ArgumentCount;

			public readonly List<int> Headers;

			/// <summary>
			/// An index past the end gives IntPtr.Zero from ElementAtOrDefault and returns false. A
			/// nested DataFromDatabase.SK call is loaded without the formula-in-reference-edit
			/// option. Returns true only when the argument evaluates to a Range.
			/// </summary>
			public bool GetRangeArgument(int argIndex, out RefEditValue rangeValue)
			{
				rangeValue = RefEditValue.Empty(context);
				IntPtr argNode = Arguments.ElementAtOrDefault(argIndex);
				if (argNode == (IntPtr)0)
					return false;

				bool allowFormulaInRefEdit = true;
				string functionName;
				if (GetFunctionArgument(argIndex, out functionName) && functionName.EqualsI("DataFromDatabase.SK"))
				{
					allowFormulaInRefEdit = false;
				}

				string formula = Handler._formulaNodeFormula(argNode);
				rangeValue = RefEditValue.FromFormulaText(formula, context, allowFormulaInRefEdit);
				return rangeValue.EvaluatedValue is Range;
			}

			/// <summary>
			/// Only the last child is checked, and only if it calls Headers.SK; children whose
			/// formula text is not an integer are skipped, so Headers.SK(1,x,2) gives [1,2].
			/// </summary>
			private List<int> LoadHeaderInfo(out bool found)
			{
				int argIndex = Arguments.Length - 1;

				found = false;
				string functionName;
				List<int> headers = null;
				if (argIndex >= 0 && GetFunctionArgument(argIndex, out functionName) && functionName.EqualsI("Headers.SK"))
				{
					headers = new List<int>();
					found = true;

					LoadFormulaHelper headerHelper = GetArgumentLoader(argIndex);
					for (int i = 0; i < headerHelper.Arguments.Length; i++)
					{
						int header;
						if (int.TryParse(Handler._formulaNodeFormula(headerHelper.Arguments[i]), out header))
						{
							headers.Add(header);
						}
					}
				}

				return headers;
			}

			/// <summary>
			/// Constants are read straight from the node; anything else is evaluated through the
			/// context, and refEditValue is set for references, or for any formula when allowed. A
			/// reference yields its top-left value and a 2D array its first element. The value is
			/// then converted: string via the cell formatter, bool by parsing, double by parsing
			/// with "TRUE" giving 1.0 and "FALSE" 0.0. Values that cannot be converted give null;
			/// any other target type throws.
			/// </summary>
			public object GetScalarArgumentValue(int argIndex, out RefEditValue refEditValue, Type targetType, bool allowFormulaInRefEdit = false)
			{
				IntPtr argCell = Arguments.ElementAtOrDefault(argIndex);
				refEditValue = null;
				if (argCell == (IntPtr)0)
					return null;

				FormulaNodeType type = Handler._formulaNodeType(argCell);
				object value = null;

				switch (type)
				{
					case FormulaNodeType.Primitive:
					case FormulaNodeType.Number:
					case FormulaNodeType.Error:
						value = new ExpressionValue(Handler._formulaNodeValuePtr(argCell)).ScalarValue;
		        break;
					default:
						string formula = Handler._formulaNodeFormula(argCell);

						bool isContextDependent;
						value = context.GetEvaluatedValue(formula, out isContextDependent);

						Range range = value as Range;
						if (range != null || allowFormulaInRefEdit)
						{
							refEditValue = RefEditValue.FromFormulaText(formula, context);
							if (range != null)
							{
								value = range.get_Resize(1, 1).Value2;
							}
						}
						break;
				}

				if (value == null)
					return null;

				if (value.GetType() == targetType)
					return value;

				object[,] values = value as object[,];
				if (values != null)
				{
					value = values[values.GetLowerBound(0), values.GetLowerBound(1)];
				}

				if (targetType == typeof(object))
					return value;

				string valueStr = CellValueFormatter.CellValueToStr(value);
				if (targetType == typeof(string))
					return valueStr;

				if (targetType == typeof(bool))
				{
					bool bval;
					if (bool.TryParse(valueStr, out bval))
						return bval;
					return null;
				}

				if (targetType == typeof(double))
				{
					double ival;
					if (double.TryParse(valueStr, out ival))
						return ival;
					bool bval;
					if (bool.TryParse(valueStr, out bval))
						return bval ? 1.0 : 0.0;
					return null;
				}

				throw new ArgumentOutOfRangeException();
			}

			/// <summary>
			/// True only when the child at argIndex is a function call; functionName is then that
			/// call's name.
			/// </summary>
			public bool GetFunctionArgument(int argIndex, out string functionName)
			{
				functionName = null;
				IntPtr argNode = Arguments.ElementAtOrDefault(argIndex);
				if (argNode == (IntPtr)0)
					return false;

				if (Handler._formulaNodeType(argNode) == FormulaNodeType.FunctionCall)
				{
					functionName = Handler._formulaNodeHeader(argNode);
					return true;
				}

				return false;
			}

			/// <summary>
			/// A missing argument gives an empty string rather than null.
			/// </summary>
			public string GetArgumentFormula(int argIndex)
			{
				IntPtr argNode = Arguments.ElementAtOrDefault(argIndex);
				if (argNode == (IntPtr)0)
					return string.Empty;

				return Handler._formulaNodeFormula(argNode);
			}

			public string GetFormula()
			{
				if (_FormulaPtr == (IntPtr)0)
					return string.Empty;

				return Handler._formulaNodeFormula(_FormulaPtr);
			}

			/// <summary>
			/// Returns null for a missing index. The nested helper finds its own trailing
			/// Headers.SK call.
			/// </summary>
			public LoadFormulaHelper GetArgumentLoader(int argIndex)
			{
				IntPtr argNode = Arguments.ElementAtOrDefault(argIndex);
				if (argNode == (IntPtr)0)
					return null;

				return new LoadFormulaHelper(context, argNode);
			}
		}

		/// <summary>
		/// Matches formulas against a simple template: "@" marks a range reference, "#" marks the
		/// one free expression, and everything else is literal text. Items before "#" go to
		/// startItems and items after it to endItems, which are reversed so they can be matched
		/// from the end of the formula. A second "#" throws.
		/// </summary>
		internal class FormulaPattern : DisplayString
		{
			static readonly Regex splitter = new Regex(@"\@|#");

			bool hasExpression = false;
			struct PatternItem
			{
				public string Text;

				public bool IsRange { get { return string.IsNullOrEmpty(Text); } }
			}
			List<PatternItem> startItems = new List<PatternItem>();
			List<PatternItem> endItems = new List<PatternItem>();

			public FormulaPattern(string pattern, string description)
				: base(pattern, description)
			{
				int index = 0;
				List<PatternItem> target = startItems;
				foreach (Match m in splitter.Matches(pattern))
				{
					int mIndex = m.Index;
					int mLength = m.Length;
					if (mIndex > index)
					{
						target.Add(new PatternItem() { Text = pattern.Substring(index, mIndex - index) });
					}
					if (m.Value == "@")
					{
						target.Add(new PatternItem() { });
					}
					else
					{
						if (hasExpression)
							throw new NotImplementedException();
						hasExpression = true;
						target = endItems;
					}
					index = mIndex + mLength;
				}
				if (index < pattern.Length)
				{
					target.Add(new PatternItem() { Text = pattern.Substring(index) });
				}
				// Example: "#*@" gives no start items and end items [range, "*"] after the
				// reversal, matched from the last character backward.
				endItems.Reverse();
			}

			/// <summary>
			/// Start items are matched left to right from position 0 and end items right to left
			/// from the end; what remains between them is the expression. Every range slot must
			/// match a reference that begins (or ends) exactly at the current position, and all
			/// slots must refer to the same range. Example: pattern "SUM(@)" against "SUM(A1:A5)"
			/// matches "SUM(" to 4, the reference to 9 and ")" to 10, giving range A1:A5 and an
			/// empty expression.
			/// </summary>
			public bool MatchFormula(string implicitSheetName, string formula, out ReferenceHelpers.RangeReference range, out string expression)
			{
				range = null;
				expression = null;

				List<ReferenceHelpers.ReferenceMatch> rangeMatches = new List<ReferenceHelpers.ReferenceMatch>();
				foreach (Match m in ReferenceHelpers.GetValidRefs(formula))
				{
					rangeMatches.Add(new ReferenceHelpers.ReferenceMatch(formula, m, implicitSheetName));
				}

				int formulaRegionIndex = 0;
				foreach (PatternItem item in startItems)
				{
					if (item.IsRange)
					{
						ReferenceHelpers.ReferenceMatch rangeMatch = rangeMatches.FirstOrDefault(r => r.Index == formulaRegionIndex);
						if (rangeMatch == null || (range != null && rangeMatch.Range != range))
						{
							return false;
						}
						if (range == null) { range = rangeMatch.Range; }
						formulaRegionIndex += rangeMatch.Length;
					}
					else
					{
						if (string.Compare(formula, formulaRegionIndex, item.Text, 0, item.Text.Length) != 0)
							return false;
						formulaRegionIndex += item.Text.Length;
					}
				}

				int exprRegionLength = formula.Length;

				foreach (PatternItem item in endItems)
				{
					if (item.IsRange)
					{
						// At the end side, a slot needs a reference that ends exactly where the
						// unmatched region ends.
						ReferenceHelpers.ReferenceMatch rangeMatch = rangeMatches.FirstOrDefault(r => r.Index + r.Length == exprRegionLength);
						if (rangeMatch == null || (range != null && rangeMatch.Range != range))
						{
							return false;
						}
						if (range == null) { range = rangeMatch.Range; }
						exprRegionLength -= rangeMatch.Length;
					}
					else
					{
						// The end-side text must fit after the start region; otherwise the two
						// regions would overlap.
						if (formulaRegionIndex + item.Text.Length > exprRegionLength
							|| string.Compare(formula, exprRegionLength - item.Text.Length, item.Text, 0, item.Text.Length) != 0)
							return false;
						exprRegionLength -= item.Text.Length;
					}
				}

				if (formulaRegionIndex > exprRegionLength)
					return false;

				// A pattern without "#" must use up the whole formula; any text left in the middle
				// fails the match.
				if (exprRegionLength > formulaRegionIndex && !hasExpression)
					return false;

				expression = formula.Substring(formulaRegionIndex, exprRegionLength - formulaRegionIndex);
				return true;
			}
		}

		#region External Sources

		/// <summary>
		/// Bundles the reference values that describe one external data source.
		/// </summary>
		internal class ExternalDataSource
		{
			public string DisplayText { get; set; }

			public RefEditValue Source { get; set; }
			public RefEditValue ColumnsRange { get; set; }
			public int[] Report { get; set; }
			public RefEditValue MaxRows { get; set; }
			public ExternalDataSource(RefEditValue source, RefEditValue columnsRange)
			{
				Source = source;
				ColumnsRange = columnsRange;
			}

			/// <summary>
			/// Rebinds each reference value that is set to another window context; DisplayText and
			/// Report are left as they are.
			/// </summary>
			public void ChangeContext(WindowContext context)
			{
				if (Source != null) Source.SetContext(context);
				if (ColumnsRange != null) ColumnsRange.SetContext(context);
				if (MaxRows != null) MaxRows.SetContext(context);
			}
		}

		#endregion
	}
}
