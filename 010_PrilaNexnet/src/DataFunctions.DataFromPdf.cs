/*
 * Extracts structured rows from PDF files for a native caller and writes them into a result array.
 * It first checks that the image analyzer library and an export jar can be found, then loads a
 * sample words file and a config from a config folder. For each input file it runs a java process
 * that renders pages as images and word data into a temp folder, then matches templates page by
 * page. A column map built from the options array (resultOrder) links each template variable or
 * table column, plus page number, serial number and file name, to an output column. Rows from all
 * files are appended through one shared row counter, and conversion to numbers or dates runs only
 * after every file is processed.
 */
using GraphX.PCL.Common.Enums;
using Microsoft.Win32;
using Newtonsoft.Json;
using PrilaNex.AppModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Markdig;
using MsgReader.Outlook;
using DocumentFormat.OpenXml.Presentation;

namespace PrilaNex.net
{
    static internal partial class DataFunctions
    {
        /// <summary>
        /// Each thread sees its own value of this field, which stays null on a thread until it is
        /// assigned there.
        /// </summary>
        [ThreadStatic]
        public static ConnectionProvider ConnectionProvider;

        /// <summary>
        /// Looks for the jar beside the executing assembly first, then under Tools/PrilaNexPdf in
        /// the tools parent path, and returns null when it is in neither place.
        /// </summary>
        public static string GetExportPdfContentJarPath()
        {
            string fileName = "export-pdf-content.jar";

            string jarPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            jarPath = Path.Combine(jarPath, fileName);

            if (File.Exists(jarPath))
            {
                return jarPath;
            }

            jarPath = Path.Combine(PrilaNexNative._getToolsParentPath(), "Tools", "PrilaNexPdf", fileName);

            if (File.Exists(jarPath))
            {
                return jarPath;
            }
            return null;
        }

        // Returns error message
        public static string ValidatePdfDependencies()
        {
            // A null version is reported as the library not being found.
            if (PdfImageAnalyzerMethods.DllVersion == null)
            {
                return "PdfImageAnalyzer could not be located";
            }

            Version expectedPdfImageAnalyzerVersion = new Version(1, 0, 0, 0);
            if (PdfImageAnalyzerMethods.DllVersion != expectedPdfImageAnalyzerVersion)
            {
                return $"Expected PdfImageAnalyzer version to be {expectedPdfImageAnalyzerVersion}. Actual version is {PdfImageAnalyzerMethods.DllVersion}";
            }

            if (GetExportPdfContentJarPath() == null)
            {
                return "export-pdf-content.jar could not be located";
            }

            // Null means every check passed; callers test the result with IsNullOrEmpty.
            return null;
        }

