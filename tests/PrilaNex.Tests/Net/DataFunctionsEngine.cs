using System;
using System.IO;
using System.Linq;
using ExcelDna.Integration;
using PrilaNex.Engine;
using PrilaNex.net;
using Xunit;

namespace PrilaNex.Tests.Net
{
    /// <summary>The engine stand-in the DataFunctions tests call through, and the values they pass.</summary>
    static class DataFunctionsEngine
    {
        /// <summary>
        /// Does the host's part: names the add-in's .xll (its packed resources lie beside it, in the
        /// test output) and loads the engine.
        /// </summary>
        public static void Load()
        {
            if (ExcelDnaUtil.XllPath == null)
                ExcelDnaUtil.XllPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrilaNex.xll");
            NativeEngine.Load();
        }

        /// <summary>A value of the engine holding the cells, row by row.</summary>
        public static ExpressionValue Array(object[,] cells)
        {
            var value = new ExpressionValue(cells.GetLength(0), cells.GetLength(1));
            for (int r = 0; r < cells.GetLength(0); r++)
                for (int c = 0; c < cells.GetLength(1); c++)
                    value.SetArrayCellValue(r, c, cells[r, c]);
            return value;
        }

        /// <summary>The cells of a result value as the engine holds them.</summary>
        public static object[,] Cells(ExpressionValue value)
        {
            value = new ExpressionValue(value.Address);
            if (!value.IsArray)
                return new[,] { { value.ScalarValue } };
            var cells = new object[value.Rows, value.Cols];
            for (int r = 0; r < value.Rows; r++)
                for (int c = 0; c < value.Cols; c++)
                    cells[r, c] = value.GetArrayCellValue(r, c);
            return cells;
        }

        /// <summary>
        /// Does the install layout's part for ExtractZip: Tools/7-zip/7z.exe under the engine's tools
        /// path, linked to p7zip's 7z (package p7zip-full) where there is none.
        /// </summary>
        public static void LinkSevenZip()
        {
            string tool = Path.Combine(EngineState.ToolsParentPath, "Tools", "7-zip", "7z.exe");
            if (File.Exists(tool))
                return;
            Assert.True(File.Exists("/usr/bin/7z"), "ExtractZip runs 7-Zip: install p7zip-full");
            Directory.CreateDirectory(Path.GetDirectoryName(tool));
            symlink("/usr/bin/7z", tool);
        }

        [System.Runtime.InteropServices.DllImport("libc")]
        static extern int symlink(string target, string linkPath);

        /// <summary>Whether the function reported this status code to the engine.</summary>
        public static bool Reported(int code)
        {
            lock (EngineState.StatusReports)
                return EngineState.StatusReports.Any(s => s.Code == code);
        }
    }
}
