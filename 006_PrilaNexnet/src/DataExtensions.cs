/*
 * Helpers in the DataFunctions partial class cover three jobs. The first finds where a saved start
 * or end template reappears on a page of a processed file. It reads word positions from JSON
 * files, matches the template's pattern of text baselines near a clicked point, and records the
 * point in a Matches result, calling GetTable in variable mode. The second is a pair of
 * IDataReader adapters that expose ExpressionValue cells as typed rows, described by DbColumnInfo,
 * with progress and cancellation checks through native callbacks every 1000 rows. The rest are
 * small holders for row heights and email data, a PostgreSQL type map, a shared Markdown pipeline,
 * and a routine that writes formatted values into an AngleSharp HTML template.
 */
using CsQuery;
using MimeKit;
using MimeKit.Cryptography;
using Npgsql;
using NpgsqlTypes;
using PrilaNex.AppModel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;
using System.Linq.Expressions;
using Newtonsoft.Json.Linq;
using PrilaNex.net;
using System.Diagnostics.Eventing.Reader;
using Markdig;
using AngleSharp.Html.Parser;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;

namespace PrilaNex.net
{
    internal static partial class DataFunctions
    {
        // interface to get tempate startPoints in current page
        

        public static  Matches GetAccurateTemplateLocation(PdfImagePoint point, string configFilePath, int pageNo, string tempFolder, bool isStartTemplate= true)
        {
            // Any exception, such as a missing JSON file, bad JSON, a page number out of range or
            // a word lookup that finds nothing, lands in the empty catch, and the method returns
            // null just as when no match is found.
            try
            {
                PDFData Words;
                // The config folder's Words.json gives the words of the document the templates
                // were drawn on, while the temp folder's Words.json, read below into sample, gives
                // the words of the file being processed.
                using (StreamReader r = new StreamReader(Path.Combine(configFilePath, "Words.json")))
                {
                    string json = r.ReadToEnd();
                    Words = JsonConvert.DeserializeObject<PDFData>(json);
                }

                Config config;
                using (StreamReader r = new StreamReader(Path.Combine(configFilePath, "Config.json")))
                {
                    string json = r.ReadToEnd();
                    config = JsonConvert.DeserializeObject<Config>(json);
                }

                PDFData sample;
                using (StreamReader r = new StreamReader(Path.Combine(tempFolder, "Words.json")))
                {
                    string json = r.ReadToEnd();
                    sample = JsonConvert.DeserializeObject<PDFData>(json);
                }
                // One slot per page of the processed file, left null until a point is recorded;
                // this method fills only the slot at pageNo - 1 directly.
                Matches matchesInFile = new Matches { Pages = new MatchesInPage[sample.Pages.Length] };

                // A start search uses Template1 and an end search uses Template2.
                Template SampleTemplate = isStartTemplate ? config.Template1 : config.Template2;

                //get area of selected template and words details.
                var SampleFlatWords = Words.Pages[SampleTemplate.PageNumber - 1];
                // Only the Area of the saved template is carried into the area passed to
                // GetDataInTemplateArea.
                var detectArea = new Template { Area = SampleTemplate.Area };

                var SampleDetectedWords = GetDataInTemplateArea(SampleFlatWords, detectArea, config.Width, config.Height, new PdfImagePoint { X = SampleTemplate.Area.X, Y = SampleTemplate.Area.Y });
                // Distinct baselines in ascending order form the vertical pattern to look for; for
                // example, words on baselines 100, 100 and 112 give [100, 112].
                var baselinesInSampleTemplate = SampleDetectedWords.Select(x => x.Baseline).Distinct().OrderBy(x => x).ToList();

                //get area of current user seleced area and its words detail.
                Template UserSelectedTemplate = new Template
                {
                    Area = new PdfImageRect
                    {
                        X = point.X - 5,
                        Y = point.Y - 5,
                        Width = SampleTemplate.Area.Width + 10,
                        Height = SampleTemplate.Area.Height + 10
                    }
                };


                // pageNo is 1-based. The search window is the template area grown by 5 on each
                // side around the clicked point; for example, point (200, 300) and an 80 x 20
                // template give X 195, Y 295, Width 90, Height 30.
                var UserWords = sample.Pages[pageNo - 1];
                var UserDetectedWords = GetDataInTemplateArea(UserWords, UserSelectedTemplate, config.Width, config.Height, new PdfImagePoint { X = UserSelectedTemplate.Area.X, Y = UserSelectedTemplate.Area.Y });
                var baselinesInUserTemplate = UserDetectedWords.Select(x => x.Baseline).Distinct().OrderBy(x => x).ToList();

                // With no baselines in the saved template there is nothing to match, and the
                // method falls through to return null.
                if (baselinesInSampleTemplate.Count() > 0)
                    foreach (var baseline in baselinesInUserTemplate)
                    {
                        {
                            // Each baseline in the window is tried in turn as the anchor for the
                            // template's first baseline, and diff is the vertical shift that would
                            // align the two.
                            double diff = baseline - baselinesInSampleTemplate.First();
                            int i = 0;
                            for (; i < baselinesInSampleTemplate.Count(); i++)
                            {
                                // Every template baseline shifted by diff must have a window
                                // baseline within 2 units, and the first miss abandons this
                                // anchor. For example, template [100, 112] and window [203, 215]
                                // give diff 103 at the first anchor, then 203 and 215 both match.
                                if (baselinesInUserTemplate.FindIndex(b => Math.Abs(baselinesInSampleTemplate[i] + diff - b) < 2) == -1)
                                    break;

                                // Reaching the last index without a break means the whole baseline
                                // pattern matched at this anchor.
                                if (i == baselinesInSampleTemplate.Count - 1)
                                {
                                    // The first word on the first template baseline and the first
                                    // window word on the anchor baseline fix the horizontal offset
                                    // between template and page.
                                    var wordToMatch = SampleDetectedWords.Find(w => Math.Abs(w.Baseline - baselinesInSampleTemplate.First()) < 2);
                                    var currentMatchedWord = UserDetectedWords.Find(w => Math.Abs(w.Baseline - baseline) < 2);
                                    // The start point is the window origin moved by the difference
                                    // between the two words' Left and Baseline values; for
                                    // example, point.X 200, current Left 12 and template Left 7
                                    // give 195 + 12 - 7 = 200.
                                    var left = (int)(point.X - 5 + currentMatchedWord.Left - wordToMatch.Left);
                                    var top = (int)((point.Y - 5) + currentMatchedWord.Baseline - wordToMatch.Baseline);
                                    // A match drifting more than 5 units left or right of the
                                    // clicked X is rejected, and the outer loop moves on to the
                                    // next anchor.
                                    if (Math.Abs(left - point.X) <= 5)
                                    {
                                        var startPoint = new PdfImagePoint { X = left, Y = top };
                                        if (isStartTemplate)
                                        {
                                            // Fixed mode records the located point as it is, while
                                            // any other mode hands it to GetTable to compare the
                                            // page's data with the template's variables.
                                            if (config.Mode == "Fixed")
                                            {
                                                if (matchesInFile.Pages[pageNo - 1] == null)
                                                    matchesInFile.Pages[pageNo - 1] = new MatchesInPage();

                                                matchesInFile.Pages[pageNo - 1].StartPoints.Add(startPoint);
                                            }
                                            else
                                            {
                                                //get all variable area
                                                var startVariables = config.Template1.Variables.Select(a => a.Area).ToList();
                                                var endVariables = new List<PdfImageRect>();
                                                // End-template variable areas and words are gathered
                                                // only when the layout ends on an end template;
                                                // otherwise empty lists go to GetTable.
                                                if (config.EndsOnEndTemplate.IsEnd)
                                                    endVariables = config.Template2.Variables.Select(a => a.Area).ToList();
                                                //get words from selected template
                                                var startTemplateWords = GetDataInTemplateArea(Words.Pages[config.Template1.PageNumber - 1], config.Template1, config.Width, config.Height, new PdfImagePoint { X = config.Template1.Area.X, Y = config.Template1.Area.Y });
                                                var endTemplateWords = new List<WordDetails>();

                                                if (config.EndsOnEndTemplate.IsEnd)
                                                {
                                                    endTemplateWords = GetDataInTemplateArea(Words.Pages[config.Template2.PageNumber - 1], config.Template2, config.Width, config.Height, new PdfImagePoint { X = config.Template2.Area.X, Y = config.Template2.Area.Y });
                                                }
                                                  PDFData lines = null;

                                                // Separator lines are loaded from the temp folder's
                                                // lines.json only when the config asks for them, and
                                                // null is passed otherwise.
                                                if (config.UseHorizontalSeparatorLines)
                                                {
                                                    using (StreamReader r = new StreamReader(Path.Combine(tempFolder, "lines.json")))
                                                    {
                                                        string json = r.ReadToEnd();
                                                        lines = JsonConvert.DeserializeObject<PDFData>(json);
                                                    }
                                                }
                                                // compare and extract data from the file,and check is data matches with sample data.
                                                GetTable(startPoint, configFilePath, tempFolder, config, sample, startTemplateWords, endTemplateWords,
                                                    startVariables, endVariables, lines, pageNo, sample.Pages.Count(), ref matchesInFile);
                                                // If GetTable left no start points for this page,
                                                // the slot is replaced by a new MatchesInPage
                                                // holding only this point, so a located template is
                                                // still reported, and anything GetTable had put in
                                                // that slot is dropped.
                                                if (matchesInFile.Pages[pageNo - 1] == null || matchesInFile.Pages[pageNo - 1].StartPoints.Count == 0)
                                                {
                                                    matchesInFile.Pages[pageNo - 1] = new MatchesInPage();
                                                    matchesInFile.Pages[pageNo - 1].StartPoints.Add(startPoint);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // End-template matches go into EndPoints of the same
                                            // page slot.
                                            if (matchesInFile.Pages[pageNo - 1] == null)
                                                matchesInFile.Pages[pageNo - 1] = new MatchesInPage();

                                            matchesInFile.Pages[pageNo - 1].EndPoints.Add(startPoint);
                                        }
                                        // The method returns on the first accepted anchor, so this
                                        // code adds at most one point itself.
                                        return matchesInFile;
                                    }
                                }
                            }
                        }
                    }

            }
            catch
            {
            }
            // Reached when no anchor passes the baseline and horizontal checks, or after any
            // exception.
            return null;  
        }

        /// <summary>
        /// Pairs a reader with a second object to release; Dispose closes the reader first and the
        /// other object after it, so whatever the reader reads from stays open until the reader is
        /// done.
        /// </summary>
        private class DataReaderWrapper : IDisposable
{
    private IDisposable disposable;

    public DataReaderWrapper(IDataReader reader, IDisposable disposable)
    {
        this.disposable = disposable;
        Reader = reader;
    }

    public IDataReader Reader { get; }

    public void Dispose()
    {
        Reader.Dispose();
        disposable.Dispose();
    }
}

    /// <summary>
    /// Parses a SQL type string such as "varchar(50)" into BaseType "varchar" and Length 50. A
    /// size that is not one number, as in "decimal(18,2)", leaves Length at -1.
    /// </summary>
    public class DbColumnInfo
    {
        public DbColumnInfo(string name, string type)
        {
            Name = name;
            Type = type;
            // Everything before this index becomes BaseType, and its presence gates the length
            // parse below.
            int parenIndex = Type.IndexOf('(');

            // A size of "(MAX)", in any letter case, keeps Length at -1.
            if (string.Equals(Between(type, "(", ")"), "MAX", StringComparison.OrdinalIgnoreCase))
            {
                Length = -1;
            }
            else if (parenIndex != -1 && !Type.StartsWith("float", StringComparison.InvariantCultureIgnoreCase) && int.TryParse(Between(type, "(", ")"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int length))
            {
                // A float type's number in parentheses is never taken as a length, so "float(53)"
                // keeps Length at -1 and only single integers such as the 50 in "nvarchar(50)" are
                // stored.
                Length = length;
            }

            EscapedName = EscapeIdentifier(name);

            // Without parentheses BaseType is the whole type, so "int" stays "int" while
            // "varchar(50)" becomes "varchar".
            if (parenIndex < 0)
            {
                BaseType = Type;
            }
            else
            {
                BaseType = Type.Substring(0, parenIndex);
            }
        }

            /// <summary>
            /// -1 stands for no known length: MAX, float, a missing size, or a size that doesn't
            /// parse as one integer.
            /// </summary>
            public int Length { get; } = -1; // Char length or varchar
        public string Name { get; set; }
        public string EscapedName { get; }
        public string BaseType { get; set; }
        public string Type { get; set; }
        public bool IsNullable { get; set; }
        public DbValueSource ValueSource { get; set; }
        public DbKeyType KeyType { get; set; }
        public string Collation { get; set; }
        public bool IsString { get; set; }
        public bool IsDate { get; set; }

        /// <summary>
        /// Only columns whose ValueSource is the enum's default value or DbValueSource.Default
        /// count as writable; any other source excludes the column.
        /// </summary>
        public bool CanInsertOrUpdate => ValueSource == default(DbValueSource) || ValueSource == DbValueSource.Default;
    }
        
        /// <summary>
        /// Exposes the rows of an in-memory ExpressionValue array through IDataReader; rowIndex
        /// starts at -1, so the first Read moves to row 0.
        /// </summary>
        private class ExpressionValueReader : IDataReader
        {
            private IntPtr argsPtr;
            private ExpressionValue values;
            private List<DbColumnInfo> columnInfos;
            private Dictionary<string, int> indices;
            // col index of the "__sk_uid" which is an incremental number of the excel row.
            // -1 if not there.
            private int uidCol = -1;
            /// <summary>
            /// Maps a column name to the first row where a string longer than the column's Length
            /// was seen; the cell is still returned unchanged, and later rows for the same column
            /// are not recorded.
            /// </summary>
            public Dictionary<string, int> TruncatedColumns { get; } = new Dictionary<string, int>();
            public ExpressionValueReader(IntPtr argsPtr, ExpressionValue values, List<DbColumnInfo> columnInfos, string uid)
            {
                this.argsPtr = argsPtr;
                this.values = values;

                this.columnInfos = new List<DbColumnInfo>();
                this.columnInfos.AddRange(columnInfos.ToList());
                // Name lookups ignore case, and two columns whose names differ only in case make
                // Dictionary.Add throw ArgumentException.
                indices = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);
                for (int c = 0; c < this.columnInfos.Count; c++)
                {
                    indices.Add(this.columnInfos[c].Name, c);
                }
            }

            private int rowIndex = -1;

            /// <summary>
            /// A null cell or a #N/A error becomes DBNull.Value. With uidCol at -1, field i maps
            /// straight to array column i.
            /// </summary>
            private object GetRawObject(int i)
            {
                if (i == uidCol)
                {
                    return rowIndex;
                }

                //increment index by checking whether uid(__sk_uid) is there or not.
                var cell = values.GetArrayCellValue(rowIndex, i - uidCol - 1);
                if (cell == null) return DBNull.Value;
                if (cell is ErrorWrapper && ((ErrorWrapper)cell).ToErrorType() == ErrorType.NA)
                {
                    return DBNull.Value;
                }

                var strValue = cell as string;
                if (strValue != null && strValue.Length > columnInfos[i].Length)
                {
                    // track
                    if (!TruncatedColumns.ContainsKey(columnInfos[i].Name))
                    {
                        TruncatedColumns.Add(columnInfos[i].Name, rowIndex);
                    }
                }

                return cell;
            }

            /// <summary>
            /// Unknown names throw KeyNotFoundException from the dictionary.
            /// </summary>
            public object this[string name] => this[indices[name]];
            public object this[int i] => GetRawObject(i);

            public int Depth => 1;

            public int FieldCount => columnInfos.Count;

            public bool IsClosed { get; set; }

            public int RecordsAffected => throw new NotImplementedException();

            public void Close()
            {
                IsClosed = true;
            }

            /// <summary>
            /// Nothing is released here; the ExpressionValue passed in is not disposed, so its
            /// lifetime stays with whoever created the reader.
            /// </summary>
            public void Dispose()
            {
            }

            public bool GetBoolean(int i)
            {
                return (bool)GetRawObject(i);
            }

            public byte GetByte(int i)
            {
                return (byte)GetRawObject(i);
            }

            public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
            {
                throw new NotImplementedException();
            }

            public char GetChar(int i)
            {
                return (char)GetRawObject(i);
            }

            public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
            {
                throw new NotImplementedException();
            }

            public IDataReader GetData(int i)
            {
                throw new NotImplementedException();
            }

            public string GetDataTypeName(int i)
            {
                return columnInfos[i].Type;
            }

            public DateTime GetDateTime(int i)
            {
                // Numeric cells are read as OLE Automation dates, where the whole part counts days
                // and the fraction is the time of day, so a fraction of .5 means noon.
                return DateTime.FromOADate((double)GetRawObject(i));
            }

            public decimal GetDecimal(int i)
            {
                // Numeric cells arrive boxed as double, so each numeric getter unboxes a double
                // before converting; casting the object straight to decimal or int would throw
                // InvalidCastException.
                return (decimal)(double)GetRawObject(i);
            }

            public double GetDouble(int i)
            {
                return (double)GetRawObject(i);
            }

            public Type GetFieldType(int i)
            {
                throw new NotImplementedException();
            }

            public float GetFloat(int i)
            {
                return (float)(double)GetRawObject(i);
            }

            public Guid GetGuid(int i)
            {
                // GUID values are stored as strings and parsed on each call; a string that is not
                // a GUID throws FormatException.
                return Guid.Parse((string)GetRawObject(i));
            }

            public short GetInt16(int i)
            {
                return (short)(double)GetRawObject(i);
            }

            public int GetInt32(int i)
            {
                // The cast truncates toward zero, so 3.9 gives 3 and -3.9 gives -3.
                return (int)(double)GetRawObject(i);
            }

            public long GetInt64(int i)
            {
                return (long)(double)GetRawObject(i);
            }

            public string GetName(int i)
            {
                return columnInfos[i].Name;
            }

            public int GetOrdinal(string name)
            {
                return indices[name];
            }

            public DataTable GetSchemaTable()
            {
                throw new NotImplementedException();
            }

            public string GetString(int i)
            {
                return (string)GetRawObject(i);
            }

            public object GetValue(int i)
            {
                return GetRawObject(i);
            }

            public int GetValues(object[] values)
            {
                // Fills one slot per array element, each through GetRawObject with the same null
                // and #N/A handling.
                for (int i = 0; i < values.Length; i++)
                {
                    values[i] = GetRawObject(i);
                }

                return values.Length;
            }

            public bool IsDBNull(int i)
            {
                return GetRawObject(i) == DBNull.Value;
            }

            public bool NextResult()
            {
                throw new NotImplementedException();
            }

            public bool Read()
            {
                rowIndex++;
                // Row 0 and every 1000th row after it call the native hook that checks for
                // cancellation and reports progress; with 2500 rows the calls come at 0, 1000 and
                // 2000.
                if (rowIndex % 1000 == 0)
                {
                    PrilaNexNative._checkCancellationAndReportProgress(argsPtr);
                }
                // Read returns false once rowIndex reaches the row count of the array.
                return rowIndex < values.Rows;
            }
        }

        /// <summary>
        /// Holds the IDataReader members shared by the readers; a subclass supplies GetRawObject,
        /// the column metadata, Read and Dispose.
        /// </summary>
        private abstract class ExpressionValueReaderBase : IDataReader
        {
            protected abstract object GetRawObject(int i);

            public abstract int FieldCount { get; }
            public abstract object this[string name] { get; }
            public abstract string GetName(int i);
            public abstract string GetDataTypeName(int i);
            public abstract int GetOrdinal(string name);
            public int RecordsAffected => throw new NotImplementedException();
            public object this[int i] => GetRawObject(i);
            public int Depth => 1;

            public bool IsClosed { get; set; }

            public void Close()
            {
                IsClosed = true;
            }

            public bool GetBoolean(int i)
            {
                return (bool)GetRawObject(i);
            }

            public byte GetByte(int i)
            {
                return (byte)GetRawObject(i);
            }

            public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
            {
                throw new NotImplementedException();
            }

            public char GetChar(int i)
            {
                return (char)GetRawObject(i);
            }

            public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
            {
                throw new NotImplementedException();
            }

            public IDataReader GetData(int i)
            {
                throw new NotImplementedException();
            }
            public DateTime GetDateTime(int i)
            {
                return DateTime.FromOADate((double)GetRawObject(i));
            }

            public decimal GetDecimal(int i)
            {
                return (decimal)(double)GetRawObject(i);
            }

            public double GetDouble(int i)
            {
                return (double)GetRawObject(i);
            }

            public Type GetFieldType(int i)
            {
                throw new NotImplementedException();
            }

            public float GetFloat(int i)
            {
                return (float)(double)GetRawObject(i);
            }

            public Guid GetGuid(int i)
            {
                return Guid.Parse((string)GetRawObject(i));
            }

            public short GetInt16(int i)
            {
                return (short)(double)GetRawObject(i);
            }

            public int GetInt32(int i)
            {
                return (int)(double)GetRawObject(i);
            }

            public long GetInt64(int i)
            {
                return (long)(double)GetRawObject(i);
            }

            public DataTable GetSchemaTable()
            {
                throw new NotImplementedException();
            }

            public string GetString(int i)
            {
                return (string)GetRawObject(i);
            }

            public object GetValue(int i)
            {
                return GetRawObject(i);
            }

            public int GetValues(object[] values)
            {
                for (int i = 0; i < values.Length; i++)
                {
                    values[i] = GetRawObject(i);
                }

                return values.Length;
            }

            public bool IsDBNull(int i)
            {
                return GetRawObject(i) == DBNull.Value;
            }

            public bool NextResult()
            {
                throw new NotImplementedException();
            }

            public abstract bool Read();

            public abstract void Dispose();
        }

        /// <summary>
        /// Pulls one row at a time from a native row reader into a one-row buffer, so memory stays
        /// at a single row no matter how many rows are read.
        /// </summary>
        private class ExpressionValueRowReader : ExpressionValueReaderBase
        {
            private IntPtr argsPtr;
            private int rows;
            private int cols;
            private IntPtr rowReaderPtr;
            private ExpressionValue rowValues;
            private List<DbColumnInfo> columnInfos;
            // this holds the index of the uid column, it not it will be -1
            private int uidCol = -1;
            protected Dictionary<string, int> indices;

            public ExpressionValueRowReader(IntPtr argsPtr, int rows, int cols, IntPtr rowReaderPtr, List<DbColumnInfo> columnInfos, string uid)
            {
                this.argsPtr = argsPtr;
                this.rows = rows;
                this.cols = cols;
                this.rowReaderPtr = rowReaderPtr;

                // A single 1 x cols buffer is reused for every row and released in Dispose.
                rowValues = new ExpressionValue(1, cols, false, false);

                // Prepend uid
                this.columnInfos = new List<DbColumnInfo>();
                // With a uid name, a synthetic "int" column is placed at field 0 and its value is
                // the current row index, which shifts every data column up by one field.
                if (uid != null)
                {
                    uidCol = 0;
                    this.columnInfos.Add(new DbColumnInfo(uid, "int"));
                }
                this.columnInfos.AddRange(columnInfos.ToList());

                indices = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);

                // Name lookups start at 0, so they match the list positions used by GetName and
                // the getters.
                var col = 0;
                // Duplicate names, including a data column whose name matches uid regardless of
                // case, make Add throw ArgumentException.
                foreach (var c in this.columnInfos)
                {
                    indices.Add(c.Name, col);
                    col++;

                }
            }

            public override int FieldCount => columnInfos.Count;

            public override object this[string name] => this[indices[name]];

            public override string GetName(int i)
            {
                return columnInfos[i].Name;
            }

            public override string GetDataTypeName(int i)
            {
                return columnInfos[i].Type;
            }

            public override int GetOrdinal(string name)
            {
                return indices[name];
            }

            public override void Dispose()
            {
                rowValues.Dispose();
            }


            private int rowIndex = -1;

            protected override object GetRawObject(int i)
            {
                if (i == uidCol)
                {
                    return rowIndex;
                }

                // The buffer column is i - uidCol - 1: with a uid column, field 2 reads buffer
                // column 1, and without one (uidCol -1), field 2 reads buffer column 2.
                var cell = rowValues.GetArrayCellValue(0, i - uidCol - 1);

                if (cell == null)
                {
                    return DBNull.Value;
                }

                if (cell is ErrorWrapper && ((ErrorWrapper)cell).ToErrorType() == ErrorType.NA)
                {
                    return DBNull.Value;
                }

                // A blank string in a non-string column becomes DBNull, so an empty cell never
                // reaches a numeric or date column as "".
                if (cell as string == string.Empty && !columnInfos[i].IsString)
                {
                    return DBNull.Value;
                }
                
                var type = columnInfos[i].BaseType;

                // GUID columns are matched by base type and parsed from their string; a non-GUID
                // string throws FormatException.
                if (type == "uniqueidentifier" || type == "uuid")
                {
                    return Guid.Parse(cell as string);
                }
                else if (columnInfos[i].IsDate && cell is double)
                {
                    // Only double cells in date columns are turned into DateTime, as OLE
                    // Automation dates; other values in date columns pass through as they are.
                    double d = (double)cell;

                    return DateTime.FromOADate(d);
                }

                return cell;
            }

            /// <summary>
            /// Each call moves to the next row and overwrites the shared buffer, so the getters
            /// read the current row until the next Read.
            /// </summary>
            public override bool Read()
            {
                rowIndex++;
                
                // Same cadence as the array reader: row 0 and every 1000th row call the native
                // cancellation and progress hook.
                if (rowIndex % 1000 == 0)
                {
                    PrilaNexNative._checkCancellationAndReportProgress(argsPtr);
                }

                // The row is fetched into the buffer before the bound check, and Read returns
                // false once rowIndex reaches rows.
                PrilaNexNative._fetchRowFromRowReader(rowReaderPtr, rowIndex, rowValues.Address);

                return rowIndex < rows;
            }
        }


        /// <summary>
        /// Plain holder filled field by field by its users; only Attachments starts as an empty
        /// list, and References and every string start null.
        /// </summary>
        public class EmailDetails
        {
            public string To;
            public string From;
            public string CC;
            public string BCC;
            public List<Tuple<string, string, string>> Attachments = new List<Tuple<string, string, string>>();
            public string MessageId;
            public List<string> References;
            public string Subject;

            public string Body;
            public string TextBody;
            public string HtmlBody;
            public string ContentType;
            public double? SentOn;
        }

        /// <summary>
        /// Keeps two running maxima, a primary and a secondary. GetFinalVal returns the primary
        /// whenever any primary value was set and falls back to the secondary, so secondary 12 then
        /// primary 10 and 15 gives 15, while only secondary 12 and 20 gives 20.
        /// </summary>
        private class OneDDimension
        {
            private double _Value;
            private double _SecValue;

            public OneDDimension(bool isSecVal, double val)
            {
                ChecknSetVal(isSecVal, val);
            }

            private bool _IsPriValueSet { get; set; }

            private bool _IsSecValueSet { get; set; }

            /// <summary>
            /// The first value for a slot is taken as given, even if negative or smaller than later
            /// ones; after that a value replaces it only if larger.
            /// </summary>
            public void ChecknSetVal(bool isSecValue, double val)
            {
                if (isSecValue)
                {
                    if (!_IsSecValueSet)
                    {
                        _SecValue = val;
                        _IsSecValueSet = true;
                    }
                    else
                    {
                        if (_SecValue < val)
                            _SecValue = val;
                    }
                }
                else
                {
                    if (!_IsPriValueSet)
                    {
                        _Value = val;
                        _IsPriValueSet = true;
                    }
                    else
                    {
                        if (_Value < val)
                            _Value = val;
                    }
                }
            }

            public double GetFinalVal()
            {
                if (_IsPriValueSet)
                    return _Value;

                return _SecValue;
            }
        }

        /// <summary>
        /// Adds a CustomHeight flag that can only go from true to false. Once any call passes
        /// customHeight false, the flag stays false and later heights are ignored, so only rows
        /// where every contribution was custom keep collecting maxima.
        /// </summary>
        private class RowMetaData : OneDDimension
        {
            /// <summary>
            /// A true isSecValue (callers pass whether the template cell is merged) fills the
            /// secondary slot, as in ChecknSetVal.
            /// </summary>
            public RowMetaData(bool customHeight, bool isSecValue, double height) : base(isSecValue, height)
            {
                CustomHeight = customHeight;
            }

            public bool CustomHeight { get; private set; }

            public void ChecknSetVal(bool customHeight, bool isSecValue, double val)
            {
                // After the flag drops to false, calls return before touching either height.
                if (!CustomHeight) return;

                if (!customHeight)
                {
                    CustomHeight = customHeight;
                    return;
                }
                // Resolves to the two-argument base overload, which applies the running-maximum
                // rule.
                ChecknSetVal(isSecValue, val);
            }
        }

        private partial class LinkHelper
        {
            /// <summary>
            /// Win32 imports from kernel32; only GetShortPathName sets SetLastError, so
            /// Marshal.GetLastWin32Error gives a meaningful code only after that call.
            /// </summary>
            [DllImport("kernel32.dll", EntryPoint = "GetShortPathName", CharSet = CharSet.Auto, SetLastError = true)]
            private static extern uint GetShortPathName(string lpszLongPath, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder lpszShortPath, uint cchBuffer);

            // see https://msdn.microsoft.com/en-us/library/windows/desktop/aa363813(v=vs.85).aspx
            [DllImport("Kernel32.dll", EntryPoint = "CreateHardLink", CharSet = CharSet.Auto)]
            private static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

            // see https://msdn.microsoft.com/en-us/library/windows/desktop/aa363866(v=vs.85).aspx
            // dwFlags | 0x2 is required for allowing creation without administrator access.
            [DllImport("kernel32.dll", EntryPoint = "CreateSymbolicLink", CharSet = CharSet.Auto)]
            [return: MarshalAs(UnmanagedType.I1)]
            private static extern bool CreateSymbolicLink(string lpSymlinkFileName, string lpTargetFileName, SYMBOLIC_LINK_FLAG dwFlags);
        }

        /// <summary>
        /// Maps PostgreSQL type names, matched without regard to case, to NpgsqlDbType; both long
        /// and short spellings share a value, so "VARCHAR" and "character varying" both give
        /// Varchar, and names not listed have no entry.
        /// </summary>
        private static Dictionary<string, NpgsqlDbType> pgDbTypes = new Dictionary<string, NpgsqlDbType>(StringComparer.InvariantCultureIgnoreCase)
        {
            { "integer" , NpgsqlDbType.Integer },
            { "int", NpgsqlDbType.Integer },
            { "bigint", NpgsqlDbType.Bigint },
            { "smallint", NpgsqlDbType.Smallint },
            { "boolean", NpgsqlDbType.Boolean },
            { "bool", NpgsqlDbType.Boolean },
            { "date", NpgsqlDbType.Date },
            { "time", NpgsqlDbType.Time },
            { "timestamp", NpgsqlDbType.Timestamp },
            { "double precision", NpgsqlDbType.Double },
            { "money", NpgsqlDbType.Money },
            { "numeric", NpgsqlDbType.Numeric },
            { "decimal", NpgsqlDbType.Numeric },
            { "real", NpgsqlDbType.Real },
            { "character", NpgsqlDbType.Char },
            { "char", NpgsqlDbType.Char },
            { "text", NpgsqlDbType.Text },
            { "json", NpgsqlDbType.Json },
            { "xml", NpgsqlDbType.Xml },
            { "citext", NpgsqlDbType.Citext },
            { "character varying", NpgsqlDbType.Varchar },
            { "varchar", NpgsqlDbType.Varchar },
            { "uuid", NpgsqlDbType.Uuid },
            { "oid", NpgsqlDbType.Oid },
        };
        /// <summary>
        /// Day, abbreviated month name and four-digit year separated by slashes; the two entries
        /// differ only in whether the day has a leading zero.
        /// </summary>
        private static string[] DateFormats = new[] { "d/MMM/yyyy", "dd/MMM/yyyy" };

        private static readonly int[] repeatNotFoundCodes = { 29001, 107004, 30001 };

        private static readonly XNamespace skt = "http://www.prilanex.com/xml-transform";

        /// <summary>
        /// Built once and shared, since a Markdig pipeline can be reused across conversions.
        /// Besides the substitution extension, it enables extra emphasis and list styles, turns
        /// bare URLs into links, makes every single line break a hard break, and allows attribute
        /// blocks such as {.class} on elements.
        /// </summary>
        internal static readonly MarkdownPipeline mdPipeline = new MarkdownPipelineBuilder()
                .Use<SubstitutionExtension>()
                .UseEmphasisExtras()
                .UseListExtras()
                .UseAutoLinks()
                .UseSoftlineBreakAsHardlineBreak()
                .UseGenericAttributes()
            .Build();

        /// <summary>
        /// Turns a placeholder element in a parsed HTML template into output for one value, guided
        /// by its attributes: raw-html inserts markup, type and format control the text, and
        /// attribute redirects the text into an attribute of the parent.
        /// </summary>
        private static void IncludereplaceElementField(AngleSharp.Dom.IElement replaceElement, object v, HtmlParser parser, IDocument template)
        {
            var format = replaceElement.GetAttribute("format");
            var attribute = replaceElement.GetAttribute("attribute");
            var dataType = replaceElement.GetAttribute("type");
            string output;

            // With raw-html, a string value is parsed as a fragment in the parent's context and
            // its nodes take the placeholder's place, while a non-string value just removes the
            // placeholder.
            if (replaceElement.HasAttribute("raw-html"))
            {
                if (v is string)
                {
                    replaceElement.Replace(parser.ParseFragment((string)v,
                        replaceElement.ParentElement).ToArray());
                }
                else
                {
                    replaceElement.Remove();
                }
            }

            if (v is ErrorWrapper)
            {
                var errorType = ((ErrorWrapper)v).ToErrorType();
                // #N/A and a None error print as empty text, like null, and other errors use their
                // spreadsheet error text.
                if (errorType == ErrorType.NA || errorType == ErrorType.None) // treat as null
                {
                    output = string.Empty;
                }
                else
                {
                    output = CellValueFormatter.ErrorToString(errorType);
                }
            }
            else if (v != null)
            {
                if (dataType.EqualsI("date") && v is double)
                {
                    var d = (double)v;
                    var date = DateTime.FromOADate(d);

                    // A date-typed double is read as an OLE Automation date and formatted with
                    // invariant culture, so month abbreviations come out in English; without a
                    // format the default is "dd/MMM/yyyy".
                    output = date.ToString(String.IsNullOrEmpty(format) ? "dd/MMM/yyyy" : format, CultureInfo.InvariantCulture);
                }
                else
                {
                    // Without a format the value is converted with invariant culture, so 1.5
                    // prints as "1.5" whatever the thread culture. With one, format is a composite
                    // string, so "{0:N2}" and 1234.5 give "1,234.50".
                    output = String.IsNullOrEmpty(format) ?
                        Convert.ToString(v, CultureInfo.InvariantCulture) :
                        String.Format(CultureInfo.InvariantCulture, format, v);
                }
            }
            else
                output = "";

            // Without an attribute name the placeholder is replaced by a text node, so output is
            // inserted as text and not parsed as markup.
            if (attribute == null)
                replaceElement.Replace(template.CreateTextNode(output));
            else
            {
                (replaceElement.Parent as IElement)?.SetAttribute(attribute, output);
                // The placeholder is removed even when its parent is not an element and no
                // attribute could be set.
                replaceElement.Remove();
            }
        }
    }
}
