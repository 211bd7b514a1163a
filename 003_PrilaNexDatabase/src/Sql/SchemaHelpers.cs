namespace PrilaNex.AppModel.Sql
{
    /// <summary>Names shared by the app database's queries.</summary>
    public static class SchemaHelpers
    {
        public const string AppSchema = "sk";

        /// <summary>The temporary table GetAccessRulesQuery fills with the keys a user may reach.</summary>
        public const string AccessRulesTable = "AccessRules";
    }
}
