namespace PrilaNex.AppModel.Sql
{
    /// <summary>
    /// One access rule as the rights lists show it: who holds it (a user, a role or the internet
    /// user, named in Source), the right, the key it is limited to ("" for the whole right), whether
    /// it grants or denies, and the right it was implied by.
    /// </summary>
    public class SecurityInfo
    {
        public string Source { get; set; }
        public long? UserId { get; set; }
        public string UserName { get; set; }
        public string RoleName { get; set; }
        public string RightName { get; set; }
        public string KeyColumnName { get; set; }
        public string KeyColumnValue { get; set; }
        public bool Access { get; set; }
        public string ImpliedBy { get; set; }
        public string DisplayColumnName { get; set; }
        public string DisplayColumnValue { get; set; }
    }
}
