/*
 * Moves rows from the native readers ExpressionValueReader and ExpressionValueRowReader into
 * database tables, with one routine per engine: SqlBulkCopy for SQL Server, a data adapter filled
 * from an empty schema query for Teradata, and binary COPY for PostgreSQL. Rows can also be copied
 * into an in-memory DataTable. CheckTypesOfInputValues re-reads the input and writes a VALID or
 * ERROR status per row into result, checking each value against a per-column type code ('d', 'b'
 * or 's'). The mapping helpers produce those codes from database type names and set the IsString
 * and IsDate flags on DbColumnInfo. Every database routine takes its connection and, where used,
 * its transaction from ScopedDbConnection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

using Newtonsoft.Json;

using NpgsqlTypes;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;
using System.Data.Common;

using ImportColumns = System.Collections.Generic.IDictionary<string, dynamic>;
using ImportChunk = System.Collections.Generic.IList<System.Collections.Generic.IDictionary<string, dynamic>>;

using InternalColumns = System.Collections.Generic.List<PrilaNex.net.DataFunctions.DbColumnInfo>;

namespace PrilaNex.net
{
    internal static partial class DataFunctions
    {
        /// <summary>
        /// Wraps the whole ExpressionValue in a reader with an empty uid, so no extra id column is
        /// produced ahead of the input columns.
        /// </summary>
        private static void CopyTempDataSqlServer(IntPtr argsPtr, string tempTableName, ScopedDbConnection connection, List<DbColumnInfo> inputCols, ExpressionValue values)
        {
            var reader = new ExpressionValueReader(argsPtr, values, inputCols, "");

            // The scoped connection and transaction are cast to their SQL Server types so the bulk
            // copy joins the same transaction as other commands on this connection.
            var sqlConnection = connection.Connection as SqlConnection;
            var sqlTrans = connection.Transaction as SqlTransaction;

            // No ColumnMappings are set, so SqlBulkCopy maps the reader's fields to the table's
            // columns by ordinal, and the reader's field order must match the table's column
            // order.
            SqlBulkCopy sqlBulkCopy = new SqlBulkCopy(sqlConnection, SqlBulkCopyOptions.Default, sqlTrans);
            // A timeout of 0 lets SqlBulkCopy run without a time limit, so large uploads are not
            // cut off.
            sqlBulkCopy.BulkCopyTimeout = 0;
            sqlBulkCopy.DestinationTableName = tempTableName;

            sqlBulkCopy.WriteToServer(reader);
        }

        /// <summary>
        /// Streams rows from the native row reader, including the uid column when one is given. The
        /// using block disposes the reader after WriteToServer finishes.
        /// </summary>
        private static void BulkCopySQLServer(IntPtr argsPtr, string tempTableName, ScopedDbConnection connection, List<DbColumnInfo> infos, int rows, int cols, IntPtr rowReaderPtr, string uid)
        {
            // create data reader
            using (var dataReader = new ExpressionValueRowReader(argsPtr, rows, cols, rowReaderPtr, infos, uid))
            {
                var sqlConnection = connection.Connection as SqlConnection;
                var sqlTrans = connection.Transaction as SqlTransaction;

                SqlBulkCopy sqlBulkCopy = new SqlBulkCopy(sqlConnection, SqlBulkCopyOptions.Default, sqlTrans);
                sqlBulkCopy.BulkCopyTimeout = 0;
                sqlBulkCopy.DestinationTableName = tempTableName;

                sqlBulkCopy.WriteToServer(dataReader);
            }
        }

        /// <summary>
        /// Builds a reader over the ExpressionValue and hands it to the generic Teradata path,
        /// which disposes it.
        /// </summary>
        private static void CopyTempDataTeradata(IntPtr argsPtr, string tempTableName, ScopedDbConnection connection, List<DbColumnInfo> infos, ExpressionValue values)
        {
            IDataReader source = new ExpressionValueReader(argsPtr, values, infos, "");
            BulkCopyActualTeradata(argsPtr, tempTableName, source, connection);
        }

        /// <summary>
        /// Inserts rows through a DataSet and data adapter instead of a bulk API: it loads the
        /// table schema, adds each source row, and then lets adapter.Update send the rows.
        /// </summary>
        private static void BulkCopyActualTeradata(IntPtr argsPtr, string tempTableName, IDataReader source, ScopedDbConnection connection)
        {
            // Double quotes make the name a delimited identifier, so its case and special
            // characters are kept as given.
            tempTableName = '"' + tempTableName + '"';
            // The predicate 0 = 1 returns no rows, but Fill still creates Tables[0] with the
            // table's columns, which gives NewRow the right shape.
            string selectQuery = "SELECT * FROM " + tempTableName + " where 0 = 1";
            DbCommand queryCommand = connection.CreateCommand();
            queryCommand.CommandText = selectQuery;
            using (DbDataAdapter adapter = connection.Factory.CreateDataAdapter())
            {
                adapter.SelectCommand = queryCommand;
                DataSet dataSet = new DataSet();
                adapter.Fill(dataSet);

                int rowCount = 0;
                using (source)
                {
                    while (source.Read())
                    {
                        rowCount++;
                        DataRow dataRow = dataSet.Tables[0].NewRow();
                        for (int i = 0; i < source.FieldCount; i++)
                        {
                            // Values are copied by ordinal; if the source has more fields than the
                            // table has columns, the indexer throws.
                            dataRow[i] = source.GetValue(i);
                        }

                        dataSet.Tables[0].Rows.Add(dataRow);
                    }
                }

                // All accumulated rows go in one batch, for example 500 rows give a batch size of
                // 500. With zero rows the size is 0, which ADO.NET treats as the largest batch the
                // provider supports.
                adapter.UpdateBatchSize = rowCount;
                adapter.Update(dataSet);
            }
        }

        /// <summary>
        /// Passes a null uid, so the COPY lists only the input columns.
        /// </summary>
        private static void CopyTempDataPostgreSql(IntPtr argsPtr, string tempTableName, ScopedDbConnection connection, List<DbColumnInfo> infos, ExpressionValue values)
        {
            IDataReader source = new ExpressionValueReader(argsPtr, values, infos, "");

            BulkCopyActualPostgreSql(argsPtr, tempTableName, source, connection, infos, null);
        }

        /// <summary>
        /// The reader is not disposed here; BulkCopyActualPostgreSql disposes it through its using
        /// block.
        /// </summary>
        private static void BulkCopyPostgreSql(IntPtr argsPtr, string tempTableName, ScopedDbConnection connection, List<DbColumnInfo> infos, int rows, int cols, IntPtr rowReaderPtr, string uid)
        {
            // create data reader
            IDataReader source = new ExpressionValueRowReader(argsPtr, rows, cols, rowReaderPtr, infos, uid);

            BulkCopyActualPostgreSql(argsPtr, tempTableName, source, connection, infos, uid);
        }

        /// <summary>
        /// Streams rows with Npgsql binary COPY, writing each value with an explicit NpgsqlDbType.
        /// Afterwards it restores column defaults where NULLs were written.
        /// </summary>
        private static void BulkCopyActualPostgreSql(IntPtr argsPtr, string tempTableName, IDataReader source, ScopedDbConnection connection, List<DbColumnInfo> infos, string uid)
        {
            List<string> columnNames = new List<string>();
            if (uid != null)
                columnNames.Add(uid);
            columnNames.AddRange(infos.Select(i => i.EscapedName));
            // Column types line up with the column names: an Integer for the uid when present,
            // then each column's BaseType looked up in pgDbTypes.
            NpgsqlDbType[] colTypes = (uid == null ? Enumerable.Empty<NpgsqlDbType>() : new[] { NpgsqlDbType.Integer }).Concat(infos.Select(i => pgDbTypes[i.BaseType])).ToArray();
            // Records, per COPY column, whether any row carried DBNull; the default-restoring step
            // below uses these flags.
            bool[] nullFlags = new bool[colTypes.Length];
            string copyQuery = "COPY " + tempTableName + '(' + string.Join(", ", columnNames) + ") FROM STDIN (FORMAT BINARY)";
            using (var writer = (connection.Connection as Npgsql.NpgsqlConnection).BeginBinaryImport(copyQuery))
            {
                using (source)
                {
                    while (source.Read())
                    {
                        // Each row writes exactly colTypes.Length values, so the source must
                        // expose at least that many fields in COPY column order.
                        writer.StartRow();
                        for (int i = 0; i < colTypes.Length; i++)
                        {
                            var v = source.GetValue(i);
                            if (v == DBNull.Value && i < nullFlags.Length)
                                nullFlags[i] = true;
                            writer.Write(v, colTypes[i]);
                        }
                    }
                }

                // Complete finishes the import. Disposing the importer without calling it cancels
                // the COPY.
                writer.Complete();
            }

            // Translates info positions to COPY column positions. Without a uid, offset starts at
            // -1, so the first info maps to 0. With a uid, it starts at 0, so the first info maps
            // to 1, skipping the uid column.
            int offset = (uid == null ? -1 : 0);
            var sbNullFlags = new StringBuilder();
            foreach (var info in infos)
            {
                offset++;
                // Columns named in a COPY receive explicit NULLs rather than their default.
                // Columns whose value source is Default and that received a NULL are therefore
                // rewritten to DEFAULT with an update.
                if (info.ValueSource == DbValueSource.Default)
                    if (nullFlags[offset])
                        sbNullFlags.AppendLine($"update {tempTableName} set {info.EscapedName} = default where {info.EscapedName} is null;");
            }

            // The updates run as one batch, and only when at least one column needs them.
            if (sbNullFlags.Length > 0)
                ExecuteSqlCommand(sbNullFlags.ToString(), argsPtr, connection);
        }

        /// <summary>
        /// Fills an existing DataTable by ordinal, so dt must already define columns matching the
        /// reader's fields, including the uid column when one is given.
        /// </summary>
        private static void CopyIntoDataTable(IntPtr argsPtr, List<DbColumnInfo> infos, int rows, int cols, IntPtr rowReaderPtr, string uid, DataTable dt)
        {
            IDataReader dataReader = new ExpressionValueRowReader(argsPtr, rows, cols, rowReaderPtr, infos, uid);
            using (dataReader)
            {
                while (dataReader.Read())
                {
                    DataRow dr = dt.NewRow();

                    for (int i = 0; i < dataReader.FieldCount; i++)
                    {
                        dr[i] = dataReader.GetValue(i);
                    }

                    dt.Rows.Add(dr);
                }
            }
        }

        /// <summary>
        /// Re-reads the input rows to explain a failed export. Each row's status goes into result
        /// as a one-column array, and the distinct faulty column names go into errorMsg. Returns
        /// ExportDatabaseInvalidData if any value failed, otherwise Success.
        /// </summary>
        private static ErrorCode CheckTypesOfInputValues(IntPtr argsPtr, Exception ex, int rows, int cols, IntPtr rowReaderPtr, List<DbColumnInfo> inputCols, char[] inputTypes, ExpressionValue result, ref string errorMsg)
        {
            // When the exception is a cancellation, the native side is called to check
            // cancellation and report progress before any validation happens.
            if (IsCanceled(ex))
                PrilaNexNative._checkCancellationAndReportProgress(argsPtr);

            // in case of errors, collect error messages and report these
            HashSet<string> errorSet = new HashSet<string>();
            using (var dataReader = new ExpressionValueRowReader(argsPtr, rows, cols, rowReaderPtr, inputCols, null))
            {
                // Starting at -1 makes the first row's index 0, which selects the ConvertToArray
                // branch below.
                int count = -1; 
                List<string> faultyCols = new List<string>();
                while (dataReader.Read())
                {
                    int inputIndex = -1;
                    count++;
                    faultyCols.Clear();
                    foreach (var info in inputCols)
                    {
                        inputIndex++;

                        object value = dataReader.GetValue(inputIndex);
                        if (value == DBNull.Value)
                        {
                            // A NULL is an error only for a non-nullable column with no value
                            // source; a column with a value source such as Default can still be
                            // filled.
                            if (!info.IsNullable && info.ValueSource == DbValueSource.None)
                            {
                                errorSet.Add(info.Name);
                                faultyCols.Add(info.Name);
                            }
                            continue;
                        }
                        // Error values from the expression side are reported whatever the column's
                        // type code.
                        if (value is ErrorWrapper)
                        {
                            errorSet.Add(info.Name);
                            faultyCols.Add(info.Name);
                            continue;
                        }
                        // Type codes other than 'd', 'b' and 's' get no check.
                        switch (inputTypes[inputIndex])
                        {
                            case 'd':
                                if (!(value is double))
                                {
                                    errorSet.Add(info.Name);
                                    faultyCols.Add(info.Name);
                                }
                                break;

                            case 'b':
                                if (!(value is bool))
                                {
                                    errorSet.Add(info.Name);
                                    faultyCols.Add(info.Name);
                                }
                                break;

                            case 's':
                                {
                                    string s = value as string;
                                    // A positive Length is a character limit: with Length 10,
                                    // "hello world" (11 characters) fails. A Length of 0 or less
                                    // disables the check.
                                    if (s == null || info.Length > 0 /* i.e. is not MAX */ && s.Length > info.Length)
                                    {
                                        errorSet.Add(info.Name);
                                        faultyCols.Add(info.Name);
                                    }
                                    break;
                                }
                        }
                    }

                    // The first row turns result into a single-cell array, and each later row
                    // appends one more row, so row count and result rows stay aligned.
                    if (count == 0)
                        result.ConvertToArray(1, 1, true, false);
                    else
                        result.AppendRow();

                    if (faultyCols != null && faultyCols.Count > 0)
                    {
                        // For example, failures in Price and Name give the status "ERROR in Price,
                        // Name".
                        result.SetArrayCellValue(count, 0, "ERROR in " + string.Join(", ", faultyCols));
                    }
                    else
                        result.SetArrayCellValue(count, 0, "VALID");
                }
            }

            // errorSet is a set, so a column that fails in many rows is named only once in the
            // message.
            if (errorSet != null && errorSet.Count > 0)
            {
                errorMsg = "Invalid entries in input column(s): " + String.Join(", ", errorSet);
                return ErrorCode.ExportDatabaseInvalidData;
            }

            return ErrorCode.Success;
        }

        /// <summary>
        /// Compares the type name case-insensitively. Numeric, money, date and time types map to
        /// 'd', so their values are expected as doubles. bit maps to 'b', and any other name,
        /// including unknown ones, maps to 's'.
        /// </summary>
        private static char MapSQLServerDbType(string type)
        {
            switch (type.ToLowerInvariant())
            {
                case "bigint":
                case "numeric":
                case "decimal":
                case "tinyint":
                case "smallint":
                case "datetime":
                case "smallmoney":
                case "int":
                case "money":
                case "float":
                case "real":
                case "date":
                case "time":
                case "datetimeoffset":
                case "datetime2":
                case "smalldatetime":
                    return 'd';
                case "bit":
                    return 'b';
                default:
                    return 's';
            }
        }
        
        /// <summary>
        /// PostgreSQL counterpart of the SQL Server mapping: numeric, timestamp, date and time
        /// types give 'd', Boolean gives 'b', and every other type falls to 's'.
        /// </summary>
        private static char MapPostgreDbType(NpgsqlDbType type)
        {
            switch (type)
            {
                case NpgsqlDbType.Bigint:
                case NpgsqlDbType.Integer:
                case NpgsqlDbType.Numeric:
                case NpgsqlDbType.Smallint:
                case NpgsqlDbType.Timestamp:
                case NpgsqlDbType.TimestampTZ:
                case NpgsqlDbType.Double:
                case NpgsqlDbType.Money:
                case NpgsqlDbType.Real:
                case NpgsqlDbType.Date:
                case NpgsqlDbType.Time:
                case NpgsqlDbType.TimeTZ:
                case NpgsqlDbType.Abstime:
                case NpgsqlDbType.Oid:
                    return 'd';

                case NpgsqlDbType.Boolean:
                    return 'b';

                case NpgsqlDbType.Char:
                case NpgsqlDbType.Text:
                case NpgsqlDbType.Varchar:
                case NpgsqlDbType.Uuid:
                case NpgsqlDbType.Xml:
                case NpgsqlDbType.Json:
                case NpgsqlDbType.Citext:
                    return 's';
                default:
                    return 's';
            }
        }

        /// <summary>
        /// The dialect name picks the rules. SQL Server and PostgreSQL set both IsString and
        /// IsDate, while Teradata and MySQL set only IsDate and leave IsString unchanged.
        /// </summary>
        private static void SetIsStringOrDate(DbColumnInfo info, string databaseType)
        {
            if (databaseType == SqlServerDialect.Instance.Name)
            {
                info.IsString = MapSQLServerDbType(info.BaseType) == 's';
                // time is not in this list, so a SQL Server time column maps to 'd' yet is not
                // flagged as a date.
                switch (info.BaseType.ToLower())
                {
                    case "date":
                    case "datetimeoffset":
                    case "datetime2":
                    case "smalldatetime":
                    case "datetime":
                        info.IsDate = true;
                        break;
                }
            }
            else if (databaseType == PostgreSqlDialect.Instance.Name)
            {
                NpgsqlDbType pgType;
                // A BaseType missing from pgDbTypes is treated as a string; the lookup does not
                // throw.
                if (pgDbTypes.TryGetValue(info.BaseType, out pgType))
                {
                    info.IsString = MapPostgreDbType(pgType) == 's';
                    if (pgType == NpgsqlDbType.Date) //NB no other unique types...
                        info.IsDate = true;
                }
                else
                    info.IsString = true; //override defaults as they are invalid
            }
            else if (databaseType.EqualsI(DatabaseType.Teradata.ToString()))
            {
                // Teradata and MySQL are matched with EqualsI on the enum names, while SQL Server
                // and PostgreSQL are matched with == on the dialect names.
                if (info.BaseType.ToLowerInvariant() == "date")
                    info.IsDate = true;
            }
            else if (databaseType.EqualsI(DatabaseType.MySQL.ToString()))
            {
                switch (info.BaseType.ToLowerInvariant())
                {
                    case "date":
                    case "datetime":
                        info.IsDate = true;
                        break;
                }
            }
        }
    }
}
