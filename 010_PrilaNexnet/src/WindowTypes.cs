using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;

namespace PrilaNex.net
{
    /// <summary>
    /// A running operation shown by LongOperationWindow: Token is cancelled by the window's
    /// Cancel button; disposing it ends the operation and closes the window.
    /// </summary>
    internal interface ILongOperation : IDisposable
    {
        CancellationToken Token { get; }
    }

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
    /// The cells of a reference text, with the active cell that relative references are read
    /// from; RefBox folds them into their bounding box.
    /// </summary>
    internal class ListRefCells
    {
        public ListRefCells(RefCell cell)
        {
            ActiveCell = cell.ActiveCell;
            Cells = new List<RefCell> { cell };
        }

        public Microsoft.Office.Interop.Excel.Range ActiveCell { get; private set; }
        public List<RefCell> Cells { get; private set; }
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
