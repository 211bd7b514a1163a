/*
 * Contains helper types for the DataFunctions partial class. OutputInsertion makes room in an
 * EPPlus worksheet for new output and moves the anchored drawings to match. ExtractArchiveScope
 * unpacks 7z, bzip2, gzip or zip archives into a folder and reports errors through native status
 * codes. SheetNamesScope returns a workbook's sheet names as a one-column array. The PDF scope
 * classes link to each other so that page, table, column and row predicates can read shared state
 * through their references. Aux supplies case-insensitive string comparison and blank-cell tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using PrilaNex.AppModel;
using OfficeOpenXml;
using OfficeOpenXml.Drawing;
using AngleSharp.Dom;
using ICSharpCode.SharpZipLib.Zip;
using AngleSharp.Html.Parser;

namespace PrilaNex.net
{
    internal static partial class DataFunctions
    {
        private sealed partial class OutputInsertion
        {
            /// <summary>
            /// Chooses the growth direction: true inserts columns to the right of startCol, false
            /// inserts rows below startRow.
            /// </summary>
            internal bool appendRight;
            internal ExcelWorksheet outSheet;
            /// <summary>
            /// startRow and startCol are updated by InsertSpace, so after a call they point at the
            /// first cell past the leading gap.
            /// </summary>
            internal int startRow;
            internal int startCol;

            /// <summary>
            /// Inserts the requested size plus both gaps in one block after the start cell. For
            /// example, appendRight with cols 3, preGap 1 and postGap 1 inserts 5 columns at
            /// startCol + 1 and then moves startCol forward by 1. gaps is taken by ref but is only
            /// read here.
            /// </summary>
            internal void InsertSpace( int rows, int cols, ref OutputGaps gaps )
            {
                if (appendRight)
                {
                    var newCols = cols + gaps.preGap + gaps.postGap;
                    outSheet.InsertColumn(startCol + 1, newCols);

                    // Repair broken drawing positions created by InsertColumn
                    for (var i = 0; i < outSheet.Drawings.Count; i++)
                    {
                        var drawing = outSheet.Drawings[i];
                        if (drawing.EditAs == eEditAs.Absolute)
                            continue;
                        if (drawing.From.Column >= startCol)
                        {
                            drawing.From.Column += newCols;
                            drawing.To.Column += newCols;
                        }
                        else if (drawing.EditAs == eEditAs.TwoCell && drawing.To.Column >= startCol)
                        {
                            drawing.To.Column += newCols;
                        }
                    }

                    // transPreGap moves the start along the other axis, here rows, while preGap
                    // moves it along the insertion axis.
                    startCol += gaps.preGap;
                    startRow += gaps.transPreGap;
                }
                else   // Default option is appending new rows at the bottom
                {
                    var newRows = rows + gaps.preGap + gaps.postGap;
                    outSheet.InsertRow(startRow + 1, newRows);

                    // Repair broken drawing positions created by InsertRow
                    for (var i = 0; i < outSheet.Drawings.Count; i++)
                    {
                        var drawing = outSheet.Drawings[i];
                        if (drawing.EditAs == eEditAs.Absolute)
                            continue;
                        if (drawing.From.Row >= startRow)
                        {
                            drawing.From.Row += newRows;
                            drawing.To.Row += newRows;
                        }
                        else if (drawing.EditAs == eEditAs.TwoCell && drawing.To.Row >= startRow)
                        {
                            drawing.To.Row += newRows;
                        }
                    }

                    startRow += gaps.preGap;
                    startCol += gaps.transPreGap;
                }
            }
        }

        /// <summary>
        /// Auto layout lets the runtime arrange the three int fields as it chooses.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct OutputGaps
        {
            /// <summary>
            /// preGap and postGap are blank rows or columns added before and after the inserted
            /// block. transPreGap is an offset applied on the other axis.
            /// </summary>
            public int preGap;
            public int postGap;
            public int transPreGap;
        }

        /// <summary>
        /// Chosen by reading the archive header in Extract. SevenZip and BZip2 go to the external
        /// 7-Zip path, GZip to GZipStream, and Zip and Other both go to the zip branch.
        /// </summary>
        private enum ArchiveFormat
        {
            SevenZip,
            GZip,
            Zip,
            BZip2,
            Other
        }

        public enum DbKeyType
        {
            None,
            Primary,
            Unique
        }

        public enum DbOperation
        {
            UpdateOrInsert,
            TableReplace,
            BatchReplace,
            InsertAll,
            InsertNew,
            UpdateAll,
            UpdateExisting
        }

        public enum DbValueSource
        {
            None,
            Identity,
            RowVersion,
            Default,
            Computed
        }

        private enum NodeNameType
        {
            Name,
            LocalName,
            None
        }

        public enum XmlTemplateType
        {
            Word,
            EmailBody,
            XML
        }
    }
}
namespace PrilaNex.net
{
    internal static partial class DataFunctions
    {
        private sealed class ExtractArchiveScope
        {
            /// <summary>
            /// resultPtr receives either the output folder or an error value. argsPtr is passed to
            /// every native helper for path resolution, status and progress. A nonzero overwrite
            /// replaces existing files, and zero skips them.
            /// </summary>
            public IntPtr resultPtr;
            public IntPtr argsPtr;
            public string filePath;
            public string directory;
            public string password;
            public int overwrite;

            /// <summary>
            /// Both paths are made absolute, and a separator is added to the base so that a folder
            /// such as "out" does not match a sibling such as "outside". An entry that resolves
            /// outside baseDirectory causes an IOException, which the catch in Extract turns into a
            /// status report.
            /// </summary>
            private static string CombineWithinDirectory(string baseDirectory, string relativePath)
            {
                var basePath = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var fullPath = Path.GetFullPath(Path.Combine(baseDirectory, relativePath));
                if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("The archive entry " + relativePath + " lies outside the target directory.");
                return fullPath;
            }

            internal void Extract()
            {
                var outValue = new ExpressionValue(resultPtr);
                // The result starts as a NotApplicable error, so every early return leaves an
                // error value. Only the final line, reached after a successful extraction,
                // replaces it with the folder path.
                outValue.SetScalarValue(ErrorType.NotApplicable.ToErrorWrapper());

                // This call happens before the try block, so anything it throws is not handled by
                // the catch below.
                var readPath = PrilaNexNative._resolveFilePath(argsPtr, filePath, FileAccessPurpose.Read);

                try
                {
                    // The format comes from the file header, not from the extension, so a renamed
                    // archive still takes the correct branch.
                    var format = DataFunctions.GetArchiveFormatFromHeader(readPath);

                    // When no folder is given, a new GUID-named folder under the temp data path is
                    // used. In that branch overwrite is never checked, because the folder starts
                    // out new.
                    if (string.IsNullOrEmpty(directory))
                    {
                        // Use random temporary directory if not specified by the call argument

                        directory = Path.Combine(PrilaNexNative._getTempDataPath(), Guid.NewGuid().ToString());

                        if (format == ArchiveFormat.SevenZip || format == ArchiveFormat.BZip2)
                        {
                            // These are 7-Zip switches: x extracts with full paths, -y answers yes
                            // to prompts, -o sets the output folder, and -p supplies the password.
                            var sevenZipArgs = $"x {DataFunctions.EscapeIdentifier(readPath)} -y -o{DataFunctions.EscapeIdentifier(directory)} -p{DataFunctions.EscapeIdentifier(password)}";

                            // A false result ends Extract at once, so the result keeps its preset
                            // error value.
                            if (!DataFunctions.RunSevenZip(argsPtr, sevenZipArgs, filePath, password))
                                return;
                        }
                        else if (format == ArchiveFormat.GZip)
                        {
                            using (FileStream compressedFileStream = File.OpenRead(readPath))
                            {
                                // A null name ends Extract, and the result stays an error. The
                                // same open stream is then wrapped by GZipStream for
                                // decompression.
                                var innerFileName = DataFunctions.ReadGZipFileName(argsPtr, compressedFileStream, filePath);
                                if (innerFileName == null)
                                    return;

                                Directory.CreateDirectory(directory);
                                using (FileStream outputFileStream = File.Create(CombineWithinDirectory(directory, innerFileName)))
                                using (GZipStream decompressionStream = new GZipStream(compressedFileStream, CompressionMode.Decompress))
                                {
                                    decompressionStream.CopyTo(outputFileStream);
                                }
                            }
                        }
                        else
                        {
                            // FastZip extracts with Overwrite.Always, no confirm callback and
                            // empty file and directory filters. The final true restores entry
                            // timestamps.
                            FastZip zip = new FastZip();
                            if (!String.IsNullOrEmpty(password))
                                zip.Password = password;
                            zip.CreateEmptyDirectories = true;
                            try
                            {
                                zip.ExtractZip(readPath, directory, FastZip.Overwrite.Always, null, String.Empty, String.Empty, true);
                            }
                            catch (ZipException) when (string.IsNullOrEmpty(password))
                            {   // For some reason, SharpZipLib sometimes has trouble extracting zip files
                                // This fallback runs only when no password was given. With a
                                // password, the ZipException goes to the outer catch instead.
                                using (var fallback_zip = System.IO.Compression.ZipFile.OpenRead(readPath))
                                {
                                    ZipFileExtensions.ExtractToDirectory(fallback_zip, directory);
                                }
                            }
                        }
                    }
                    else
                    {
                        // The folder is accepted if it already exists or if its parent exists.
                        // Otherwise -103003 is reported and the result keeps its error value.
                        if (!Directory.Exists(directory) && !Directory.Exists(Path.GetDirectoryName(directory)))
                        {
                            DataFunctions.ReportStatus(argsPtr, -103003, "The parent location of the specified directory does not exist.");
                            return;
                        }
                        Directory.CreateDirectory(directory);

                        if (format == ArchiveFormat.SevenZip || format == ArchiveFormat.BZip2)
                        {
                            var sevenZipArgs = $"x {DataFunctions.EscapeIdentifier(readPath)} -y -o{DataFunctions.EscapeIdentifier(directory)} -p{DataFunctions.EscapeIdentifier(password)}";
                            // -aoa overwrites every existing file, and -aos skips files that
                            // already exist, following the overwrite flag.
                            sevenZipArgs += $" -ao{(overwrite != 0 ? "a" : "s")}";

                            if (!DataFunctions.RunSevenZip(argsPtr, sevenZipArgs, filePath, password))
                                return;
                        }
                        else if (format == ArchiveFormat.GZip)
                        {
                            using (FileStream compressedFileStream = File.OpenRead(readPath))
                            {
                                var innerFileName = DataFunctions.ReadGZipFileName(argsPtr, compressedFileStream, filePath);
                                if (innerFileName == null)
                                    return;

                                var extractPath = CombineWithinDirectory(directory, innerFileName);
                                // Every check and write after this uses the path returned by the
                                // native resolver, not extractPath. When overwrite is zero and the
                                // file exists, the entry is skipped with no error.
                                var resolvedPath = PrilaNexNative._resolveFilePath(argsPtr, extractPath, (overwrite != 0 ? FileAccessPurpose.Write : FileAccessPurpose.Any), 1);
                                if (overwrite != 0 || !File.Exists(resolvedPath))
                                {
                                    using (FileStream outputFileStream = File.Create(resolvedPath))
                                    using (GZipStream decompressionStream = new GZipStream(compressedFileStream, CompressionMode.Decompress))
                                    {
                                        decompressionStream.CopyTo(outputFileStream);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Declared outside the inner try so that the finally block closes the
                            // SharpZipLib handle even when the System.IO.Compression fallback
                            // runs.
                            ICSharpCode.SharpZipLib.Zip.ZipFile zfileStr = null;
                            try
                            {
                                try
                                {
                                    zfileStr = new ICSharpCode.SharpZipLib.Zip.ZipFile(readPath);
                                    var size = zfileStr.Count;
                                    if (!string.IsNullOrEmpty(password))
                                        zfileStr.Password = password;
                                    for (int i = 0; i < size; i++)
                                    {
                                        // Checked once per entry, so cancellation stops extraction
                                        // between files; it cannot stop in the middle of a file.
                                        PrilaNexNative._checkCancellationAndReportProgress(argsPtr);

                                        // Directory entries are skipped, and folders are created
                                        // later from each file's path.
                                        if (!zfileStr[i].IsDirectory)
                                        {
                                            System.IO.Stream zstm = zfileStr.GetInputStream(zfileStr[i]);
                                            // Zip entry names use forward slashes, which are
                                            // converted to Windows separators. The folders of
                                            // entries in subfolders are created as needed.
                                            var extractPath = CombineWithinDirectory(directory, zfileStr[i].Name.Replace("/", "\\"));
                                            var resolvedPath = PrilaNexNative._resolveFilePath(argsPtr, extractPath, (overwrite != 0 ? FileAccessPurpose.Write : FileAccessPurpose.Any), 1);
                                            if (overwrite == 0 && File.Exists(resolvedPath))
                                                continue;
                                            Directory.CreateDirectory(Path.GetDirectoryName(resolvedPath));

                                            using (FileStream outputFileStream = new FileStream(resolvedPath, FileMode.Create, FileAccess.Write))
                                            {
                                                zstm.CopyTo(outputFileStream);
                                            }
                                        }
                                    }
                                }
                                catch (ZipException) when (string.IsNullOrEmpty(password))
                                {   // For some reason, SharpZipLib sometimes has trouble extracting zip files
                                    using (var zip = System.IO.Compression.ZipFile.OpenRead(readPath))
                                    {
                                        foreach (var entry in zip.Entries)
                                        {
                                            PrilaNexNative._checkCancellationAndReportProgress(argsPtr);

                                            // A name ending in a slash marks a directory entry,
                                            // which has no file content to write.
                                            if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                                                continue;
                                            var extractPath = CombineWithinDirectory( directory, entry.FullName.Replace("/", "\\") );
                                            var resolvedPath = PrilaNexNative._resolveFilePath(argsPtr, extractPath, (overwrite != 0 ? FileAccessPurpose.Write : FileAccessPurpose.Any), 1);
                                            if (overwrite == 0 && File.Exists( resolvedPath ))
                                                continue;
                                            // ExtractToFile is called with overwrite true. The
                                            // overwrite flag was already handled by the existence
                                            // check above.
                                            ZipFileExtensions.ExtractToFile(entry, resolvedPath, true);
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                if (zfileStr != null)
                                    zfileStr.Close();
                            }
                        }
                    }
                } 
                catch (Exception e)
                {
                    // -103004 is the default status. The message prefix depends on whether the
                    // error is a ZipException. The password checks come next, and "Invalid
                    // password" is tested last, so it wins if both texts appear.
                    var statusCode = -103004;

                    var message = 
                        (e is ZipException ? ("The " + StructuredMessage.FilePath(filePath) + " may not be a zip file or may be corrupt.\r\n") : ("The zip " + StructuredMessage.FilePath(filePath) + " could not be extracted successfully\r\n")) +
                        e.Message;

                    if (e.Message.Contains("No password available for encrypted stream"))
                        statusCode = -103005;
                    if (e.Message.Contains("Invalid password"))
                        statusCode = -103006;

                    DataFunctions.ReportStatus(argsPtr, statusCode, message);
                    return;
                }
                
                // Returns the folder actually used, which is the generated temp path when none was
                // passed in.
                outValue.SetScalarValue(directory);
            }
        }

        private sealed class SheetNamesScope
        {
            public string fileName;
            public IntPtr namesValPtr;
            public string password;

            internal void ReadSheetNames()
            {
                // fileName is passed by ref and may be rewritten by the check. On failure, the
                // result is set to a None error before throwing -21005.
                if (!CheckFilenameWithAlternativeExtension(ref fileName, true))
                {
                    ExpressionValue resultValue = new ExpressionValue(namesValPtr);
                    resultValue.SetScalarValue(ErrorType.None.ToErrorWrapper());

                    throw new FunctionStatusException(-21005, "The " + StructuredMessage.FilePath(fileName) + " does not exist", null);
                }

                var excelType = DataFunctions.GetExcelFileType(fileName);

                List<string> sheets;
                try
                {
                    sheets = IDataFromXMethods.GetSheetNames(fileName, password, excelType);
                }
                catch (FunctionStatusException e)
                {
                    ExpressionValue resultValue = new ExpressionValue(namesValPtr);
                    // Uses the error value carried by the exception, or NotApplicable when it has
                    // none, and then rethrows with the original stack.
                    resultValue.SetScalarValue(e.ErrorValue.GetValueOrDefault(ErrorType.NotApplicable).ToErrorWrapper());

                    throw;
                }

                // An empty list is an error (-85001), not an empty array, and the result is set to
                // a None error first.
                if (sheets.Count == 0)
                {
                    ExpressionValue resultValue = new ExpressionValue(namesValPtr);
                    resultValue.SetScalarValue(ErrorType.None.ToErrorWrapper());

                    throw new FunctionStatusException(-85001, "The " + StructuredMessage.FilePath(fileName) + " does not contain any worksheets", null);
                }
                else
                {
                    ExpressionValue resultValue = new ExpressionValue(namesValPtr);
                    // Builds a sheets.Count × 1 array and fills it in list order, one sheet name
                    // per row in column 0.
                    resultValue.ConvertToArray(sheets.Count, 1, false, false);
                    int i = 0;
                    foreach (var sheet in sheets)
                    {
                        resultValue.SetArrayCellValue(i, 0, sheet);
                        i = i + 1;
                    }
                }
            }
        }
    }
}
namespace PrilaNex.net
{
    internal static partial class DataFunctions
    {
        /// <summary>
        /// Carries the template, the PDF data, the current page number i, which counts from 1, and
        /// a body filter.
        /// </summary>
        private sealed class PageScope
        {
            public Config template;
            public PDFData data;
            public int i;
            public Func<PdfImagePoint, bool> bodyFilter;

            /// <summary>
            /// Page 1 uses the title header and footer sizes, and other pages use the normal ones.
            /// For example, with Height 800, TitleHeaderSize 100 and TitleFooterSize 50, a point on
            /// page 1 is in the body when 100 &lt;= Y &lt;= 750.
            /// </summary>
            internal bool IsInBody( PdfImagePoint point )
            {
                return i == 1 ?
                    ( point.Y >= template.TitleHeaderSize && !(point.Y > template.Height - template.TitleFooterSize) ) :
                    ( point.Y >= template.HeaderSize && !(point.Y > template.Height - template.FooterSize) );
            }
        }

        /// <summary>
        /// OffsetScope and TableScope chain state together, so column and row predicates reach the
        /// page through table.offsetScope.page.
        /// </summary>
        private sealed class OffsetScope
        {
            public double offset;
            public PageScope page;
        }

        private sealed class TableScope
        {
            public PdfImagePoint start;
            public PdfImagePoint end;
            public int tableRight;
            public int tableLeft;
            public OffsetScope offsetScope;
        }

        private sealed class ColumnPageScope
        {
            public int j;
            public TableScope table;

            /// <summary>
            /// Matches points on the table's left edge after removing the horizontal offset,
            /// allowing 1 unit either way. For example, start.X 120, offset 5 and point.X 126 gives
            /// a difference of 1, which matches. On the table's start page, Y must be strictly
            /// below start.Y. On other pages, Y must be at or below the header. Page 1 uses the
            /// title footer limit.
            /// </summary>
            internal bool IsOnShiftedColumn( PdfImagePoint point )
            {
                var page = table.offsetScope.page;
                return Math.Abs( table.start.X - ( point.X - table.offsetScope.offset ) ) <= 1d &&
                            ( j == page.i ? point.Y > table.start.Y : point.Y >= page.template.HeaderSize ) &&
                            ( j == 1 ? point.Y <= page.template.Height - page.template.TitleFooterSize : point.Y <= page.template.Height - page.template.FooterSize );
            }

            /// <summary>
            /// The same test as IsOnShiftedColumn, but the point's X is compared directly with
            /// start.X, with no offset.
            /// </summary>
            internal bool IsOnColumn( PdfImagePoint point )
            {
                var page = table.offsetScope.page;
                return Math.Abs( table.start.X - point.X ) <= 1 &&
                            ( j == page.i ? point.Y > table.start.Y : point.Y >= page.template.HeaderSize ) &&
                            point.Y <= page.template.Height - ( j == 1 ? page.template.TitleFooterSize : page.template.FooterSize );
            }
        }

        private sealed class ColumnInnerPageScope
        {
            public int k;
            public ColumnPageScope outer;

            /// <summary>
            /// On pages other than outer.j, the column runs down to the footer limit. On page
            /// outer.j, it must stop strictly above table.end.Y. Here the footer limit is
            /// FooterSize even when k is 1.
            /// </summary>
            internal bool IsOnColumnBeforeEnd( PdfImagePoint point )
            {
                var table = outer.table;
                var page = table.offsetScope.page;
                return Math.Abs( table.start.X - point.X ) <= 1 &&
                            ( k == page.i ? point.Y > table.start.Y : point.Y >= page.template.HeaderSize ) &&
                            ( k != outer.j ? point.Y <= page.template.Height - page.template.FooterSize : point.Y < table.end.Y );
            }
        }

        private sealed class RowPageScope
        {
            public int j;
            public TableScope table;
        }

        private sealed class RowScope
        {
            public int r;
            public RowPageScope page;

            /// <summary>
            /// Only index is compared with r. With r = 3, index 3 gives true here, while IsAfterRow
            /// gives false for index 3 and true for index 4.
            /// </summary>
            internal bool IsAtOrAfterRow( bool v, int index )
            {
                return index >= r;
            }

            internal bool IsAfterRow( bool v, int index )
            {
                return index > r;
            }
        }

        private sealed class RowSpanScope
        {
            public int diff;
            public RowScope row;

            /// <summary>
            /// Scales the line from PDF page units to template units and requires both a horizontal
            /// overlap with the table and a top edge strictly inside the row span. For example,
            /// template width 1000, page width 500, X 100 and Length 50 map to 200–300. With
            /// tableLeft 250 and tableRight 600, the overlap is 50, which is greater than 0.
            /// </summary>
            internal bool CrossesRowSpan( LineDetails line )
            {
                var table = row.page.table;
                var page = table.offsetScope.page;
                // j counts pages from 1, so the PDF page list is indexed with j - 1.
                var pdfPage = page.data.Pages[row.page.j - 1];
                double lineTop = line.Y * page.template.Height / pdfPage.Height;
                return Math.Max( 0d, Math.Min( (double)table.tableRight, ( line.X + line.Length ) * page.template.Width / pdfPage.Width ) -
                                    Math.Max( (double)table.tableLeft, line.X * page.template.Width / pdfPage.Width ) ) > 0d
                                    && lineTop > row.r && lineTop < row.r + diff;
            }
        }

        /// <summary>
        /// Holds the same table and page state as the chained scopes above, but in flat fields, so
        /// the Table* predicates read it directly.
        /// </summary>
        private sealed class TablePageScope
        {
            public PdfImagePoint start;
            public double offset;
            public int pageNo;
            public Config template;
            public PdfImagePoint end;
            public PDFData data;
            public int tableRight;
            public int tableLeft;
        }

        private sealed class TableColumnScope
        {
            public int j;
            public TablePageScope table;

            /// <summary>
            /// Same rule as ColumnPageScope.IsOnShiftedColumn, with pageNo as the table's start
            /// page.
            /// </summary>
            internal bool IsOnShiftedColumn( PdfImagePoint point )
            {
                return Math.Abs( table.start.X - ( point.X - table.offset ) ) <= 1d &&
                            ( j == table.pageNo ? point.Y > table.start.Y : point.Y >= table.template.HeaderSize ) &&
                            ( j == 1 ? point.Y <= table.template.Height - table.template.TitleFooterSize : point.Y <= table.template.Height - table.template.FooterSize );
            }

            internal bool IsOnColumn( PdfImagePoint point )
            {
                return Math.Abs( table.start.X - point.X ) <= 1 &&
                            ( j == table.pageNo ? point.Y > table.start.Y : point.Y >= table.template.HeaderSize ) &&
                            point.Y <= table.template.Height - ( j == 1 ? table.template.TitleFooterSize : table.template.FooterSize );
            }
        }

        private sealed class TableInnerColumnScope
        {
            public int k;
            public TableColumnScope outer;

            /// <summary>
            /// Same rule as ColumnInnerPageScope.IsOnColumnBeforeEnd, using the flat TablePageScope
            /// fields.
            /// </summary>
            internal bool IsOnColumnBeforeEnd( PdfImagePoint point )
            {
                var table = outer.table;
                return Math.Abs( table.start.X - point.X ) <= 1 &&
                            ( k == table.pageNo ? point.Y > table.start.Y : point.Y >= table.template.HeaderSize ) &&
                            ( k != outer.j ? point.Y <= table.template.Height - table.template.FooterSize : point.Y < table.end.Y );
            }
        }

        private sealed class TableRowPageScope
        {
            public int j;
            public TablePageScope table;
        }

        private sealed class TableRowScope
        {
            public int r;
            public TableRowPageScope page;

            internal bool IsAtOrAfterRow( bool v, int index )
            {
                return index >= r;
            }

            internal bool IsAfterRow( bool v, int index )
            {
                return index > r;
            }
        }

        private sealed class TableRowSpanScope
        {
            public int diff;
            public TableRowScope row;

            /// <summary>
            /// Same scaling and overlap test as RowSpanScope.CrossesRowSpan, with the PDF data and
            /// template read from TablePageScope.
            /// </summary>
            internal bool CrossesRowSpan( LineDetails line )
            {
                var table = row.page.table;
                var pdfPage = table.data.Pages[row.page.j - 1];
                double lineTop = line.Y * table.template.Height / pdfPage.Height;
                return Math.Max( 0d, Math.Min( (double)table.tableRight, ( line.X + line.Length ) * table.template.Width / pdfPage.Width ) -
                                    Math.Max( (double)table.tableLeft, line.X * table.template.Width / pdfPage.Width ) ) > 0d
                                    && lineTop > row.r && lineTop < row.r + diff;
            }
        }
    }
}
namespace PrilaNex.net
{
    internal static class Aux
    {
        /// <summary>
        /// Comparisons use the invariant culture and ignore case.
        /// </summary>
        public static StringComparison Comparison => StringComparison.InvariantCultureIgnoreCase;
        public static StringComparer Comparer => StringComparer.InvariantCultureIgnoreCase;

        public static bool IsStrBlank(string str) => string.IsNullOrEmpty(str);
        /// <summary>
        /// A cell is blank when it is null or a boxed int equal to ErrorType.None's code. Other
        /// numeric types are never blank under this test.
        /// </summary>
        public static bool IsCellBlank(object value) => value == null || (value is int code && code == ErrorType.None.ToErrorCode());
        public static bool IsRowBlank(object[] rowVals)
        {
            // An empty array counts as blank, because All returns true when there are no elements.
            return rowVals.All(v => IsCellBlank(v));
        }
    }
}
namespace PrilaNex.net
{
    internal static partial class DataFunctions
    {
        private sealed class TempDelimiterScope
        {
            public string tempDel;

            /// <summary>
            /// Prefixes the escaped column name with tempDel and a dot. For example, tempDel "src"
            /// gives "src." followed by the escaped name.
            /// </summary>
            internal string QualifyColumn( DbColumnInfo s )
            {
                return tempDel + "." + s.EscapedName;
            }
        }
    }
}
namespace PrilaNex.net
{
    internal static partial class DataFunctions
    {
        /// <summary>
        /// Holds an HtmlParser together with the document it parsed as the template.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct HtmlTemplateState
        {
            public HtmlParser parser;
            public IDocument template;
        }
    }
}
