using System.Data;
using Dapper;
using Npgsql;
using NpgsqlTypes;

namespace PrilaNex.AppModel.Sql
{
    /// <summary>
    /// A string bound as PostgreSQL citext, so comparisons with citext columns stay
    /// case-insensitive and can use their indexes.
    /// </summary>
    public class CitextParameter : SqlMapper.ICustomQueryParameter
    {
        readonly string value;

        public CitextParameter(string value)
        {
            this.value = value;
        }

        public void AddParameter(IDbCommand command, string name)
        {
            var parameter = new NpgsqlParameter(name, NpgsqlDbType.Citext)
            {
                Value = (object)value ?? System.DBNull.Value
            };
            command.Parameters.Add(parameter);
        }
    }
}
