/*
 * Backs a dialog that builds a `MarkdownToHtml.SK` worksheet formula from markdown text and an
 * optional list of name/value substitutions, and shows a live HTML preview of the result. Either
 * load path calls `Initialize` first. Assigning `NamesRange` or `ValuesRange` rebuilds
 * `Substitutions` through `UpdateRanges`, and most edits end in `UpdatePreview`, which renders
 * through `DataFunctions.MarkdownToHtml` into the window's browser. On accept, `AcceptActual` asks
 * for a blank range whenever inputs still need cells, and
 * `AllocateMarkdown`/`AllocateSubstitutions` assign those cells. `OnAccept` then writes labels,
 * markdown and substitutions. The size methods (`GetMarkdownSize`, `GetSubstitutionsSize`) must
 * stay in step with the allocate methods, because both describe the same layout.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Dynamic;
using System.Linq;
using System.Text;
using System.Windows;
using Excel = Microsoft.Office.Interop.Excel;
using Markdig.Syntax;
using Markdig;
using PrilaNex.AppModel;

namespace PrilaNex.net
{
  class MarkdownToHtmlContext : FunctionContextBase
  {
    /// <summary>
    /// One row of the substitution table. Changing `Name` or `Value` re-renders the parent's
    /// preview; changing the read-only or selection flags does not.
    /// </summary>
    public class Substitution : PropertyChangedNotifier
    {
      MarkdownToHtmlContext parent;
      string _Name;
      bool _IsNameReadOnly;
      RefEditValue _Value;
      bool _IsValueReadOnly;
      bool _IsSelected;

      public Substitution(MarkdownToHtmlContext parent)
      {
        this.parent = parent;
        // Starts with an empty value so the preview and formula code can read
        // `Value.EvaluatedValue` without a null check.
        _Value = RefEditValue.Empty(parent);
        DeleteCommand = new DelegateCommand(OnDeleteCommandExecuted);
      }

      public string Name
      {
        get { return _Name; }
        set
        {
          _Name = value;
          parent.UpdatePreview();
          RaisePropertyChanged(nameof(Name));
        }
      }

      public bool IsNameReadOnly
      {
        get { return _IsNameReadOnly; }
        set 
        { 
          _IsNameReadOnly = value;
          RaisePropertyChanged(nameof(IsNameReadOnly));
        }
      }

      public RefEditValue Value
      {
        get { return _Value; }
        set
        {
          _Value = value;
          parent.UpdatePreview();
          RaisePropertyChanged(nameof(Value));
        }
      }

      public bool IsValueReadOnly
      {
        get { return _IsValueReadOnly; }
        set 
        { 
          _IsValueReadOnly = value;
          RaisePropertyChanged(nameof(IsValueReadOnly));
        }
      }

      public bool IsSelected
      {
        get { return _IsSelected; }
        set { _IsSelected = value; RaisePropertyChanged(nameof(IsSelected)); }
      }

      public DelegateCommand DeleteCommand { get; private set; }
      /// <summary>
      /// Removes this row from the parent and re-renders, so the preview no longer applies the
      /// deleted substitution.
      /// </summary>
      void OnDeleteCommandExecuted(DelegateCommand command)
      {
        parent.Substitutions.Remove(this);
        parent.UpdatePreview();
      }
    }

    public ObservableCollection<Substitution> Substitutions { get; } = new ObservableCollection<Substitution>();

    public MarkdownToHtmlContext(Excel.Range selection, IntPtr formulaNodePtr, bool minimalContext = false)
      : base(selection, formulaNodePtr, minimalContext, null)
    {
    }

    /// <summary>
    /// The result is a single HTML string, so the formula is never entered as an array.
    /// </summary>
    public override bool IsArrayFormula()
    {
      return false;
    }

    /// <summary>
    /// Shared by both load paths: resets the three reference values to empty and creates the
    /// commands, so later code can dereference them even when no formula exists.
    /// </summary>
    void Initialize()
    {
      _MarkdownCell = RefEditValue.Empty(this);
      _NamesRange = RefEditValue.Empty(this);
      _ValuesRange = RefEditValue.Empty(this);

      ClearRangesCommand = new DelegateCommand(OnClearRangesCommandExecuted);
      AddSubstitutionCommand = new DelegateCommand(OnAddSubstitutionCommandExecuted);
      DeleteAllSubstitutionsCommand = new DelegateCommand(OnDeleteAllSubstitutionsCommandExecuted);
      DeleteSelSubstitutionsCommand = new DelegateCommand(OnDeleteSelSubstitutionsCommandExecuted);
      ExtractSubstitutionsCommand = new DelegateCommand(OnExtractSubstitutionsCommandExecuted);
    }

    protected override void LoadFromSelection(Excel.Range selection)
    {
      Initialize();
    }

    protected override void LoadExistingFormula(LoadFormulaHelper loader)
    {
      Initialize();
      // Argument 0 is the markdown text. `_MarkdownCell` receives the reference it came from, or
      // null when there is none.
      _Markdown = loader.GetScalarArgumentValue(0, out _MarkdownCell, typeof(string), false) as string;
      if (_MarkdownCell == null)
        _MarkdownCell = RefEditValue.Empty(this);
      // A markdown cell computed by a formula is locked, so `OnAccept` will not overwrite it with
      // literal text.
      IsMarkdownReadOnly = (_MarkdownCell.EvaluatedValue as Excel.Range)?.Has_Formula() ?? false;
      // Arguments 1 and 2 are the names and values. These are assigned to the fields directly, so
      // `UpdateRanges` has to be called explicitly afterwards to build the rows.
      loader.GetRangeArgument(1, out _NamesRange);
      loader.GetRangeArgument(2, out _ValuesRange);

      UpdateRanges();
    }

    public override void OnLoaded(object sender, RoutedEventArgs e)
    {
      base.OnLoaded(sender, e);
      // `UpdatePreview` returns early until a window exists, so the first render happens here,
      // once loading has finished.
      UpdatePreview();
    }

    RefEditValue _MarkdownCell;
    public RefEditValue MarkdownCell
    {
      get { return _MarkdownCell; }
      // Picking a cell pulls its current text into `Markdown`, which also re-renders, and locks
      // editing when the cell holds a formula.
      set
      {
        _MarkdownCell = value;
        if (_MarkdownCell != null)
        {
          Excel.Range range = _MarkdownCell.EvaluatedValue as Excel.Range;
          if (range != null)
          {
            Markdown = CellValueFormatter.CellValueToStr(range.Value2);
            IsMarkdownReadOnly = range.Has_Formula();
            RaisePropertyChanged(nameof(IsMarkdownReadOnly));
          }
        }
        RaisePropertyChanged(nameof(MarkdownCell));
      }
    }

    string _Markdown = "";
    public string Markdown
    {
      get { return _Markdown; }
      set 
      { 
        _Markdown = value;
        UpdatePreview();
        RaisePropertyChanged(nameof(Markdown));
      }
    }

    /// <summary>
    /// Packs every substitution into two one-column arrays (names and values as text) and calls the
    /// native renderer with the markdown. The resulting HTML goes to the window's browser.
    /// </summary>
    void UpdatePreview()
    {
      // Skipped while `UpdateRanges` rewrites many rows, so the preview is rendered once at the
      // end instead of once per property change.
      if (ignore)
        return;

      MarkdownToHtmlWindow window = GetWindow() as MarkdownToHtmlWindow;
      if (window == null) 
        return;

      string html;
      // With no substitutions, empty values are passed in place of zero-row arrays.
      using (ExpressionValue argumentNames = Substitutions.Count > 0 ? new ExpressionValue(Substitutions.Count, 1) : new ExpressionValue())
      using (ExpressionValue argumentValues = Substitutions.Count > 0 ? new ExpressionValue(Substitutions.Count, 1) : new ExpressionValue())
      using (ExpressionValue result = new ExpressionValue())
      {
        for (int index = 0; index < Substitutions.Count; ++index)
        {
          argumentNames.SetArrayCellValue(index, 0, Substitutions[index].Name);
          object value = Substitutions[index].Value.EvaluatedValue;
          Excel.Range range = value as Excel.Range;
          // A value that refers to a range contributes that range's cell contents, not the
          // reference itself.
          if (range != null)
            value = range.Value2;
          argumentValues.SetArrayCellValue(index, 0, CellValueFormatter.CellValueToStr(value));
        }

        DataFunctions.MarkdownToHtml(IntPtr.Zero, Markdown ?? "", argumentNames.Address, argumentValues.Address, result.Address);
        result.Update();
        html = result.ScalarValue as string ?? "";
        // An empty result still produces a document, so the browser always navigates to something.
        if (string.IsNullOrEmpty(html))
          html = "<div></div>";
      }

      window.browser.NavigateToString(html);
    }

    /// <summary>
    /// Set from the markdown cell's formula state. It decides whether `OnAccept` writes the
    /// markdown back.
    /// </summary>
    public bool IsMarkdownReadOnly { get; private set; }


    RefEditValue _NamesRange;
    public RefEditValue NamesRange
    {
      get { return _NamesRange; }
      set 
      { 
        _NamesRange = value; 
        UpdateRanges();
        RaisePropertyChanged(nameof(ShowSubstitutionButtons));
        RaisePropertyChanged(nameof(NamesRange));
      }
    }

    RefEditValue _ValuesRange;
    public RefEditValue ValuesRange
    {
      get { return _ValuesRange; }
      set
      {
        _ValuesRange = value;
        UpdateRanges();
        RaisePropertyChanged(nameof(ShowSubstitutionButtons));
        RaisePropertyChanged(nameof(ValuesRange));
      }
    }

    /// <summary>
    /// Suppresses `UpdatePreview` while `UpdateRanges` is running.
    /// </summary>
    bool ignore;
    /// <summary>
    /// Rebuilds `Substitutions` in place so that it has as many rows as the longer of the names and
    /// values lists. Extra rows are trimmed from the end, existing rows are reused and missing ones
    /// are appended. For example, 3 names and 2 values give 3 rows, and the third row gets an
    /// empty, read-only value.
    /// </summary>
    void UpdateRanges()
    {
      ignore = true;

      var names = GetNames(NamesRange);
      var values = GetValues(ValuesRange);
      int count = Math.Max(names.Count, values.Count);

      while (Substitutions.Count > count)
        Substitutions.RemoveAt(Substitutions.Count - 1);

      for (int i = 0; i < count; ++i)
      {
        Substitution substitution;
        if (Substitutions.Count == i)
        {
          substitution = new Substitution(this);
          Substitutions.Add(substitution);
        }
        else
        {
          substitution = Substitutions[i];
        }
        if (i < names.Count)
        {
          substitution.Name = names[i].Item1;
          substitution.IsNameReadOnly = names[i].Item2;
        }
        else
        {
          // A row with no name source gets an empty, locked name, because nothing would receive an
          // edit to it.
          substitution.Name = "";
          substitution.IsNameReadOnly = true;
        }
        if (i < values.Count)
        {
          substitution.Value = values[i].Item1;
          substitution.IsValueReadOnly = values[i].Item2;
        }
        else
        {
          substitution.Value = RefEditValue.Empty(this);
          substitution.IsValueReadOnly = true;
        }
      }

      ignore = false;
      UpdatePreview();
    }

    /// <summary>
    /// Returns each name paired with a read-only flag. For a non-range reference, the formula text
    /// is read as an array constant such as `{"a","b"}`: it is split on commas, the outer quotes
    /// are removed and doubled quotes are collapsed, and every entry stays editable. For a range,
    /// cells are read row by row.
    /// </summary>
    List<(string, bool)> GetNames(RefEditValue refEditValue)
    {
      var result = new List<(string, bool)>();

      Excel.Range range = refEditValue.EvaluatedValue as Excel.Range;
      if (range == null)
      {
        string arrayText = refEditValue.FormulaText.RemovePrefix("{").RemoveSuffix("}");
        if (!string.IsNullOrEmpty(arrayText))
          result = arrayText.SplitCSV(',').Select(p => (p.RemovePrefix("\"").RemoveSuffix("\"").Replace("\"\"", "\""), false)).ToList();
      }
      else if (!refEditValue.IsNull)
      {
        Excel.Range startCell = range.Resize[1, 1];
        for (int row = 0; row < range.Rows.Count; ++row)
        {
          for (int column = 0; column < range.Columns.Count; ++column)
          {
            Excel.Range cell = startCell.Offset[row, column];
            object value = cell.Value2;
            // #N/A and empty error codes become blank names instead of error text.
            if (value is int && ((int)value == ErrorType.NA.ToErrorCode() || (int)value == ErrorType.Empty.ToErrorCode()))
              value = string.Empty;
            string substitution = CellValueFormatter.CellValueToStr(value);
            // A name computed by a cell formula is read-only, so `OnAccept` leaves that cell
            // alone.
            result.Add((substitution, cell.Has_Formula()));
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Like `GetNames`, but each value is kept as a reference or formula so that it can be
    /// evaluated for the preview and written back later. Array-constant entries are parsed as
    /// formula text.
    /// </summary>
    List<(RefEditValue, bool)> GetValues(RefEditValue refEditValue)
    {
      var result = new List<(RefEditValue, bool)>();

      Excel.Range range = refEditValue.EvaluatedValue as Excel.Range;
      if (range == null)
      {
        string arrayText = refEditValue.FormulaText.RemovePrefix("{").RemoveSuffix("}");
        if (!string.IsNullOrEmpty(arrayText))
          result = arrayText.SplitCSV(',').Select(p => (RefEditValue.FromFormulaText(p, this), false)).ToList();
      }
      else if (!refEditValue.IsNull)
      {
        Excel.Range startCell = range.Resize[1, 1];
        // The source range's sheet stays active while its cells are read, and `ReferenceCell`'s
        // sheet is re-activated afterwards.
        startCell.Worksheet.Activate();
        for (int row = 0; row < range.Rows.Count; ++row)
        {
          for (int column = 0; column < range.Columns.Count; ++column)
          {
            Excel.Range cell = startCell.Offset[row, column];
            bool hasFormula = cell.Has_Formula();
            bool isArray = cell.Has_Array();
            // A plain formula cell becomes its formula without the leading "=" and stays editable.
            // For example, a cell containing `=A1*2` gives the value formula `A1*2`.
            if (hasFormula && !isArray)
            {
              string substitution = (cell.Formula as string).Substring(1);
              result.Add((RefEditValue.FromFormulaText(substitution, this), false));
            }
            else
            {
              object value = cell.Value2;
              if (value is int && ((int)value == ErrorType.NA.ToErrorCode() || (int)value == ErrorType.Empty.ToErrorCode()))
                value = string.Empty;
              // Any other cell becomes a quoted string literal of its displayed value. Cells that
              // belong to an array formula are read-only.
              string substitution = StringUtils.AsQuoted(CellValueFormatter.CellValueToStr(value));
              result.Add((RefEditValue.FromFormulaText(substitution, this), isArray));
            }
          }
        }
        ReferenceCell.Worksheet.Activate();
      }

      return result;
    }

    /// <summary>
    /// True when neither the names nor the values refer to a worksheet range. In that case the rows
    /// are edited in the dialog and may later be written to newly allocated cells.
    /// </summary>
    public bool ShowSubstitutionButtons
    {
      get { return !(NamesRange.EvaluatedValue is Excel.Range) && !(ValuesRange.EvaluatedValue is Excel.Range); }
    }

    public DelegateCommand ClearRangesCommand { get; private set; }
    void OnClearRangesCommandExecuted(DelegateCommand command)
    {
      // Names are cleared through the field first, so the single `ValuesRange` setter call runs
      // `UpdateRanges` with both references already empty. The change notification for names is
      // then raised by hand.
      _NamesRange = RefEditValue.Empty(this);
      ValuesRange = RefEditValue.Empty(this);
      RaisePropertyChanged(nameof(NamesRange));
    }

    public DelegateCommand AddSubstitutionCommand { get; private set; }
    void OnAddSubstitutionCommandExecuted(DelegateCommand command)
    {
      Substitutions.Add(new Substitution(this));
      UpdatePreview();
    }

    public DelegateCommand DeleteAllSubstitutionsCommand { get; private set; }
    void OnDeleteAllSubstitutionsCommandExecuted(DelegateCommand command)
    {
      Substitutions.Clear();
      UpdatePreview();
    }

    public DelegateCommand DeleteSelSubstitutionsCommand { get; private set; }
    void OnDeleteSelSubstitutionsCommandExecuted(DelegateCommand command)
    {
      Substitutions.RemoveWhere(s => s.IsSelected);
      UpdatePreview();
    }

    public DelegateCommand ExtractSubstitutionsCommand { get; private set; }
    /// <summary>
    /// Parses the markdown with the renderer's pipeline and collects the name of every substituted
    /// block or inline node. It then appends a row for each name not already present; `Except` also
    /// removes duplicate names. Setting `Name` in the initializer triggers a preview refresh.
    /// </summary>
    void OnExtractSubstitutionsCommandExecuted(DelegateCommand command)
    {
      var substitutions = new List<string>();

      var document = Markdig.Markdown.Parse(Markdown, DataFunctions.mdPipeline);
      foreach (var node in document.Descendants())
      {
        var block = node as DataFunctions.SubstitutedBlock;
        if (block != null)
          substitutions.Add(block.Name);
        else
        {
          var inline = node as DataFunctions.SubstitutedInline;
          if (inline != null)
            substitutions.Add(inline.Name);
        }
      }

      foreach (var name in substitutions.Except(Substitutions.Select(s => s.Name)).ToList())
        Substitutions.Add(new Substitution(this) { Name = name });
    }

    /// <summary>
    /// Builds `=MarkdownToHtml.SK(markdown[,names,values])`. The names and values arguments are
    /// added only when the names reference has text.
    /// </summary>
    public override void UpdateFormula()
    {
      var sb = new StringBuilder();
      sb.Append("=MarkdownToHtml.SK(");
      sb.Append(MarkdownCell.FormulaText);
      if (!string.IsNullOrEmpty(NamesRange.FormulaText))
      {
        sb.Append(",");
        sb.Append(NamesRange.FormulaText);
        sb.Append(",");
        sb.Append(ValuesRange.FormulaText);
      }
      sb.Append(")");
      FormulaText = sb.ToString();
    }

    protected override string Validate()
    {
      // When either reference is a worksheet range, both must be ranges with matching row and
      // column counts. This keeps the row-by-row index mapping in `OnAccept` aligned between the
      // names and the values.
      if (!ShowSubstitutionButtons)
      {
        Excel.Range names = NamesRange.EvaluatedValue as Excel.Range;
        if (names == null)
          return "Please select a range for substitution names or clear the substitution ranges";
        Excel.Range values = ValuesRange.EvaluatedValue as Excel.Range;
        if (values == null)
          return "Please select a range for substitution values or clear the substitution ranges";
        if (names.Rows.Count != values.Rows.Count || names.Columns.Count != values.Columns.Count)
          return "The ranges for names and values must be of the same size";
      }

      return base.Validate();
    }

    /// <summary>
    /// Lays out any new inputs starting at the chosen cell, then moves the target down so that the
    /// formula lands below them.
    /// </summary>
    protected override string OnTargetCellSelected(ref Excel.Range range)
    {
      Excel.Range startCell = range.Resize[1, 1];

      int rowOffset = 0;
      AllocateMarkdown(startCell, ref rowOffset);
      AllocateSubstitutions(startCell, ref rowOffset);

      range = startCell.Offset[rowOffset, 0];
      return null;
    }

    /// <summary>
    /// Without a markdown source, the text goes in the cell to the right of the start, beside a
    /// label. This uses two rows: the markdown row and a blank spacer.
    /// </summary>
    void AllocateMarkdown(Excel.Range startCell, ref int rowOffset)
    {
      if (_MarkdownCell.IsBlank)
      {
        writeMarkdown = true;
        _MarkdownCell = RefEditValue.FromRange(startCell.Offset[0, 1], this, isAbsolute: true);
        rowOffset += 2;
      }
    }

    /// <summary>
    /// Places a header row, then one row per substitution, with names in the first column and
    /// values in the second, followed by a blank row. For example, with the markdown allocated
    /// (`rowOffset` is 2) and 3 rows, names fill rows 3–5 and the offset becomes 7, which is where
    /// the formula goes.
    /// </summary>
    void AllocateSubstitutions(Excel.Range startCell, ref int rowOffset)
    {
      if (ShowSubstitutionButtons && Substitutions.Count > 0)
      {
        writeSubstitutionRanges = true;
        Excel.Range namesRange = startCell.Resize[Substitutions.Count, 1];
        _NamesRange = RefEditValue.FromRange(namesRange.Offset[rowOffset + 1, 0], this, isAbsolute: true);
        _ValuesRange = RefEditValue.FromRange(namesRange.Offset[rowOffset + 1, 1], this, isAbsolute: true);
        rowOffset += Substitutions.Count + 2;
      }
    }

    /// <summary>
    /// The full footprint, including the formula cell. With blank markdown and 3 dialog
    /// substitutions, this gives a height of 1+2+5=8 and a width of 2, matching the allocate
    /// layout.
    /// </summary>
    protected override void GetResultSize(out int height, out int width)
    {
      height = 1;
      width = 1;

      GetMarkdownSize(ref height, ref width);
      GetSubstitutionsSize(ref height, ref width);
    }

    void GetMarkdownSize(ref int height, ref int width)
    {
      if (_MarkdownCell.IsBlank)
      {
        height += 2;
        width = 2;
      }
    }

    void GetSubstitutionsSize(ref int height, ref int width)
    {
      if (ShowSubstitutionButtons && Substitutions.Count > 0)
      {
        height += Substitutions.Count + 2;
        width = 2;
      }
    }

    bool writeMarkdown;
    bool writeSubstitutionRanges;
    /// <summary>
    /// Writes only what the dialog owns. A locked markdown cell is skipped. Labels go in the cell
    /// to the left of the markdown, or above the substitutions, only when those cells were newly
    /// allocated and the label would not fall off the sheet edge.
    /// </summary>
    protected override void OnAccept()
    {
      Excel.Range range = _MarkdownCell.EvaluatedValue as Excel.Range;
      if (range != null && !IsMarkdownReadOnly)
      {
        range = range.Resize[1, 1];
        if (range.Column != 1 && writeMarkdown)
        {
          range.Offset[0, -1].Value2 = "Markdown";
          SetCellStyle(range.Offset[0, -1].Resize[1, 1], LabelStyle);
        }
        range.SetCellValue(Markdown);
        SetCellStyle(range, ValueStyle);
      }
      range = _NamesRange.EvaluatedValue as Excel.Range;
      if (range != null)
      {
        Excel.Range startCell = range.Resize[1, 1];
        if (range.Row != 1 && writeSubstitutionRanges)
        {
          startCell.Offset[-1, 0].Value2 = "Name";
          SetCellStyle(startCell.Offset[-1, 0], LabelStyle);
        }

        for (int index = 0; index < Substitutions.Count; ++index)
        {
          if (!Substitutions[index].IsNameReadOnly)
            startCell.Offset[index / range.Columns.Count, index % range.Columns.Count].SetCellValue(Substitutions[index].Name);
        }
        if (writeSubstitutionRanges)
          SetCellStyle(range, ValueStyle);
      }
      range = _ValuesRange.EvaluatedValue as Excel.Range;
      if (range != null)
      {
        Excel.Range startCell = range.Resize[1, 1];
        if (range.Row != 1 && writeSubstitutionRanges)
        {
          startCell.Offset[-1, 0].Value2 = "Value";
          SetCellStyle(startCell.Offset[-1, 0], LabelStyle);
        }

        for (int index = 0; index < Substitutions.Count; ++index)
        {
          if (!Substitutions[index].IsValueReadOnly)
          {
            string formula = Substitutions[index].Value.FormulaTextOrQuotedString();
            object value = Substitutions[index].Value.EvaluatedValue;
            // A value whose formula text equals its own evaluated text is a plain literal, so it
            // is stored as a value. Anything else, including range references, is stored as a
            // formula.
            if (!(value is Excel.Range) && formula == CellValueFormatter.CellValueToStr(value))
              startCell.Offset[index / range.Columns.Count, index % range.Columns.Count].SetCellValue(formula);
            else
              startCell.Offset[index / range.Columns.Count, index % range.Columns.Count].Formula = "=" + formula;
          }
        }
        if (writeSubstitutionRanges)
          SetCellStyle(range, ValueStyle);
      }
    }

    /// <summary>
    /// Starting at -1 removes the formula cell and the trailing spacer from the footprint, so the
    /// prompt asks only for the input area. A width of 0 means nothing needs new cells, and
    /// acceptance proceeds directly.
    /// </summary>
    protected override void AcceptActual()
    {
      int height = -1;
      int width = 0;
      GetMarkdownSize(ref height, ref width);
      GetSubstitutionsSize(ref height, ref width);

      if (width > 0)
      {
        RefEdit.SelectDataRange(
          () => RefEditValue.Empty(this),
          new RefEditWindow.Context("Select a blank range where newly added inputs will be written", null, RefEditMode.RawRange, height, width, false),
          RefEdit.RequiredRange,
          OnInputsRangeSelected);
        return;
      }

      base.AcceptActual();
    }

    /// <summary>
    /// A cancelled selection returns null and aborts acceptance. Otherwise the inputs are allocated
    /// at the chosen range before the base acceptance runs.
    /// </summary>
    void OnInputsRangeSelected(RefEditValue selection, bool hasHeaders)
    {
      if (selection == null)
        return;

      Excel.Range startCell = (selection.EvaluatedValue as Excel.Range).Resize[1, 1];

      int rowOffset = 0;
      AllocateMarkdown(startCell, ref rowOffset);
      AllocateSubstitutions(startCell, ref rowOffset);

      base.AcceptActual();
    }
  }
}
