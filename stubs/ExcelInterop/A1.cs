// Part of the Microsoft.Office.Interop.Excel stand-in: A1 and R1C1 references, as Excel writes them.
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    internal static class A1
    {
        static readonly Regex CellRef = new Regex(@"^\$?([A-Za-z]{1,3})\$?(\d+)$");
        static readonly Regex A1Ref = new Regex(@"(?<![A-Za-z0-9_.!])(\$?)([A-Z]{1,3})(\$?)(\d+)(?![A-Za-z0-9_(])");
        static readonly Regex R1C1Ref = new Regex(@"(?<![A-Za-z0-9_.])R(\[-?\d+\]|\d+)?C(\[-?\d+\]|\d+)?(?![A-Za-z0-9_(])");

        public static string ColumnName(int col)
        {
            var name = new StringBuilder();
            for (; col > 0; col = (col - 1) / 26)
                name.Insert(0, (char)('A' + (col - 1) % 26));
            return name.ToString();
        }

        public static int ColumnNumber(string name)
        {
            int col = 0;
            foreach (char ch in name.ToUpperInvariant())
                col = col * 26 + (ch - 'A' + 1);
            return col;
        }

        public static string Format(int row, int col, bool rowAbs, bool colAbs)
        {
            return (colAbs ? "$" : "") + ColumnName(col) + (rowAbs ? "$" : "") + row;
        }

        /// <summary>"A1", "$A$1:B2", "A:C" (whole columns) or "1:3" (whole rows).</summary>
        public static bool TryParseArea(string text, out int r1, out int c1, out int r2, out int c2)
        {
            r1 = c1 = r2 = c2 = 0;
            string[] parts = text.Replace("$", "").Split(':');
            if (parts.Length == 2 && Regex.IsMatch(parts[0] + parts[1], "^[A-Za-z]+$"))
            {
                r1 = 1; r2 = _Worksheet.MaxRows; c1 = ColumnNumber(parts[0]); c2 = ColumnNumber(parts[1]);
                return true;
            }
            if (parts.Length == 2 && Regex.IsMatch(parts[0] + parts[1], @"^\d+$"))
            {
                c1 = 1; c2 = _Worksheet.MaxColumns; r1 = int.Parse(parts[0]); r2 = int.Parse(parts[1]);
                return true;
            }
            if (parts.Length < 1 || parts.Length > 2 || !TryParseCell(parts[0], out r1, out c1))
                return false;
            r2 = r1;
            c2 = c1;
            if (parts.Length == 2 && !TryParseCell(parts[1], out r2, out c2))
                return false;
            if (r2 < r1) { int t = r1; r1 = r2; r2 = t; }
            if (c2 < c1) { int t = c1; c1 = c2; c2 = t; }
            return true;
        }

        static bool TryParseCell(string text, out int row, out int col)
        {
            row = col = 0;
            var m = CellRef.Match(text.Trim());
            if (!m.Success)
                return false;
            col = ColumnNumber(m.Groups[1].Value);
            row = int.Parse(m.Groups[2].Value);
            return col <= _Worksheet.MaxColumns && row >= 1 && row <= _Worksheet.MaxRows;
        }

        /// <summary>A1 references of a formula in R1C1 style, relative to (row, col).</summary>
        public static string ToR1C1(string formula, int row, int col)
        {
            return A1Ref.Replace(formula, m =>
            {
                int r = int.Parse(m.Groups[4].Value), c = ColumnNumber(m.Groups[2].Value);
                string rs = m.Groups[3].Value == "$" ? "R" + r : r == row ? "R" : "R[" + (r - row) + "]";
                string cs = m.Groups[1].Value == "$" ? "C" + c : c == col ? "C" : "C[" + (c - col) + "]";
                return rs + cs;
            });
        }

        /// <summary>R1C1 references of a formula in A1 style, relative to (row, col).</summary>
        public static string FromR1C1(string formula, int row, int col)
        {
            return R1C1Ref.Replace(formula, m =>
            {
                string rp = m.Groups[1].Value, cp = m.Groups[2].Value;
                bool rowAbs = rp.Length > 0 && rp[0] != '[', colAbs = cp.Length > 0 && cp[0] != '[';
                int r = rp.Length == 0 ? row : rowAbs ? int.Parse(rp) : row + int.Parse(rp.Trim('[', ']'));
                int c = cp.Length == 0 ? col : colAbs ? int.Parse(cp) : col + int.Parse(cp.Trim('[', ']'));
                return Format(r, c, rowAbs, colAbs);
            });
        }
    }
}
