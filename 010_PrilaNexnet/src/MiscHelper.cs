/*
 * Converts a zero-based column index into a spreadsheet-style letter label using base 26 with no
 * zero digit.
 */
using System;
using System.Windows;
using System.IO.Compression;
using System.Runtime.CompilerServices;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

using Process = System.Diagnostics.Process;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;
using Point = System.Windows.Point;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PrilaNex.net
{
    public static class MiscHelper
    {
        public static string ColumnNumberToString(int num)
        {
            num++; //compensating for zero based
            int remainder;
            string columnString = String.Empty;
            while (num > 0)
            {
                remainder = num % BASE;
                // An exact multiple of 26 maps to Z and borrows one from the next digit, so index
                // 25 becomes 26 and gives "Z".
                if (remainder == 0)
                {
                    remainder = BASE;
                }
                columnString = ((char)(65 + remainder - 1)).ToString() + columnString;
                // Index 26 becomes 27, giving A, then (27-1)/26 is 1, giving A again, so "AA".
                num = (num - remainder) / BASE;
            }
            return columnString;
        }

        private static readonly int BASE = 26; //26 English alphabet letters
    }
}
