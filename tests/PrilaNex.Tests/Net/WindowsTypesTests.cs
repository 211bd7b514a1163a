using System.Collections.Generic;
using PrilaNex.net;
using Xunit;

namespace PrilaNex.Tests.Net
{
    /// <summary>
    /// Window-side helpers that run without a window: the data-flow window's topological order of
    /// its vertices and the text-to-columns editor's marked text parts.
    /// </summary>
    public class WindowsTypesTests
    {
        /// <summary>Orders by "a before b" pairs; pairs not listed are unrelated.</summary>
        class PairsComparer : IComparer<string>
        {
            readonly HashSet<(string, string)> before;
            public PairsComparer(params (string, string)[] pairs) { before = new HashSet<(string, string)>(pairs); }
            public int Compare(string x, string y) => before.Contains((x, y)) ? -1 : before.Contains((y, x)) ? 1 : 0;
        }

        [Fact]
        public void TopologicalSortPutsEachItemAfterWhatMustComeFirstAndKeepsUnrelatedOrder()
        {
            // load -> clean -> report; "note" is unrelated to all.
            var items = new[] { "report", "note", "clean", "load" };
            var sorted = TopologicalSorter.ToplogicalSort(items, new PairsComparer(("load", "clean"), ("clean", "report"), ("load", "report")));
            Assert.Equal(new[] { "note", "load", "clean", "report" }, sorted);
        }

        [Fact]
        public void TopologicalSortPlacesEveryItemOfACycle()
        {
            var sorted = TopologicalSorter.ToplogicalSort(new[] { "a", "b", "c" }, new PairsComparer(("a", "b"), ("b", "c"), ("c", "a")));
            Assert.Equal(3, sorted.Count);
            Assert.Equal(new[] { "a", "b", "c" }, new SortedSet<string>(sorted));
        }

        [Fact]
        public void SegmentHoldsTheCharactersFromItsIndexForItsCount()
        {
            var segment = new StringSegment(3, 2);
            Assert.False(segment.IsPart(2));
            Assert.True(segment.IsPart(3));
            Assert.True(segment.IsPart(4));
            Assert.False(segment.IsPart(5));
        }
    }
}
