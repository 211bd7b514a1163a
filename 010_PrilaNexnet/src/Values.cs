/*
 * Exposes a two-dimensional ExpressionValue as a read-only grid source for the data-from-text
 * dialog and derives the import column descriptions from it. Construction stores the array and its
 * size, then rebuilds the shared context's ColumnInfos with one entry per data column, plus
 * filename, filepath and row pseudo-columns. Each data column gets a header, a guessed format and
 * default values. Grid callbacks read cells through CellValueFormatter and filter columns by the
 * context's search text. They also turn grid selections and double-clicks into changes on the
 * context's import columns, scrolling the dialog's ColumnSpecs list to match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PrilaNex.AppModel;

namespace PrilaNex.net
{
    class Values : ValuesGridSource
    {
        DataFromTextContext context;
        /// <summary>
        /// Null when the supplied values are not an ExpressionValue; the cell accessors then return
        /// an empty string and rows and columns stay 0.
        /// </summary>
        ExpressionValue arr;
        int rows = 0;
        int columns = 0;

        /// <summary>
        /// A null values object leaves the grid empty and raises no notification; otherwise
        /// PopulateArray fills ColumnInfos before the context is told the columns changed.
        /// </summary>
        public Values(object values, DataFromTextContext context)
        {
            this.context = context;
            if (values != null)
            {
                PopulateArray(values);
                context.OnColumnsChanged();
            }
        }

        private void PopulateArray(object values)
        {
            arr = values as ExpressionValue;
            if (arr != null)
            {
                columns = arr.Cols;
                rows = arr.Rows;
                UpdateColumnInfos();
                context.OnColumnsChanged();
            }
        }

        public override int Rows
        {
            get
            {
                return rows;
            }
        }

        public override int Columns
        {
            get
            {
                return columns;
            }
        }

        /// <summary>
        /// Row 0 of the array is read as the header row; the column builder uses this only when the
        /// context's header option is checked.
        /// </summary>
        public string GetColumnHeader(int col)
        {
            if (arr == null)
            {
                return string.Empty;
            }
            var value = arr.GetArrayCellValue(0, col);
            return CellValueFormatter.CellValueToStr(value);
        }

        public override string GetColumnName(int col)
        {
            // Grid names are 1-based and independent of the header text, so column 0 is shown as
            // "Column 1".
            return "Column " + (col + 1).ToString(CultureInfo.InvariantCulture);
        }

        public override string GetFormattedValue(int row, int col)
        {
            if (arr == null)
            {
                return string.Empty;
            }
            var value = arr.GetArrayCellValue(row, col);
            return CellValueFormatter.CellValueToStr(value);
        }

        public override string GetRowName(int row)
        {
            return null;
        }

        public override bool IsReference
        {
            get { return false; }
        }

        public override bool ShowDropDownForHeader(int row)
        {
            return false;
        }


        /// <summary>
        /// One row is marked header-like only when the array has rows and the header option is on;
        /// an empty array reports none even with headers checked.
        /// </summary>
        public override int HeaderLikeRows
        {
            get
            {
                if (rows == 0)
                {
                    return 0;
                }
                else
                {
                    return context.IsHeadersChecked ? 1 : 0;
                }
            }
        }

        public override string SeparatorText
        {
            get
            {
                return "Data";
            }
        }

        /// <summary>
        /// An empty search text shows every column; otherwise a column is shown when its
        /// ColumnInfos header contains the search text, ignoring case. col indexes ColumnInfos,
        /// whose first entries line up with the data columns.
        /// </summary>
        public override bool IsDisplayed(int col)
        {
            if (context.SearchColumn == "")
            {
                return true;
            } else if (context.ColumnInfos[col].Header.IndexOf(context.SearchColumn, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            } else
            {
                return false;
            }
        }

        public override void SetSelectedCell(int row, int col)
        {
            // Negative columns carry no data column and are ignored. The mapping is refreshed next
            // so SourceColumnMapping reflects the current import columns.
            if (col < 0)
            {
                return;
            }
            context.UpdateColumnMapping();

            //clear existing selection
            context.ImportColumns.Select(c => {
                c.IsSelected = false;
                return c;
            }).ToList();

            var first = true;
            // A grid column past the end of the mapping has no import columns, so the selection is
            // simply left cleared.
            if (col >= context.SourceColumnMapping.Count)
            {
                return;
            }
            // One source column may feed several import columns; all of them are selected, but the
            // list is scrolled only to the first.
            foreach (var importColumn in context.SourceColumnMapping[col])
            {
                if (first)
                {
                    (PrilaNexWindow.CurrentDialog as DataFromTextWindow).ColumnSpecs.ScrollIntoView(context.ImportColumns[importColumn]);
                }
                first = false;
                context.ImportColumns[importColumn].IsSelected = true;
            }

        }

        public override void OnDoubleClick(int row, int col)
        {
            // Adds the clicked column's description as an import column, then scrolls the dialog's
            // list to the last import column.
            context.OnAddSelectedColumn(null, context.ColumnInfos[col]);
            (PrilaNexWindow.CurrentDialog as DataFromTextWindow).ColumnSpecs.ScrollIntoView(context.ImportColumns.Last());
        }

        /// <summary>
        /// Rebuilds ColumnInfos from scratch, so it ends up with columns + 3 entries: the data
        /// columns in order, then filename, filepath and row. With headers checked, a column is
        /// named and matched by its first-row text and its format is detected from row 1 onward.
        /// Otherwise it is named and matched by its 1-based number. Linewise mode defaults missing
        /// values to an empty string instead of #N/A.
        /// </summary>
        private void UpdateColumnInfos()
        {
            context.ColumnInfos.Clear();

            for (var col = 0; col < columns; col++)
            {
                context.ColumnInfos.Add(new DataFromXFunctionContext.ColumnInfo
                {
                    Header = context.IsHeadersChecked ? GetColumnHeader(col) : (col + 1).ToString(CultureInfo.InvariantCulture),
                    Format = DetectFormat(arr, context.IsHeadersChecked ? 1: 0, col),
                    DefaultValue = context.IsLinewise ? "" : "#N/A",
                    IfErrorValue = "#VALUE!",
                    MatchType = context.IsHeadersChecked ? "Full" : "Number",
                    MatchText = context.IsHeadersChecked ? GetColumnHeader(col): (col+1).ToString(),
                });
            }

            context.ColumnInfos.Add(new DataFromXFunctionContext.ColumnInfo
            {
                Header = "filename",
                MatchType = "filename",
                MatchText = "",
            });
            context.ColumnInfos.Add(new DataFromXFunctionContext.ColumnInfo
            {
                Header = "filepath",
                MatchType = "filepath",
                MatchText = "",
            });
            context.ColumnInfos.Add(new DataFromXFunctionContext.ColumnInfo
            {
                Header = "row",
                MatchType = "row",
                MatchText = "",
            });

            context.ColumnMappingChanged = true;
        }

        /// <summary>
        /// Classifies one column by sampling its rows from startRow onward. The first sampled row
        /// seeds the candidates: which date patterns match, a leading $ or trailing %, and whether
        /// the rest parses as a double. Later rows can only clear these flags or narrow the date
        /// patterns, while hasTrimmed can only be set. The result is the first remaining date code,
        /// else Percentage or Number, else Text or Trim Text depending on whether any value had
        /// surrounding whitespace.
        /// </summary>
        private string DetectFormat(ExpressionValue arr, int startRow, int columnIndx)
        {
            var maxTestRows = 100;

            //generate list of allowable date formats
            var possibleDateFormats = GenerateAllowableDateFormats();
            var hasTrimmed = false;
            var hasPositivePctSign = false;
            var hasPositiveDollarSign = false;
            var hasDate = false;
            var hasNumber = false;

            //test each row to find acceptable formats
            for (var row = startRow; row < arr.Rows; row++)
            {
                // The limit is a row index, not a count, so sampling stops after index 100 whether
                // or not a header row was skipped; at most 101 rows are examined.
                if (row > maxTestRows)
                {
                    break;
                }
                var stringValue = CellValueFormatter.CellValueToStr(arr.GetArrayCellValue(row, columnIndx));
                var trimmed = stringValue.Trim();
                if (trimmed.Length < stringValue.Length)
                {
                    hasTrimmed = true;
                    stringValue = trimmed;
                }
                double number;
                bool isPct = stringValue.EndsWith("%");
                bool isDollar = stringValue.StartsWith("$");
                if (row == startRow)
                {
                    // Keys are parse patterns and values are display codes, with several keys
                    // sharing one code. Every key whose code was matched is kept, so 05/03/2021
                    // keeps all keys with code d/m/yyyy or m/d/yyyy for later rows to decide
                    // between.
                    var dateFormats = determineDateFormats(stringValue, possibleDateFormats.Keys);
                    hasDate = dateFormats.Any();
                    if (hasDate)
                    {
                        var formatKeys = dateFormats.Select(d => possibleDateFormats[d]).Distinct();
                        possibleDateFormats = possibleDateFormats.Where(p => formatKeys.Contains(p.Value))
                            .ToDictionary(d => d.Key, d => d.Value);
                    }

                    hasPositivePctSign = isPct;
                    if (isPct)
                    {
                        stringValue = stringValue.Substring(0, stringValue.Length - 1).Trim();
                    }

                    hasPositiveDollarSign = isDollar;
                    if (isDollar)
                    {
                        stringValue = stringValue.Substring(1, stringValue.Length - 1).Trim();
                    }

                    if (double.TryParse(stringValue, out number))
                    {
                        hasNumber = true;
                    }
                }
                else
                {
                    if (hasDate)
                    {
                        // Worked example: after 05/03/2021, a row 25/03/2021 parses only under
                        // day-first patterns, so the intersection leaves code d/m/yyyy. A row
                        // matching no remaining code turns date detection off for the rest of the
                        // column.
                        var dateFormats = determineDateFormats(stringValue, possibleDateFormats.Keys);
                        var formatKeys = dateFormats.Select(d => possibleDateFormats[d]).Distinct();
                        var commonKeys = possibleDateFormats.Values.Distinct().Intersect(formatKeys);
                        if (!commonKeys.Any())
                        {
                            hasDate = false;
                        } else {
                            possibleDateFormats = possibleDateFormats.Where(p => commonKeys.Contains(p.Value))
                            .ToDictionary(d => d.Key, d => d.Value);
                        }
                    }

                    //percentage conclusion can be made as soon as a non-percentage number, or non-trailing per cent sign is seen
                    hasPositivePctSign &= isPct;
                    if (isPct)
                    {
                        stringValue = stringValue.Substring(0, stringValue.Length - 1);
                    }

                    //same for dollars
                    hasPositiveDollarSign &= isDollar;
                    if (isDollar)
                    {
                        stringValue = stringValue.Substring(1, stringValue.Length - 1).Trim();
                    }

                    // Number status is only ever revoked; once one sampled value fails to parse,
                    // later parsable values cannot restore it.
                    if (hasNumber && !double.TryParse(stringValue, out number))
                    {
                        hasNumber = false;
                    }

                }
                //break out early if input is not homogenous
                if (!hasDate && !hasNumber && hasTrimmed)
                {
                    break;
                }
            }

            if (hasDate)
            {
                // Returns the display code of the first entry left in the narrowed dictionary.
                return possibleDateFormats.First().Value;
            } else if (hasNumber)
            {
                return hasPositivePctSign ? "Percentage" : "Number";
            } else if (!hasTrimmed)
            {
                return "Text";
            } else
            {
                return "Trim Text";
            }
        }

        /// <summary>
        /// Builds the parse-pattern to display-code table. Besides five fixed compact yyyyMMdd
        /// forms, it combines the separators -, / and space with day-first, month-first and
        /// year-first orders. Day and month may have one or two digits and the year two or four,
        /// each optionally followed by a time with minutes or seconds. A second pass does the same
        /// with abbreviated month names over - and space. Display codes collapse digit widths, so
        /// d/M/yy and dd/MM/yy both map to d/m/yy.
        /// </summary>
        private static Dictionary<string, string> GenerateAllowableDateFormats()
        {
            var possibleDateFormats = new Dictionary<string, string>
                {
                    { "yyyyMMdd", "yyyymmdd" },
                    { "yyyyMMddHHmm", "yyyymmddHHmm" },
                    { "yyyyMMdd HHmm", "yyyymmdd HHmm" },
                    { "yyyyMMddHHmmss", "yyyymmddHHmmss" },
                    { "yyyyMMdd HHmmss", "yyyymmdd HHmmss" },
                };

            var punctuation = new[] { "-", "/", " " };
            foreach (var punc in punctuation)
            {
                for (var d = 0; d < 2; d++)  //one or two digit day
                {
                    var dd = d == 0 ? "d" : "dd";
                    for (var m = 0; m < 2; m++)  //one or two digit month
                    {
                        var mm = m == 0 ? "M" : "MM";
                        for (var y = 0; y < 2; y++)  //two or four digit year
                        {
                            var yy = y == 0 ? "yy" : "yyyy";

                            var fmt1 = new[] { "d", "m", yy };
                            var fmt2 = new[] { "m", "d", yy };
                            var fmt3 = new[] { yy, "m", "d" };

                            //temporary strings
                            var tmpdmy = string.Join(punc, new[] { dd, mm, yy });
                            var tmpmdy = string.Join(punc, new[] { mm, dd, yy });
                            var tmpymd = string.Join(punc, new[] { yy, mm, dd });

                            possibleDateFormats.Add(tmpdmy, string.Join(punc, fmt1));
                            possibleDateFormats.Add(tmpmdy, string.Join(punc, fmt2));
                            possibleDateFormats.Add(tmpymd, string.Join(punc, fmt3));

                            //add variants with hours and minutes, possibly seconds
                            for (var H = 0; H < 2; H++)
                            {
                                // Both hour spellings, HH and H, map to the same h:mm or h:mm:ss
                                // display code.
                                var HH = H == 0 ? "HH" : "H";
                                possibleDateFormats.Add(tmpdmy + " " + HH + ":mm", string.Join(punc, fmt1) + " " + "h:mm");
                                possibleDateFormats.Add(tmpmdy + " " + HH + ":mm", string.Join(punc, fmt2) + " " + "h:mm");
                                possibleDateFormats.Add(tmpymd + " " + HH + ":mm", string.Join(punc, fmt3) + " " + "h:mm");
                                possibleDateFormats.Add(tmpdmy + " " + HH + ":mm:ss", string.Join(punc, fmt1) + " " + "h:mm:ss");
                                possibleDateFormats.Add(tmpmdy + " " + HH + ":mm:ss", string.Join(punc, fmt2) + " " + "h:mm:ss");
                                possibleDateFormats.Add(tmpymd + " " + HH + ":mm:ss", string.Join(punc, fmt3) + " " + "h:mm:ss");
                            }
                        }
                    }
                }
            }

            var punctuation2 = new[] { "-", " " };
            foreach (var punc in punctuation2)
            {
                for (var d = 0; d < 2; d++)  //one or two digit day
                {
                    var dd = d == 0 ? "d" : "dd";
                    var mm = "MMM";
                    for (var y = 0; y < 2; y++)  //two or four digit year
                    {
                        var yy = y == 0 ? "yy" : "yyyy";

                        var fmt1 = new[] { "d", "mmm", yy };
                        var fmt2 = new[] { "mmm", "d", yy };
                        var fmt3 = new[] { yy, "mmm", "d" };

                        //temporary strings
                        var tmpdmy = string.Join(punc, new[] { dd, mm, yy });
                        var tmpmdy = string.Join(punc, new[] { mm, dd, yy });
                        var tmpymd = string.Join(punc, new[] { yy, mm, dd });

                        possibleDateFormats.Add(tmpdmy, string.Join(punc, fmt1));
                        possibleDateFormats.Add(tmpmdy, string.Join(punc, fmt2));
                        possibleDateFormats.Add(tmpymd, string.Join(punc, fmt3));

                        //add variants with hours and minutes, possibly seconds
                        for (var H = 0; H < 2; H++)
                        {
                            var HH = H == 0 ? "HH" : "H";
                            possibleDateFormats.Add(tmpdmy + " " + HH + ":mm", string.Join(punc, fmt1) + " " + "h:mm");
                            possibleDateFormats.Add(tmpmdy + " " + HH + ":mm", string.Join(punc, fmt2) + " " + "h:mm");
                            possibleDateFormats.Add(tmpymd + " " + HH + ":mm", string.Join(punc, fmt3) + " " + "h:mm");
                            possibleDateFormats.Add(tmpdmy + " " + HH + ":mm:ss", string.Join(punc, fmt1) + " " + "h:mm:ss");
                            possibleDateFormats.Add(tmpmdy + " " + HH + ":mm:ss", string.Join(punc, fmt2) + " " + "h:mm:ss");
                            possibleDateFormats.Add(tmpymd + " " + HH + ":mm:ss", string.Join(punc, fmt3) + " " + "h:mm:ss");
                        }
                    }
                }
            }

            return possibleDateFormats;
        }

        /// <summary>
        /// Returns every pattern under which the whole string parses exactly with the invariant
        /// culture; an empty list means the value fits none of the given layouts.
        /// </summary>
        public static List<string> determineDateFormats(string dateString, IEnumerable<string> possibleFormats)
        {
            DateTime dt;
            List<string> formats = new List<string>();
            foreach (var format in possibleFormats)
            {
                if (DateTime.TryParseExact(dateString, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                {
                    formats.Add(format);
                }
            }
            return formats;
        }
    }
}
