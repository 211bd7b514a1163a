/*
 * Two entry points receive native pointers to spreadsheet-style ranges and fill a result range
 * through ExpressionValue. GetADUserInfo binds to Active Directory with stored connection settings
 * and looks up each identifier. It writes one column per requested attribute, or an error value
 * per row. DataFromPDF checks PDF tool dependencies and loads the template configuration from
 * Words.json and Config.json. It runs a Java jar on each input PDF to export words and page
 * images, then extracts values through GetTemplateMatchedData or GetMatchedTableData, whose rows
 * accumulate through a shared row counter. A final pass applies per-column defaults and number or
 * date conversion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using PrilaNex.AppModel;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Diagnostics.Contracts;
using System.DirectoryServices.AccountManagement;
using System.Reflection;
using ICSharpCode.SharpZipLib.Tar;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.GZip;

namespace PrilaNex.net
{
    internal static partial class DataFunctions
    {
        /// <summary>
        /// Result shape is identifiers.Rows by details.Rows: each row of the details range names
        /// one attribute, and that row's index becomes the result column for it. Identifiers are
        /// read from column 0 of the identifiers range, one lookup per row.
        /// </summary>
        public static ErrorCode GetADUserInfo(IntPtr argsPtr, IntPtr identifiersPtr, string identifierType, string configName, IntPtr detailsPtr, IntPtr resultPtr)
        {
            // An empty or null identifier type falls back to SAM account name lookup.
            if (string.IsNullOrEmpty(identifierType))
                identifierType = "SamAccountName";

            // The result is preset to an EmptyResult error before Execute runs, so it already
            // holds an error if the delegate throws before ConvertToArray reshapes it.
            ExpressionValue result = new ExpressionValue(resultPtr);
            result.SetScalarValue(ErrorType.EmptyResult.ToErrorWrapper());
            
            return Execute(() =>
            {
                // The parse ignores case, so "samaccountname" and "SamAccountName" both work; a
                // name that is not an IdentityType member throws here, before any connection is
                // attempted.
                IdentityType idType = (IdentityType)Enum.Parse(typeof(IdentityType), identifierType, true);
                
                // A missing named configuration stops the whole call with a dedicated code rather
                // than producing per-row errors.
                ActiveDirectoryInfo adInfo = ConnectionProvider.GetActiveDirectoryConfig(configName);
                if (adInfo == null)
                    throw new FunctionStatusException((int)ErrorCode.ActiveDirectoryConfigNotFound, "AD config settings not found", ErrorType.EmptyResult);

                // The column indexes stay -1 unless a matching detail name is found, and a -1
                // column is never written. A repeated name keeps its last row index, and
                // unrecognised names leave their result column unset.
                ExpressionValue detailsRange = new ExpressionValue(detailsPtr);
                int adIndex = 0;
                int iEmployeeId = -1;
                int iUserPrincipalName = -1;
                int iGivenName = -1;
                int iMiddleName = -1;
                int iSurname = -1;
                int iEmailAddress = -1;

                // Example: details rows {"Surname", "EmailAddress"} give iSurname = 0 and
                // iEmailAddress = 1, so the surname lands in result column 0 and the email in
                // column 1. The comparison ignores case.
                for (; adIndex < detailsRange.Rows; adIndex++)
                {
                    string detail = (string)detailsRange.GetArrayCellValue(adIndex, 0);
                    if (detail.EqualsI("EmployeeId"))
                        iEmployeeId = adIndex;
                    else if (detail.EqualsI("UserPrincipalName"))
                        iUserPrincipalName = adIndex;
                    else if (detail.EqualsI("GivenName"))
                        iGivenName = adIndex;
                    else if (detail.EqualsI("MiddleName"))
                        iMiddleName = adIndex;
                    else if (detail.EqualsI("Surname"))
                        iSurname = adIndex;
                    else if (detail.EqualsI("EmailAddress"))
                        iEmailAddress = adIndex;
                }

                // With a domain set, the bind account becomes Domain + "\" + UserName; otherwise
                // the bare user name is used.
                string userId = string.IsNullOrEmpty(adInfo.Domain) ? adInfo.UserName : adInfo.Domain + "\\" + adInfo.UserName;

                PrincipalContext context = null;
                try
                {
                    // The password is only passed when a user name is configured, so a null user
                    // name makes the context bind with null credentials.
                    context = new PrincipalContext(adInfo.ContextType, adInfo.ServerName, adInfo.Container, adInfo.ContextOptions,
                        userId, adInfo.UserName == null ? null : adInfo.Password);
                }
                catch (Exception ex)
                {
                    Logger.LogException(LogSeverity.Error, ex, "Could not connect to AD");
                    throw new FunctionStatusException((int)ErrorCode.ActiveDirectoryBindFailure, "Could not connect to AD", ErrorType.EmptyResult);
                }

                // The single context is shared by every lookup below and disposed after the last
                // row.
                using (context)
                {
                    ExpressionValue identifierRange = new ExpressionValue(identifiersPtr);
                    // Reshapes the result from the preset scalar error into the full
                    // identifiers-by-details array before any row is written.
                    result.ConvertToArray(identifierRange.Rows, detailsRange.Rows);

                    for (int iRow = 0; iRow < identifierRange.Rows; iRow++)
                    {
                        UserPrincipal user = null;
                        object identifier = identifierRange.GetArrayCellValue(iRow, 0);
                        // Each row starts as IdentityNotFound and is cleared to null only when a
                        // user is actually found, so a null error always implies a non-null user
                        // in the writes below.
                        object error = ErrorType.IdentityNotFound.ToErrorWrapper();

                        // A non-string identifier, such as an error value or a number in the input
                        // range, is copied unchanged into every requested column of that row.
                        if (identifier is string sid)
                        {
                            try
                            {
                                // Uses the identity type parsed above for every row, so all
                                // identifiers in one call must be of the same kind.
                                user = UserPrincipal.FindByIdentity(context, idType, sid);
                                if (user != null)
                                    error = null;
                            }
                            catch (System.Security.Authentication.AuthenticationException ex)
                            {
                                Logger.LogException(LogSeverity.Error, ex, "AD Credentials are invalid");
                                // Bad credentials abort the whole call instead of marking one row,
                                // because every later lookup would fail the same way.
                                throw new FunctionStatusException((int)ErrorCode.ActiveDirectoryInvalidCredentials, "AD Credentials are invalid", ErrorType.EmptyResult);
                            }
                            catch (Exception ex)
                            {
                                // Any other lookup failure is only logged; the row keeps the
                                // IdentityNotFound error and the loop moves on.
                                Logger.LogException(LogSeverity.Error, ex, "Error querying AD");
                            }
                        }
                        else
                            error = identifier;

                        // Each requested column receives the row's error if set, else the user
                        // attribute, else an empty string when the attribute is null.
                        if (iEmployeeId >= 0)
                            result.SetArrayCellValue(iRow, iEmployeeId, error ?? user.EmployeeId ?? string.Empty);

                        if (iUserPrincipalName >= 0)
                            result.SetArrayCellValue(iRow, iUserPrincipalName, error ?? user.UserPrincipalName ?? string.Empty);
                            
                        if (iGivenName >= 0)
                            result.SetArrayCellValue(iRow, iGivenName, error ?? user.GivenName ?? string.Empty);
                            
                        if (iMiddleName >= 0)
                            result.SetArrayCellValue(iRow, iMiddleName, error ?? user.MiddleName ?? string.Empty);
                            
                        if (iSurname >= 0)
                            result.SetArrayCellValue(iRow, iSurname, error ?? user.Surname ?? string.Empty);
                            
                        if (iEmailAddress >= 0)
                            result.SetArrayCellValue(iRow, iEmailAddress, error ?? user.EmailAddress ?? string.Empty);
                    }
                }
            }, argsPtr);
        }
        
        /// <summary>
        /// Returns null when all PDF prerequisites are present, otherwise a message naming the
        /// first failed check; DataFromPDF passes this message back to the caller.
        /// </summary>
        public static string ValidatePdfDependencies()
        {
            if (PdfImageAnalyzerMethods.DllVersion == null)
                return $"PdfImageAnalyzer could not be located";

            var expectedDllVersion = new Version(1, 0, 0, 0);
            if (PdfImageAnalyzerMethods.DllVersion != expectedDllVersion)
                return $"Expected PdfImageAnalyzer version to be {expectedDllVersion.ToString()}. Actual version is {PdfImageAnalyzerMethods.DllVersion.ToString()}";

            if (GetExportPdfContentJarPath() == null )
                return "export-pdf-content.jar could not be located";

            return null;
        }

        public static string GetExportPdfContentJarPath()
        {
            // The jar is looked up next to this assembly first, then under Tools/PrilaNexPdf in the
            // tools parent path. Null means neither location has it.
            var jarName = "export-pdf-content.jar";
            string dllDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string jarPath = Path.Combine(dllDir, jarName);
            if (File.Exists(jarPath))
                return jarPath;

            jarPath = Path.Combine(PrilaNexNative._getToolsParentPath(), "Tools", "PrilaNexPdf", jarName);
            if (File.Exists(jarPath))
                return jarPath;

            return null;
        }

        /// <summary>
        /// Per-file errors return immediately through errorMsgPtr and errorMsgLength, leaving rows
        /// already written for earlier files in the result. The message is allocated with the COM
        /// task allocator, so the receiver owns it and must free it. Success is returned even when
        /// no file produced a row.
        /// </summary>
        public static ErrorCode DataFromPDF(IntPtr argsPtr, IntPtr fileNamesPtr, IntPtr passwordsPtr, string configFilePath, IntPtr optionsPtr,
            int minPage, int maxPage, IntPtr resultPtr, out IntPtr errorMsgPtr, out int errorMsgLength)
        {
            ExpressionValue resultRange = new ExpressionValue(resultPtr);

            // Outputs are cleared first so every return path that sets no message hands back a
            // zero pointer and zero length.
            errorMsgPtr = IntPtr.Zero;
            errorMsgLength = 0;
            // Checked before any input is read, so a missing jar or analyzer fails fast with
            // DataFromPDFException.
            string missingDependency = ValidatePdfDependencies();
            if (!string.IsNullOrEmpty(missingDependency))
            {
                errorMsgPtr = Marshal.StringToCoTaskMemUni(missingDependency);
                errorMsgLength = missingDependency.Length;
                return ErrorCode.DataFromPDFException;
            }

            ExpressionValue fileNamesRange = null;
            if (fileNamesPtr != IntPtr.Zero) { fileNamesRange = new ExpressionValue(fileNamesPtr); }
            // A non-array input whose scalar is null is treated the same as a missing pointer: no
            // files are processed and no passwords are used.
            if (fileNamesRange != null && !fileNamesRange.IsArray && fileNamesRange.ScalarValue == null) { fileNamesRange = null; }

            ExpressionValue passwordsRange = null;
            if (passwordsPtr != IntPtr.Zero) { passwordsRange = new ExpressionValue(passwordsPtr); }
            if (passwordsRange != null && !passwordsRange.IsArray && passwordsRange.ScalarValue == null) { passwordsRange = null; }

            ExpressionValue optionsRange = null;
            if (optionsPtr != IntPtr.Zero) { optionsRange = new ExpressionValue(optionsPtr); }
            try
            {
                PDFData data;
                // Words.json under the configuration folder holds the words of the sample PDF the
                // template was built from; it is read before any input file.
                using (StreamReader reader = new StreamReader(Path.Combine(configFilePath, "Words.json")))
                {
                    data = JsonConvert.DeserializeObject<PDFData>(reader.ReadToEnd());

                }
                Config template;
                using (StreamReader reader = new StreamReader(Path.Combine(configFilePath, "Config.json")))
                {
                    template = JsonConvert.DeserializeObject<Config>(reader.ReadToEnd());
                }
                // Counts template value slots. Fixed mode uses only Template1 variables. Table
                // mode adds table columns, and also Template2 variables when the table ends on an
                // end template.
                int templateVariableCount = template.Template1.Variables.Count();
                if (template.Mode == "Table")
                {
                    templateVariableCount = templateVariableCount + template.Table.Columns.Count();
                    if (template.EndsOnEndTemplate.IsEnd)
                    {
                        templateVariableCount = templateVariableCount + template.Template2.Variables.Count();
                    }
                }

                // resultOrder maps each value slot to an output column, with -1 meaning not
                // output. The last three slots are page number, serial number and file name.
                // Example: 3 table columns, 2 Template1 variables and 1 Template2 variable give 6
                // slots plus 3, so length 9 with slots 6, 7 and 8 for the special fields.
                int[] resultOrder = Enumerable.Repeat(-1, templateVariableCount + 3).ToArray();

                // The options range is read by column: row 0 holds the header, row 1 the field
                // type, row 2 the output type and row 3 the default value. Each column is one
                // output column.
                if (optionsRange != null)
                {
                    for (int i = 0; i < optionsRange.Cols; i++)
                    {
                        var header = (optionsRange.GetArrayCellValue(0, i) as string);
                        var type = (optionsRange.GetArrayCellValue(1, i) as string);
                        // Fields typed "sk_field" are the built-in values placed in the three
                        // trailing slots; their header must match exactly, including case.
                        if (type == "sk_field")
                        {
                            if (header == "Page No")
                            {
                                resultOrder[templateVariableCount + 0] = i;
                            }
                            if (header == "Serial No")
                            {
                                resultOrder[templateVariableCount + 1] = i;
                            }
                            if(header == "File Name")
                            {
                                resultOrder[templateVariableCount + 2] = i;
                            }
                        }
                        else
                        {
                            // In Table mode the slot layout is table columns first, then Template1
                            // variables offset by the column count, then Template2 variables
                            // offset by both counts. Example: with 3 columns and 2 Template1
                            // variables, the second Template1 variable is slot 4 and the first
                            // Template2 variable is slot 5.
                            int index = -1;
                            if (template.Mode == "Fixed")
                            {
                                index = template.Template1.Variables.IndexOf(variable => variable.Name == header);
                            }
                            else
                            {
                                index = template.Table.Columns.IndexOf(column => column.Name == header);
                                if (index < 0)
                                {
                                    index = template.Template1.Variables.IndexOf(variable => variable.Name == header);
                                    if (index < 0)
                                    {
                                        if (template.EndsOnEndTemplate.IsEnd)
                                        {
                                            index = template.Template2.Variables.IndexOf(variable => variable.Name == header);
                                            if (index >= 0)
                                            {
                                                index = index + template.Template1.Variables.Count() + template.Table.Columns.Count();
                                            }
                                        }
                                    }
                                    else
                                    {
                                        index = index + template.Table.Columns.Count();
                                    }
                                }
                            }
                            // A header that matches no variable or column is left out of
                            // resultOrder, and its output column only receives the default value
                            // pass at the end. If two columns share a header, the later column
                            // wins.
                            if (index >= 0)
                            {
                                resultOrder[index] = i;
                            }
                        }
                    }
                }
                // PageNumber is 1-based. The words inside Template1's own area on the sample page
                // become the reference used to validate matches in each input file.
                var page = data.Pages[template.Template1.PageNumber - 1];
                var area1 = template.Template1;
                var tWidth = template.Width;
                var tHeight = template.Height;
                List<WordDetails> wordsInSampleTemplate =
                    GetDataInTemplateArea(page, area1, tWidth, tHeight, new PdfImagePoint { X = template.Template1.Area.X, Y = template.Template1.Area.Y });
                List<WordDetails> wordsInEndTemplate = new List<WordDetails>();
                // The end-template reference words are only collected when a table ends on an end
                // template; otherwise the list stays empty.
                if (template.Mode == "Table" && template.EndsOnEndTemplate.IsEnd)
                {
                    var pageEnd = data.Pages[template.Template2.PageNumber - 1];
                    var areaEnd = template.Template2;
                    var tWidthEnd = template.Width;
                    var tHeightEnd = template.Height;
                    wordsInEndTemplate = GetDataInTemplateArea(pageEnd, areaEnd, tWidthEnd, tHeightEnd, new PdfImagePoint { X = template.Template2.Area.X, Y = template.Template2.Area.Y });
                }

                string pdfContentJarPath = GetExportPdfContentJarPath();
                string wordPrefix = "Words";
                string pagePrefix = "Page";
                string imageFormat = "png";

                int rowIndex = 0;

                // rowIndex counts result rows across all files, so each file's rows are appended
                // after the previous file's. Rows with an empty file name are skipped.
                for(int i = 0; fileNamesRange != null  && i < fileNamesRange.Rows; i++)
                {
                    var filename = (fileNamesRange.IsArray ? fileNamesRange.GetArrayCellValue(i, 0) : fileNamesRange.ScalarValue) as string;
                    if (!string.IsNullOrEmpty(filename))
                    {
                        // Relative names are resolved by the host for read access before the
                        // existence check.
                        var pdfPath = PrilaNexNative._resolveFilePath(argsPtr, filename, FileAccessPurpose.Read);
                        if (!System.IO.File.Exists(pdfPath))
                        {
                            string error = "File does not exist";
                            errorMsgPtr = Marshal.StringToCoTaskMemUni(error);
                            errorMsgLength = error.Length;
                            return ErrorCode.FileDoesntExist;
                        }

                        // The folder is removed once the file has been read, whatever the outcome.
                        string tempDataPath = PrilaNexNative._getTempDataPath();
                        // Each file gets its own uniquely named folder under the temp data path,
                        // so exported words and page images from different files never mix.
                        string tempFolder = Path.Combine(tempDataPath, Guid.NewGuid().ToString("N"));
                        Directory.CreateDirectory(tempFolder);
                        try
                        {
                            // Passwords are taken from the same row index as the file name, or
                            // from the scalar value, which then applies to every file.
                            var password = (passwordsRange == null ? null : (passwordsRange.IsArray ? passwordsRange.GetArrayCellValue(i, 0) : passwordsRange.ScalarValue)) as string;
                            double dpi = template.dpi;
                            // A template dpi of zero or less falls back to 96, the value passed to
                            // the jar for rendering page images.
                            if (dpi <= 0.0)
                            {
                                dpi = 96.0;
                            }
                            string passwordDesc = string.IsNullOrEmpty(password) ? "" : " -password " + StringUtils.AsQuoted(password);
                            // The jar writes Words.json and, when -lines is given, lines.json,
                            // plus page images named Page<n>.png into the temp folder.
                            // GetTemplateMatchedData relies on that Page prefix and the png format
                            // when it opens those images.
                            string commandText = "-jar " + StringUtils.AsQuoted(pdfContentJarPath) + passwordDesc +
                                                 " -format " + StringUtils.AsQuoted(imageFormat) +
                                                 " -outputFolder " + StringUtils.AsQuoted(tempFolder) +
                                                 " -textFilename " + StringUtils.AsQuoted(wordPrefix) +
                                                 " -dpi " + StringUtils.AsQuoted(dpi.ToString()) +
                                                 " -imagePrefix " + StringUtils.AsQuoted(pagePrefix) + 
                                                 " -noAntiAlias " + StringUtils.AsQuoted(pdfPath) +
                                                 " -lines";
                            try
                            {
                                using System.Diagnostics.Process p = new System.Diagnostics.Process();
                                System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo()
                                {
                                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                                    FileName = "java",
                                    Arguments = commandText,
                                    RedirectStandardError = true,
                                    UseShellExecute = false,
                                    CreateNoWindow = true
                                };
                                p.StartInfo = info;
                                p.Start();


                                using StreamReader errorReader = p.StandardError;
                                // Reading standard error to the end blocks until the java process
                                // closes that stream, so the exported files are expected to be in
                                // place before they are read below.
                                string standardError = errorReader.ReadToEnd();
                                // Only an InvalidPasswordException in the error output is reported
                                // here. Other error output is ignored, and a missing Words.json
                                // then throws on the read below, which the outer catch turns into
                                // DataFromPDFException.
                                if (!string.IsNullOrEmpty(standardError) && standardError.Contains("InvalidPasswordException"))
                                {
                                    string error = "Error in reading the file";
                                    errorMsgPtr = Marshal.StringToCoTaskMemUni(error);
                                    errorMsgLength = error.Length;
                                    return ErrorCode.InvalidPasswordException;
                                }
                            }
                            catch (Exception ex)
                            {
                                errorMsgPtr = Marshal.StringToCoTaskMemUni(ex.Message);
                                errorMsgLength = ex.Message.Length;
                                Logger.LogException(LogSeverity.Debug, ex, "Error in reading the file");
                                return ErrorCode.FileOpenFail;
                            }

                            // These are the words exported from the current input file, distinct
                            // from the template's own sample words in data.
                            PDFData dataInSample;
                            using (StreamReader reader = new StreamReader(Path.Combine(tempFolder, "Words.json")))
                            {
                                dataInSample = JsonConvert.DeserializeObject<PDFData>(reader.ReadToEnd());
                            }
                            // Page bounds are 1-based and clamped to the file. Example: a 10-page
                            // file with minPage 0 and maxPage 0 processes pages 1 to 10, and
                            // maxPage 25 is cut to 10.
                            int minPageInt = Math.Max(minPage, 1);
                            int maxPageInt = Math.Min(dataInSample.Pages.Count(), maxPage <= 0 ? dataInSample.Pages.Count() : maxPage);

                            // Any mode other than "Fixed" or "Table" extracts nothing for the
                            // file. The output column count is the options column count, or the
                            // resultOrder length when no options were given.
                            if (template.Mode == "Fixed")
                            {
                                GetTemplateMatchedData(filename, template, Path.Combine(configFilePath, "Template1.png"), dataInSample, tempFolder,
                                    minPageInt, maxPageInt, data,
                                    resultRange, resultOrder, optionsRange?.Cols ?? resultOrder.Length, wordsInSampleTemplate, ref rowIndex);
                            }
                            else if (template.Mode == "Table")
                            {
                                PDFData linesInSample = null;
                                // lines.json is only read when the template separates table rows
                                // by horizontal lines; otherwise null is passed on.
                                if(template.UseHorizontalSeparatorLines)
                                {
                                    using (StreamReader reader = new StreamReader(Path.Combine(tempFolder, "lines.json")))
                                    {
                                        linesInSample = JsonConvert.DeserializeObject<PDFData>(reader.ReadToEnd());
                                    }
                                }
                                GetMatchedTableData(filename, template, configFilePath, dataInSample, linesInSample, tempFolder, 
                                    minPageInt, maxPageInt, data, resultRange, resultOrder, optionsRange?.Cols ?? resultOrder.Length, wordsInSampleTemplate, wordsInEndTemplate, ref rowIndex);
                            }
                        }
                        finally
                        {
                            // Runs on every exit from the try, including the early error returns
                            // above. A failed delete is ignored so it cannot hide the real result.
                            try { Directory.Delete(tempFolder, true); } catch { }
                        }
                    }
                }

                // The formatting pass only runs when at least one row was produced, since the
                // result is only turned into an array when the first row is added.
                if(optionsRange != null && rowIndex != 0)
                {
                    for (int j = 0; j < optionsRange.Cols; j++)
                    {
                        var type = (optionsRange.GetArrayCellValue(2, j) as string);
                        var defaultValue = optionsRange.GetArrayCellValue(3, j);
                        for (int i = 0; i < resultRange.Rows; i++)
                        {
                            var value = resultRange.GetArrayCellValue(i, j);
                            // Blank or empty cells take the column's default value when one is
                            // set. A null value with no default becomes an empty string, and an
                            // empty string is left as it is.
                            if ((resultRange.GetArrayCellValueType(i, j) == CellValueType.Blank) || string.IsNullOrEmpty(value.ToString()))
                            {
                                if (defaultValue != null)
                                {
                                    resultRange.SetArrayCellValue(i, j, defaultValue);
                                }
                                else if (value == null)
                                {
                                    resultRange.SetArrayCellValue(i, j, string.Empty);
                                }
                            }
                            else
                            {
                                if (type == "Number")
                                {
                                    if (!double.TryParse(value.ToString(), out double dValue))
                                    {
                                        string str = value.ToString();
                                        // A value in parentheses is read as a negative number:
                                        // "(12.5)" becomes -12.5. Anything else that fails to
                                        // parse becomes an EmptyResult error.
                                        if(str.StartsWith("(") && str.EndsWith(")"))
                                        {
                                            if (double.TryParse(str.Substring(1, str.Length - 2), out dValue))
                                            {
                                                resultRange.SetArrayCellValue(i, j, -1 * dValue);
                                            }
                                            else
                                            {
                                                resultRange.SetArrayCellValue(i, j, ErrorType.EmptyResult.ToErrorWrapper());
                                            }
                                        }
                                        else
                                        {
                                            resultRange.SetArrayCellValue(i, j, ErrorType.EmptyResult.ToErrorWrapper());
                                        }
                                    }
                                    else
                                    {
                                        resultRange.SetArrayCellValue(i, j, dValue);
                                    }
                                }
                                else if (type != null)
                                {
                                    // Output types that look like day, month and year patterns,
                                    // such as "dd/MM/yyyy", "MM-dd-yy" or "MMM yyyy", are treated
                                    // as date formats. Other non-null types leave the text
                                    // unchanged.
                                    var reg = new System.Text.RegularExpressions.Regex("^(?:[dD]{0,2}[/ -]{0,1}[mM]{1,3}|[mM]{1,3}[/ -]{0,1}[dD]{1,2})[/ -]{0,1}[yY]{2}(?:[yY]{2})?$");
                                    if (reg.IsMatch(type))
                                    {
                                        DateTime dt;
                                        // The output type string itself is the exact parse format,
                                        // read with the current UI culture.
                                        if(DateTime.TryParseExact(value.ToString(),
                                            type, System.Globalization.CultureInfo.CurrentUICulture,
                                            System.Globalization.DateTimeStyles.None, out dt))
                                        {
                                            // Dates are stored as OLE Automation serial numbers,
                                            // the numeric date form used by spreadsheet cells.
                                            resultRange.SetArrayCellValue(i, j, dt.ToOADate());
                                        }
                                        else
                                        {
                                            resultRange.SetArrayCellValue(i, j, ErrorType.EmptyResult.ToErrorWrapper());
                                        }
                                    }
                                }
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in loading the configuration or processing files ends the call
                // with its message, keeping rows already written.
                errorMsgPtr = Marshal.StringToCoTaskMemUni(ex.Message);
                errorMsgLength = ex.Message.Length;
                Logger.LogException(LogSeverity.Debug, ex, "Error in reading the config files.");
                return ErrorCode.DataFromPDFException;
            }
            return ErrorCode.Success;
        }
        /// <summary>
        /// Here data receives the words exported from the input file being processed, and
        /// dataInSample receives the template's sample words. Rows are appended from row onward,
        /// and row is advanced past them on return so the next file continues below.
        /// </summary>
        public static void GetTemplateMatchedData(string filename, Config template, string templateFile, PDFData data, string tempFolder, int minPage, int maxPage,
            PDFData dataInSample, ExpressionValue result, int[] resultOrder, int columnCount, List<WordDetails> wordsInSampleTemplate, ref int row)
        {
            List<PdfImageRect> rects = template.Template1.Variables.Select(variable => variable.Area).ToList();
            var newRow = row;
            for (int i = minPage; i <= maxPage; i++)
            {
                // The rendered image for page i is matched against the template image. Each
                // returned point is one place where the template appears, and one page can yield
                // several rows.
                var points = PdfImageAnalyzer.MatchTemplate(Path.Combine(tempFolder, "Page" + i.ToString() + ".png"), templateFile, rects.ToArray());
                foreach (PdfImagePoint p in points)
                {
                    // A match is kept only when ValidateImagePoint accepts the words found in the
                    // template area at that point against the sample template words.
                    List<WordDetails> words = GetDataInTemplateArea(data.Pages[i - 1], template.Template1, template.Width, template.Height, p);
                    if (!ValidateImagePoint(words, wordsInSampleTemplate))
                    {
                        continue;
                    }
                    // The first accepted row of the whole call reshapes the result into a one-row
                    // array with columnCount columns; each later row is appended.
                    if (newRow == 0)
                    {
                        result.ConvertToArray(1, columnCount, true);
                    }
                    else
                    {
                        result.AppendRow();
                    }
                    // Only the first rects.Count slots are template variables, and one with no
                    // mapped output column is skipped.
                    for (int rc = 0; rc < rects.Count; rc++)
                    {
                        if (resultOrder[rc] > -1)
                        {
                            string wordsInRect = GetValueInMaskedArea(data.Pages[i - 1], template.Width, template.Height, p, rects[rc]);
                            result.SetArrayCellValue(newRow, resultOrder[rc], wordsInRect);
                        }
                    }
                    if (resultOrder[rects.Count] > -1)
                    {
                        result.SetArrayCellValue(newRow, resultOrder[rects.Count], (double)i);
                    }
                    if (resultOrder[rects.Count + 1] > -1)
                    {
                        // The serial number restarts at 1 for every call. Example: entering with
                        // row 4, the third accepted match is written at newRow 6 with serial 6 - 4
                        // + 1 = 3.
                        result.SetArrayCellValue(newRow, resultOrder[rects.Count + 1], (double)(newRow - row + 1));
                    }
                    if (resultOrder[rects.Count + 2] > -1)
                    {
                        result.SetArrayCellValue(newRow, resultOrder[rects.Count + 2], filename);
                    }
                    newRow++;
                }
            }
            // The caller's shared row counter is left pointing at the next free row, so later
            // files continue from there.
            row = newRow;
        }
    }
}
