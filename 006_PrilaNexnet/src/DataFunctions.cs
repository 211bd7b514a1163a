/*
 * Bridges a native host and .NET data services through static entry points that take raw pointers
 * and out parameters for errors. Cloud paths are split into a config key and an object path,
 * resolved to an S3 or Azure blob client, and used to copy a file or to fill a five-column file
 * list. SQL entry points open a connection through the per-thread ConnectionProvider, build a
 * command in stored-procedure, plain-query or parameterized mode, and copy the reader's rows into
 * an ExpressionValue grid. The wrappers catch NativeException and turn it into an error code;
 * other failures come back as UTF-16 message buffers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using PrilaNex.AppModel.Sql;
using System.Text.RegularExpressions;
using System.Data;
using System.Drawing;
using PrilaNex.AppModel;
using System.Net.Mail;
using System.Data.SqlClient;
using Newtonsoft.Json;
using System.Globalization;
using Markdig;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using Npgsql;
using System.Runtime.InteropServices;
using System.Data.Common;

namespace PrilaNex.net
{
    static partial class DataFunctions
    {
        /// <summary>
        /// ThreadStatic gives each thread its own copy, and on a thread that never assigned it the
        /// field is null. Every method below reads it without a check, so it must be set on the
        /// calling thread before any of them run.
        /// </summary>
        [ThreadStatic]
        public static ConnectionProvider ConnectionProvider;

        #region Cloud storage functions (Azure and AWS)

        /// <summary>
        /// A nonzero upload copies the local file to S3; zero downloads the object into the local
        /// file. Execute receives the out slots for the error message, its length and the status
        /// code.
        /// </summary>
        public static ErrorCode AmazonS3FileTransfer(string s3Path, string filePath, int upload, out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode)
        {
            return Execute(out errorMsgPtr, out errorMsgLength, out statusCode, (() =>
            {
                CloudFileTransferActual("s3://", s3Path, filePath, upload != 0);
            }));
        }

        /// <summary>
        /// Does the same as the S3 transfer, but the scheme prefix selects the Azure blob client.
        /// </summary>
        public static ErrorCode AzureBlobTransfer(string azurePath, string filePath, int upload, out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode)
        {
            return Execute(out errorMsgPtr, out errorMsgLength, out statusCode, (() =>
            {
                CloudFileTransferActual("azureblob://", azurePath, filePath, upload != 0);
            }));
        }

        /// <summary>
        /// cloudPath must begin with scheme, because the first scheme.Length characters are cut off
        /// without checking what they are. Only the two listed schemes produce a client; any other
        /// scheme leaves it null and ends in the -16001 error.
        /// </summary>
        public static void CloudFileTransferActual(string scheme, string cloudPath, string filePath, bool upload)
        {
            StringUtils.SplitByFirst(cloudPath.Substring(scheme.Length), '/', out var cloudKey, out var path);

            IBlobStorageClient? client = null;
            if (scheme == "s3://")
            {
                client = ConnectionProvider.GetAmazonS3Client(cloudKey);
            }
            else if (scheme == "azureblob://")
            {
                client = ConnectionProvider.GetAzureBlobStorageClient(cloudKey);
            }
            // This null check covers two cases: a key that is missing from the config, and a
            // scheme that matched neither branch.
            if (client == null)
            {
                throw new FunctionStatusException(-16001, $"The key {cloudKey} was not found in the {scheme} config file", ErrorType.ValueError);
            }

            if (upload)
            {
                using (var fileStream = File.OpenRead(filePath))
                {
                    client.WriteBlob(path, fileStream);
                }
            }
            else
            {
                // When ReadBlob returns null, no local file is opened, so an existing file at
                // filePath is left as it was.
                using (Stream? downloadStream = client.ReadBlob(path))
                {
                    if (downloadStream is not null)
                    {
                        // FileMode.Create truncates a file that already exists, so a download
                        // always replaces the whole local file and never appends to it.
                        using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                        {
                            downloadStream.CopyTo(fileStream);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The result handle is wrapped before Execute runs, so the lambda appends rows straight
        /// into the caller's grid. A nonzero recursive asks the client to list subfolders as well.
        /// </summary>
        public static ErrorCode AmazonS3GetAllFiles(IntPtr argsPtr, IntPtr details, string directoryPath, string pattern, int recursive)
        {
            var fileDetails = new ExpressionValue(details);
            return Execute(() =>
            {
                CloudStorageGetAllFilesActual("s3://", fileDetails, directoryPath, pattern, recursive);
            }, argsPtr);
        }

        /// <summary>
        /// Does the same as the S3 listing, but against the Azure blob client chosen by the key.
        /// </summary>
        public static ErrorCode AzureStorageGetAllFiles(IntPtr argsPtr, IntPtr details, string directoryPath, string pattern, int recursive)
        {
            var fileDetails = new ExpressionValue(details);
            return Execute(() =>
            {
                CloudStorageGetAllFilesActual("azureblob://", fileDetails, directoryPath, pattern, recursive);
            }, argsPtr);
        }

        /// <summary>
        /// Lists the files under directoryPath and appends one row for each name that matches
        /// pattern, leaving rows the grid already holds untouched. Each row has five columns: name,
        /// full cloud path, creation date, size and last-modified date.
        /// </summary>
        public static void CloudStorageGetAllFilesActual(string scheme, ExpressionValue fileDetails, string directoryPath, string pattern, int recursive)
        {
            StringUtils.SplitByFirst(directoryPath.Substring(scheme.Length), '/', out var cloudKey, out var path);

            IBlobStorageClient? client = null;
            if (scheme == "s3://")
            {
                client = ConnectionProvider.GetAmazonS3Client(cloudKey);
            }
            else if (scheme == "azureblob://")
            {
                client = ConnectionProvider.GetAzureBlobStorageClient(cloudKey);
            }

            if (client == null)
            {
                throw new FunctionStatusException(-16001, $"The key {cloudKey} was not found in {scheme} config", ErrorType.ValueError);
            }

            // Adds a trailing slash so the listing is treated as a folder prefix. For example,
            // "dir" becomes "dir/", while an empty path stays empty and lists from the store's
            // root.
            if (path.Length > 0 && !path.EndsWith("/"))
            {
                path += "/";
            }

            var files = client.GetAllFiles(path, recursive != 0);

            // The wildcard pattern is converted by the provider's own GetRegex, so the two stores
            // may read the same pattern differently. The files are filtered by name only, not by
            // full path.
            string regexPattern = string.Empty;
            if (scheme == "s3://")
            {
                regexPattern = AmazonS3BlobStorage.GetRegex(pattern);
            }
            else if (scheme == "azureblob://")
            {
                regexPattern = AzureBlobStorage.GetRegex(pattern);
            }
            // row is kept apart from i because files that fail the match are skipped. For example,
            // if only files 0 and 2 match, they land in grid rows 0 and 1.
            int row = 0;
            for (int i = 0; i < files.Count; i++)
            {
                if (Regex.IsMatch(files[i].Name, regexPattern))
                {
                    fileDetails.AppendRow();
                    fileDetails.SetArrayCellValue(row, 0, files[i].Name);
                    fileDetails.SetArrayCellValue(row, 1, scheme + string.Join("/", cloudKey, files[i].FullPath));
                    // Both dates are stored as OLE Automation serial numbers, the same form
                    // CellValueFromDatabaseValue uses for DateTime columns.
                    fileDetails.SetArrayCellValue(row, 2, files[i].CreationDate.ToOADate());
                    fileDetails.SetArrayCellValue(row, 3, files[i].Size);
                    fileDetails.SetArrayCellValue(row, 4, files[i].LastModified.ToOADate());

                    row++;
                }
            }
        }
        #endregion

        /// <summary>
        /// Runs a statement that returns no rows on an existing scoped connection. Cancellation is
        /// checked before the command is built, so a cancelled request never reaches the database.
        /// </summary>
        internal static void ExecuteSqlCommand(string sql, IntPtr argsPtr, ScopedDbConnection connection)
        {
            PrilaNexNative._checkCancellationAndReportProgress(argsPtr);

            var command = connection.CreateCommand();
            command.CommandText = sql;
            // In ADO.NET a CommandTimeout of 0 means the command waits with no time limit.
            command.CommandTimeout = 0;

            // The UseCommand scope lasts only while the statement runs and is disposed as soon as
            // ExecuteNonQuery returns or throws.
            using (ConnectionProvider.UseCommand(command))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Opens a reader on the given connection and transaction. The UseCommand scope stays open
        /// after this method returns and passes to the DataReaderWrapper, so the caller must
        /// dispose the wrapper.
        /// </summary>
        private static DataReaderWrapper ExecuteSqlQuery(string sql, IntPtr argsPtr, IDbConnection connection, IDbTransaction transaction, CommandBehavior behavior = CommandBehavior.Default)
        {
            PrilaNexNative._checkCancellationAndReportProgress(argsPtr);

            var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            command.CommandTimeout = 0;
            IDisposable disposable = ConnectionProvider.UseCommand(command);
            // failed stays true unless ExecuteReader returns. The scope is therefore released here
            // only when the reader was never created; otherwise the wrapper takes ownership of it.
            bool failed = true;
            IDataReader reader;
            try
            {
                reader = command.ExecuteReader(behavior);
                failed = false;
            }
            finally
            {
                if (failed)
                    disposable.Dispose();
            }
            return new DataReaderWrapper(reader, disposable);
        }

        /// <summary>
        /// Fills resultPtr with one row of user fields, in the order given by the single-column
        /// DetailsPtr list of field names. Database errors are kept in local variables, not thrown,
        /// and reach the caller through errorCode and the message buffer.
        /// </summary>
        public static ErrorCode GetCurrentUser(IntPtr argsPtr, IntPtr DetailsPtr, IntPtr resultPtr, out int errorCode, out IntPtr errorMsgPtr, out int errorMsgLength)
        {
            int localErrorCode = 0;
            string? error = null;
            ExpressionValue result = new ExpressionValue(resultPtr);
            errorCode = 0;
            ErrorCode code = Execute(out errorMsgPtr, out errorMsgLength, out errorCode,
                    () =>
                    {
                        ExpressionValue details = new ExpressionValue(DetailsPtr);

                        int row = 0;
                        // A value of -1 means that field was not requested. Otherwise the value is
                        // the field's row in details, which becomes its column in the result. For
                        // example, details rows ["email","id"] set email=0 and id=1.
                        int id = -1, userName = -1, firstName = -1, middleName = -1, lastName = -1, email = -1;
                        for (; row < details.Rows; row++)
                        {
                            string header = (string)details.GetArrayCellValue(row, 0);
                            if (StringUtils.EqualsI(header, "id"))
                                id = row;
                            else if (StringUtils.EqualsI(header, "username"))
                                userName = row;
                            else if (StringUtils.EqualsI(header, "firstname"))
                                firstName = row;
                            else if (StringUtils.EqualsI(header, "middlename"))
                                middleName = row;
                            else if (StringUtils.EqualsI(header, "lastname"))
                                lastName = row;
                            else if (StringUtils.EqualsI(header, "email"))
                                email = row;
                        }

                        // The inner catch turns database failures into a message and the code
                        // -113005, so Execute sees the lambda finish normally. NativeException is
                        // left to propagate.
                        try
                        {
                            var conn = ConnectionProvider.GetConnection("Application", "", true);
                            // The query always selects the Users row with Id 1 from the "sk"
                            // schema on the "Application" connection. SingleRow behavior asks the
                            // provider for at most one row.
                            string sql = @$"select * from ""sk"".""Users"" where ""Id"" = 1";
                            using (var reader = ExecuteSqlQuery(sql, argsPtr, conn.Connection, conn.Transaction, CommandBehavior.SingleRow))
                            {
                                var dataReader = reader.Reader;
                                while (dataReader.Read())
                                {
                                    // Shapes the result as one row with as many columns as details
                                    // has rows. Columns for unrecognised header names are never
                                    // assigned.
                                    result.ConvertToArray(1, details.Rows, false, false);
                                    if (id >= 0)
                                        result.SetArrayCellValue(0, id, Convert.ToDouble(dataReader["id"], CultureInfo.InvariantCulture));
                                    if (userName >= 0)
                                        result.SetArrayCellValue(0, userName, Convert.ToString(dataReader["UserName"], CultureInfo.InvariantCulture));
                                    if (firstName >= 0)
                                        result.SetArrayCellValue(0, firstName, Convert.ToString(dataReader["FirstName"], CultureInfo.InvariantCulture));
                                    if (middleName >= 0)
                                        result.SetArrayCellValue(0, middleName, Convert.ToString(dataReader["MiddleName"], CultureInfo.InvariantCulture));
                                    if (lastName >= 0)
                                        result.SetArrayCellValue(0, lastName, Convert.ToString(dataReader["LastName"], CultureInfo.InvariantCulture));
                                    if (email >= 0)
                                        result.SetArrayCellValue(0, email, Convert.ToString(dataReader["Email"], CultureInfo.InvariantCulture));

                                    // Only fetch the first result.
                                }
                            }
                        }
                        catch (Exception ex) when (!(ex is NativeException))
                        {
                            // A message containing "Cancel" sends control back to the cancellation
                            // check, so it can report the cancellation before the generic error
                            // text is stored.
                            if (IsCanceled(ex))
                                PrilaNexNative._checkCancellationAndReportProgress(argsPtr);
                            error = $"The user details could not be fetched.\r\n{ex.Message}";
                            localErrorCode = -113005;
                        }
                    });

            // The local message is marshaled only when Execute itself succeeded, so it never
            // replaces a message that Execute already wrote.
            if (code == ErrorCode.Success && error != null)
                StringMarshaler.SendToNative(error, out errorMsgPtr, out errorMsgLength);

            // If no row was read, or the lambda failed before shaping the result, the result is
            // still not an array and becomes a ValueError scalar.
            if (!result.IsArray)
            {
                result.SetScalarValue(ErrorType.ValueError.ToErrorWrapper());
            }

            // This assignment overwrites the status code that Execute wrote, so the caller sees 0
            // or -113005 from the lambda.
            errorCode = localErrorCode;
            return code;
        }

        /// <summary>
        /// Returns the provider's connection type as an int, or -1 when nothing matches. The return
        /// value is always Success. The name and connection string may be resolved by ref, but the
        /// resolved values are not passed back.
        /// </summary>
        public static ErrorCode GetConnectionType(string name, string connectionString, out int type)
        {
            var found = ConnectionProvider.GetConnectionType(ref name, ref connectionString, out var rawType);

            type = found ? (int)rawType : -1;
            return ErrorCode.Success;
        }

        /// <summary>
        /// Runs QueryDatabaseActual without a header row and with connection caching. A false
        /// result becomes QueryDatabaseException, with the message in a CoTaskMem buffer whose
        /// length is counted in UTF-16 characters.
        /// </summary>
        public static ErrorCode QueryDatabase(IntPtr argsPtr, string connectionType, string connectionStr, string queryType, string query, string source, IntPtr parameterValues, IntPtr parameterNames, IntPtr tableColMapping, IntPtr chosenHeadersPtr, IntPtr resultPtr, out IntPtr errorMsgPtr, out int errorMsgLength)
        {
            errorMsgPtr = IntPtr.Zero;
            errorMsgLength = 0;
            try
            {
                if (!QueryDatabaseActual(argsPtr, connectionType, connectionStr, queryType, query, new ExpressionValue(parameterValues), new ExpressionValue(parameterNames), tableColMapping, chosenHeadersPtr, false, new ExpressionValue(resultPtr), out var errorMsg, true, source))
                {
                    errorMsgPtr = Marshal.StringToCoTaskMemUni(errorMsg);
                    errorMsgLength = errorMsg.Length;
                    return ErrorCode.QueryDatabaseException;
                }

                return ErrorCode.Success;
            }
            catch (NativeException)
            {
                return ErrorCode.NativeException;
            }
        }

        /// <summary>
        /// Assigns the value first and then picks a DbType from its runtime type. Types that match
        /// no branch keep whatever DbType the provider inferred when Value was set.
        /// </summary>
        private static void SetParameterValue(IDbDataParameter param, object value)
        {
            param.Value = value;

            var valueType = param.Value.GetType();
            if (valueType == typeof(double))
            {
                param.DbType = DbType.Double;
            }
            else if (valueType == typeof(bool))
            {
                param.DbType = DbType.Boolean;
            }
            else if (valueType == typeof(string))
            {
                // A string that exactly matches one of DateFormats is sent as a local DateTime,
                // not as text. For example, a string in one of those formats is passed as a date
                // value.
                if (DateTime.TryParseExact((string)param.Value, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var result))
                {
                    param.DbType = DbType.DateTime;
                    param.Value = result;
                }
                else
                {
                    param.DbType = DbType.String;
                }
            }
            else if (valueType == typeof(ErrorWrapper))
            {
                // The null error maps to a database NULL. Any other error value throws, and the
                // message names the parameter.
                var error = ErrorTypeMethods.ToErrorType((ErrorWrapper)param.Value);
                if (error == ErrorType.NullError)
                {
                    param.DbType = DbType.String;
                    param.Value = DBNull.Value;
                }
                else
                    throw new InvalidOperationException($"Value for {param.ParameterName} should not be {CellValueFormatter.ErrorToString(error)}");
            }
        }

        /// <summary>
        /// Builds the array for a list parameter from the first column of the range only. A
        /// "number" column keeps only double cells; any other type keeps only string cells. Cells
        /// of other kinds are dropped, so the array can be shorter than array.Rows.
        /// </summary>
        private static Array CreateListParameterArray(DbColumnInfo inputCol, ExpressionValue array)
        {
            if (inputCol.Type.EqualsI("number"))
            {
                var value = new List<double>();
                for (int i = 0; i < array.Rows; i++)
                {
                    var cellValue = array.GetArrayCellValue(i, 0);
                    if (cellValue is double d)
                    {
                        value.Add(d);
                    }
                }
                return value.ToArray();
            }
            else
            {
                var value = new List<string>();
                for (int i = 0; i < array.Rows; i++)
                {
                    var cellValue = array.GetArrayCellValue(i, 0) as string;
                    if (cellValue is not null)
                    {
                        value.Add(cellValue);
                    }
                }
                return value.ToArray();
            }
        }

        /// <summary>
        /// Detects cancellation from the message text alone, with a case-insensitive search for
        /// "Cancel", so any exception whose message contains that word counts as cancelled.
        /// </summary>
        private static bool IsCanceled(Exception exception)
        {
            return exception.Message.IndexOf("Cancel", StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns true after copying the query result into result, or false with errorMsg set.
        /// queryType "SProc" calls a stored procedure with positional parameters. "Query" runs the
        /// text as given. Any other value binds named scalar parameters and turns range parameters
        /// into list parameters or temporary tables.
        /// </summary>
        public static bool QueryDatabaseActual(IntPtr argsPtr, string connectionType, string connectionStr, string queryType, string query, ExpressionValue parameterValues, ExpressionValue parameterNames, IntPtr tableColMapping, IntPtr chosenHeadersPtr, bool hasHeader, ExpressionValue result, out string errorMsg, bool cacheConnection = true, string source = "")
        {
            errorMsg = string.Empty;
            var sb = new StringBuilder();

            try
            {
                var connection = ConnectionProvider.GetConnection(connectionType, connectionStr, cacheConnection);

                DatabaseType dbType = connection.Type;

                DbCommand command = connection.CreateCommand();
                // The scope from UseCommand is released in the finally below whether execution
                // succeeds or fails.
                IDisposable disposable = ConnectionProvider.UseCommand(command);
                try
                {
                    PrilaNexNative._checkCancellationAndReportProgress(argsPtr);

                    command.CommandTimeout = 0; // No timeout...

                    if (queryType.EqualsI("SProc"))
                    {
                        // Column 0 of parameterValues is skipped and the rest are the procedure's
                        // arguments. For example, Cols = 3 yields two parameters, read from cells
                        // (0,1) and (0,2).
                        int paramCount = parameterValues.IsArray ? parameterValues.Cols - 1 : 0;

                        for (int i = 0; i < paramCount; i++)
                        {
                            var param = command.CreateParameter();
                            var value = parameterValues.GetArrayCellValue(0, i + 1);
                            SetParameterValue(param, value);
                            command.Parameters.Add(param);

                            // MySQL gets the names @Param1, @Param2 and so on. Other providers get
                            // null names, so binding depends on position, and the text shows @1,
                            // @2 and so on.
                            if (dbType == DatabaseType.MySql)
                                param.ParameterName = $"@Param{i + 1}";
                            else
                                param.ParameterName = null;

                            if (sb.Length != 0)
                                sb.Append(", ");
                            sb.Append(param.ParameterName ?? $"@{i + 1}")
                                .Append(": ")
                                .Append(CellValueFormatter.CellValueToStr(value));
                        }

                        var commandText = query;
                        // MySQL has the call written out as text. For example, procedure "p" with
                        // two parameters becomes CALL p(?,?); and any double quotes in the name
                        // become backticks.
                        if (dbType == DatabaseType.MySql)
                        {
                            // MySQL stored procedure calls are handled differently...
                            commandText = commandText.Replace("\"", "`"); // Replace quotes
                            command.CommandType = CommandType.Text;
                            command.CommandText = $"CALL {commandText}({string.Join(",", command.Parameters.Cast<DbParameter>().Select(p => "?"))});";
                        }
                        else
                        {
                            command.CommandType = CommandType.StoredProcedure;
                            command.CommandText = commandText;
                        }
                    }
                    else if (queryType.EqualsI("Query"))
                    {
                        command.CommandType = CommandType.Text;
                        Logger.LogMessage(LogSeverity.Info, "Executing SQL Query: " + Environment.NewLine + "    " + query);
                        command.CommandText = query;
                    }
                    else
                    {
                        if (parameterValues.IsArray)
                        {
                            var tableNameMapping = new Dictionary<string, string>();

                            // The optional mapping is a two-column range that pairs a parameter
                            // table name with a source table name. It is used only for the
                            // collation lookup below.
                            if (tableColMapping != IntPtr.Zero)
                            {
                                var colMapping = new ExpressionValue(tableColMapping);

                                if (colMapping.IsArray)
                                {
                                    for (int i = 0; i < colMapping.Rows; i++)
                                    {
                                        // Dictionary.Add throws on a repeated name in column 0,
                                        // and the outer catch turns that into errorMsg.
                                        tableNameMapping.Add(CellValueFormatter.CellValueToStr(colMapping.GetArrayCellValue(i, 0)),
                                                            CellValueFormatter.CellValueToStr(colMapping.GetArrayCellValue(i, 1)));
                                    }
                                }
                            }

                            // Each column of parameterValues pairs with row i of parameterNames.
                            // An array cell becomes a table-valued input, and a scalar cell
                            // becomes a named command parameter.
                            for (int i = 0; i < parameterValues.Cols; i++)
                            {
                                if (parameterValues.Sequence[i].IsArray)
                                {
                                    ExpressionValue array = parameterValues.Sequence[i];
                                    var inputCols = GetColumnInfosOfTable(array, connection.Type);

                                    var tableName = (string)parameterNames.GetArrayCellValue(i, 0);

                                    // Teradata tables are created through a separate temporary
                                    // connection from the provider. tableName is passed by ref, so
                                    // the name recorded in the list and used for the data copy is
                                    // the one CreateTdTempTable settled on.
                                    if (dbType == DatabaseType.Teradata)
                                    {
                                        var teradataConn = ConnectionProvider.GetTeradataTempConnection(connectionType, connectionStr);

                                        CreateTdTempTable(argsPtr, ref tableName, inputCols, teradataConn);
                                        teradataConn.teradataTemptablesList.Add(tableName);

                                        CopyTempDataTeradata(argsPtr, tableName, connection, inputCols, array);
                                    }
                                    else
                                    {
                                        // The provider may accept the range as a single list
                                        // parameter built from the first column. When it does, no
                                        // temporary table is created for this column.
                                        if (DatabaseConnectorInfo.AddListParameter(command, connection.Factory, /* paramName */ tableName, inputCols[0].Type, () => CreateListParameterArray(inputCols[0], /* rangeValue */ array)))
                                            continue;

                                        // A column collation is looked up only when a source is
                                        // given and this table name has a mapping.
                                        if (!string.IsNullOrEmpty(source) && tableNameMapping.TryGetValue(tableName, out var fetchTable))
                                        {
                                            GetColumnCollation(argsPtr, source, fetchTable, inputCols[0], connection.Connection, connection.Transaction);
                                        }

                                        // The temporary table is created on the query's own
                                        // connection before the data copy, so the query below can
                                        // read it in the same session.
                                        CreateTempTable(argsPtr, tableName, inputCols, connection);

                                        if (dbType == DatabaseType.PostgreSql)
                                        {
                                            CopyTempDataPostgreSql(argsPtr, tableName, connection, inputCols, array);
                                        }
                                        else if (dbType == DatabaseType.SqlServer)
                                        {
                                            CopyTempDataSqlServer(argsPtr, tableName, connection, inputCols, array);
                                        }
                                        else
                                        {
                                            // Only PostgreSQL and SQL Server can fill a temporary
                                            // table here. Other types get the status -22020, and
                                            // the query text is still run afterwards.
                                            ReportStatus(argsPtr, -22020, $"A query that requires a temporary table is not supported for {connection.Type}");
                                        }
                                    }
                                }
                                else
                                {
                                    // The parameter name comes straight from parameterNames, so
                                    // the query text must use the same placeholder.
                                    var param = command.CreateParameter();
                                    param.ParameterName = (string)parameterNames.GetArrayCellValue(i, 0);
                                    var value = parameterValues.Sequence[i].ScalarValue;
                                    SetParameterValue(param, value);
                                    command.Parameters.Add(param);
                                    if (sb.Length != 0)
                                        sb.Append(", ");
                                    sb.Append(param.ParameterName ?? $"@{i + 1}")
                                                .Append(": ")
                                                .Append(CellValueFormatter.CellValueToStr(value));
                                }
                            }
                        }

                        var logExpr = sb.ToString();
                        Logger.LogMessage(LogSeverity.Info, "Executing SQL Query: " + Environment.NewLine + "    " + query + (logExpr.Length > 0 ? Environment.NewLine + "    with parameters: " + Environment.NewLine + "    " + logExpr : ""));

                        command.CommandText = query;
                    }

                    // DateTime.Now is sampled before ExecuteReader, so the logged time covers both
                    // execution and reading every row into result.
                    var atStart = DateTime.Now;

                    // The return code of GetDataFromDataBase is ignored, so a query with no rows
                    // still returns true.
                    using (var reader = command.ExecuteReader())
                    {
                        GetDataFromDataBase(reader, hasHeader, result, argsPtr, chosenHeadersPtr);
                        Logger.LogMessage(LogSeverity.Info, "Query completed in " + (DateTime.Now - atStart).TotalSeconds.ToString() + " seconds");
                    }
                    return true;
                }
                finally
                {
                    disposable?.Dispose();
                }
            }
            catch (Exception ex) when (!(ex is NativeException))
            {
                // NativeException is excluded from this catch and propagates to the wrappers.
                // Every other failure is logged and becomes errorMsg.
                if (IsCanceled(ex))
                    PrilaNexNative._checkCancellationAndReportProgress(argsPtr);
                errorMsg = ex.Message;

                // Teradata temporary connections are closed on every failure, whether or not this
                // query created any.
                ConnectionProvider.CloseTdTempConnections();

                Logger.LogException(LogSeverity.Info, ex, "Error executing SQL Query");
                return false;
            }
        }

        #region QueryDatabase Implementation

        /// <summary>
        /// Copies every row of the reader into result. Returns QueryDatabaseNoResults when no rows
        /// were written, and Success otherwise. A row-vector chosen header, when given, overrides
        /// hasHeader and sets the column order. Otherwise the columns keep the reader's order, with
        /// an optional header row of column names first.
        /// </summary>
        public static ErrorCode GetDataFromDataBase(IDataReader dbReader, bool hasHeader, ExpressionValue result, IntPtr argsPtr = default, IntPtr chosenHeadersPtr = default)
        {
            int cols = dbReader.FieldCount;

            // A reader with no columns, as from a statement that returns no rows, gives a 1x1
            // NoError cell and counts as success.
            if (cols == 0)
            {
                result.ConvertToArray(1, 1, false, false);
                result.SetArrayCellValue(0, 0, ErrorType.NoError.ToErrorWrapper());
                return ErrorCode.Success;
            }

            int curRow = -1;

            if (chosenHeadersPtr != IntPtr.Zero)
            {
                // This vector must map the columns, so that every row returned by the database is ordered according to this vector
                // -1 means that there's no such column, so an #N/A should be returned

                var header = new ExpressionValue(chosenHeadersPtr);
                if (header.IsArray)
                {
                    int[] colMapping = new int[cols];
                    Dictionary<string, int> foundHeaders = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    // Header names are matched without regard to case. If a name appears twice,
                    // the later position wins.
                    for (int i = 0; i < header.Cols; i++)
                    {
                        if (header.GetArrayCellValue(0, i) is string s)
                        {
                            foundHeaders[s] = i;
                        }
                    }

                    // Example: header [A,B,C] and database columns (b,x) give colMapping [1,-1].
                    // Column b fills output column 1 and x is dropped, while A and C are left in
                    // foundHeaders.
                    for (int i = 0; i < colMapping.Length; i++)
                    {
                        var columnName = dbReader.GetName(i);
                        if (foundHeaders.TryGetValue(columnName, out var mappedIndex))
                        {
                            colMapping[i] = mappedIndex;
                            foundHeaders.Remove(columnName);
                        }
                        else
                        {
                            colMapping[i] = -1;
                        }
                    }

                    // Headers that no database column claimed are reported with -22019, but the
                    // query still goes on.
                    var missing = foundHeaders.Values.ToArray();
                    if (missing.Length > 0)
                    {
                        ReportStatus(argsPtr, -22019, $"Column(s) {string.Join(", ", foundHeaders.Keys)} are missing");
                    }

                    // Missing columns are filled with the null error as an error code in every
                    // row. Database NULLs, by contrast, arrive as an error wrapper from
                    // CellValueFromDatabaseValue.
                    object dbNullValue = ErrorType.NullError.ToErrorCode();

                    while (dbReader.Read())
                    {
                        curRow++;

                        // The grid is created at the first row read, so a query with no rows
                        // leaves result unchanged.
                        if (curRow == 0)
                        {
                            result.ConvertToArray(1, header.Cols, /* allocateStrings */ true, false);
                        }
                        else
                        {
                            result.AppendRow();
                        }

                        for (int c = 0; c < cols; c++)
                        {
                            object dbValue = CellValueFromDatabaseValue(dbReader, c);
                            var dstIndex = colMapping[c];
                            if (dstIndex >= 0)
                                result.SetArrayCellValue(curRow, dstIndex, dbValue);
                        }

                        foreach (var col in missing)
                        {
                            result.SetArrayCellValue(curRow, col, dbNullValue);
                        }
                    }

                    if (curRow == -1)
                        return ErrorCode.QueryDatabaseNoResults;
                    return ErrorCode.Success;
                }
            }

            // With hasHeader, row 0 holds the column names, so curRow is already 0 before any data
            // is read. An empty result set then still returns Success.
            if (hasHeader)
            {
                curRow++;

                result.ConvertToArray(1, cols, /* allocateStrings */ true, false);
                for (int c = 0; c < cols; c++)
                {
                    string column = dbReader.GetName(c);

                    result.SetArrayCellValue(curRow, c, column);
                }
            }

            while (dbReader.Read())
            {
                curRow++;

                if (curRow == 0)
                {
                    result.ConvertToArray(1, cols, /* allocateStrings */ true, false);
                }
                else
                {
                    result.AppendRow();
                }

                for (int c = 0; c < cols; c++)
                {
                    object dbValue = CellValueFromDatabaseValue(dbReader, c);
                    result.SetArrayCellValue(curRow, c, dbValue);
                }
            }

            // curRow is still -1 only when there was no header row and the reader returned no
            // rows.
            if (curRow == -1)
                return ErrorCode.QueryDatabaseNoResults;
            return ErrorCode.Success;

        }

        /// <summary>
        /// Maps one field to a grid value: NULL becomes the null error wrapper, DateTime an OLE
        /// Automation date, numeric types a double, bool stays bool, and anything else an
        /// invariant-culture string.
        /// </summary>
        private static object CellValueFromDatabaseValue(IDataReader dbReader, int c)
        {
            var fieldType = dbReader.GetFieldType(c);
            var rawValue = dbReader.GetValue(c);

            object value;

            if (rawValue == DBNull.Value)
            {
                value = ErrorType.NullError.ToErrorWrapper();
            }
            else if (fieldType == typeof(DateTime))
            {
                var dt = (DateTime)rawValue;
                // ToOADate throws for dates it cannot represent, and such a date becomes a
                // ValueError cell so the rest of the row is still read.
                try
                {
                    value = dt.ToOADate();
                }
                catch
                {
                    value = ErrorType.ValueError.ToErrorWrapper();
                }
            }
            else if (fieldType == typeof(double) ||
                     fieldType == typeof(float) ||
                     fieldType == typeof(decimal) ||
                     fieldType == typeof(int) ||
                     fieldType == typeof(short) ||
                     fieldType == typeof(long) ||
                     fieldType == typeof(uint) ||
                     fieldType == typeof(ushort) ||
                     fieldType == typeof(ulong) ||
                     fieldType == typeof(byte))
            {
                // Every listed numeric type becomes a double. Large long, ulong or decimal values
                // therefore keep only double precision.
                value = Convert.ToDouble(rawValue);
            }
            else if (fieldType == typeof(bool))
            {
                value = (bool)rawValue;
            }
            else
            {
                // Any other type, such as a Guid or a TimeSpan, is rendered as an
                // invariant-culture string.
                value = Convert.ToString(rawValue, CultureInfo.InvariantCulture);
            }

            return value;
        }

        #endregion

        #region ExportToDatabase Implementation

        /// <summary>
        /// Wraps every handle in an ExpressionValue and passes the work to ExportToDatabaseActual.
        /// Its code is returned unchanged, and NativeException becomes ErrorCode.NativeException.
        /// </summary>
        public static ErrorCode ExportToDatabase(IntPtr argsPtr, string dbType, string connection, string tableName, IntPtr columnInfoPtr, string operation, int rows, int cols, IntPtr rowReaderPtr, IntPtr inputColIndsPtr, IntPtr outputColIndsPtr, IntPtr keyColIndsPtr, IntPtr batchColIndsPtr, int batchRangeRows, int batchRangeCols, IntPtr batchRowReaderPtr, IntPtr resultPtr, out IntPtr errorMsgPtr, out int errorMsgLength)
        {
            errorMsgPtr = IntPtr.Zero;
            errorMsgLength = 0;
            try
            {
                var code = ExportToDatabaseActual(argsPtr, dbType, connection, tableName, new ExpressionValue(columnInfoPtr), operation, rows, cols, rowReaderPtr, new ExpressionValue(inputColIndsPtr),
                                                    new ExpressionValue(outputColIndsPtr), new ExpressionValue(keyColIndsPtr), new ExpressionValue(batchColIndsPtr),
                                                    batchRangeRows, batchRangeCols, batchRowReaderPtr, new ExpressionValue(resultPtr), out var errorMsg);

                // A message buffer is allocated only for a non-empty message, so with no message
                // the pointer stays Zero and the length 0.
                if (!string.IsNullOrEmpty(errorMsg))
                {
                    errorMsgPtr = Marshal.StringToCoTaskMemUni(errorMsg);
                    errorMsgLength = errorMsg.Length;
                }

                return code;
            }
            catch (NativeException)
            {
                return ErrorCode.NativeException;
            }
        }


        #endregion

        #region DeleteRowsFromTable Implementation

        /// <summary>
        /// Uses the same wrapper pattern as ExportToDatabase around DeleteRowsFromTableActual: the
        /// code is returned unchanged, and a non-empty message is marshaled into a CoTaskMem
        /// buffer.
        /// </summary>
        public static ErrorCode DeleteRowsFromTable(IntPtr argsPtr, string dbType, string connection, string tableName, IntPtr columnInfoPtr, IntPtr keyColIndsPtr, IntPtr outputColIndsPtr, string query, IntPtr parameterValues, IntPtr parameterNames, IntPtr rangeValuePtr, IntPtr rowReaderPtr, IntPtr resultPtr, out IntPtr errorMsgPtr, out int errorMsgLength)
        {
            errorMsgPtr = IntPtr.Zero;
            errorMsgLength = 0;
            try
            {
                var code = DeleteRowsFromTableActual(argsPtr, dbType, connection, tableName, new ExpressionValue(columnInfoPtr), new ExpressionValue(keyColIndsPtr), new ExpressionValue(outputColIndsPtr), query,
                    new ExpressionValue(parameterValues), new ExpressionValue(parameterNames), new ExpressionValue(rangeValuePtr), rowReaderPtr, new ExpressionValue(resultPtr), out var errorMsg);

                if (!string.IsNullOrEmpty(errorMsg))
                {
                    errorMsgPtr = Marshal.StringToCoTaskMemUni(errorMsg);
                    errorMsgLength = errorMsg.Length;
                }

                return code;
            }
            catch (NativeException)
            {
                return ErrorCode.NativeException;
            }

        }

        #endregion

        #region General Utilities

        /// <summary>
        /// Returns the text between the first occurrence of a and the last occurrence of b. For
        /// example, "x[ab]y" with "[" and "]" gives "ab".
        /// </summary>
        public static string Between(this string value, string a, string b)
        {
            int posA = value.IndexOf(a);
            int posB = value.LastIndexOf(b);
            if (posA == -1)
            {
                return "";
            }
            if (posB == -1)
            {
                return "";
            }
            int adjustedPosA = posA + a.Length;
            // Returns an empty string when b does not start after the end of a. This covers
            // overlapping markers and a b placed before a.
            if (adjustedPosA >= posB)
            {
                return "";
            }
            return value.Substring(adjustedPosA, posB - adjustedPosA);
        }

        /// <summary>
        /// Wraps the name in double quotes and doubles any quote inside it, so that my"t becomes
        /// "my""t".
        /// </summary>
        public static string EscapeIdentifier(string identifier)
        {
            return '"' + identifier.Replace("\"", "\"\"") + '"';
        }

        #endregion
    }
}
