/*
 * Carries the state of one data migration: a source zip archive, source and target connections, a
 * target directory, and named parameter definitions that become provider parameters only when
 * read. CopyInfo and TableDef are plain holders for per-table copy settings and for column and
 * index metadata. Reading Parameters needs Source or Target set first, because the parameter
 * factory comes from one of them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO.Compression;

namespace MigrateData
{
    public class MigrationInfo
    {
        private static string[] dateFormats = { "d/MMM/yyyy", "dd/MMM/yyyy", "d-MMM-yyyy", "dd-MMM-yyyy", "d MMM yyyy", "dd MMM yyyy" };

        /// <summary>
        /// Values are kept as raw strings, so a malformed number or date throws when Parameters is
        /// read, not in AddParameter.
        /// </summary>
        private List<(string Name, string Type, string Value)> parameterDefinitions = new List<(string Name, string Type, string Value)>();
        public ZipArchive SourceArchive { get; set; }
        public PrilaNex.AppModel.Sql.ScopedDbConnection Source { get; set; }
        public PrilaNex.AppModel.Sql.ScopedDbConnection Target { get; set; }
        public TempDir TargetDirectory { get; set; }

        public List<System.Data.Common.DbParameter> Parameters
        {
            get
            {
                // Each read builds new parameter objects, so every command can get its own set.
                var result = new List<System.Data.Common.DbParameter>();
                foreach (var entry in parameterDefinitions)
                {
                    var name = entry.Name;
                    var type = entry.Type;
                    var value = entry.Value;
                    // Source is used when both connections are set.
                    var parameter = (Source ?? Target).Factory.CreateParameter();
                    parameter.ParameterName = name;
                    // A type other than these four adds the parameter with only its name set.
                    switch (type)
                    {
                        case "Text":
                            parameter.DbType = DbType.String;
                            parameter.Value = value;
                            break;
                        case "Number":
                            parameter.DbType = DbType.Double;
                            // Parses with the invariant culture, so "1.5" reads the same on every
                            // machine.
                            parameter.Value = double.Parse(value, CultureInfo.InvariantCulture);
                            break;
                        case "ExcelDate":
                            parameter.DbType = DbType.Double;
                            // Throws FormatException unless the text matches one of dateFormats,
                            // with English month abbreviations from the invariant culture; the
                            // date becomes an OLE Automation day count, the number Excel stores
                            // for a date.
                            var dt = DateTime.ParseExact(value, dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None);
                            parameter.Value = dt.ToOADate();
                            break;
                        case "Date":
                            parameter.DbType = DbType.DateTime;
                            parameter.Value = DateTime.ParseExact(value, dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None);
                            break;
                    }
                    result.Add(parameter);
                }
                return result;
            }
        }

        public void AddParameter(string name, string type, string value)
        {
            parameterDefinitions.Add((name, type, value));
        }
    }

    public class CopyInfo
    {
        public string SchemaName { get; set; }
        public string TableName { get; set; }
        public string WhereClause { get; set; }
        public string DeleteCriteria { get; set; }
        public string[] BatchColumns { get; set; }
    }
    
    public class TableDef
    {
        public List<PrilaNex.AppModel.Sql.DbColumnInformation> Columns { get; set; }
        public List<PrilaNex.AppModel.Sql.DbIndexInformation> Indexes { get; set; }
    }
}
