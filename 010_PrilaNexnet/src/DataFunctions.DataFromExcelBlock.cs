/*
 * Reads a block of cells from an Excel workbook into a native result value. The entry point first
 * resolves the file path, possibly under another extension, then works out the workbook type. It
 * passes every native pointer and flag to DataFromExcelImpl, which does the read in
 * ProcessPattern. Two small helpers lowercase a file extension and pack a row and column into one
 * 64-bit key.
 */
using PrilaNex.AppModel;
using System;
using System.IO;

namespace PrilaNex.net
{
    internal static partial class DataFunctions
    {
        public static ErrorCode GetDataFromExcelBlock(
            IntPtr argsPtr,
            string fileName,
            IntPtr sheetIndexOrNamePtr,
            IntPtr blockValuePtr,
            IntPtr anchorValuePtr,
            IntPtr valuePtr,
            IntPtr optionsPtr,
            int headerType,
            int isFirstFile,
            int guessFileType,
            out IntPtr errorMsgPtr,
            out int errorMsgLength,
            out int statusCode)
        {
            // The body runs inside Execute, which is given the error message, its length and the
            // status code as outputs.
            return Execute(
                out errorMsgPtr,
                out errorMsgLength,
                out statusCode,
                () =>
                {
                    // A nonzero guessFileType allows another extension, and fileName is passed by
                    // ref so later steps use the resolved path.
                    if (!CheckFilenameWithAlternativeExtension(ref fileName, guessFileType != 0))
                    {
                        // The result gets a NOT_AVAILABLE error value before the throw, so the
                        // caller still receives a defined value.
                        new ExpressionValue(valuePtr).SetScalarValue(ErrorType.NOT_AVAILABLE.ToErrorWrapper());

                        throw new FunctionStatusException(FunctionErrorCode.FileDoesNotExist,
                            $"The {StructuredMessage.FilePath(fileName)} does not exist");
                    }

                    var fileType = GetExcelFileType(fileName);

                    using (var data = new DataFromExcelImpl(
                        new DataFromExcelArgs
                        {
                            NativeArgsPtr = argsPtr,
                            FilePath = fileName,
                            ValuePtr = valuePtr,
                            OptionsPtr = optionsPtr,
                            HeaderType = headerType,
                            BlockPtr = blockValuePtr,
                            AnchorPtr = anchorValuePtr,
                            FileType = fileType,
                            SheetIndexOrNamePtr = sheetIndexOrNamePtr,
                            IsFirstFile = isFirstFile > 0
                        }))
                    {
                        // The using block disposes the reader once ProcessPattern finishes or
                        // throws.
                        data.ProcessPattern();
                    }
                }
                );
        }

        public static string GetFileExtension(string filePath)
        {
            // Path.GetExtension keeps the leading dot, so "Book.XLSX" gives ".xlsx".
            return Path.GetExtension(filePath).ToLower();
        }

        private static ulong RowColToUInt64(int row, int col)
        {
            // The row fills the upper 32 bits and the column the lower. Casting through uint first
            // stops a negative column from spreading into the upper half: row 1, col 2 gives
            // 0x0000000100000002.
            return ((ulong)(uint)row << 32) | (uint)col;
        }
    }
}
