/*
 * Builds a worksheet formula that names an input and an output Word document and binds template
 * fields found in the input document to cell ranges. Both load paths call Initialize first and
 * then ReadFile. ReadFile scans the input document's custom XML parts and rebuilds StaticFields
 * and RepeatItems, handing each repeat block to GetRepeatFields. UpdateFormula writes
 * "=ExportToWord.SK(" followed by both paths and the base class's template-field arguments.
 * OnTargetCellSelected and GetResultSize place default ranges next to the chosen target cell.
 */
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Office.Interop.Excel;
using PrilaNex.AppModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Xml.Linq;

namespace PrilaNex.net
{
	internal class ExportToWordContext:XmlTemplateBase
	{
		#region Initialization functions

		public ExportToWordContext(Range selection, IntPtr formulaNodePtr, bool minimalContext = false)
			: base(selection, formulaNodePtr, minimalContext)
		{
		
		}
		
		/// <summary>
		/// Creates fresh path arguments, field collections and empty key and value ranges that
		/// ReadFile and the formula code rely on. The input argument is given ReadFile as its
		/// callback and the output argument a no-op.
		/// </summary>
		void Initialize()
		{
			InputFilePath = new FilePathsArgument(this, () => { ReadFile(); },
								"Word Document (.docx)|*.docx| All Files (*.*)|*.*", false, true, false);
			OutputFilePath = new FilePathsArgument(this, () => { },
								"Word Document (.docx)|*.docx| All Files (*.*)|*.*", true, false, false);
			StaticFields=new ObservableCollection<StaticField>();
			RepeatItems=new ObservableCollection<RepeatItem>();

			KeyRange = RefEditValue.Empty(this);
			ValueRange = RefEditValue.Empty(this);
		}

		protected override void LoadFromSelection(Range selection)
		{
			Initialize();

			// If the selection cannot be read as a path, the browse button is shown so the user
			// can pick the input file.
			if (!InputFilePath.InterpretRangeAsPath(selection, true, true))
				InputFilePath.ShowBrowse = true;

			OutputFilePath.ShowBrowse = true;
			ReadFile();
		}

		protected override void LoadExistingFormula(LoadFormulaHelper loader)
		{
			Initialize();

			InputFilePath.Load(loader, 0);
			OutputFilePath.Load(loader, 1);

			ReadFile();

			// Runs after ReadFile, so StaticFields and RepeatItems have already been rebuilt from
			// the input document when the remaining formula arguments are loaded.
			LoadXmlTemplateFormula(loader, true);
		}

		public override void UpdateFormula()
		{
			var sb = new StringBuilder();
			sb.Append("=ExportToWord.SK(");

			// A path that evaluates to a cell range is written as its reference text; otherwise
			// the file names are written as a quoted literal.
			if (InputFilePath.PathRange.EvaluatedValue is Range)
				sb.Append(InputFilePath.PathRange.FormulaText).Append(",");
			else
				sb.Append(InputFilePath.FileNames.AsQuoted()).Append(",");

			if (OutputFilePath.PathRange.EvaluatedValue is Range)
				sb.Append(OutputFilePath.PathRange.FormulaText).Append(",");
			else
				sb.Append(OutputFilePath.FileNames.AsQuoted()).Append(",");

			AppendTemplateFieldsFormula(ref sb);

			sb.Append(")");
			FormulaText = sb.ToString();
		}

		/// <summary>
		/// Gives each still-empty range a default position relative to the target: input path at
		/// row 1, column 2, output path at row 2, column 2. Keys and values go in columns 4 and 5
		/// when vertical, or in rows 1 and 2 from column 4 when horizontal, one cell per static
		/// field but at least one; three fields laid out vertically give a 3×1 key block. The
		/// target then moves to row 4, column 1.
		/// </summary>
		protected override string OnTargetCellSelected(ref Range range)
		{
			if (InputFilePath.PathRange.EvaluatedValue == null)
				InputFilePath.SetPathRangeInternal(
					RefEditValue.FromRange((Range)range.Cells[1, 2], this, allowMultipleSelection:true, preventIncreasedFocus:true));

			if (OutputFilePath.PathRange.EvaluatedValue == null)
				OutputFilePath.SetPathRangeInternal(
					RefEditValue.FromRange((Range)range.Cells[2, 2], this, allowMultipleSelection:true, preventIncreasedFocus:true));

			if (KeyRange.EvaluatedValue == null)
				KeyRange =
					RefEditValue.FromRange(
						(Range)(!_HorzDir
							? range.Cells[1, 4].Resize(Math.Max(1, StaticFields.Count), 1)
							: range.Cells[1, 4].Resize(1, Math.Max(1, StaticFields.Count))), this, allowMultipleSelection:true, preventIncreasedFocus:true);

			if (ValueRange.EvaluatedValue == null)
				ValueRange =
					RefEditValue.FromRange(
						(Range)(!_HorzDir ? range.Cells[1, 5].Resize(Math.Max(1, StaticFields.Count), 1) : range.Cells[2, 4].Resize(1, Math.Max(1, StaticFields.Count))), this, allowMultipleSelection:true, preventIncreasedFocus:true);

			range = range.Cells[4, 1];
			return null;
		}

