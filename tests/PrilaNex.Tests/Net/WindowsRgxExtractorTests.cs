using System.Linq;
using System.Text.RegularExpressions;
using PrilaNex.net;
using Xunit;

namespace PrilaNex.Tests.Net
{
    // RgxExtractor: the TextToColumns editor's regular expression, learned from the parts the user
    // marked in the cell texts (here the first and the third letter of each text).
    public class WindowsRgxExtractorTests
    {
        static TextItem Item(string text, int first, int second)
        {
            var item = new TextItem { Text = text };
            item.InputSegments.Add(new StringSegment(first, 1) { SelectionID = 1 });
            item.InputSegments.Add(new StringSegment(second, 1) { SelectionID = 2 });
            return item;
        }

        // The text between the marked parts, the same in every text, is written once: the regular
        // expression finds the marked parts in the texts it was learned from.
        [Fact]
        public void TextBetweenTheMarkedPartsIsMatchedOnce()
        {
            var items = new[] { Item("a,b,c", 0, 4), Item("d,b,e", 0, 4) };
            string pattern = RgxExtractor.MakeExtractor(items).ExtractRegex(out _).Single();
            Assert.Equal(new[] { "a", "c", "d", "e" }, items.SelectMany(i => Regex.Match(i.Text, pattern).Groups.Cast<Group>().Skip(1).Select(g => g.Value)));
        }
    }
}
