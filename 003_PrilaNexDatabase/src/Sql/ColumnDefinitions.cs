namespace PrilaNex.AppModel.Sql
{
    /// <summary>
    /// Column definitions for create and alter statements, as InitRolesTableQuery writes them:
    /// a column with a length is a case-insensitive string of that length, one without is a flag.
    /// </summary>
    public static class ColumnDefinitions
    {
        public static string NotNull(this TableColumn column, int length = 0)
        {
            var dialect = column.Table._Dialect_;
            var type = length > 0 ? dialect.ColumnType<UStringCI>(length) : dialect.ColumnType<bool>();
            return $"{dialect.QuoteIdentifier(column.Name)} {type} not null";
        }

        /// <summary>Adds a default value to a column definition.</summary>
        public static string Default(this string columnDefinition, string expression)
        {
            return $"{columnDefinition} default {expression}";
        }
    }
}
