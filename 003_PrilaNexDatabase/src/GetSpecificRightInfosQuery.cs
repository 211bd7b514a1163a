/*
 * Generates the SQL text that reports, for one right, the distinct key values of the right's own
 * table with up to three display values, plus how many distinct users and roles hold the right for
 * each value. A second block of rows, joined by union all, gives the internet access state for the
 * same values. The static Sql entry builds an instance holding the three rights-table objects,
 * either passed in or made for the dialect, and Create assembles the statement from them. The
 * right's display info JSON decides which extra columns and outer joins both union branches share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;
using static PrilaNex.AppModel.StringUtils;
using static System.FormattableString;

namespace PrilaNex.Database
{
    internal class GetSpecificRightInfosQuery : PrivateQuery<List<SpecificRightInfo>>
    {
        /// <summary>
        /// Table objects interpolated into the subqueries for their names and columns; set once by
        /// the constructor.
        /// </summary>
        private UserRightsTable _ur;
        private RoleRightsTable _rr;
        private InternetRightsTable _ir;

        private GetSpecificRightInfosQuery(ISqlDialect dialect, UserRightsTable _ur = null, RoleRightsTable _rr = null, InternetRightsTable _ir = null)
        {
            Dialect = dialect;
            // With no table passed, a default for the dialect is built under the given alias name
            // and _NoAlias_ is applied to it.
            this._ur = _ur ?? new UserRightsTable("ur", dialect)._NoAlias_();
            this._rr = _rr ?? new RoleRightsTable("rr", dialect)._NoAlias_();
            this._ir = _ir ?? new InternetRightsTable("ir", dialect)._NoAlias_();
        }

        public static string Sql(ISqlDialect dialect, Right right, UserRightsTable _ur = null, RoleRightsTable _rr = null, InternetRightsTable _ir = null)
            => new GetSpecificRightInfosQuery(dialect, _ur, _rr, _ir).Create(dialect, right);

        private string Create(ISqlDialect dialect, Right right)
        {
            // The right and key column names are embedded as literals through the dialect, so
            // every subquery filters on the same strings.
            var rightName = dialect.QuoteValue(right.Name);
            var keyColumnName = dialect.QuoteValue(right.KeyColumnName);

            var keyColumnValueCol = Q("KeyColumnValue");

            // This expression over the stored key value is both selected and grouped on in every
            // subquery, so b and c can be joined to a.KeyColumnValue.
            var keyColumnType = RightsHelper.KeyType(dialect, right.TableName, right.KeyColumnName, $"{_ur.KeyColumnValue}");
            var anchorSelectColumns = RightsHelper.StringType(dialect, right.TableName, right.KeyColumnName, $"a.{keyColumnValueCol}") + $" as {keyColumnValueCol}";
            // The inner distinct select renames the right's key column to KeyColumnValue; all
            // later joins refer to it by that name.
            var joinedSelectColumns = Q(right.KeyColumnName) + $" as {keyColumnValueCol}";

            // Stays empty without display info, so the joinedJoins placeholder in the query adds
            // nothing.
            var joinedJoins = "";
            if (!string.IsNullOrEmpty(right.DisplayInfo))
            {
                var displayInfo = JsonConvert.DeserializeObject<RightDisplayInfo>(right.DisplayInfo);
                // At most three own-table columns are shown, e.g. Columns [Name, City] add Name as
                // DisplayValue1 and City as DisplayValue2.
                joinedSelectColumns += string.Join("", displayInfo.Columns.Take(3).Select((n, i) => Invariant($", {Q(n)} as DisplayValue{i+1}")));
                anchorSelectColumns += string.Join("", displayInfo.Columns.Take(3).Select((n, i) => Invariant($", a.DisplayValue{i+1}")));
                if (displayInfo.Columns.Length < 3 && displayInfo.JoinedColumns != null)
                {
                    // Joined columns fill only the free slots: with one own column, two joined
                    // columns become DisplayValue2 and DisplayValue3.
                    var additionalJoinedColumns = displayInfo.JoinedColumns.Take(3 - displayInfo.Columns.Length);

                    anchorSelectColumns += string.Join("", additionalJoinedColumns.Select((n, i) => Invariant($", x{i}.{Q(n.Name)} as DisplayValue{i+1+displayInfo.Columns.Length}")));

                    // Columns that the joins need are added to the inner distinct select so that
                    // the outer join can refer to a.column; display columns too, as above they are
                    // selected only as DisplayValueN. The key column is skipped: the join refers to
                    // it as KeyColumnValue.
                    joinedSelectColumns += string.Join("",
                        additionalJoinedColumns
                            .SelectMany(n => n.Joins.Select(t => t.Item1))
                            .Distinct()
                            .Except(new[] { right.KeyColumnName })
                            .Select(n => ", " + Q(n)));

                    // Each joined column gets its own left outer join aliased x0, x1, and so on,
                    // its conditions ANDed. Item1 names the column in a, with the key column
                    // mapped to KeyColumnValue, and Item2 the column in the joined table. Left
                    // joins keep rows that have no match, with null display values.
                    joinedJoins = string.Join("", additionalJoinedColumns.Select((n, i) =>
                        Invariant($" left outer join {GetJoinedColInfoTableName(n)} {dialect.AliasSyntax} x{i} on ")
                        + string.Join(" AND ", n.Joins.Select(t => Invariant($"a.{(StringUtils.EqualsI(t.Item1, right.KeyColumnName) ? keyColumnValueCol : Q(t.Item1))} = x{i}.{Q(t.Item2)}")))
                    ));
                }
            }

            var userCountCol = Q("UserCount");
            var roleCountCol = Q("RoleCount");
            var internetAccessCol = Q("InternetAccess");
            var rightTable = dialect.TableName(right.SchemaName, right.TableName, TableType.Alias);
            var forUsersCol = Q("ForUsers");
            // The first branch marks rows ForUsers true with user and role counts; counts are
            // null, not zero, where no assignment exists. The second marks rows false and gives
            // internet access: false if a denying row exists for the key, else true if an allowing
            // row exists, else null.
            return $@"
select {anchorSelectColumns}, {userCountCol}, {roleCountCol}, null as {internetAccessCol}, {TRUE} as {forUsersCol} from
(select distinct {joinedSelectColumns} from {rightTable}) {dialect.AliasSyntax} a
{joinedJoins}
left outer join 
(select COUNT(distinct {_ur.UserId}) as {userCountCol}, {keyColumnType} as {keyColumnValueCol} from {_ur}
    where {_ur.RightName} = {rightName} and {_ur.KeyColumnName} = {keyColumnName}
    group by {keyColumnType}
) {dialect.AliasSyntax} b
on a.{keyColumnValueCol} = b.{keyColumnValueCol}
left outer join 
(select COUNT(distinct {_rr.RoleName}) as {roleCountCol}, {keyColumnType} as {keyColumnValueCol} from {_rr}
    where {_rr.RightName} = {rightName} and {_rr.KeyColumnName} = {keyColumnName}
    group by {keyColumnType}
) {dialect.AliasSyntax} c
on a.{keyColumnValueCol} = c.{keyColumnValueCol}

union all

select {anchorSelectColumns}, null as {userCountCol}, null as {roleCountCol}, case when b.{internetAccessCol} = {FALSE} then {FALSE} when c.{internetAccessCol} = {TRUE} then {TRUE} end as {internetAccessCol}, {FALSE} as {forUsersCol} from
(select distinct {joinedSelectColumns} from {rightTable}) {dialect.AliasSyntax} a
{joinedJoins}
left outer join 
(select {_ir.Access} as {internetAccessCol}, {keyColumnType} as {keyColumnValueCol} from {_ir}
    where {_ir.RightName} = {rightName} and {_ir.KeyColumnName} = {keyColumnName} and {_ir.Access} = {FALSE}
    group by {keyColumnType}, {_ir.Access}
) {dialect.AliasSyntax} b
on a.{keyColumnValueCol} = b.{keyColumnValueCol}
left outer join 
(select {_ir.Access} as {internetAccessCol}, {keyColumnType} as {keyColumnValueCol} from {_ir}
    where {_ir.RightName} = {rightName} and {_ir.KeyColumnName} = {keyColumnName} and {_ir.Access} = {TRUE}
    group by {keyColumnType}, {_ir.Access}
) {dialect.AliasSyntax} c
on a.{keyColumnValueCol} = c.{keyColumnValueCol}
";

            // With a schema, non-Oracle dialects get a quoted schema.table, while Oracle gets one
            // quoted name of schema and table joined by an underscore. Without a schema, the table
            // name is used as given, unquoted.
            string GetJoinedColInfoTableName(JoinedColumnInfo joinColInfo)
            {
                if (!string.IsNullOrEmpty(joinColInfo.Schema))
                {
                    if (!(dialect is OracleDialect))
                        return Q(joinColInfo.Schema) + "." + Q(joinColInfo.Table);
                    return Q(joinColInfo.Schema + "_" + joinColInfo.Table);
                }
                return joinColInfo.Table;
            }
        }
    }
}
