using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using PrilaNex.AppModel;

namespace PrilaNex.net
{
    public partial class Workbook
    {
        /// <summary>
        /// Turns an input's value as the engine gives it into the input's JSON text, the form
        /// ExpressionValueFromString reads back: a scalar as a JSON value, a column as one-item
        /// rows (LongString columns as plain strings), a row as one nested row, RowCol and
        /// RowColTable as their data rows without the header rows and columns. No value, or a
        /// Missing scalar, gives the preset value. Each cell goes through
        /// ValidateValueForJsonConversion; the first one it rejects sets errorCode and error and
        /// the result is null.
        /// </summary>
        private static string InputFromExpressionValue(string inputName, ActivityInputInfo info, string presetValue, ExpressionValue value, out int errorCode, out string error, bool forUI)
        {
            errorCode = 0;
            error = string.Empty;
            if (value == null || (!value.IsArray && value.ScalarValue == Type.Missing))
                return presetValue;

            int code = 0;
            string message = string.Empty;
            object Cell(int i, int j)
            {
                object cell = IndexExpressionValue(value, i, j, errorToString: false);
                if (code == 0)
                    ValidateValueForJsonConversion(ref cell, inputName, out code, out message, forUI);
                return cell;
            }

            int rows = value.IsArray ? value.Rows : 1;
            int cols = value.IsArray ? value.Cols : 1;
            object json;
            if (info.RangeType == RangeType.Scalar)
            {
                json = Cell(0, 0);
            }
            else if (info.RangeType == RangeType.Column)
            {
                json = info.CellUsages[0] == CellValueUsage.LongString
                    ? (object)Enumerable.Range(0, rows).Select(i => Cell(i, 0)).ToList()
                    : Enumerable.Range(0, rows).Select(i => new[] { Cell(i, 0) }).ToList();
            }
            else if (info.RangeType == RangeType.Row)
            {
                json = new[] { Enumerable.Range(0, cols).Select(j => Cell(0, j)).ToList() };
            }
            else if (info.RangeType == RangeType.RowCol || info.RangeType == RangeType.RowColTable)
            {
                json = Enumerable.Range(info.HeaderRows, Math.Max(0, rows - info.HeaderRows))
                    .Select(i => Enumerable.Range(info.HeaderCols, Math.Max(0, cols - info.HeaderCols)).Select(j => Cell(i, j)).ToList())
                    .ToList();
            }
            else
            {
                throw new NotImplementedException();
            }

            if (code != 0)
            {
                errorCode = code;
                error = message;
                return null;
            }
            return JsonConvert.SerializeObject(json);
        }
    }
}
