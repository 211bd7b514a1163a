/*
 * Builds the SQL that creates and seeds the roles table and, on SQL Server, widens the role-name
 * columns of it and two related tables. The static Sql method makes an instance from the given or
 * default tables, and CreateSync combines a create statement, an insert of two starting rows and
 * an optional alter script into the text InitTableHelper.InitIfReqd returns.
 */
using Npgsql;
using PrilaNex.AppModel.Sql;
using System;
using System.Linq;

namespace PrilaNex.Database
{
    internal class InitRolesTableQuery : PrivateQuery<DBNull>
    {
        private RolesTable _t;
        private UserRolesTable _ur;
        private RoleRightsTable _rr;

        /// <summary>
        /// A table argument left null is replaced by a new table with its alias removed, so the
        /// generated SQL uses the plain table names.
        /// </summary>
        private InitRolesTableQuery(ISqlDialect dialect, RolesTable _t = null, UserRolesTable _ur = null, RoleRightsTable _rr = null)
        {
            Dialect = dialect;
            this._t = _t ?? new RolesTable("t", dialect)._NoAlias_();
            this._ur = _ur ?? new UserRolesTable("ur", dialect)._NoAlias_();
            this._rr = _rr ?? new RoleRightsTable("rr", dialect)._NoAlias_();
        }

        public static string Sql(ISqlDialect dialect, RolesTable _t = null, UserRolesTable _ur = null, RoleRightsTable _rr = null) => new InitRolesTableQuery(dialect, _t, _ur, _rr).CreateSync(dialect);

        private string CreateSync(ISqlDialect dialect)
        {
            // Each column definition is used by both the create statement and the alter column
            // statements, so both give the column the same NotNull(40) type.
            var nameType = _t.Name.NotNull(40);
            var titleType = _ur.RoleName.NotNull(40);
            var descType = _rr.RoleName.NotNull(40);

            var createSql = $@"
create table {_t}
(
{nameType},
{_t.IsActive.NotNull().Default(TRUE)},
{_t._PrimaryKey_(_t.Name)}
);";

            var initArgs = new InitTableArgs
            {
                OnCreate = _t._InsertMultiple_($"{_t.Name}", "'sk.Admin'", "'sk.SecurityAdmin'"),
            };

            // The alter script runs only when sys.columns reports a max_length below 80 for the
            // existing name column. Foreign keys, then primary keys, are dropped before the
            // columns change, then restored in reverse order. Other dialects get an empty script.
            if (dialect is SqlServerDialect)
                initArgs.Alter = dialect.If($"(select max_length from sys.columns c where c.object_id = object_id('{_t}') and c.name = '{_t.Name.Name}') < {80}", $@"
alter table {_ur} drop constraint FK_sk_UserRoles_Roles;
alter table {_rr} drop constraint FK_sk_RoleRights_Roles;
exec('
declare @dropPK nvarchar(max);
select @dropPK = ''alter table {_t} DROP CONSTRAINT '' + name + '';''
from sys.key_constraints where [type] = ''PK'' and [parent_object_id] = object_id(''{_t}'');
exec(@dropPK);
');
exec('
declare @dropPK nvarchar(max);
select @dropPK = ''alter table {_ur} DROP CONSTRAINT '' + name + '';''
from sys.key_constraints where [type] = ''PK'' and [parent_object_id] = object_id(''{_ur}'');
exec(@dropPK);
');
exec('
declare @dropPK nvarchar(max);
select @dropPK = ''alter table {_rr} DROP CONSTRAINT '' + name + '';''
from sys.key_constraints where [type] = ''PK'' and [parent_object_id] = object_id(''{_rr}'');
exec(@dropPK);
');
alter table {_t} alter column {nameType};
alter table {_ur} alter column {titleType};
alter table {_rr} alter column {descType};
alter table {_t} add {_t._PrimaryKey_(_t.Name)};
alter table {_ur} add {_ur._PrimaryKey_(_ur.UserId, _ur.RoleName)};
alter table {_rr} add {_rr._PrimaryKey_(_rr.RoleName, _rr.RightName, _rr.KeyColumnName, _rr.KeyColumnValue, _rr.ImpliedBy)};
exec('
alter table {_ur} add {_ur._ForeignKey_(_ur.RoleName).References(_t.Name)} on delete cascade;
alter table {_rr} add {_rr._ForeignKey_(_rr.RoleName).References(_t.Name)} on delete cascade;
');
", (string)null);
            else
                initArgs.Alter = "";
            
            // InitIfReqd gets the table, the create script and the seed and alter arguments.
            return InitTableHelper.InitIfReqd(_t, createSql, initArgs);

        }
    }
}
