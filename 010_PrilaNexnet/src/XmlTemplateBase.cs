/*
 * Edits the arguments of a template formula as a set of static fields and repeat items, and writes
 * them back as formula text and sheet cells. LoadXmlTemplateFormula parses an existing formula
 * into KeyRange, ValueRange, the StaticFields bindings and each RepeatItem's range and field
 * headers. AppendTemplateFieldsFormula writes the same arguments in the same order: key range,
 * value range, pairs of item range and Report.SK call, then an optional Headers.SK list.
 * StaticFields and RepeatItems must already hold their entries before loading, because loading
 * indexes into them. A RepeatItem recomputes its column headers and its fields' default headers
 * whenever its range or header option changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using Microsoft.Office.Interop.Excel;
using PrilaNex.AppModel;

namespace PrilaNex.net
{
    /// <summary>
    /// Shared base for dialogs whose formula ends in template arguments; derived classes supply the
    /// field and item lists and call the load, append and accept steps.
    /// </summary>
    internal abstract class XmlTemplateBase : FunctionContextBase
    {
        public XmlTemplateBase(Range selection, IntPtr formulaNodePtr, bool minimalContext = false) 
            : base(selection, formulaNodePtr, minimalContext)
        {
        }

        /// <summary>
        /// Argument positions are fixed: the path nodes come first, then key range and value range,
        /// then an item range and Report.SK call per repeat item. Header flags are applied before
        /// item ranges are assigned, so each ItemRange setter builds headers with the right option.
        /// </summary>
        protected void LoadXmlTemplateFormula(LoadFormulaHelper loader, bool hasOutputFile)
        {
            // Example: with an output file the key range is argument 2 and the value range
            // argument 3; without one they are arguments 1 and 2.
            var offset = (hasOutputFile ? 2 : 1);                                           // Ignore the Path and Report nodes

            var headers = loader.Headers;
            
            if (headers != null)
            {
                for (var i = 0; i < RepeatItems.Count; i++)
                {
                    // Header flags are stored as 1-based item positions, matching the numbers
                    // AppendTemplateFieldsFormula writes into Headers.SK.
                    if (headers.Contains(i  + 1))
                        RepeatItems[i].HeadersAbove = true;
                    else
                        RepeatItems[i].HeadersAbove = false;
                }                
            }

            var currArgCount = loader.ArgumentCount;

            // Key and value ranges are read only when the formula has arguments past the path
            // nodes.
            if (currArgCount > offset)
            {
                loader.GetRangeArgument(offset, out KeyRange);
                loader.GetRangeArgument(offset + 1, out ValueRange);

                var keyRange = KeyRange.EvaluatedValue as Range;
                var valueRange = ValueRange.EvaluatedValue as Range;
                if ((keyRange != null) && (valueRange != null))
                {
                    // A range with no more rows than columns is laid out horizontally, so a single
                    // cell counts as horizontal; A1:C1 (1 row, 3 columns) is horizontal and A1:A3
                    // is vertical.
                    if (keyRange.Rows.Count <= keyRange.Columns.Count)
                    {
                        HorzDir = true;
                        for (int i = 0; i < keyRange.Columns.Count; i++)
                        {
                            var cell = keyRange.Resize[1, 1].Offset[0, i];
                            var nameValue = cell.Value2;
                            // Each key cell is matched by name against StaticFields; cells whose
                            // name matches no field are skipped.
                            var index = Comparisons.IndexOf(StaticFields, item => (item.FieldName == nameValue));
                            if (index != -1)
                            {
                                var field = StaticFields[index];
                                // When a field sits at the same position in the key range as in
                                // StaticFields, its value is bound to the matching value cell.
                                // Otherwise the formula of the cell next to the key cell is used,
                                // with its leading '=' removed. Example: fields [A, B] and key
                                // cells "B","A": "B" is at position 0 but index 1, so B takes the
                                // formula below its key cell.
                                if (index == i)
                                {
                                    var fieldCell = valueRange.Resize[1, 1].Offset[0, i];
                                    field.FieldValueRange = RefEditValue.FromRange(fieldCell, this, true, true);
                                }
                                else
                                {
                                    var formulaText = (cell.Offset[1, 0].Formula as string).TrimStart('=');
                                    field.FieldValueRange = RefEditValue.FromFormulaText(formulaText, this, true);
                                }
                            }
                        }
                    }
                    else
                    {
                        HorzDir = false;
                        for (int i = 0; i < keyRange.Rows.Count; i++)
                        {
                            var cell = keyRange.Resize[1, 1].Offset[i, 0];
                            var nameValue = cell.Value2;
                            var index = Comparisons.IndexOf(StaticFields, item => (item.FieldName == nameValue));
                            if (index != -1)
                            {
                                var field = StaticFields[index];
                                if (index == i)
                                {
                                    var fieldCell = valueRange.Resize[1, 1].Offset[i, 0];
                                    field.FieldValueRange = RefEditValue.FromRange(fieldCell, this, true, true);
                                }
                                else
                                {
                                    var formulaText = (cell.Offset[0, 1].Formula as string).TrimStart('=');
                                    field.FieldValueRange = RefEditValue.FromFormulaText(formulaText, this, true);
                                }
                            }
                        }
                    }
                    // Both ranges are rebuilt from their first cell to span one cell per static
                    // field, at least one, so their size follows the field list rather than the
                    // parsed argument. Example: three fields, horizontal, key at A1 gives A1:C1.
                    KeyRange = RefEditValue.FromRange((HorzDir ?
                        keyRange.Resize[1, 1].Offset[0, 0].Resize[1, Math.Max(1, StaticFields.Count)] :
                        keyRange.Resize[1, 1].Offset[0, 0].Resize[Math.Max(1, StaticFields.Count), 1]), this, true, warnWhenEditable:true);
                    ValueRange = RefEditValue.FromRange((HorzDir ?
                        valueRange.Resize[1, 1].Offset[0, 0].Resize[1, Math.Max(1, StaticFields.Count)] :
                        valueRange.Resize[1, 1].Offset[0, 0].Resize[Math.Max(1, StaticFields.Count), 1]), this, true, warnWhenEditable: true);
                }
            }

            // Item arguments come in pairs from offset+2. With offset 1 the item ranges are
            // arguments 3, 5, 7 and idx = (index - 3) / 2 gives 0, 1, 2. Loading stops at the
            // first item range that cannot be read or the first partner that is not a Report.SK
            // call.
            for (var index = offset + 2; index < currArgCount; index += 2)
            {
                var itemRange = default(RefEditValue);
                if (!loader.GetRangeArgument(index, out itemRange))
                    return;

                var idx = (index - (offset + 2)) / 2;
                // Assigning ItemRange rebuilds the item's Headers and resets its fields' default
                // headers; the loop below then overrides those defaults with the columns named in
                // the formula.
                RepeatItems[idx].ItemRange = itemRange;

                if (!loader.GetFunctionArgument(index + 1, out string fName) || fName != "Report.SK")
                    break;

                var fieldCount = 0;
                // Each non-null argument of the Report.SK call is a cell reference; its column
                // minus the item range's first column indexes Headers. Example: item C5:F10 and a
                // field argument E5 give 5 - 3 = 2, so Headers[2]. Arguments are assigned to
                // RepeatFields in order.
                var args = loader.GetArgumentLoader(index + 1).Arguments;
                foreach (var fieldNodePtr in args)
                {
                    if (fieldNodePtr != IntPtr.Zero)
                    {
                        var fieldCell = RefEditValue.FromFormulaText(WindowContext.Handler._formulaNodeFormula(fieldNodePtr), this, false);

                        var itemRangeValue = itemRange.EvaluatedValue as Range;
                        var fieldRangeValue = fieldCell.EvaluatedValue as Range;
                        var itemHeader = RepeatItems[idx].Headers[fieldRangeValue.Column - itemRangeValue.Column];
                        RepeatItems[idx].RepeatFields[fieldCount].DefaultItemHeader = itemHeader;

                        fieldCount++;
                    }
                }
            }
        }
        
        /// <summary>
        /// Trace with two fields and one item whose two fields use columns C and D and headers
        /// above: "K,V," then "Item,Report.SK($C$5,$D$5)," then "Headers.SK(1)". Without headers
        /// above, the trailing comma is dropped instead. With no static fields a single comma
        /// stands for the empty key and value arguments.
        /// </summary>
        protected void AppendTemplateFieldsFormula(ref StringBuilder sb)
        {
            if (StaticFields.Count > 0)
            {
                sb.Append(KeyRange.FormulaText).Append(",");

                sb.Append(ValueRange.FormulaText);
            }
            else
                sb.Append(",");

            if (RepeatItems.Count > 0)
            {
                sb.Append(",");
                foreach (var item in RepeatItems)
                {
                    sb.Append(item.ItemRange.FormulaText).Append(",");

                    // An item whose range does not evaluate to a Range, or that has no fields,
                    // writes an empty argument after its range.
                    var itemRangeValue = item.ItemRange.EvaluatedValue as Microsoft.Office.Interop.Excel.Range;

                    if ((item.RepeatFields.Count > 0) && (itemRangeValue != null))
                    {
                        var sameSheet = (itemRangeValue.Worksheet.Name == ReferenceCell.Worksheet.Name);
                        sb.Append("Report.SK(");
                        foreach (var field in item.RepeatFields)
                        {
                            // The field's chosen header position selects the column in the item
                            // range's first row; Cells is 1-based, hence index + 1.
                            var index = field.ItemHeaders.IndexOf(field.DefaultItemHeader);
                            var refCell = itemRangeValue.Cells[1, index + 1] as Microsoft.Office.Interop.Excel.Range;
                            // References on the formula's own sheet use the A1 address; references
                            // to another sheet go through CalculationHelper.FullAddress.
                            sb.Append(sameSheet ?
                                refCell.get_Address(XlReferenceStyle.xlA1) :
                                CalculationHelper.FullAddress(refCell)).Append(",");
                        }
                        // Removes the comma after the last field before closing the call.
                        sb.Length--;
                        sb.Append(")");
                    }
                    sb.Append(",");
                }

                // Headers.SK lists the 1-based positions of items with headers above; with none,
                // the comma after the last item argument is removed so the text ends cleanly.
                var headersAbove = RepeatItems.FirstOrDefault(i => i.HeadersAbove);
                if (headersAbove != null)
                {
                    sb.Append("Headers.SK(");
                    // Counts every item, not only flagged ones, so the numbers stay equal to item
                    // positions for LoadXmlTemplateFormula.
                    var refCell = 1;
                    foreach (var item in RepeatItems)
                    {
                        if (item.HeadersAbove)
                            sb.Append(refCell).Append(",");

                        refCell++;
                    }
                    sb.Length--;
                    sb.Append(")");
                }
                else
                    sb.Length--;
            }
        }

        /// <summary>
        /// Writes an optional label to the left of the path cell and, when requested, the file name
        /// into the cell. A label needs a column to the left, so a path in column A gets none.
        /// </summary>
        protected void PrintFilePath(FilePathsArgument filePath, bool isInput)
        {
            var path = filePath.PathRange.EvaluatedValue as Microsoft.Office.Interop.Excel.Range;
            if (path != null)
            {
                if (filePath.WriteFileNamesLabel && (path.Column > 1))
                {
                    path.Offset[0, -1].Value2 = String.Concat(isInput ? "Input" : "Output", " Filename");
                    SetCellStyle(path.Offset[0, -1], LabelStyle);
                }                

                if (filePath.WriteFileName)
                {
                    // Relative paths are written as a RelativePath.SK formula with the path,
                    // relative to the active workbook's folder, inside double quotes.
                    if (filePath.UseRelativePath)
                    {
                        var fullPath = (ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application).ActiveWorkbook.FullName;
                        fullPath = System.IO.Path.GetDirectoryName(fullPath);
                        path.Formula = "=RelativePath.SK(" + '"' + PathHelper.RelativePath(filePath.FileNames, fullPath) + '"' + ")";
                    }
                    else 
                    if (!CalculationHelper.Has_Formula(path))
                        path.Value2 = filePath.FileNames;
                    SetCellStyle(path, ValueStyle);
                }
            }
        }

        /// <summary>
        /// Writes every static field's name into the key cells and its value into the value cells,
        /// one cell further per field in the chosen direction. The calculation mode is switched to
        /// automatic for the writes and put back afterwards only if it was changed here.
        /// </summary>
        protected void OnAcceptTemplateFields()
        {
            var keyRangeVal = KeyRange.EvaluatedValue as Range;
            var valueRangeVal = ValueRange.EvaluatedValue as Range;
            if ((keyRangeVal != null) && (valueRangeVal != null))
            {
                // Length of either keyRange or valueRange could be anything. So we cannot depend 
                // on the current state or either being single cells. So we'll resize them to
                // single-cell-only so we can traverse through them

                keyRangeVal = keyRangeVal.Resize[1, 1];
                valueRangeVal = valueRangeVal.Resize[1, 1];

                var fieldIndex = 0;
                var app = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;

                var prevCalculation = app.Calculation;
                var calculationModeChanged = false;
                if (app.Calculation != XlCalculation.xlCalculationAutomatic)
                {
                    app.Calculation = XlCalculation.xlCalculationAutomatic;
                    calculationModeChanged = true;
                }
                if (HorzDir)
                {
                    foreach (var field in StaticFields)
                    {
                        // There's always only a single Key range. So  we'll always write the
                        // fieldName at the offset of the range, moving right as we write more 
                        // entries

                        CalculationHelper.SetCellValue(keyRangeVal.Offset[0, fieldIndex], field.FieldName);

                        // Write the dynamic values from valueRange and associated fieldValueRange

                        var fieldCell = valueRangeVal.Offset[0, fieldIndex];

                        // A field whose value resolves to a range gets a formula pointing at it,
                        // unless that range is the target cell itself, which is left as is so the
                        // cell does not refer to itself. A field that is not a range has its text
                        // written as a plain value.
                        var fieldValueRng = field.FieldValueRange.EvaluatedValue as Microsoft.Office.Interop.Excel.Range;
                        if (fieldValueRng != null)
                        {
                            if (fieldCell.get_Address(XlReferenceStyle.xlA1) != fieldValueRng.get_Address(XlReferenceStyle.xlA1))
                                fieldCell.Formula = '=' + field.FieldValueRange.FormulaText;
                        }
                        else
                            fieldCell.Value2 = field.FieldValueRange.FormulaText;

                        fieldIndex++;
                    }
                }
                else
                {
                    fieldIndex = 0;
                    foreach (var field in StaticFields)
                    {
                        // There's always only a single Key range. So  we'll always write the
                        // fieldName at the offset of the range, moving down as we write more 
                        // entries

                        CalculationHelper.SetCellValue(keyRangeVal.Offset[fieldIndex, 0], field.FieldName);

                        // Write the dynamic values from valueRange and associated fieldValueRange

                        var fieldCell = valueRangeVal.Offset[fieldIndex, 0];

                        // Same rule as the horizontal case: skip the self-referencing cell,
                        // otherwise write a formula or a plain value.
                        var fieldValueRng = field.FieldValueRange.EvaluatedValue as Microsoft.Office.Interop.Excel.Range;
                        if (fieldValueRng != null)
                        {
                            if (fieldCell.get_Address(XlReferenceStyle.xlA1) != fieldValueRng.get_Address(XlReferenceStyle.xlA1))
                                fieldCell.Formula = '=' + field.FieldValueRange.FormulaText;
                        }
                        else
                            fieldCell.Value2 = field.FieldValueRange.FormulaText;

                        fieldIndex++;
                    }
                }
                if (calculationModeChanged)
                    app.Calculation = prevCalculation;
            }
        }
        #region Template
        public bool ShowTemplateCheckbox { get; protected set; }
        #endregion Template
        public FilePathsArgument InputFilePath { get; protected set; }
        /// <summary>
        /// Key cells hold the field names and value cells their values; both are set when loading
        /// and read when building the formula.
        /// </summary>
        protected RefEditValue KeyRange;
        protected RefEditValue ValueRange;
        /// <summary>
        /// New contexts start as templates.
        /// </summary>
        protected bool _IsTemplate = true;
        #region Template
        /// <summary>
        /// Setting the value runs the derived class's hook before the change notification is
        /// raised.
        /// </summary>
        public  bool IsTemplate
        {
            get { return _IsTemplate; }
            set
            {
                _IsTemplate = value;
                OnIsTemplateChanged();
                RaisePropertyChanged("IsTemplate");
            }
        }
        protected virtual void OnIsTemplateChanged() { }
        #endregion Template
        /// <summary>
        /// A field's position here fixes its offset in both the key and value ranges.
        /// </summary>
        public ObservableCollection<StaticField> StaticFields { get; protected set; }
        /// <summary>
        /// An item's position plus one is the number written into Headers.SK.
        /// </summary>
        public ObservableCollection<RepeatItem> RepeatItems { get; protected set; }

        /// <summary>
        /// Read-only to callers; only derived classes can replace the default text.
        /// </summary>
        protected string _HeaderName = "Input File";
        public string HeaderName
        {
            get { return _HeaderName; }
        }

        protected bool _HorzDir = true;
        public bool HorzDir
        {
            get { return _HorzDir; }
            set
            {
                _HorzDir = value;
                RaisePropertyChanged("HorzDir");
            }
        }
        /// <summary>
        /// Mirror of HorzDir; setting it goes through HorzDir, so only the "HorzDir" change is
        /// announced.
        /// </summary>
        public bool VertDir
        {
            get { return !HorzDir; }
            set { HorzDir = !value; }
        }

        /// <summary>
        /// True only while neither key nor value range has an evaluated value. It is computed on
        /// each read and raises no change notification.
        /// </summary>
        public bool IsDirVisible
        {
            get { return ((KeyRange.EvaluatedValue == null) && (ValueRange.EvaluatedValue == null)); }
        }

        /// <summary>
        /// One named value: its name goes in a key cell and FieldValueRange supplies the value
        /// cell's contents.
        /// </summary>
        internal class StaticField
        {
            public string FieldName { get; set; }
            public string FieldValueTitle { get { return "Enter field value";  } }
            public RefEditValue FieldValueRange { get; set; }
        }

        /// <summary>
        /// A range whose columns can be picked by its RepeatFields; Headers lists one display name
        /// per column of ItemRange.
        /// </summary>
        internal class RepeatItem : PropertyChangedNotifier
        {
            public string RepeatItemName { get; set; }
            public string RepeatItemRangeTitle { get { return "Select Item range"; } }
            private RefEditValue _ItemRange;
            /// <summary>
            /// Headers are rebuilt before default headers, because the defaults are taken from the
            /// new Headers.
            /// </summary>
            public RefEditValue ItemRange 
            { 
                get { return _ItemRange; } 
                set 
                { 
                    _ItemRange = value;
                    GetItemHeaders();
                    GetDefaultHeaders();
                    RaisePropertyChanged("ItemRange");
                }
            }
            private bool _HeadersAbove;
            /// <summary>
            /// Changing the option rebuilds headers, since it decides between the cells above the
            /// range and column letters.
            /// </summary>
            public bool HeadersAbove
            {
                get { return _HeadersAbove; }
                set
                {
                    _HeadersAbove = value;
                    GetItemHeaders();
                    GetDefaultHeaders();
                    RaisePropertyChanged("HeadersAbove");
                }
            }

            // Used if we don't want the user to change the HeadersAbove option
            private bool _ShowHeadersAbove = true;
            /// <summary>
            /// The setter announces changes, but GetItemHeaders writes the backing field directly,
            /// so its recalculation raises no notification.
            /// </summary>
            public bool ShowHeadersAbove
            {
                get { return _ShowHeadersAbove; }
                set
                {
                    _ShowHeadersAbove = value;
                    RaisePropertyChanged("ShowHeadersAbove");
                }
            }
            public ObservableCollection<string> Headers { get; private set; } = new ObservableCollection<string>();
            public List<RepeatField> RepeatFields { get; private set; } = new List<RepeatField>();

            /// <summary>
            /// Determines a header for each column of the item range. With headers above the range, the cells above
            /// are used and values that occur in more than one column get their column letter appended. Otherwise
            /// the column letters are used
            /// </summary>
            private void GetItemHeaders()
            {
                var itemRangeVal = ItemRange.EvaluatedValue as Range;
                Headers.Clear();
                if (itemRangeVal != null)
                {
                    // The option is offered when it is already on or the range starts below row 1.
                    // A range on row 1 with the option off keeps it hidden and off. Backing fields
                    // are written directly because the HeadersAbove setter would call this method
                    // again.
                    _ShowHeadersAbove = (HeadersAbove || (itemRangeVal.Row > 1));
                    if (!_ShowHeadersAbove)
                        _HeadersAbove = false;
                    var itemCount = itemRangeVal.Columns.Count;
                    var itemColumnTop = itemRangeVal.Resize[1, 1];
                    var columnValueFrequencyDict = (_HeadersAbove ? new Dictionary<string, int>() : null);
                    // Headers come from the row above the range only when such a row exists;
                    // otherwise column letters are used.
                    if (_HeadersAbove && (itemRangeVal.Row > 1))
                    {
                        for (var i = 0; i < itemCount; i++)
                        {
                            // The first pass counts each header text so the second pass can tell
                            // duplicates apart.
                            string value = CellValueFormatter.CellValueToStr(itemColumnTop.Offset[-1, i].Value2);
                            if (!columnValueFrequencyDict.TryGetValue(value, out int currFrequency))
                                currFrequency = 0;
                                
                            columnValueFrequencyDict[value] = currFrequency + 1;
                        }
                        for (var i = 0; i < itemCount; i++)
                        {
                            string value = CellValueFormatter.CellValueToStr(itemColumnTop.Offset[-1, i].Value2);
                            var repeatCount = columnValueFrequencyDict[value];
                            // Example: "Qty", "Qty", "Name" above columns C to E become "Qty (C)",
                            // "Qty (D)" and "Name"; two empty cells become "(C)" and "(D)".
                            if (repeatCount > 1)
                            {
                                if (value.Length > 0)
                                    value += " ";
                                value += ("(" + ReferenceHelpers.ColumnString(itemColumnTop.Column + i) + ")");
                            }
                            Headers.Add(value);
                        }
                    }
                    else
                    {
                        for (var i = 0; i < itemCount; i++)
                        {
                            // Example: a range starting in column C with three columns gives
                            // "Column C", "Column D", "Column E".
                            var value = "Column " + ReferenceHelpers.ColumnString(itemColumnTop.Column + i);
                            Headers.Add(value);
                        }
                    }
                }
            }

            /// <summary>
            /// Gives fields the headers in order. With three fields and two headers, fields 0 and 1
            /// get Headers[0] and Headers[1] and field 2 keeps its previous header; with no
            /// headers, nothing changes.
            /// </summary>
            private void GetDefaultHeaders()
            {
                if (Headers.Count > 0)
                {
                    var colCount = 0;
                    foreach (var field in RepeatFields)
                    {
                        field.DefaultItemHeader = Headers[colCount];
                        colCount++;
                        if (colCount >= Headers.Count)
                            break;
                    }
                }
            }

            public string DefaultHeader { get; private set; }
        }

        /// <summary>
        /// One selectable column of a RepeatItem; DefaultItemHeader names the chosen column, and
        /// AppendTemplateFieldsFormula finds its position in ItemHeaders.
        /// </summary>
        internal class RepeatField : PropertyChangedNotifier
        {
            public RepeatField(RepeatItem item)
            {
                this.item = item;
            }
            public string RepeatFieldName { get; set; }
            private string _DefaultItemHeader;
            public string DefaultItemHeader
            {
                get { return _DefaultItemHeader; }
                set
                {
                    _DefaultItemHeader = value;
                    RaisePropertyChanged("DefaultItemHeader");
                }
            }
            private RepeatItem item;

            /// <summary>
            /// Returns the owning item's own Headers collection, so it shows each recalculation of
            /// the item's headers.
            /// </summary>
            public ObservableCollection<string> ItemHeaders
            {
                get { return item.Headers; }
            }
        }

    } // class XmlTemplateBase : FunctionContextBase
} // namespace PrilaNex.net
