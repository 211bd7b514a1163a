using System.Threading.Tasks;
using Dapper;
using PrilaNex.AppModel;

namespace PrilaNex.Database
{
    /// <summary>The single sign-on provider tokens of login sessions (sk.AuthProviderTokens).</summary>
    public partial class DbContext
    {
        /// <summary>Records a session's provider token; one of the same session and key is replaced.</summary>
        public Task UpsertAuthProviderTokenAsync(AuthProviderToken token)
        {
            return Connection.ExecuteAsync(_QueryStore["UpsertAuthProviderTokenQuery"], token, Transaction);
        }
    }

    public partial class QueryStore
    {
        void InitSso()
        {
            Add("UpsertAuthProviderTokenQuery", @"insert into sk.""AuthProviderTokens"" (""UniqueId"", ""Key"", ""CreationTime"", ""ProviderName"", ""Expiry"", ""AccessToken"", ""RefreshToken"", ""Address"")
values (@UniqueId, @Key, @CreationTime, @ProviderName, @Expiry, @AccessToken, @RefreshToken, @Address)
on conflict (""UniqueId"", ""Key"") do update set ""CreationTime"" = excluded.""CreationTime"", ""ProviderName"" = excluded.""ProviderName"", ""Expiry"" = excluded.""Expiry"",
""AccessToken"" = excluded.""AccessToken"", ""RefreshToken"" = excluded.""RefreshToken"", ""Address"" = excluded.""Address"";");
        }
    }
}
