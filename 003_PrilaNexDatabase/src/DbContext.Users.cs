using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;

namespace PrilaNex.Database
{
    /// <summary>
    /// Users, their login tokens, temporary tokens and keys, failed logins and settings.
    /// A login token is valid while it has no logout time; RenewTime is when it was last renewed.
    /// </summary>
    public partial class DbContext
    {
        /// <summary>
        /// Stores a new login token and returns the user's previous one (null on a first login).
        /// The user's tokens unused for longer than validityDays are ended as expired. The login is
        /// the user's last successful one (inactivity and lockout count from it).
        /// </summary>
        public async Task<LoginToken> InsertLoginTokenAsync(long userId, string token, double loginTime, double validityDays, Guid uniqueId, string address, string scope)
        {
            var previous = await Connection.QueryFirstOrDefaultAsync<LoginToken>(_QueryStore["GetLastLoginTokenQuery"], new { userId }, Transaction).ConfigureAwait(false);
            await Connection.ExecuteAsync(_QueryStore["ExpireLoginTokensQuery"], new { userId, loginTime, validityDays }, Transaction).ConfigureAwait(false);
            await Connection.ExecuteAsync(_QueryStore["InsertLoginTokenQuery"], new { userId, token, loginTime, renewTime = loginTime, uniqueId, address, scope }, Transaction).ConfigureAwait(false);
            await Connection.ExecuteAsync(_QueryStore["SetLastSuccessfulLoginQuery"], new { userId, loginTime }, Transaction).ConfigureAwait(false);
            return previous;
        }

