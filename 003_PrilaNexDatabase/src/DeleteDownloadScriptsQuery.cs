/*
 * Builds the text of a SQL delete that removes downgrade-script rows above a given version; the
 * static Sql entry creates an instance and renders its statement.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Dynamic;
using PrilaNex.AppModel.Sql;
using Npgsql;
using Dapper;

namespace PrilaNex.Database
{
    internal class DeleteDownloadScriptsQuery : PrivateQuery<DBNull>
    {
        private DowngradeScriptsTable _t;
        private Parameter<int> version;

        private DeleteDownloadScriptsQuery(ISqlDialect dialect, Parameter<int> version, DowngradeScriptsTable _t = null)
        {
            Dialect = dialect;
            // Without a supplied table, a default "t" table is made for the same dialect.
            this._t = _t ?? new DowngradeScriptsTable("t", dialect)._NoAlias_();
            this.version = version;
        }

        public static string Sql(ISqlDialect dialect, Parameter<int> version, DowngradeScriptsTable _t = null)
        {
            var src = new DeleteDownloadScriptsQuery(dialect, version, _t);

            return src.CreateSync(dialect);
        }

        private string CreateSync(ISqlDialect dialect)
        {
            // The comparison is strict, so with version 5, rows at 6 and 7 are deleted while 5
            // stays.
            return $@"
delete from {_t} where {_t.Version} > {version};
";
        }
    }
}
