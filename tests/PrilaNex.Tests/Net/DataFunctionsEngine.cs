using System;
using System.IO;
using System.Linq;
using ExcelDna.Integration;
using PrilaNex.Engine;
using PrilaNex.net;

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

        /// <summary>Whether the function reported this status code to the engine.</summary>
        public static bool Reported(int code)
        {
            lock (EngineState.StatusReports)
                return EngineState.StatusReports.Any(s => s.Code == code);
        }
    }
}