        /// <summary>The token's record while it has not ended (logout, renewal, expiry); null otherwise.</summary>
        public async Task<LoginToken> VerifyLoginTokenAsync(string token)
        {
            return await Connection.QuerySingleOrDefaultAsync<LoginToken>(_QueryStore["VerifyLoginTokenQuery"], new { token }, Transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Replaces a token that has not ended by a new one of the same session: the old one ends
        /// as renewed, the new one keeps its user, session, login time and scope. Returns the old
        /// record; null when it had ended.
        /// </summary>
        public async Task<LoginToken> RenewLoginTokenAsync(string oldToken, double now, string newToken, string address)
        {
            var old = await Connection.QuerySingleOrDefaultAsync<LoginToken>(_QueryStore["EndLoginTokenQuery"], new { token = oldToken, now, logoutType = "Renewed" }, Transaction).ConfigureAwait(false);
            if (old != null)
                await Connection.ExecuteAsync(_QueryStore["InsertLoginTokenQuery"], new { old.UserId, token = newToken, old.LoginTime, renewTime = now, old.UniqueId, address, old.Scope }, Transaction).ConfigureAwait(false);
            return old;
        }

        /// <summary>Ends a token that has not ended (logout time and type); returns its record, null when it had ended.</summary>
        public async Task<LoginToken> LogoutLoginTokenAsync(string token, double now, string logoutType)
        {
            return await Connection.QuerySingleOrDefaultAsync<LoginToken>(_QueryStore["EndLoginTokenQuery"], new { token, now, logoutType }, Transaction).ConfigureAwait(false);
        }

        /// <summary>The single sign-on provider token of a session, or null.</summary>
        public async Task<AuthProviderToken> GetAuthTokenByUniqueIdAsync(Guid uniqueId)
        {
            return await Connection.QueryFirstOrDefaultAsync<AuthProviderToken>(_QueryStore["GetAuthProviderTokenQuery"], new { uniqueId }, Transaction).ConfigureAwait(false);
        }

        public User FindUserById(long id)
        {
            return Connection.QuerySingleOrDefault<User>(_QueryStore["FindUserByIdQuery"], new { id }, Transaction);
        }

        public async Task<User> FindUserByIdAsync(long id)
        {
            return await Connection.QuerySingleOrDefaultAsync<User>(_QueryStore["FindUserByIdQuery"], new { id }, Transaction).ConfigureAwait(false);
        }

        public async Task<User> FindUserByEmailAsync(string email)
        {
            return await Connection.QueryFirstOrDefaultAsync<User>(_QueryStore["FindUserByEmailQuery"], new { email }, Transaction).ConfigureAwait(false);
        }

        public async Task<List<User>> FindUsersByIdsAsync(IEnumerable<long> ids)
        {
            return (await Connection.QueryAsync<User>(_QueryStore["FindUsersByIdsQuery"], new { ids = ids.ToArray() }, Transaction).ConfigureAwait(false)).ToList();
        }

        public async Task<User> GetUserByUserNameAsync(string userName)
        {
            return await Connection.QuerySingleOrDefaultAsync<User>(_QueryStore["GetUserByUserNameQuery"], new { userName }, Transaction).ConfigureAwait(false);
        }

        /// <summary>The user, LockedOut when three or more logins failed since the given time.</summary>
        public async Task<User> GetUserWithLockoutByUserNameAsync(string userName, double since)
        {
            return await Connection.QuerySingleOrDefaultAsync<User>(_QueryStore["GetUserWithLockoutQuery"], new { userName, since }, Transaction).ConfigureAwait(false);
        }

        /// <summary>The internet (anonymous) user, sk.Anonymous.</summary>
        public async Task<User> GetAnonymousUserAsync()
        {
            return await GetUserByUserNameAsync("sk.Anonymous").ConfigureAwait(false);
        }

        public async Task<List<User>> GetAllUsersAsync(string primarySsoSource = null)
        {
            return (await _GetAllUsersAsync().ConfigureAwait(false)).ToList();
        }

        public async Task<long> InsertUserAsync(string userName, string source, string firstName, string middleName, string lastName, string email,
            string hashedPassword, string securityStamp, string profile, long? primaryUserId, string sourceName, string sourceUserName, string sourceInfo, string changeRef)
        {
            long id;
            try
            {
                id = await Connection.QuerySingleAsync<long>(_QueryStore["InsertUserQuery"], new { userName, source, firstName, middleName, lastName, email, hashedPassword, securityStamp, profile, primaryUserId }, Transaction).ConfigureAwait(false);
            }
            catch (Exception ex) when (Dialect.ClassifyException(ex) == SqlErrorType.Duplicate)
            {
                throw new DbContextException(DbErrorCode.EntityExists, $"The user {userName} exists already", ex);
            }
            if (!string.IsNullOrEmpty(sourceName))
                await Connection.ExecuteAsync(_QueryStore["UpsertUserAuthSourceQuery"], new { sourceName, userName = sourceUserName, userId = id, info = sourceInfo }, Transaction).ConfigureAwait(false);
            await RecordSecurityActionAsync(SecurityActionType.CreateUser, changeRef, id, null, null, null, null).ConfigureAwait(false);
            return id;
        }

        public async Task UpdateUserInfoAsync(long id, string userName, string firstName, string middleName, string lastName, string email, string profile, long? primaryUserId,
            string source, string oldSourceName, string sourceName, string sourceInfo, bool sourceChanged, string changeRef)
        {
            await Connection.ExecuteAsync(_QueryStore["UpdateUserInfoQuery"], new { id, userName, firstName, middleName, lastName, email, profile, primaryUserId, source }, Transaction).ConfigureAwait(false);
            if (sourceChanged)
            {
                await Connection.ExecuteAsync(_QueryStore["DeleteUserAuthSourceQuery"], new { userId = id, sourceName = oldSourceName }, Transaction).ConfigureAwait(false);
                await RecordSecurityActionAsync(SecurityActionType.ChangeLoginType, changeRef, id, null, null, null, null).ConfigureAwait(false);
            }
            if (!string.IsNullOrEmpty(sourceName))
                await Connection.ExecuteAsync(_QueryStore["UpsertUserAuthSourceQuery"], new { sourceName, userName, userId = id, info = sourceInfo }, Transaction).ConfigureAwait(false);
        }

        public Task SetUserEmailAsync(long id, string email) => Connection.ExecuteAsync(_QueryStore["SetUserEmailQuery"], new { id, email }, Transaction);

        public async Task SetUserPasswordAsync(long id, string hashedPassword)
        {
            await Connection.ExecuteAsync(_QueryStore["SetUserPasswordQuery"], new { id, hashedPassword }, Transaction).ConfigureAwait(false);
            await RecordSecurityActionAsync(SecurityActionType.ChangePassword, null, id, null, null, null, null).ConfigureAwait(false);
        }

        public Task SetUserSecurityStampAsync(long id, string securityStamp) => Connection.ExecuteAsync(_QueryStore["SetUserSecurityStampQuery"], new { id, securityStamp }, Transaction);

        /// <summary>Records a failed login; only the latest maxKept failures of the user are kept.</summary>
        public Task RecordFailedLoginAttemptAsync(long userId, double time, int maxKept)
        {
            return Connection.ExecuteAsync(_QueryStore["RecordFailedLoginQuery"], new { userId, time, maxKept }, Transaction);
        }

        public async Task<UserAuthSource> GetUserAuthSourceByUserNameAsync(string sourceName, string userName)
        {
            return await Connection.QuerySingleOrDefaultAsync<UserAuthSource>(_QueryStore["GetUserAuthSourceByUserNameQuery"], new { sourceName, userName }, Transaction).ConfigureAwait(false);
        }

        public async Task<List<UserAuthSource>> GetUserAuthSourcesByIdAsync(long userId)
        {
            return (await Connection.QueryAsync<UserAuthSource>(_QueryStore["GetUserAuthSourcesByIdQuery"], new { userId }, Transaction).ConfigureAwait(false)).ToList();
        }

        public Task CreateTemporaryTokenAsync(long userId, string token, string type, Guid sessionUniqueId, double created)
        {
            return Connection.ExecuteAsync(_QueryStore["CreateTemporaryTokenQuery"], new { userId, token, type, sessionUniqueId, created }, Transaction);
        }

        /// <summary>A temporary token, or null; it stays, serving until its caller's time limit is past.</summary>
        public async Task<TemporaryToken> GetTemporaryTokenAsync(string token)
        {
            return await Connection.QuerySingleOrDefaultAsync<TemporaryToken>(_QueryStore["GetTemporaryTokenQuery"], new { token }, Transaction).ConfigureAwait(false);
        }

        public Task StoreTemporaryKeyForUserAsync(string id, string key, double created, string address)
        {
            return Connection.ExecuteAsync(_QueryStore["StoreTemporaryKeyQuery"], new { id, key, created, address }, Transaction);
        }

        /// <summary>
        /// Takes the user's temporary key: deleted as it is read, given only when created after
        /// beforeTime and, with validateAddress, from the same address. Null otherwise.
        /// </summary>
        public async Task<string> DeleteTemporaryKeyForUserAsync(string id, double beforeTime, string address, bool validateAddress, LogExceptionDelegate log)
        {
            var key = await Connection.QuerySingleOrDefaultAsync<TemporaryKey>(_QueryStore["TakeTemporaryKeyQuery"], new { id }, Transaction).ConfigureAwait(false);
            if (key == null || key.Created < beforeTime)
                return null;
            if (validateAddress && !string.Equals(key.Address, address, StringComparison.OrdinalIgnoreCase))
            {
                log?.Invoke(LogSeverity.Warning, null, $"A temporary key of {id} was used from {address}, not from {key.Address}");
                return null;
            }
            return key.Key;
        }

        public Task UpsertUserSettingAsync(long userId, string key, string subKey, string value, double time)
        {
            return Connection.ExecuteAsync(_QueryStore["UpsertUserSettingQuery"], new { userId, key, subKey, value, time }, Transaction);
        }

        public async Task<UserSetting> GetUserSettingsByKeyAsync(long userId, string key, string subKey)
        {
            return await Connection.QuerySingleOrDefaultAsync<UserSetting>(_QueryStore["GetUserSettingQuery"], new { userId, key, subKey }, Transaction).ConfigureAwait(false);
        }

        public Task DeleteUserSettingByKeyAsync(long userId, string key, string subKey)
        {
            return Connection.ExecuteAsync(_QueryStore["DeleteUserSettingQuery"], new { userId, key, subKey }, Transaction);
        }
    }

    public partial class QueryStore
    {
        void InitUsers()
        {
            const string tokenCols = @"""Token"", ""UserId"", ""LoginTime"", ""UniqueId"", ""RenewTime"", ""LogoutTime"", ""LogoutType"", ""Address"", ""Scope""";
            const string userCols = @"u.""Id"", u.""UserName"", u.""Source"", u.""FirstName"", u.""MiddleName"", u.""LastName"", u.""Email"", u.""HashedPassword"", u.""SecurityStamp"", u.""Profile"", u.""PrimaryUserId"", u.""Enabled"", u.""ForcePasswordChange"", u.""LastSuccessfulLoginTime"",
s.""SourceName"", s.""UserName"" as ""SourceUserName"", s.""Info"" as ""SourceInfo""";
            Add("InsertLoginTokenQuery", $@"insert into sk.""LoginTokens"" ({tokenCols}) values (@token, @userId, @loginTime, @uniqueId, @renewTime, 0, null, @address, @scope);");
            Add("SetLastSuccessfulLoginQuery", @"update sk.""Users"" set ""LastSuccessfulLoginTime"" = greatest(""LastSuccessfulLoginTime"", @loginTime) where ""Id"" = @userId;");
            Add("GetLastLoginTokenQuery", $@"select {tokenCols} from sk.""LoginTokens"" where ""UserId"" = @userId order by ""LoginTime"" desc, ""RenewTime"" desc limit 1;");
            Add("ExpireLoginTokensQuery", @"update sk.""LoginTokens"" set ""LogoutTime"" = ""RenewTime"" + @validityDays, ""LogoutType"" = 'Expired' where ""UserId"" = @userId and ""LogoutTime"" = 0 and ""RenewTime"" + @validityDays < @loginTime;");
            Add("VerifyLoginTokenQuery", $@"select {tokenCols} from sk.""LoginTokens"" where ""Token"" = @token and ""LogoutTime"" = 0;");
            Add("EndLoginTokenQuery", $@"update sk.""LoginTokens"" set ""LogoutTime"" = @now, ""LogoutType"" = @logoutType where ""Token"" = @token and ""LogoutTime"" = 0 returning {tokenCols};");
            Add("GetAuthProviderTokenQuery", @"select ""UniqueId"", ""Key"", ""CreationTime"", ""ProviderName"", ""Expiry"", ""AccessToken"", ""RefreshToken"", ""Address"" from sk.""AuthProviderTokens"" where ""UniqueId"" = @uniqueId order by ""CreationTime"" desc;");
            Add("FindUserByIdQuery", $@"select {userCols} from sk.""Users"" u left join lateral (select a.""SourceName"", a.""UserName"", a.""Info"" from sk.""UserAuthSources"" a where a.""UserId"" = u.""Id"" order by a.""SourceName"" limit 1) s on true where u.""Id"" = @id;");
            Add("FindUserByEmailQuery", $@"select {userCols} from sk.""Users"" u left join lateral (select a.""SourceName"", a.""UserName"", a.""Info"" from sk.""UserAuthSources"" a where a.""UserId"" = u.""Id"" order by a.""SourceName"" limit 1) s on true where u.""Email"" = @email::citext order by u.""Id"";");
            Add("FindUsersByIdsQuery", $@"select {userCols} from sk.""Users"" u left join lateral (select a.""SourceName"", a.""UserName"", a.""Info"" from sk.""UserAuthSources"" a where a.""UserId"" = u.""Id"" order by a.""SourceName"" limit 1) s on true where u.""Id"" = any(@ids) order by u.""UserName"";");
            Add("GetUserByUserNameQuery", $@"select {userCols} from sk.""Users"" u left join lateral (select a.""SourceName"", a.""UserName"", a.""Info"" from sk.""UserAuthSources"" a where a.""UserId"" = u.""Id"" order by a.""SourceName"" limit 1) s on true where u.""UserName"" = @userName::citext;");
            Add("GetUserWithLockoutQuery", $@"select {userCols}, (select count(*) from sk.""FailedLogins"" f where f.""UserId"" = u.""Id"" and f.""Time"" > @since and f.""Time"" > u.""LastSuccessfulLoginTime"") >= 3 as ""LockedOut"",
coalesce((select max(f.""Time"") from sk.""FailedLogins"" f where f.""UserId"" = u.""Id""), 0) as ""LastFailedLoginTime"" from sk.""Users"" u left join lateral (select a.""SourceName"", a.""UserName"", a.""Info"" from sk.""UserAuthSources"" a where a.""UserId"" = u.""Id"" order by a.""SourceName"" limit 1) s on true where u.""UserName"" = @userName::citext;");
            Add("InsertUserQuery", @"insert into sk.""Users"" (""UserName"", ""Source"", ""FirstName"", ""MiddleName"", ""LastName"", ""Email"", ""HashedPassword"", ""SecurityStamp"", ""Profile"", ""PrimaryUserId"") values (@userName, @source, @firstName, @middleName, @lastName, @email, @hashedPassword, @securityStamp, @profile, @primaryUserId) returning ""Id"";");
            Add("UpdateUserInfoQuery", @"update sk.""Users"" set ""UserName"" = @userName, ""FirstName"" = @firstName, ""MiddleName"" = @middleName, ""LastName"" = @lastName, ""Email"" = @email, ""Profile"" = @profile, ""PrimaryUserId"" = @primaryUserId, ""Source"" = @source where ""Id"" = @id;");
            Add("UpsertUserAuthSourceQuery", @"insert into sk.""UserAuthSources"" (""SourceName"", ""UserName"", ""UserId"", ""Info"") values (@sourceName, @userName, @userId, @info) on conflict (""SourceName"", ""UserName"") do update set ""UserId"" = excluded.""UserId"", ""Info"" = excluded.""Info"";");
            Add("DeleteUserAuthSourceQuery", @"delete from sk.""UserAuthSources"" where ""UserId"" = @userId and ""SourceName"" = @sourceName::citext;");
            Add("SetUserEmailQuery", @"update sk.""Users"" set ""Email"" = @email where ""Id"" = @id;");
            Add("SetUserPasswordQuery", @"update sk.""Users"" set ""HashedPassword"" = @hashedPassword, ""ForcePasswordChange"" = null where ""Id"" = @id;");
            Add("SetUserSecurityStampQuery", @"update sk.""Users"" set ""SecurityStamp"" = @securityStamp where ""Id"" = @id;");
            Add("RecordFailedLoginQuery", @"insert into sk.""FailedLogins"" (""UserId"", ""Time"") values (@userId, @time);
delete from sk.""FailedLogins"" where ""UserId"" = @userId and ""Time"" < (select min(t.""Time"") from (select ""Time"" from sk.""FailedLogins"" where ""UserId"" = @userId order by ""Time"" desc limit @maxKept) t);");
            Add("GetUserAuthSourceByUserNameQuery", @"select s.""SourceName"", s.""UserName"", s.""UserId"", s.""Info"", u.""UserName"" as ""UsersUserName"" from sk.""UserAuthSources"" s join sk.""Users"" u on u.""Id"" = s.""UserId"" where s.""SourceName"" = @sourceName::citext and s.""UserName"" = @userName::citext;");
            Add("GetUserAuthSourcesByIdQuery", @"select s.""SourceName"", s.""UserName"", s.""UserId"", s.""Info"", u.""UserName"" as ""UsersUserName"" from sk.""UserAuthSources"" s join sk.""Users"" u on u.""Id"" = s.""UserId"" where s.""UserId"" = @userId;");
            Add("CreateTemporaryTokenQuery", @"insert into sk.""TemporaryTokens"" (""Token"", ""Created"", ""UserId"", ""SessionUniqueId"", ""Type"") values (@token, @created, @userId, @sessionUniqueId, @type);");
            Add("GetTemporaryTokenQuery", @"select ""Token"", ""Created"", ""UserId"", ""SessionUniqueId"", ""Type"" from sk.""TemporaryTokens"" where ""Token"" = @token;");
            Add("StoreTemporaryKeyQuery", @"insert into sk.""TemporaryKeys"" (""Id"", ""Created"", ""Key"", ""Address"") values (@id, @created, @key, @address) on conflict (""Id"") do update set ""Created"" = excluded.""Created"", ""Key"" = excluded.""Key"", ""Address"" = excluded.""Address"";");
            Add("TakeTemporaryKeyQuery", @"delete from sk.""TemporaryKeys"" where ""Id"" = @id::citext returning ""Id"", ""Created"", ""Key"", ""Address"";");
            Add("UpsertUserSettingQuery", @"insert into sk.""UserSettings"" (""UserId"", ""Key"", ""SubKey"", ""Value"", ""Time"") values (@userId, @key, @subKey, @value, @time) on conflict (""UserId"", ""Key"", ""SubKey"") do update set ""Value"" = excluded.""Value"", ""Time"" = excluded.""Time"";");
            Add("GetUserSettingQuery", @"select ""UserId"", ""Key"", ""SubKey"", ""Value"", ""Time"" from sk.""UserSettings"" where ""UserId"" = @userId and ""Key"" = @key::citext and ""SubKey"" = @subKey::citext;");
            Add("DeleteUserSettingQuery", @"delete from sk.""UserSettings"" where ""UserId"" = @userId and ""Key"" = @key::citext and ""SubKey"" = @subKey::citext;");
        }
    }
}
