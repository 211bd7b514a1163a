/*
 * Holds the inputs for one workbook read: native pointers, file path and password, a sheet
 * selector, region and header options, and the file type. Two setters derive readable values.
 * Setting FilePath refreshes FileName. Setting SheetIndexOrNamePtr fills SheetNameOrNumber from
 * the value the pointer refers to.
 */
using PrilaNex.AppModel;
using System;
using System.IO;

namespace PrilaNex.net
{
    public class DataFromExcelArgs
    {
        public IntPtr NativeArgsPtr { get; set; }

        public string FileName { get; private set; }

        private string _FilePath;
        /// <summary>
        /// Null or empty paths are copied as they are. Otherwise only the last path component is
        /// kept, so "C:\data\book.xls" gives "book.xls".
        /// </summary>
        public string FilePath { get => _FilePath; set { _FilePath = value; if (string.IsNullOrEmpty(_FilePath)) { FileName = FilePath; } else { FileName = Path.GetFileName(FilePath); } } }

        public string Password { get; set; }
        public string SheetNameOrNumber { get; private set; }

        private IntPtr _SheetIndexOrNamePtr;
        public IntPtr SheetIndexOrNamePtr
        {
            get { return _SheetIndexOrNamePtr; }
            set
            {
                _SheetIndexOrNamePtr = value;
                // Reset first, so a zero pointer or a scalar that is neither string nor double
                // leaves empty text.
                SheetNameOrNumber = "";
                if (_SheetIndexOrNamePtr != IntPtr.Zero)
                {
                    object number = (new ExpressionValue(_SheetIndexOrNamePtr)).ScalarValue;
                    if (number is string number_)
                    {
                        SheetNameOrNumber = number_;
                    }
                    else if (number is double number_1)
                    {
                        // The cast truncates toward zero, so 2.7 gives "Number 2".
                        SheetNameOrNumber = "Number " + ((int)number_1);
                    }
                }
            }
        }

        public Area Area { get; set; }

        public IntPtr ValuePtr { get; set; }

        public IntPtr OptionsPtr { get; set; }

        public IntPtr BlockPtr { get; set; }

        public IntPtr AnchorPtr { get; set; }

        public int HeaderType { get; set; }

        public bool HasRegion { get; set; }

        public bool IsFirstFile { get; set; } = true;

        public int MaxDataRows { get; set; } = -1;

        public bool IsRegionAcross { get; set; }

        public bool DiscardBlankRows { get; set; }

        public FileType FileType { get; set; } = FileType.XLSX;

        public DataFromExcelArgs()
        { }
    }
}
