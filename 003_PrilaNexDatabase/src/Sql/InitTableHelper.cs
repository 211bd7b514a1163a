namespace PrilaNex.AppModel.Sql
{
    /// <summary>
    /// What to run besides the create statement: OnCreate right after a table is created (seed
    /// rows), Alter when the table already exists (changes for an older shape).
    /// </summary>
    public class InitTableArgs
    {
        public string OnCreate { get; set; }
        public string Alter { get; set; }
    }

    public static class InitTableHelper
    {
        /// <summary>
        /// SQL that creates the table (and runs OnCreate) when it is absent, and runs Alter
        /// otherwise.
        /// </summary>
        public static string InitIfReqd(ITable table, string createSql, InitTableArgs args)
        {
            var dialect = table._Dialect_;
            var create = createSql + "\r\n" + (args?.OnCreate ?? "");
            var alter = args?.Alter ?? "";
            if (dialect is PostgreSqlDialect)
            {
                // Statements run inside one anonymous block, so the branch is chosen on the server.
                return $@"
do $init$
begin
if to_regclass('{dialect.TableName(table._Schema_, table._Name_, TableType.Normal)}') is null then
{create}
{(string.IsNullOrWhiteSpace(alter) ? "" : "else\r\n" + alter)}
end if;
end
$init$;
";
            }
            return dialect.If(dialect.TableDoesNotExist(table), create, string.IsNullOrWhiteSpace(alter) ? null : alter);
        }
    }
}
