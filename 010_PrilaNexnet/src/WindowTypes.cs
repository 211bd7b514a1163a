using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;

namespace PrilaNex.net
{
    /// <summary>
    /// How the engine reads the references of a formula text it parses (_parseFormula's second
    /// argument).
    /// </summary>
    internal enum FormulaMode
    {
        A1 = 0,
        R1C1 = 1
    }

    /// <summary>
    /// How a file of an activity folder stood before the tree was shown: published with the
    /// activity, left out (ignore list), or new since.
    /// </summary>
    public enum ActivityFileOldStatus
    {
        New,
        Included,
        Excluded
    }

    /// <summary>
    /// The popup button of the values grid's column headers: ChildMouseChangedEvent tells it the
    /// mouse entered or left one of its child controls.
    /// </summary>
    internal class PopupButton : System.Windows.Controls.Primitives.ToggleButton
    {
        public static readonly System.Windows.RoutedEvent ChildMouseChangedEvent = System.Windows.EventManager.RegisterRoutedEvent(
            "ChildMouseChanged", System.Windows.RoutingStrategy.Bubble, typeof(System.Windows.RoutedEventHandler), typeof(PopupButton));
    }

    /// <summary>
    /// A part of a text (start index and length) that the user marked in the TextToColumns
    /// editor; SelectionID says which output column it belongs to.
    /// </summary>
    public class StringSegment
    {
        public StringSegment(int index, int count)
        {
            Index = index;
            Count = count;
        }

        public int Index { get; set; }
        public int Count { get; set; }
        public int SelectionID { get; set; }

        /// <summary>True when the character at index lies in this segment.</summary>
        public bool IsPart(int index)
        {
            return index >= Index && index < Index + Count;
        }
    }

    /// <summary>
    /// One cell text of the TextToColumns editor: the parts the user marked (InputSegments) and
    /// the parts the inferred pattern finds (OutputSegments).
    /// </summary>
    public class TextItem : PropertyChangedNotifier
    {
        public string Text { get; set; }
        public ObservableCollection<StringSegment> InputSegments { get; } = new ObservableCollection<StringSegment>();
        public ObservableCollection<StringSegment> OutputSegments { get; } = new ObservableCollection<StringSegment>();
    }

    /// <summary>
    /// The cell references of a reference text (such as "A1:B3" or "Sheet2!C1,D4"), each a
    /// RefCell read against the active cell, with the separators between them kept, so the
    /// keyboard (F2 mode) can move all of them together and write the text back.
    /// </summary>
    internal class ListRefCells
    {
        /// <summary>Text before each cell (a separator, or the leading text) and after the last.</summary>
        readonly List<string> separators = new List<string>();

        public ListRefCells(Microsoft.Office.Interop.Excel.Range activeCell, string references)
        {
            ActiveCell = activeCell;
            Cells = new List<RefCell>();
            if (string.IsNullOrEmpty(references))
                return;
            int start = 0;
            string separator = string.Empty;
            for (int i = 0; i <= references.Length; i++)
            {
                if (i < references.Length && references[i] != ',' && references[i] != ':')
                    continue;
                var cell = new RefCell(activeCell, references.Substring(start, i - start).Trim());
                // The second corner of "Sheet2!A1:B2" names no sheet: it is on the first's.
                if (separator == ":" && Cells.Count > 0 && references.Substring(start, i - start).IndexOf('!') < 0)
                {
                    cell.Sheet = Cells[Cells.Count - 1].Sheet;
                    cell.SheetNameExplicit = false;
                }
                Cells.Add(cell);
                separators.Add(separator);
                if (i < references.Length)
                    separator = references[i].ToString();
                start = i + 1;
            }
        }

        public ListRefCells(RefCell cell)
        {
            ActiveCell = cell.ActiveCell;
            Cells = new List<RefCell> { cell };
            separators.Add(string.Empty);
        }

        public Microsoft.Office.Interop.Excel.Range ActiveCell { get; private set; }
        public List<RefCell> Cells { get; private set; }

        public bool IsError()
        {
            return Cells.Count == 0 || Cells.Any(c => c.IsError());
        }

        /// <summary>
        /// Moves every cell by jump in the key's direction; false when one of them cannot move.
        /// </summary>
        public bool Move(System.Windows.Input.Key key, int jump)
        {
            bool moved = true;
            for (int i = 0; i < Cells.Count; i++)
            {
                RefCell cell = Cells[i];
                moved &= cell.Move(key, jump);
                Cells[i] = cell;
            }
            return moved;
        }

        /// <summary>
        /// Draws each reference (a cell, or a box between the corners joined by ':') on the
        /// overlay; the first replaces the earlier highlights.
        /// </summary>
        public void Highlight(bool tryCentre, System.Windows.Input.Key key)
        {
            int direction = key == System.Windows.Input.Key.Left || key == System.Windows.Input.Key.Right ? -1 : 1;
            bool replace = true;
            foreach (RefBox box in Boxes())
            {
                box.Highlight(tryCentre, direction, replace);
                replace = false;
            }
        }

        /// <summary>
        /// As Highlight, but only the last reference scrolls the sheet.
        /// </summary>
        public void FastHighlight(bool tryCentre, System.Windows.Input.Key key)
        {
            var boxes = Boxes().ToList();
            for (int i = 0; i < boxes.Count; i++)
            {
                if (i == 0)
                    OverlayLayer.Current?._clearRanges();
                if (i == boxes.Count - 1)
                    boxes[i].Highlight(tryCentre, key == System.Windows.Input.Key.Left || key == System.Windows.Input.Key.Right ? -1 : 1, false);
                else
                    boxes[i].HighlightScrollLess();
            }
        }

        IEnumerable<RefBox> Boxes()
        {
            for (int i = 0; i < Cells.Count; i++)
            {
                RefBox box = new RefBox(Cells[i]);
                if (i + 1 < Cells.Count && separators[i + 1] == ":")
                {
                    box.End = Cells[i + 1];
                    i++;
                }
                yield return box;
            }
        }

        public override string ToString()
        {
            var text = new System.Text.StringBuilder();
            for (int i = 0; i < Cells.Count; i++)
                text.Append(separators[i]).Append(Cells[i].ToString());
            return text.ToString();
        }
    }

    /// <summary>
    /// Orders items by a partial order: compare(x, y) &lt; 0 puts x before y, 0 means unrelated.
    /// Unrelated items keep their given order.
    /// </summary>
    internal static class TopologicalSorter
    {
        public static List<T> ToplogicalSort<T>(IEnumerable<T> items, IComparer<T> comparer)
        {
            var list = items.ToList();
            var result = new List<T>(list.Count);
            var placed = new bool[list.Count];
            while (result.Count < list.Count)
            {
                int next = -1;
                for (int i = 0; i < list.Count && next < 0; i++)
                {
                    if (placed[i]) continue;
                    bool free = true;
                    for (int j = 0; j < list.Count && free; j++)
                        if (!placed[j] && j != i && comparer.Compare(list[j], list[i]) < 0)
                            free = false;
                    if (free) next = i;
                }
                // A cycle leaves no free item: the first left is taken so every item is placed.
                if (next < 0)
                    next = Array.IndexOf(placed, false);
                placed[next] = true;
                result.Add(list[next]);
            }
            return result;
        }

    }
}
