using PrilaNex.AppModel.Sql;

namespace PrilaNex.Database
{
    /// <summary>
    /// The SQL of DbContext's named queries, for the dialect the store is made for. The PostgreSQL
    /// text is the one this build runs; each part of DbContext adds its queries here.
    /// </summary>
    public partial class QueryStore : QueryStoreBase<QueryStore>
    {
        protected override void Initialize()
        {
            if (!(Dialect is PostgreSqlDialect))
            {
                // No SQL here for other engines: the queries DbContext treats as optional are
                // present and empty, so those calls do nothing there.
                Add("RenewLicenseQuery", "");
                Add("ClearUsersRolesAndRightsForTestingQuery", "");
                return;
            }
            InitCore();
            InitRights();
            InitRuns();
            InitFiles();
            InitUsers();
            InitSso();
            InitActivities();
            InitEmails();
            InitWorkflows();
            InitChecklists();
            InitRunDetails();
            InitDrafts();
            InitMetadata();
        }

        void Add(string name, string sql) => this[name] = sql;
    }
}
