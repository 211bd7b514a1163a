/*
 * Reads the table of file input/output information from the calculation handler and groups its
 * rows by file path. LoadFileIOEntries wraps the native result in an ExpressionValue that the
 * using block disposes. Getter reads each cell by row and Field column index and casts it to the
 * expected type.
 */
using System.Collections.Generic;

namespace PrilaNex.net
{
    internal class FileIOLog
    {
        public CalculationHandler Handler {get;}
        public FileIOLog(CalculationHandler handler)
        {
            Handler = handler;
        }

        public Dictionary<string, List<FileIOEntry>> LoadFileIOEntries()
        {
            // Declare a dictionary of linked list
            Dictionary<string, List<FileIOEntry>> fileIOLog = new Dictionary<string, List<FileIOEntry>>();
            // The result is disposed when the loop ends, so it is read completely inside this
            // block.
            using (ExpressionValue result = new ExpressionValue(Handler._getAllXFileInfos()))
            {
                Getter get = new Getter(result);

                // Now get the data from the result struct and add to the file IO log
                for (int i = 0; i < result.Rows; ++i)
                {
                    var path = get.get<string>(i, Field.PATH);
                    // Rows with the same path share one list, in row order. A null path would make
                    // ContainsKey throw ArgumentNullException.
                    if (!fileIOLog.ContainsKey(path))
                    {
                        fileIOLog.Add(path, new List<FileIOEntry>());
                    }
                    fileIOLog[path].Add(new FileIOEntry
                    {
                        Path = get.get<string>(i, Field.PATH),
                        CellAddress = get.get<string>(i, Field.CELL_ADDRESS),
                        CellSheet = get.get<string>(i, Field.CELL_SHEET),
                        IsError = get.get<bool>(i, Field.ISERROR),
                        ErrorMessage = get.get<string>(i, Field.ERROR_MSG),
                        Formula = get.get<string>(i, Field.FORMULA),
                        NumberOfLines = (int)get.get<double>(i, Field.NUM_LINES),
                        IsInput = get.get<bool>(i, Field.ISINPUT)
                    });
                }
            }
            return fileIOLog;
        }

        private class Getter
        {
            public ExpressionValue Value { get; }
            public Getter(ExpressionValue val)
            {
                Value = val;
            }
            public T get<T>(int row, Field field)
            {
                // An unboxing cast, so a cell whose stored type differs from T throws
                // InvalidCastException.
                return (T)Value.GetArrayCellValue(row, (int)field);
            }
        }

        /// <summary>
        /// Each value is used as a column index in the handler's result, so the order of the values
        /// must match the result's column order.
        /// </summary>
        enum Field
        {
            PATH,
            CELL_SHEET,
            CELL_ADDRESS,
            FORMULA,
            ISERROR,
            ERROR_MSG,
            ISWARNING,
            NUM_LINES,
            ISINPUT
        };
    }
}