        /// <summary>
        /// configFilePath is a folder that must hold Words.json, Config.json and, in Fixed mode,
        /// Template1.png. fileNames and passwords may each be a scalar or an array read by row
        /// index. minPage and maxPage are 1-based, and a maxPage of zero or less means the last
        /// page. argsPtr is only used to resolve file paths.
        /// </summary>
        public static ErrorCode DataFromPDF(IntPtr argsPtr, IntPtr fileNamesPtr, IntPtr passwordsPtr, String configFilePath, IntPtr optionsPtr, int minPage, int maxPage, IntPtr resultPtr, out IntPtr errorMsgPtr, out int errorMsgLength)
        {
            ExpressionValue result = new ExpressionValue(resultPtr);
            errorMsgPtr = IntPtr.Zero;
            errorMsgLength = 0;

            string dependencyError = ValidatePdfDependencies();
            if (!string.IsNullOrEmpty(dependencyError))
            {
                // The message is allocated with StringToCoTaskMemUni, so the caller owns that
                // memory, and the length is given in characters.
                errorMsgPtr = Marshal.StringToCoTaskMemUni(dependencyError);
                errorMsgLength = dependencyError.Length;
                return ErrorCode.DataFromPDFException;
            }

            ExpressionValue fileNames = null;
            if (fileNamesPtr != IntPtr.Zero)
            {
                fileNames = new ExpressionValue(fileNamesPtr);
            }
            // A scalar holding null counts as no file names; the file loop then runs zero times
            // and the call returns Success with the result untouched.
            if (fileNames != null && !fileNames.IsArray && fileNames.ScalarValue == null)
            {
                fileNames = null;
            }
            ExpressionValue passwords = null;
            if (passwordsPtr != IntPtr.Zero)
            {
                passwords = new ExpressionValue(passwordsPtr);
            }
            // A null scalar password is treated the same as no passwords, so no password argument
            // is passed to the jar.
            if (passwords != null && !passwords.IsArray && passwords.ScalarValue == null)
            {
                passwords = null;
            }
            ExpressionValue options = null;
            if (optionsPtr != IntPtr.Zero)
            {
                options = new ExpressionValue(optionsPtr);
            }
            try
            {
                PDFData sampleData;
                using (StreamReader reader = new StreamReader(Path.Combine(configFilePath, "Words.json")))
                {
                    string sampleInJson = reader.ReadToEnd();
                    sampleData = JsonConvert.DeserializeObject<PDFData>(sampleInJson);
                }
                Config config;
                using (StreamReader reader = new StreamReader(Path.Combine(configFilePath, "Config.json")))
                {
                    string json = reader.ReadToEnd();
                    config = JsonConvert.DeserializeObject<Config>(json);
                }

                // columnCount is the number of named result slots. Fixed mode counts Template1
                // variables only. Table mode adds the table columns, and also the Template2
                // variables when the end template is used. Example: 2 variables and 3 columns with
                // no end template give 5, so resultOrder has 8 entries.
                int columnCount = config.Template1.Variables.Count();

                if (config.Mode == "Table")
                {
                    columnCount += config.Table.Columns.Count();
                    if (config.EndsOnEndTemplate.IsEnd)
                    {
                        columnCount += config.Template2.Variables.Count();
                    }
                }

                // Array to store the Column index of output array on the basis of Variable Name or Column Name.
                // columnCount + 3 last 3 index are reserved for pageNo, serialNo, fileName.
                int[] resultOrder = Enumerable.Repeat(-1, columnCount + 3).ToArray();

                // setting resultOrder
                if (options != null)
                {
                    // Options is read column by column. Row 0 holds the header, row 1 the
                    // "sk_field" marker for the built-in fields, row 2 the type and row 3 the
                    // default value.
                    for (int columnNum = 0; columnNum < options.Cols; columnNum++)
                    {
                        var header = options.GetArrayCellValue(0, columnNum) as string;
                        var isSkField = options.GetArrayCellValue(1, columnNum) as string;
                        if (isSkField == "sk_field")
                        {
                            if (header == "Page No")
                            {
                                // The three built-in fields live in the slots after the named
                                // ones: columnCount for page, +1 for serial number and +2 for file
                                // name.
                                resultOrder[columnCount] = columnNum;
                            }
                            else if (header == "Serial No")
                            {
                                resultOrder[columnCount + 1] = columnNum;
                            }
                            else if (header == "File Name")
                            {
                                resultOrder[columnCount + 2] = columnNum;
                            }
                        }
                        else
                        {
                            // Find index of Variable Name or Column Name and store the index at resultOrder.
                            int index = -1;
                            // In Fixed mode the slot index is simply the variable's position in
                            // Template1.
                            if (config.Mode == "Fixed")
                            {
                                index = config.Template1.Variables.IndexOf(variable => variable.Name == header);
                            }
                            else
                            {
                                // For finding the Column Name in config.Table
                                index = config.Table.Columns.IndexOf(column => column.Name == header);
                                // Table mode slot layout puts table columns first, then Template1
                                // variables offset by the column count, then Template2 variables
                                // offset by both counts. Example: with 3 columns, a header naming
                                // the second Template1 variable gets slot 1 + 3 = 4.
                                if (index < 0)
                                {
                                    // For finding the Variable Name in config.Template1
                                    index = config.Template1.Variables.IndexOf(variable => variable.Name == header);
                                    if (index < 0)
                                    {
                                        // For finding the Variable Name in config.Template2
                                        if (config.EndsOnEndTemplate.IsEnd)
                                        {
                                            index = config.Template2.Variables.IndexOf(variable => variable.Name == header);
                                            if (index >= 0)
                                            {
                                                index = index + config.Template1.Variables.Count() + config.Table.Columns.Count();
                                            }
                                        }
                                    }
                                    else
                                    {
                                        index += config.Table.Columns.Count();
                                    }
                                }
                            }

                            // A header matching nothing leaves its output column unfilled. When
                            // two headers name the same item, the later column wins the slot.
                            if (index >= 0)
                            {
                                resultOrder[index] = columnNum; // storing index
                            }
                        }
                    }
                }

                // conversion of sample data of templates in LayoutText
                var wordsInSampleTemplate = GetDataInTemplateArea(sampleData.Pages[config.Template1.PageNumber - 1], config.Template1, config.Width, config.Height, new PdfImagePoint { X = config.Template1.Area.X, Y = config.Template1.Area.Y });
                // Stays empty unless Table mode uses an end template. Template PageNumber is
                // 1-based, hence the -1 when indexing Pages.
                var dataInSample2 = new List<WordDetails>();
                if (config.Mode == "Table" && config.EndsOnEndTemplate.IsEnd)
                {
                    dataInSample2 = GetDataInTemplateArea(sampleData.Pages[config.Template2.PageNumber - 1], config.Template2, config.Width, config.Height, new PdfImagePoint { X = config.Template2.Area.X, Y = config.Template2.Area.Y });
                }

                // conversion of all pdf in LayoutText
                string jarPath = GetExportPdfContentJarPath();
                string textFileName = "Words";
                string imageFileName = "Page";
                string format = "png";
                int row = 0;
                // The loop condition also protects against fileNames being null.
                for (int fileRow = 0; fileNames != null && fileRow < fileNames.Rows; fileRow++)
                {
                    // create tempFolder for conversion
                    string tempFolder = Path.Combine(PrilaNexNative._getTempDataPath(), Guid.NewGuid().ToString("N"));
                    // Each file gets its own GUID-named folder, so the outputs of different files
                    // cannot overwrite each other.
                    Directory.CreateDirectory(tempFolder);

                    string fileName = (fileNames.IsArray ? fileNames.GetArrayCellValue(fileRow, 0) : fileNames.ScalarValue) as string;
                    // An empty file name skips the file without an error and adds no rows.
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        string filePath = PrilaNexNative._resolveFilePath(argsPtr, fileName, FileAccessPurpose.Read);
                        // A missing file returns at once, so later files are not processed and the
                        // final type conversion does not run.
                        if (!File.Exists(filePath))
                        {
                            string msg = "File does not exist";
                            errorMsgPtr = Marshal.StringToCoTaskMemUni(msg);
                            errorMsgLength = msg.Length;
                            return ErrorCode.FileDoesntExist;
                        }
                        // The password comes from the same row as the file name. A scalar password
                        // is used for every file.
                        string password = passwords == null ? null : (passwords.IsArray ? passwords.GetArrayCellValue(fileRow, 0) : passwords.ScalarValue) as string;

                        // Falls back to 96 dpi when the config gives zero or a negative value.
                        double dpi = config.dpi;
                        if (dpi <= 0)
                        {
                            dpi = 96;
                        }

                        try
                        {
                            ProcessStartInfo startInfo;

                            // The password argument is added only when a password is non-empty,
                            // and it is quoted like every other value.
                            string passwordStr = string.IsNullOrEmpty(password) ? "" : $" -password {StringUtils.AsQuoted(password)}";
                            // The names passed here must match what later code reads: Words.json
                            // for the text, Page{n}.png for the page images, and lines.json
                            // produced by -lines.
                            string arg = $"-jar {StringUtils.AsQuoted(jarPath)}{passwordStr} -format {StringUtils.AsQuoted(format)} -outputFolder {StringUtils.AsQuoted(tempFolder)} -textFilename {StringUtils.AsQuoted(textFileName)} -dpi {StringUtils.AsQuoted(dpi.ToString())} -imagePrefix {StringUtils.AsQuoted(imageFileName)} -noAntiAlias {StringUtils.AsQuoted(filePath)} -lines";
                            startInfo = new ProcessStartInfo
                            {
                                WindowStyle = ProcessWindowStyle.Hidden,
                                FileName = "java",
                                Arguments = arg,
                                RedirectStandardError = true,
                                UseShellExecute = false,
                                CreateNoWindow = true
                            };
                            using (Process exeProcess = new Process())
                            {
                                exeProcess.StartInfo = startInfo;
                                exeProcess.Start();

                                // ReadToEnd returns only when the process closes standard error,
                                // normally at exit. This means the output files are in place
                                // before they are read below.
                                string result2 = exeProcess.StandardError.ReadToEnd();
                                // Only an InvalidPasswordException in the error output is treated
                                // as a failure; any other error text is ignored. The temp folder
                                // is removed on this path.
                                if (!string.IsNullOrEmpty(result2) && result2.Contains("InvalidPasswordException"))
                                {
                                    string msg = "Error in reading the file";
                                    errorMsgPtr = Marshal.StringToCoTaskMemUni(msg);
                                    errorMsgLength = msg.Length;
                                    Directory.Delete(tempFolder, true);
                                    return ErrorCode.InvalidPasswordException;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure while starting or talking to the java process, such as
                            // java not being found, is returned as FileOpenFail.
                            errorMsgPtr = Marshal.StringToCoTaskMemUni(ex.Message);
                            errorMsgLength = ex.Message.Length;
                            Logger.LogException(LogSeverity.ERROR, ex, "Error in reading the file");
                            return ErrorCode.FileOpenFail;
                        }

                        // Reading the rendered file.
                        PDFData data;
                        using (StreamReader reader = new StreamReader(Path.Combine(tempFolder, "Words.json")))
                        {
                            string json = reader.ReadToEnd();
                            data = JsonConvert.DeserializeObject<PDFData>(json);
                        }

                        // The page range is clamped to the document. Example: with 5 pages,
                        // minPage 0 and maxPage 10 give pages 1 to 5.
                        int start = Math.Max(minPage, 1);
                        int end = Math.Min(data.Pages.Count(), maxPage <= 0 ? data.Pages.Count() : maxPage);

                        // The output width comes from options when supplied, otherwise from all
                        // result slots.
                        int outputCols = options != null ? options.Cols : resultOrder.Length;
                        // Any mode other than Fixed or Table produces no rows for the file.
                        if (config.Mode == "Fixed")
                        {
                            GetTemplateMatchedData(fileName, config, Path.Combine(configFilePath, "Template1.png"), data, tempFolder, start, end, sampleData, result, resultOrder, outputCols, wordsInSampleTemplate, ref row);
                        }
                        else if (config.Mode == "Table")
                        {
                            PDFData linesData = null;
                            // lines.json is only read when the config asks for horizontal
                            // separator lines; otherwise linesData stays null.
                            if (config.UseHorizontalSeparatorLines)
                            {
                                using (StreamReader reader = new StreamReader(Path.Combine(tempFolder, "lines.json")))
                                {
                                    string json = reader.ReadToEnd();
                                    linesData = JsonConvert.DeserializeObject<PDFData>(json);
                                }
                            }
                            GetMatchedTableData(fileName, config, configFilePath, data, linesData, tempFolder, start, end, sampleData, result, resultOrder, outputCols, wordsInSampleTemplate, dataInSample2, ref row);
                        }
                    }
                }

                // typecasting at end of loop, so that code that uses exponent does not break while type casting while processing rather than now.
                if (options != null && row != 0)
                {
                    // type cast column as specified in options. Default it is string.
                    for (int columnNum = 0; columnNum < options.Cols; columnNum++)
                    {
                        // Type comes from options row 2 and the default value from row 3, for the
                        // same column index used in the header mapping.
                        string type = options.GetArrayCellValue(2, columnNum) as string;
                        object defaultValue = options.GetArrayCellValue(3, columnNum);

                        // result.Rows covers the rows gathered from all files, since conversion
                        // runs once after the file loop.
                        for (int rowNum = 0; rowNum < result.Rows; rowNum++)
                        {
                            var val = result.GetArrayCellValue(rowNum, columnNum);
                            // An empty cell gets the column default when one is given. A null
                            // value with no default becomes an empty string, and the cell then
                            // skips type conversion.
                            if (result.GetArrayCellValueType(rowNum, columnNum) == ExpressionValueType.Empty || string.IsNullOrEmpty(val.ToString()))
                            {
                                if (defaultValue != null)
                                {
                                    result.SetArrayCellValue(rowNum, columnNum, defaultValue);
                                }
                                else if(val == null)
                                {
                                    result.SetArrayCellValue(rowNum, columnNum, string.Empty);
                                }
                                continue;
                            }

                            // Numbers are parsed plainly first. A value in parentheses is read as
                            // negative, for example "(1234)" becomes -1234. Anything else becomes
                            // a ValueNotFloatException error value.
                            if (type == "Number")
                            {
                                double d;
                                if (double.TryParse(val.ToString(), out d))
                                {
                                    result.SetArrayCellValue(rowNum, columnNum, d);
                                    continue;
                                }
                                else
                                {
                                    // typecasting the value like '(0000)'
                                    string strVal = val.ToString();
                                    if (strVal.StartsWith("("))
                                    {
                                        if (strVal.EndsWith(")"))
                                        {
                                            String strValue = strVal.Substring(1, strVal.Length - 2);
                                            if (double.TryParse(strValue, out d))
                                            {
                                                result.SetArrayCellValue(rowNum, columnNum, -1 * d);
                                                continue;
                                            }
                                        }
                                    }
                                }
                                result.SetArrayCellValue(rowNum, columnNum, ErrorTypeMethods.ToErrorWrapper(ErrorType.ValueNotFloatException));
                            }
                            else
                            {
                                // Any other type counts as a date format when it matches this
                                // pattern, for example dd/MM/yyyy, MM-dd-yy or MMM yyyy. Types
                                // that do not match, including null, leave the cell as text.
                                var regex = new Regex(@"^(?:[dD]{0,2}[/ -]{0,1}[mM]{1,3}|[mM]{1,3}[/ -]{0,1}[dD]{1,2})[/ -]{0,1}[yY]{2}(?:[yY]{2})?$");
                                if (type != null && regex.IsMatch(type))
                                {
                                    // The value is parsed with the current UI culture and stored
                                    // as an OLE Automation date number.
                                    var convertedToDate = DateTime.TryParseExact(val.ToString(), type, CultureInfo.CurrentUICulture, DateTimeStyles.None, out var dateValue);
                                    if (convertedToDate)
                                    {
                                        result.SetArrayCellValue(rowNum, columnNum, dateValue.ToOADate());
                                        continue;
                                    }
                                    else
                                    {
                                        result.SetArrayCellValue(rowNum, columnNum, ErrorTypeMethods.ToErrorWrapper(ErrorType.ValueNotFloatException));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from reading the configs, matching templates or converting values
                // ends the call with DataFromPDFException.
                errorMsgPtr = Marshal.StringToCoTaskMemUni(ex.Message);
                errorMsgLength = ex.Message.Length;
                Logger.LogException(LogSeverity.ERROR, ex, "Error in reading the config files.");
                return ErrorCode.DataFromPDFException;
            }

            return ErrorCode.Success;
        }

        /// <summary>
        /// For each page in range, finds where the template image appears in the rendered page
        /// image, limited to the variable areas. Each match is confirmed by comparing the words in
        /// the matched area with the sample template words, and each confirmed match writes one
        /// result row. columnCount here is the output width, and row is the counter shared across
        /// files.
        /// </summary>
        public static void GetTemplateMatchedData(string filename, Config template, string templateFile, PDFData data, string tempFolder, int minPage, int maxPage, PDFData dataInSample, ExpressionValue result, int[] resultOrder, int columnCount, List<WordDetails> wordsInSampleTemplate, ref int row)
        {
            // for the input template file
            List<PdfImageRect> allowedArea = template.Template1.Variables.Select(a => a.Area).ToList();

            // tempRow starts at the shared row. The very first row turns result into a 1 by
            // columnCount array, and every later row is appended.
            int tempRow = row;

            for (int imageIndex = minPage; imageIndex <= maxPage; imageIndex++)
            {
                // The image name must agree with the "Page" prefix and png format passed to the
                // jar; imageIndex is the 1-based page number.
                var matches = PdfImageAnalyzer.MatchTemplate(Path.Combine(tempFolder, "Page" + imageIndex + ".png"), templateFile, allowedArea.ToArray());

                foreach (var point in matches)
                {
                    // Pages is zero-based, so page imageIndex sits at imageIndex - 1.
                    var extractedSampleData = GetDataInTemplateArea(data.Pages[imageIndex - 1], template.Template1, template.Width, template.Height, point);

                    if (ValidateImagePoint(extractedSampleData, wordsInSampleTemplate))
                    {
                        if (tempRow == 0)
                        {
                            result.ConvertToArray(1, columnCount, true, false);
                        }
                        else
                        {
                            result.AppendRow();
                        }

                        // The first allowedArea.Count slots of resultOrder map the variables in
                        // order, and the three slots after them are page, serial number and file
                        // name. This lines up with DataFromPDF only in Fixed mode, where
                        // columnCount equals the variable count.
                        for (int columnIndex = 0; columnIndex < allowedArea.Count; columnIndex++)
                        {
                            if (resultOrder[columnIndex] > -1)
                            {
                                // The text is taken from the words inside the variable's area,
                                // offset by the match point.
                                string val = GetValueInMaskedArea(data.Pages[imageIndex - 1], template.Width, template.Height, point, allowedArea[columnIndex]);
                                result.SetArrayCellValue(tempRow, resultOrder[columnIndex], val);
                            }
                        }
                        if (resultOrder[allowedArea.Count] > -1)
                        {
                            result.SetArrayCellValue(tempRow, resultOrder[allowedArea.Count], (double)imageIndex);
                        }
                        if (resultOrder[allowedArea.Count + 1] > -1)
                        {
                            // The serial number counts from 1 within this call. Example: called
                            // with row 4, the third confirmed match has tempRow 6 and serial
                            // number 6 - 4 + 1 = 3.
                            result.SetArrayCellValue(tempRow, resultOrder[allowedArea.Count + 1], (double)(tempRow - row + 1));
                        }
                        if (resultOrder[allowedArea.Count + 2] > -1)
                        {
                            result.SetArrayCellValue(tempRow, resultOrder[allowedArea.Count + 2], filename);
                        }
                        tempRow++;
                    }
                }
            }

            // Writing the count back lets the next file append its rows after this one's.
            row = tempRow;
        }
    }
}
