using Microsoft.Office.Interop.Excel;
using PrilaNex.AppModel;
using System;
using System.Collections.Generic;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
	/// <summary>
	/// Map Excel cells, columns or rows and expose them as values grid
	/// </summary>
	class ExportedValuesDbf : ValuesGridSource
	{
		/// <summary>
		/// Export context that describes how columns will be used when exporting data as DBF
		/// </summary>
		ExportToDbfContext context;
		/// <summary>
		/// Excel values that are exported
		/// </summary>
		Excel.Range values;
		/// <summary>
		/// Headers of values
		/// </summary>
		Excel.Range headers;
		/// <summary>
		/// Number of values rows
		/// </summary>
		int rows;
		/// <summary>
		/// Number of values columns
		/// </summary>
		int columns;

		/// <summary>
		/// Backup of headers and other column information
		/// </summary>
		List<ExportToDbfContext.ColumnInfo> oldInfos;

		/// <summary>
		/// Initialize with Excel values that will be exported to DBF
		/// </summary>
		/// <param name="values"></param>
		/// <param name="context"></param>
		/// <param name="headers"></param>
		public ExportedValuesDbf(Excel.Range values, ExportToDbfContext context, Excel.Range headers)
		{
			this.context = context;
			this.values = values;
			this.headers = headers;
			// A non-negative OriginalIndex on the first entry means the saved infos came from an
			// earlier mapping, so they are taken in their last display order; otherwise the stored
			// order is kept.
			if (context.ColumnInfos.Count > 0 && context.ColumnInfos[0].OriginalIndex >= 0)
				oldInfos = context.ColumnInfos.OrderBy(oi => oi.DisplayIndex).ToList();
			else
				oldInfos = context.ColumnInfos.ToList();

			// -1 marks an info as not yet claimed. The lookup below accepts only unclaimed infos,
			// so two columns with the same header never share one info.
			foreach (ExportToDbfContext.ColumnInfo ci in oldInfos)
				ci.OriginalIndex = -1;

			// If the first saved header is empty, header text cannot identify columns, so saved
			// infos are matched by position instead.
			bool firstCellEmpty = (oldInfos.Count > 0 && string.IsNullOrEmpty(oldInfos[0].Header));
			// For an empty range the column and row counts stay 0 and ColumnInfos is left as it
			// was.
			if (values.Value2 != null)
			{
				columns = values.Columns.Count;
				// Two extra grid rows hold the header and the data type. For example, 10 data rows
				// give 12 grid rows.
				rows = 2 + values.Rows.Count;
				context.ColumnInfos.Clear();

				for (int i = 0; i < columns; i++)
				{
					string initialHeader = GetColumnHeader(i);
					ExportToDbfContext.ColumnInfo info = firstCellEmpty ? oldInfos.ElementAtOrDefault(i) : oldInfos.FirstOrDefault(o => o.InitialHeader == initialHeader && o.OriginalIndex == -1);
					if (info == null)
					{
						// The type is guessed from the first data row only: DateTime gives Date,
						// double or decimal gives Numeric, bool gives Logical, and anything else
						// gives Character.
						object val = (values[1, i + 1] as Excel.Range).Value;
						info = new ExportToDbfContext.ColumnInfo()
						{
							Export = context.IsNew,
							DataType = val is DateTime ? "Date" : val is double || val is decimal ? "Numeric" : val is bool ? "Logical" : "Character",
							Header = initialHeader,
						};
					}
					else
					{
						// The field name the user gave earlier is kept, taken by the info's
						// position in the saved list.
						int oldIndex = oldInfos.IndexOf(info);
						string header = GetHeadersFromInfo(oldIndex);
						info.Header = header;
					}
					// Setting OriginalIndex claims the info. New columns keep their sheet position
					// as their display index.
					info.OriginalIndex = info.DisplayIndex = i;
					info.InitialHeader = initialHeader;
					context.ColumnInfos.Add(info);
				}

				// Only reused infos are kept. They are still in their old display order, and they
				// receive the sorted set of their new positions. For example, infos at 4, 0 and 2
				// get display indices 0, 2 and 4, so their earlier relative order survives.
				oldInfos = oldInfos.Where(o => o.OriginalIndex >= 0).ToList();
				// calc new DisplayIndices based on restored OriginalIndices
				List<int> order = oldInfos.Select(o => o.OriginalIndex).ToList();
				order.Sort();
				for (int i = 0; i < oldInfos.Count; i++)
					oldInfos[i].DisplayIndex = order[i];

				context.OnColumnsChanged();
			}
		}

		/// <summary>
		/// Value is exported
		/// </summary>
		/// <param name="col"></param>
		/// <param name="value"></param>
		public override void SetHeaderChecked(int col, bool value)
		{
			context.ColumnInfos[col].Export = value;
			context.OnColumnsChanged();
		}

		/// <summary>
		/// Is value exported
		/// </summary>
		/// <param name="col"></param>
		/// <returns></returns>
		public override bool IsHeaderChecked(int col)
		{
			return context.ColumnInfos[col].Export;
		}

		/// <summary>
		/// Get DBF field name of specified column 
		/// </summary>
		/// <param name="col"></param>
		/// <returns></returns>
		public string GetHeadersFromInfo(int col)
		{
			// Positions past the saved list fall back to the sheet header.
			try { return oldInfos.ElementAt(col).Header; } catch { return GetColumnHeader(col); }
		}

		/// <summary>
		/// Get header of specified column
		/// </summary>
		/// <param name="col"></param>
		/// <returns></returns>
		public string GetColumnHeader(int col)
		{
			dynamic value2 = headers.Value2;
			// A single-cell header range returns a scalar Value2, not a 1-based 2D array.
			return value2 is object[,] ? CellValueFormatter.CellValueToStr(value2[1, col + 1]) : CellValueFormatter.CellValueToStr(value2);
		}

		/// <summary>
		/// Get number of columns
		/// </summary>
		public override int Columns
		{
			get { return columns; }
		}

		/// <summary>
		/// Is reference - false
		/// </summary>
		public override bool IsReference
		{
			get { return false; }
		}

		/// <summary>
		/// Get number of rows
		/// </summary>
		public override int Rows
		{
			get { return rows; }
		}

		/// <summary>
		/// Get name of specified column
		/// </summary>
		/// <param name="col"></param>
		/// <returns></returns>
		public override string GetColumnName(int col)
		{
			return context.ColumnInfos[col].Header;
		}

		/// <summary>
		/// Get value of specified cell, or the header or data type for the first two rows
		/// </summary>
		/// <param name="row"></param>
		/// <param name="col"></param>
		/// <returns></returns>
		public override string GetFormattedValue(int row, int col)
		{
			if (row == 0) // header row
				return context.ColumnInfos[col].Header;
			else if (row == 1)
				return context.ColumnInfos[col].DataType;
			else
				row--;
			// Grid row 2 is the first data row. After the decrement it becomes range row 1, since
			// Excel indexes are 1-based.
			return CalculationHelper.CellRangeToVisualStr(values[row, col + 1]);
		}

		/// <summary>
		/// Get name of specified row
		/// </summary>
		/// <param name="row"></param>
		/// <returns></returns>
		public override string GetRowName(int row)
		{
			if (row == 0)
				return "Header";
			if (row == 1)
				return "Data Type";
			else
				return (row - 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Value for longest row header
		/// </summary>
		/// <returns></returns>
		public override string GetLongestRowName()
		{
			return "Data Type";
		}

		/// <summary>
		/// Data rows are readonly
		/// </summary>
		/// <param name="row"></param>
		/// <param name="col"></param>
		/// <returns></returns>
		public override bool IsCellReadOnly(int row, int col)
		{
			return row > 1;
		}

		/// <summary>
		/// Some rows in beginning are headers
		/// </summary>
		public override int HeaderLikeRows
		{
			// An empty range shows no header and type rows.
			get { return rows > 0 ? 2 : 0; }
		}

		/// <summary>
		/// Separator text - Exported Data
		/// </summary>
		public override string SeparatorText
		{
			get { return "Exported Data"; }
		}

		/// <summary>
		/// Set value of specified cell
		/// </summary>
		/// <param name="row"></param>
		/// <param name="col"></param>
		/// <param name="value"></param>
		public override void SetValue(int row, int col, object value)
		{
			if (row == 1)
			{
				// A null or non-string value is stored as an empty type.
				context.ColumnInfos[col].DataType = value as string ?? "";
				context.UpdateCalcPreviewAndFormula();
			}
			if (row == 0)
			{
				context.ColumnInfos[col].Header = value as string;
				context.UpdateCalcPreviewAndFormula();
			}
		}

		/// <summary>
		/// String values for dropdown editor
		/// </summary>
		/// <param name="row"></param>
		/// <param name="col"></param>
		/// <param name="list"></param>
		public override void AddItemsToDropDown(int row, int col, System.Collections.IList list)
		{
			list.Clear();
			string current = GetFormattedValue(row, col);
			// The data type row offers the four DBF types. Other rows offer only their current
			// value.
			if (row == 1)
			{
				list.Add("Character");
				list.Add("Date");
				list.Add("Numeric");
				list.Add("Logical");
				if (current == null)
					current = list[0] as string;
			}
			// The current value is always listed, even when it is not one of the standard types.
			if (current == null || !list.Contains(current))
				list.Add(current);
		}

		/// <summary>
		/// Get display index of specified column
		/// </summary>
		/// <param name="col"></param>
		/// <returns></returns>
		public override int GetDisplayIndex(int col)
		{
			return context.ColumnInfos[col].DisplayIndex;
		}

		/// <summary>
		/// Change display index of specified column
		/// </summary>
		/// <param name="col"></param>
		/// <param name="index"></param>
		public override void SetDisplayIndex(int col, int index)
		{
			context.ColumnInfos[col].DisplayIndex = index;
			context.OnColumnsChanged();
		}

		public override bool CheckBoxesInHeaders
		{
			get { return true; }
		}

		public override bool ShowDropDownForHeader(int row)
		{
			return row != 0;
		}

		/// <summary>
		/// Should hide header row
		/// </summary>
		/// <param name="row"></param>
		/// <returns></returns>
		public override bool IsRowVisible(int row)
		{
			// The header row is shown only while the context's headers option is on.
			return (row != 0 || context.IsHeadersChecked);
		}

		/// <summary>
		/// Is specified header bold
		/// </summary>
		/// <param name="row"></param>
		/// <returns></returns>
		public override bool IsBold(int row)
		{
			return row == 0;
		}
	}
}
