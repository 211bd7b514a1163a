using System.Collections.Generic;
using System.Data;
using Dapper;

namespace PrilaNex.Database
{
    /// <summary>
    /// Dapper parameters for an Oracle query that returns its result sets through ref cursors:
    /// the given values, plus one output cursor per name.
    /// </summary>
    internal class OracleParameters : SqlMapper.IDynamicParameters
    {
        readonly DynamicParameters parameters;
        readonly IEnumerable<string> cursors;

        public OracleParameters(object values, IEnumerable<string> cursors)
        {
            parameters = new DynamicParameters(values);
            this.cursors = cursors;
        }

        public void AddParameters(IDbCommand command, SqlMapper.Identity identity)
        {
            ((SqlMapper.IDynamicParameters)parameters).AddParameters(command, identity);
            foreach (var name in cursors)
            {
                var cursor = new Oracle.DataAccess.Client.OracleParameter { ParameterName = name, OracleDbType = Oracle.DataAccess.Client.OracleDbType.RefCursor, Direction = ParameterDirection.Output };
                command.Parameters.Add(cursor);
            }
        }
    }
}
