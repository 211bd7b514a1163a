using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Documents;
using System.Windows.Input;
using Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
    /// <summary>
    /// One node of a formula in the formula explorer: the engine's parsed node (its text, type,
    /// value after a calculation) and the node's arguments as children. Its text is shown in a
    /// FormulaEditBox as a FlowDocument, one Run per cell reference and one per text between
    /// them. The caret indexes are character offsets in Formula; the reference editing commands
    /// work on the reference run under the caret through an EditableRangeReference and rewrite
    /// that run, which also rewrites the same text in the parent nodes.
    /// </summary>
    internal class FormulaNode : PropertyChangedNotifier
    {
        readonly List<Run> runs = new List<Run>();
        bool childrenLoaded;
        bool _IsExpanded;
        string _Formula;
        NodeResultValues _Results;

        public FormulaNode(FormulaExplorerContext context, FormulaNode parent, IntPtr nodePtr, int index, int depth)
        {
            Context = context;
            Parent = parent;
            NodePtr = nodePtr;
            Index = index;
            Depth = depth;
            string formula = WindowContext.Handler._formulaNodeFormula(nodePtr) ?? string.Empty;
            _Formula = formula.StartsWith("=") ? formula.Substring(1) : formula;
            Document = new FlowDocument();
            BuildDocument();
        }

        public FormulaExplorerContext Context { get; private set; }
        public FormulaNode Parent { get; private set; }
        public IntPtr NodePtr { get; private set; }
        /// <summary>The argument position in the parent.</summary>
        public int Index { get; private set; }
        public int Depth { get; private set; }

        public FormulaNodeType NodeType => WindowContext.Handler._formulaNodeType(NodePtr);

        /// <summary>The node's text, without the leading '='.</summary>
        public string Formula
        {
            get { return _Formula; }
            private set { _Formula = value; RaisePropertyChanged(nameof(Formula)); }
        }

        public ObservableCollection<FormulaNode> Children { get; } = new ObservableCollection<FormulaNode>();

        public bool IsExpanded
        {
            get { return _IsExpanded; }
            set
            {
                _IsExpanded = value;
                if (value) LoadChildren();
                RaisePropertyChanged(nameof(IsExpanded));
            }
        }

        /// <summary>Expands this node and every node above it.</summary>
        public void EnsureExpanded()
        {
            Parent?.EnsureExpanded();
            if (!IsExpanded) IsExpanded = true;
        }

        void LoadChildren()
        {
            if (childrenLoaded) return;
            childrenLoaded = true;
            int count = WindowContext.Handler._formulaNodeChildrenCount(NodePtr);
            var pointers = new IntPtr[count];
            if (count > 0)
                WindowContext.Handler._formulaNodeChildren(NodePtr, pointers);
            for (int i = 0; i < pointers.Length; i++)
                if (pointers[i] != IntPtr.Zero)
                    Children.Add(new FormulaNode(Context, this, pointers[i], i, Depth + 1));
        }

        #region Results

        public NodeResultValues Results
        {
            get { return _Results; }
            private set { _Results = value; RaisePropertyChanged(nameof(Results)); }
        }

        /// <summary>Shows the values the last calculation left on this node and the expanded ones below.</summary>
        public void UpdateResults()
        {
            Range reference = RangeOf(_Formula);
            bool isReference = reference != null && NodeType == FormulaNodeType.CellReference;
            var values = new ExpressionValue(WindowContext.Handler._formulaNodeValuePtr(NodePtr));
            Results = new NodeResultValues(this, isReference ? null : values, reference ?? Context.FormulaCell, isReference);
            foreach (var child in Children)
                child.UpdateResults();
        }

        public void ClearResults()
        {
            Results = null;
            foreach (var child in Children)
                child.ClearResults();
        }

        Range RangeOf(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            return RefEditValue.FromFormulaText(text, Context, true).EvaluatedValue as Range;
        }

        #endregion

        #region Document and caret

        public FlowDocument Document { get; private set; }

        /// <summary>Where the last edit put the caret, and the length of the text it wrote.</summary>
        public int StartCaretIndex { get; private set; }
        public int EndCaretIndex { get; private set; }
        public int Newstrlength { get; private set; }

        public RowColNormal Normalty { get; } = new RowColNormal();

        /// <summary>The reference runs the caret selection touches.</summary>
        public IEnumerable<Run> CaretRuns
        {
            get
            {
                int offset = 0;
                foreach (var run in runs)
                {
                    int end = offset + run.Text.Length;
                    if (IsReference(run) && end >= StartCaretIndex && offset <= Math.Max(StartCaretIndex, EndCaretIndex))
                        yield return run;
                    offset = end;
                }
            }
        }

        static bool IsReference(Run run) => run.Tag as string == "ref";

        void BuildDocument()
        {
            runs.Clear();
            var paragraph = new Paragraph();
            int pos = 0;
            foreach (Match match in ReferenceHelpers.GetValidRefs(_Formula))
            {
                // A reference with a sheet name starts at the name, not at the cell.
                int start = match.Index;
                if (start > 0 && _Formula[start - 1] == '!')
                    start -= ReferenceHelpers.SheetNameLengthFromEnd(_Formula, start - 1) + 1;
                if (start < pos) continue;
                if (start > pos)
                    runs.Add(new Run(_Formula.Substring(pos, start - pos)));
                runs.Add(new Run(_Formula.Substring(start, match.Index + match.Length - start)) { Tag = "ref", FontWeight = System.Windows.FontWeights.Bold });
                pos = match.Index + match.Length;
            }
            if (pos < _Formula.Length)
                runs.Add(new Run(_Formula.Substring(pos)));
            paragraph.Inlines.AddRange(runs);
            Document.Blocks.Clear();
            Document.Blocks.Add(paragraph);
        }

        int OffsetOf(TextPointer pointer)
        {
            int offset = 0;
            foreach (var run in runs)
            {
                if (pointer.CompareTo(run.ContentStart) >= 0 && pointer.CompareTo(run.ContentEnd) <= 0)
                    return offset + run.ContentStart.GetOffsetToPosition(pointer);
                offset += run.Text.Length;
            }
            return pointer.CompareTo(Document.ContentStart) <= 0 ? 0 : offset;
        }

        /// <summary>The document position of a character offset; forward picks the next run at a run boundary.</summary>
        public TextPointer GetCaretPosition(int index, bool forward)
        {
            int offset = 0;
            for (int i = 0; i < runs.Count; i++)
            {
                int end = offset + runs[i].Text.Length;
                if (index < end || index == end && !(forward && i + 1 < runs.Count))
                    return runs[i].ContentStart.GetPositionAtOffset(index - offset);
                offset = end;
            }
            return Document.ContentEnd;
        }

        public void ChangeCaretPosition(TextPointer start, TextPointer end)
        {
            StartCaretIndex = OffsetOf(start);
            EndCaretIndex = OffsetOf(end);
        }

        /// <summary>
        /// The user typed in the box: the text becomes the node's formula. False leaves the
        /// caret where the box put it.
        /// </summary>
        public bool OnDocumentChanged(TextPointer caret)
        {
            string text = new TextRange(Document.ContentStart, Document.ContentEnd).Text.TrimEnd('\r', '\n');
            if (text == _Formula) return false;
            int caretIndex = new TextRange(Document.ContentStart, caret).Text.Length;
            SetText(text);
            StartCaretIndex = EndCaretIndex = caretIndex;
            Newstrlength = 0;
            return true;
        }

        void SetText(string text)
        {
            string old = _Formula;
            Formula = text;
            BuildDocument();
            Parent?.ReplaceChildText(this, old, text);
        }

        void ReplaceChildText(FormulaNode child, string oldText, string newText)
        {
            int at = _Formula.IndexOf(oldText, StringComparison.Ordinal);
            if (at < 0) return;
            SetText(_Formula.Substring(0, at) + newText + _Formula.Substring(at + oldText.Length));
        }

        /// <summary>True when the caret is inside a "..." literal.</summary>
        public bool InsideStringEntry(TextSelection selection)
        {
            int caret = OffsetOf(selection.Start);
            int quotes = _Formula.Take(Math.Min(caret, _Formula.Length)).Count(c => c == '"');
            return quotes % 2 == 1;
        }

        /// <summary>Selects the whole runs the selection touches.</summary>
        public void SelectCommonInlines(TextPointer start, TextPointer end)
        {
            ChangeCaretPosition(start, end);
            int offset = 0;
            foreach (var run in runs)
            {
                int runEnd = offset + run.Text.Length;
                if (runEnd > StartCaretIndex && offset <= EndCaretIndex)
                {
                    StartCaretIndex = Math.Min(StartCaretIndex, offset);
                    EndCaretIndex = Math.Max(EndCaretIndex, runEnd);
                }
                offset = runEnd;
            }
        }

        #endregion

        #region Navigation

        /// <summary>
        /// The child argument whose text holds the selection: with select, its text is selected
        /// in this document; otherwise null is returned when there is one and resNode is it.
        /// </summary>
        public TextRange ExpandSelectedRegion(TextPointer start, TextPointer end, bool select, out FormulaNode resNode)
        {
            ChangeCaretPosition(start, end);
            LoadChildren();
            resNode = null;
            int searchFrom = 0;
            foreach (var child in Children)
            {
                int at = _Formula.IndexOf(child.Formula, searchFrom, StringComparison.Ordinal);
                if (at < 0) continue;
                searchFrom = at + child.Formula.Length;
                if (at <= StartCaretIndex && EndCaretIndex <= at + child.Formula.Length)
                {
                    resNode = child;
                    if (!select) return null;
                    return new TextRange(GetCaretPosition(at, true), GetCaretPosition(at + child.Formula.Length, false));
                }
            }
            return new TextRange(start, end);
        }

        /// <summary>This node's text in the parent's document.</summary>
        public TextRange GoUpSelection(TextPointer start, TextPointer end)
        {
            if (Parent == null) return null;
            int at = Parent._Formula.IndexOf(_Formula, StringComparison.Ordinal);
            if (at < 0) return null;
            return new TextRange(Parent.GetCaretPosition(at, true), Parent.GetCaretPosition(at + _Formula.Length, false));
        }

        /// <summary>Selects on the sheet the cells of the reference under the caret.</summary>
        public void GoToCell(TextPointer start, TextPointer end)
        {
            ChangeCaretPosition(start, end);
            var run = CaretRuns.FirstOrDefault();
            var range = run != null ? RangeOf(run.Text) : null;
            if (range == null) return;
            range.Worksheet.Select();
            range.Select();
        }

        #endregion

        #region Reference editing

        /// <summary>Highlights on the sheet the reference under the selection; false when there is none.</summary>
        public bool HiglightRef(TextPointer start, TextPointer end, bool tryCenter)
        {
            ChangeCaretPosition(start, end);
            var run = CaretRuns.FirstOrDefault();
            if (run == null) return false;
            var reference = new EditableRangeReference(Context.FormulaCell);
            reference.UpdateRef(run.Text);
            if (reference.IsError()) return false;
            StartCaretIndex = RunOffset(run);
            EndCaretIndex = StartCaretIndex + run.Text.Length;
            reference.UpdateHighlight(tryCenter);
            return true;
        }

        public void RemoveHighlights()
        {
            OverlayLayer.Current?._clearRanges();
        }

        int RunOffset(Run target)
        {
            int offset = 0;
            foreach (var run in runs)
            {
                if (run == target) return offset;
                offset += run.Text.Length;
            }
            return -1;
        }

        /// <summary>
        /// Applies an edit to the reference under the selection and writes the new reference into
        /// the text; false when there is no reference there or it did not change.
        /// </summary>
        bool EditReference(TextPointer start, TextPointer end, Action<EditableRangeReference> edit)
        {
            ChangeCaretPosition(start, end);
            var run = CaretRuns.FirstOrDefault();
            if (run == null) return false;
            var reference = new EditableRangeReference(Context.FormulaCell) { Normalty = Normalty };
            reference.UpdateRef(run.Text);
            edit(reference);
            string newText = reference.ToString();
            if (string.IsNullOrEmpty(newText) || newText == run.Text) return false;
            int at = RunOffset(run);
            SetText(_Formula.Substring(0, at) + newText + _Formula.Substring(at + run.Text.Length));
            StartCaretIndex = at;
            EndCaretIndex = at + newText.Length;
            Newstrlength = newText.Length;
            return true;
        }

        public bool MoveReferences(TextPointer start, TextPointer end, Key key) => EditReference(start, end, r => r.MoveReferences(key));
        public bool ResizeReferences(TextPointer start, TextPointer end, Key key) => EditReference(start, end, r => r.ResizeReferences(key));
        public bool ResizewithCtrl(TextPointer start, TextPointer end, Key key) => EditReference(start, end, r => r.ResizewithCtrl(key));
        public bool JumpReferenceswithCtrl(TextPointer start, TextPointer end, Key key) => EditReference(start, end, r => r.JumpReferenceswithCtrl(key));
        public bool MoveReferencesBetweenSheets(TextPointer start, TextPointer end, Key key) => EditReference(start, end, r => r.MoveReferencesBetweenSheets(key));
        public bool ResizeReferenceswithPage(TextPointer start, TextPointer end, Key key) => EditReference(start, end, r => r.ResizeReferenceswithPage(key));
        public bool MoveReferenceswithPage(TextPointer start, TextPointer end, Key key) => EditReference(start, end, r => r.MoveReferenceswithPage(key));
        public bool RefMovedtoFirstCol(TextPointer start, TextPointer end) => EditReference(start, end, r => r.RefMovedtoFirstCol());

        /// <summary>F4: turns the absolute flags of the reference under the caret ($A$1, A$1, $A1, A1).</summary>
        public bool RotateAbsFlags(TextPointer start, TextPointer end)
        {
            ChangeCaretPosition(start, end);
            var run = CaretRuns.FirstOrDefault();
            if (run == null) return false;
            var cells = new ListRefCells(Context.FormulaCell, run.Text);
            if (cells.IsError()) return false;
            for (int i = 0; i < cells.Cells.Count; i++)
            {
                RefCell cell = cells.Cells[i];
                cell.RotateAbsFlags();
                cells.Cells[i] = cell;
            }
            string newText = cells.ToString();
            int at = RunOffset(run);
            SetText(_Formula.Substring(0, at) + newText + _Formula.Substring(at + run.Text.Length));
            StartCaretIndex = at;
            EndCaretIndex = at + newText.Length;
            Newstrlength = newText.Length;
            return true;
        }

        /// <summary>Cells picked on the sheet are written at the caret as a reference.</summary>
        public void AddReferenceAfterCaret(TextSelection selection, Area area)
        {
            var reference = new EditableRangeReference(Context.FormulaCell);
            reference.AddReference(area);
            int at = OffsetOf(selection.Start);
            int to = OffsetOf(selection.End);
            string text = reference.ToString();
            SetText(_Formula.Substring(0, at) + text + _Formula.Substring(Math.Max(at, to)));
            StartCaretIndex = EndCaretIndex = at + text.Length;
            Newstrlength = 0;
        }

        #endregion
    }
}
