/*
 * Abstract description of a row and column grid of display strings that a view reads by index.
 * Subclasses supply counts, names and formatted values. The virtual members default to a read-only
 * grid with no header check boxes, no formulas and columns shown in their own order.
 */
using System.Collections;
using System.Collections.Generic;

namespace PrilaNex.net
{
	public abstract class ValuesGridSource
	{
	    public abstract int Rows { get; }
		public abstract int Columns { get; }
		public abstract string GetFormattedValue(int row, int col);
		public virtual string GetFormula(int row, int col)
		{
			return null;
		}
		public abstract string GetColumnName(int col);
		public abstract string GetRowName(int row);
		/// <summary>
		/// Uses the name of the last row, so with Rows at zero it asks for row -1.
		/// </summary>
		public virtual string GetLongestRowName()
		{
			return GetRowName(Rows-1);
		}
		public virtual bool CheckBoxesInHeaders
		{
			get { return false; }
		}
        public virtual bool IsHeaderChecked(int col)
        {
            return false;
        }
        public virtual void SetHeaderChecked(int col, bool value)
        {

        }
		public abstract bool IsReference { get; }

		public virtual bool IsCellReadOnly(int row, int col)
		{
			return true;
		}
		public virtual int HeaderLikeRows
		{
			get { return 0; }
		}
		public virtual string SeparatorText
		{
			get { return null; }
		}

		public virtual void AddItemsToDropDown(int row, int col, IList list)
		{
		}
		public virtual void SetValue(int row, int col, object value)
		{

		}
		/// <summary>
		/// Identity mapping: column 2 displays at index 2 unless overridden.
		/// </summary>
		public virtual int GetDisplayIndex(int col)
		{
			return col;
		}
		public virtual void SetDisplayIndex(int col, int index)
		{
		}
		public virtual void SetSelectedCell(int row, int col)
		{

		}
		public virtual bool IsRowVisible(int row)
		{
			return true;
		}
		public virtual bool ShowDropDownForHeader(int row)
		{
			return true;
		}
		public virtual bool IsBold(int row)
		{
			return false;
		}
		public virtual bool IsDisplayed(int col)
		{
			return true;
		}
		public virtual void OnDoubleClick(int row, int col)
		{ }
		
	}
}
