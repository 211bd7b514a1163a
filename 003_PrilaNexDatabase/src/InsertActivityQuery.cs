/*
 * Builds the SQL text that inserts one activity row. The static Sql method is the entry point: it
 * passes its arguments to the private constructor, which stores them and chooses the target table.
 * CreateSyncAlso then pairs each stored parameter with its column and hands the pairs to the
 * table's _InsertWithOutput_ call. The string that call returns goes back to the caller.
 */
using PrilaNex.AppModel.Sql;
using System;
using System.Linq;

namespace PrilaNex.Database
{
    class InsertActivityQuery : PrivateQuery<AppModel.Activity>
    {
        /// <summary>
        /// Leave _a null to insert into a default activities table built for the given dialect;
        /// pass a table to target that instance instead.
        /// </summary>
        public static string Sql(ISqlDialect dialect,
            Parameter<string> name,
            Parameter<string> description,
            Parameter<bool> singleRun,
            Parameter<string> group,
            Parameter<string> function,
            Parameter<int> order,
            Parameter<string> type,
            Parameter<string> procedureName,
            Parameter<Guid> uniqueId,
            Parameter<string> schema,
            Parameter<bool> active,
            Parameter<string> displayInfo,
            Parameter<string> emailTriggerInfo,            
            ActivitiesTable _a = null)
        {
            InsertActivityQuery query = new InsertActivityQuery(dialect, name, description, singleRun, group, function, order, type, procedureName, uniqueId, schema, active, displayInfo, emailTriggerInfo, _a);
            return query.CreateSyncAlso(dialect);
        }

        /// <summary>
        /// The table whose columns name the insert targets. It is set once in the constructor and
        /// read by CreateSyncAlso.
        /// </summary>
        ActivitiesTable _a;
        Parameter<string> name;
        Parameter<string> description;
        Parameter<bool> singleRun;
        Parameter<string> group;
        Parameter<string> function;
        Parameter<int> order;
        Parameter<string> type;
        Parameter<string> procedureName;
        Parameter<Guid> uniqueId;
        Parameter<string> schema;
        Parameter<bool> active;
        Parameter<string> displayInfo;
        Parameter<string> emailTriggerInfo;
        InsertActivityQuery(ISqlDialect dialect,
            Parameter<string> name,
            Parameter<string> description,
            Parameter<bool> singleRun,
            Parameter<string> group,
            Parameter<string> function,
            Parameter<int> order,
            Parameter<string> type,
            Parameter<string> procedureName,
            Parameter<Guid> uniqueId,
            Parameter<string> schema,
            Parameter<bool> active,
            Parameter<string> displayInfo,
            Parameter<string> emailTriggerInfo,
            ActivitiesTable _a = null)
        {
            Dialect = dialect;
            // With no table supplied, each query creates its own ActivitiesTable with alias "a"
            // for this dialect and calls _NoAlias_ on it before storing it.
            this._a = _a ?? new ActivitiesTable("a", dialect)._NoAlias_();
            this.name = name;
            this.description = description;
            this.singleRun = singleRun;
            this.group = group;
            this.function = function;
            this.order = order;
            this.type = type;
            this.procedureName = procedureName;
            this.uniqueId = uniqueId;
            this.schema = schema;
            this.active = active;
            this.displayInfo = displayInfo;
            this.emailTriggerInfo = emailTriggerInfo;
        }
        string CreateSyncAlso(ISqlDialect dialect)
        {
            // Version gets the fixed value "1" instead of a caller parameter, so every row this
            // query inserts starts with that version. The thirteen other columns take the stored
            // parameters, with IsActive fed from active.
            return _a._InsertWithOutput_(
                (_a.Version, "1"),
                (_a.Name, name),
                (_a.Description, description),
                (_a.SingleRun, singleRun),
                (_a.IsActive, active),
                (_a.Group, group),
                (_a.Function, function),
                (_a.Order, order),
                (_a.Type, type),
                (_a.ProcedureName, procedureName),
                (_a.UniqueId, uniqueId),
                (_a.Schema, schema),
                (_a.DisplayInfo, displayInfo),
                (_a.EmailTriggerInfo, emailTriggerInfo)
            );
        }
    }
}
