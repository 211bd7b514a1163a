/*
 * Persists Identity users through DbContext and implements the user, password, email and
 * security-stamp store interfaces. The password, email and stamp setters update the in-memory User
 * first and write to the database only when the user has an Id, so values set before creation are
 * saved by CreateAsync's insert. Name lookups apply a lockout window of lockoutTime minutes and
 * can reach a user through an AD link. Deletion and the interface's single-argument update are not
 * supported; UserManager calls the two-argument update.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.AspNet.Identity;
using PrilaNex.Database;
using PrilaNex.AppModel;

namespace PrilaNex.Web.Identity
{
    public class UserStore : IUserStore<User, long>, IUserPasswordStore<User, long>, IUserEmailStore<User, long>, IUserSecurityStampStore<User, long>
    {
        DbContext db;
        /// <summary>
        /// Length of the lockout window in minutes; lookups pass now minus this value as an OLE
        /// date.
        /// </summary>
        double lockoutTime;

        public UserStore(DbContext db, double lockoutTime)
        {
            this.db = db;
            this.lockoutTime = lockoutTime;
        }

        public async Task CreateAsync(User user)
        {
            // The stamp is rebuilt before the insert so that it carries the current time as the
            // reactivation date, along with the existing guid, set date and policy.
            user.SecurityStamp = User.FormatSecurityStamp(user.SecurityStampGuid, user.PasswordSetDateUtc, user.PasswordExpiryPolicy, DateTime.UtcNow);
            await db.InsertUserAsync(user.UserName, user.Source.ToString(), user.FirstName, user.MiddleName, user.LastName,
                user.Email, user.HashedPassword, user.SecurityStamp, user.Profile, user.PrimaryUserId,
                user.Source == UserSource.ActiveDirectory ? "AD" : user.SourceName, string.IsNullOrEmpty(user.SourceUserName) ? user.UserName : user.SourceUserName, user.SourceInfo ?? "", user.ChangeRef ?? "")
                .ConfigureAwait(false);
        }

        public Task DeleteAsync(User user)
        {
            throw new NotSupportedException();
        }

        public void Dispose()
        {
        }

        public async Task<User> FindByIdAsync(long userId)
        {
            var user = await db.FindUserByIdAsync(userId).ConfigureAwait(false);
            if (user == null)
                return null;
            return new User(user);
        }

        public async Task<User> FindByNameAsync(string userName)
        {
            var user = await db.GetUserWithLockoutByUserNameAsync(userName, DateTime.UtcNow.AddMinutes(-lockoutTime).ToOADate()).ConfigureAwait(false);
            // A directory user found under its UserName is returned only when the given name also
            // matches its SourceUserName.
            if (user !=null && user.Source == UserSource.ActiveDirectory && !StringUtils.EqualsI(user.SourceUserName, userName))
            {
                return null;
            }
            // If no user has that name, an AD link for the name gives the linked user's UserName,
            // which is then loaded with the same lockout window. With no link, the result is null.
            if (user == null)
            {
                var authSource = await db.GetUserAuthSourceByUserNameAsync("AD", userName).ConfigureAwait(false);
                if (authSource != null)
                {
                    user = await db.GetUserWithLockoutByUserNameAsync(authSource.UsersUserName, DateTime.UtcNow.AddMinutes(-lockoutTime).ToOADate()).ConfigureAwait(false);
                }
                else
                {
                    return null;
                }
            }
            return new User(user);
        }

        /// <summary>
        /// Plain lookup without the lockout window, used by the manager's availability checks.
        /// </summary>
        public async Task<AppModel.User> GetUserByUserNameAsync(string userName)
        {
            return await db.GetUserByUserNameAsync(userName);
        }

        /// <summary>
        /// UserManager.UpdateAsync calls the overload below instead.
        /// </summary>
        public Task UpdateAsync(User user)
        {
            throw new NotSupportedException();
        }

        public async Task UpdateAsync(User user, bool sourceChanged)
        {
            // soruceName is null for local users, AD for directory users and SourceName otherwise;
            // sourceName holds SourceUserName, or UserName when that is empty.
            var soruceName = user.Source == UserSource.Local ? null : (user.Source == UserSource.ActiveDirectory ? "AD" : user.SourceName);
            var sourceName = string.IsNullOrEmpty(user.SourceUserName) ? user.UserName : user.SourceUserName;
            await db.UpdateUserInfoAsync(user.Id, user.UserName, user.FirstName, user.MiddleName, user.LastName, user.Email,
                user.Profile, user.PrimaryUserId, user.Source.ToString(), soruceName, sourceName, user.SourceInfo, sourceChanged, user.ChangeRef ?? "").ConfigureAwait(false);
        }

        public async Task<UserAuthSource> GetUserAuthSourceByNameAndSourceAsync(string source, string username)
        {
            return await db.GetUserAuthSourceByUserNameAsync(source, username).ConfigureAwait(false);
        }

        public async Task<List<UserAuthSource>> FindUserAuthSourcesById(long id)
        {
            return await db.GetUserAuthSourcesByIdAsync(id).ConfigureAwait(false);
        }

        public Task StoreFailedLoginAttempt(User user)
        {
            return db.RecordFailedLoginAttemptAsync(user.Id, DateTime.UtcNow.ToOADate(), 3);
        }

        public Task SetPasswordHashAsync(User user, string passwordHash)
        {
            user.HashedPassword = passwordHash;
            // An Id of 0 means the user has not been inserted yet, so only the in-memory value
            // changes; SetEmailAsync and SetSecurityStampAsync do the same.
            if (user.Id == 0)
                return Task.CompletedTask;
            return db.SetUserPasswordAsync(user.Id, passwordHash);
        }

        public Task<string> GetPasswordHashAsync(User user)
        {
            return Task.FromResult(user.HashedPassword);
        }

        public Task<bool> HasPasswordAsync(User user)
        {
            return Task.FromResult(!string.IsNullOrEmpty(user.HashedPassword));
        }

        public Task SetEmailAsync(User user, string email)
        {
            user.Email = email;
            if (user.Id == 0)
                return Task.CompletedTask;
            return db.SetUserEmailAsync(user.Id, email);
        }

        public Task<string> GetEmailAsync(User user)
        {
            return Task.FromResult(user.Email);
        }

        public Task<bool> GetEmailConfirmedAsync(User user)
        {
            // Email always counts as confirmed, and SetEmailConfirmedAsync stores nothing.
            return Task.FromResult(true);
        }

        public Task SetEmailConfirmedAsync(User user, bool confirmed)
        {
            return Task.CompletedTask;
        }

        public async Task<User> FindByEmailAsync(string email)
        {
            var user = await db.FindUserByEmailAsync(email).ConfigureAwait(false);
            if (user == null)
                return null;
            return new User(user);
        }

        public Task SetSecurityStampAsync(User user, string stamp)
        {
            // Keeps the policy and reactivation date, and uses DateTime.MinValue as the set date
            // when a password change is forced. Assigning the stamp reparses it, so
            // SecurityStampGuid becomes the stamp passed in.
            var policy = user.PasswordExpiryPolicy;
            var reactivationDateUtc = user.ReactivationDateUtc;
            var utcNow = (user.ForcePasswordChange ?? false) ? DateTime.MinValue : DateTime.UtcNow;
            user.SecurityStamp = User.FormatSecurityStamp(stamp, utcNow, policy, reactivationDateUtc);
            if (user.Id == 0)
                return Task.CompletedTask;
            return db.SetUserSecurityStampAsync(user.Id, user.SecurityStamp);
        }

        public Task<string> GetSecurityStampAsync(User user)
        {
            // Only the guid part is returned, so changing the set date, policy or reactivation
            // date does not alter the value Identity compares.
            return Task.FromResult(user.SecurityStampGuid);
        }
    }
}