		/// <summary>
		/// Horizontal: 4 rows and 3 plus the field count columns, so 5 fields give 4×8. Vertical: 5
		/// columns and at least 4 rows, so 6 fields give 6×5.
		/// </summary>
		protected override void GetResultSize(out int height, out int width)
		{
			if (_HorzDir)
			{
				height = 4;
				width = 3+StaticFields.Count;
			}
			else
			{
				height = Math.Max(4, StaticFields.Count);
				width = 5;
			}
		}
		#endregion

		public FilePathsArgument OutputFilePath { get; private set; }

		protected override void OnAccept()
		{
			PrintFilePath(InputFilePath, true);
			PrintFilePath(OutputFilePath, false);
			OnAcceptTemplateFields();
		}


		/// <summary>
		/// Within each part whose root is in the template namespace, the root's first child holds
		/// the fields. A child whose first element is Replace becomes a static field; one whose
		/// first element carries a Repeat attribute becomes a repeat item; any other child is
		/// skipped. An exception is shown in a message box and leaves whatever was read before it
		/// in the lists.
		/// </summary>
		private void ReadFile(bool retainXml = false)
		{
			StaticFields.Clear();
			RepeatItems.Clear();
			if (!string.IsNullOrEmpty(InputFilePath.FileNames))
			{
				try
				{
					if (!retainXml)
						WordBinding.CreateWordFile(InputFilePath.FileNames);

					using (var document = WordprocessingDocument.Open(InputFilePath.FileNames, true))
					{
						foreach (var part in document.MainDocumentPart.CustomXmlParts)
						{
							var root = XElement.Load(part.GetStream(FileMode.Open));
							if (root.Name.NamespaceName.EqualsI("http://www.prilanex.com/template"))
							{
								// Throws when the root has no child elements; the catch below
								// reports it.
								var input = root.Elements().First();
								XNamespace ns = "http://www.prilanex.com/xml-transform";
								XName repeatName = ns + "Repeat";
								XName replaceName = ns + "Replace";

								var fieldList = new List<string>();
								var repeatList = new List<string>();
								var warned = false;
								foreach (var field in input.Elements().ToArray())
								{
									if (field.HasElements &&
										field.Elements().First().Name == replaceName)
									{
										var keyEntry = new StaticField();
										var tagName = keyEntry.FieldName = field.Name.LocalName;

										// The warned flag is shared across static fields, repeat
										// items and GetRepeatFields, so at most one duplicate
										// message appears per read, and duplicates are still
										// added.
										if (fieldList.Contains(tagName) && !warned)
										{
											PrilaNexRibbon.ShowMessage("The tag " + tagName + " occurs more than once.", true);
											warned = true;
										}
										fieldList.Add(tagName);
										keyEntry.FieldValueRange = RefEditValue.Empty(this);
										StaticFields.Add(keyEntry);
									}
									else if (field.HasElements &&
										field.Elements().First().Attribute(repeatName) != null)
									{
										var repeatNode = new RepeatItem();
										var tagName = repeatNode.RepeatItemName = field.Name.LocalName;

										if (repeatList.Contains(tagName) && !warned)
										{
											PrilaNexRibbon.ShowMessage("The repeat field " + tagName + " occurs more than once.", true);
											warned = true;
										}
										repeatList.Add(tagName);
										repeatNode.ItemRange = RefEditValue.Empty(this);

										GetRepeatFields(field.Elements().First(), repeatNode, ref warned);

										RepeatItems.Add(repeatNode);
									}
								}
							}
						}
					}
				}
				catch (Exception e)
				{
					MessageBox.Show(e.Message, "Prilanex...", MessageBoxButton.OK, MessageBoxImage.Warning);
				}
			}
		}

		/// <summary>
		/// Opens the browse dialog for the first missing path, input before output, and returns
		/// true. It returns false only when both paths are set.
		/// </summary>
		protected override bool OnAcceptCommandExecutedOverride()
		{
			System.Diagnostics.Debug.Assert(InputFilePath.IsInitialized);
			System.Diagnostics.Debug.Assert(OutputFilePath.IsInitialized);

			if (string.IsNullOrEmpty(InputFilePath.FileNames))
			{
				InputFilePath.BrowseFileCommand.Execute();
				return true;
			}
			else if (string.IsNullOrEmpty(OutputFilePath.FileNames))
			{
				OutputFilePath.BrowseFileCommand.Execute();
				return true;
			}
			return false;
		}

		/// <summary>
		/// Every Replace element at any depth below the node becomes a RepeatField named after its
		/// parent, so a Name element wrapping a Replace gives a field called Name. Duplicates share
		/// the caller's one-time warning and are still added.
		/// </summary>
		private void GetRepeatFields(XElement node, RepeatItem item, ref bool skipWarning)
		{
			XNamespace ns = "http://www.prilanex.com/xml-transform";
			XName replaceName = ns + "Replace";
			var fieldList = new List<string>();

			foreach (var field in node.Descendants(replaceName).ToArray())
			{
				var repeatField = new RepeatField(item);
				var tagName =repeatField.RepeatFieldName = field.Parent.Name.LocalName;

				if (fieldList.Contains(tagName) && !skipWarning)
				{
					PrilaNexRibbon.ShowMessage("The tag " + tagName + " occurs more than once in the repeat field " + item.RepeatItemName + ".", true);
					skipWarning = true;
				}
				fieldList.Add(tagName);
				item.RepeatFields.Add(repeatField);
			}
		}
	}
}
