/*
 * Extends the ASP.NET Identity user manager with rules for three user sources: Local,
 * ActiveDirectory and AuthSource. Password checks branch on the source, verifying the local hash
 * or the directory, recording failed attempts and optionally refreshing name and email from the
 * directory. Creation and update first check that a user name is free among database users, in the
 * directory and among existing AD links, and that an external source name is not linked to another
 * user. Only then is persistence handed to UserStore, and every store call beyond the Identity
 * interface goes through Store cast to UserStore.
 */
using System;
using System.Data.SqlClient;
using Microsoft.Owin.Security.OAuth;
using Microsoft.AspNet.Identity;
using System.Threading.Tasks;
using System.Linq;
using System.Net.Http.Formatting;
using PrilaNex.AppModel;
using PrilaNex.net;

namespace PrilaNex.Web.Identity
{
    public class UserManager : Microsoft.AspNet.Identity.UserManager<User, long>
    {
        /// <summary>
        /// Decides which sources may sign in and holds the directory settings used for lookups and
        /// credential checks.
        /// </summary>
        public readonly AuthProvidersConfig AuthConfig;
        public UserManager(IUserStore<User, long> store, AuthProvidersConfig authConfig, int passwordExpiry) : base(store)
        {
            // Replaces the default validator so that user names with non-alphanumeric characters
            // are accepted; base.CreateAsync runs this validator.
            UserValidator = new UserValidator<User, long>(this)
            {
                //Actually, since we use UserName as an identifier for other thigns (like remote management, it should not have spaces in them)
                AllowOnlyAlphanumericUserNames = false
            };
            this.AuthConfig = authConfig;
            this.PasswordExpiry = passwordExpiry;
        }

        public int PasswordExpiry { get; }

        /// <summary>
        /// Returns false for a null user or password, a disabled user, a source whose sign-in is
        /// turned off, or any source other than Local and ActiveDirectory. A wrong password from
        /// either supported source is recorded as a failed login before false is returned.
        /// </summary>
        public override async Task<bool> CheckPasswordAsync(User user, string password)
        {
            if (user == null || password == null)
                return false;

            if (!user.Enabled)
                return false;

            if (user.Source == UserSource.Local)
            {
                if (!AuthConfig.AllowLocalUsers)
                    return false;

                // For local users the base implementation checks the password against the hash
                // that the store's GetPasswordHashAsync returns.
                var baseCheckResult = await base.CheckPasswordAsync(user, password).ConfigureAwait(false);
                if (baseCheckResult)
                    return true;

                await (Store as UserStore).StoreFailedLoginAttempt(user).ConfigureAwait(false);
                return false;
            }
            else if (user.Source == UserSource.ActiveDirectory)
            {
                if (!AuthConfig.AllowADUsers || AuthConfig.ActiveDirectory == null)
                    return false;

                // Directory users are checked by SourceUserName, their name in the directory, and
                // not by UserName.
                var valid = ActiveDirectoryInfo.ValidateCredentials(AuthConfig.ActiveDirectory, AuthConfig.ProfileDataFromAD, user.SourceUserName, password, out var adUser, Logger.LogException);
                if (!valid)
                {
                    await (Store as UserStore).StoreFailedLoginAttempt(user).ConfigureAwait(false);
                    return false;
                }

                // When profile data comes from the directory, the name and email returned by
                // validation overwrite the stored ones. The user is saved only if one of them
                // differed, so an unchanged login causes no write.
                if (AuthConfig.ProfileDataFromAD)
                {
                    var changed = FillAttributes(adUser, user);
                    if (changed)
                    {
                        await UpdateAsync(user).ConfigureAwait(false);
                    }
                }

                return true;
            }
            else
                return false;
        }

        //This methos is to be used only by password reset. Pleaase use manager's update to update any other information
        public async Task SetNewPasswordAsync(User user, string hashedpassword)
        {
            // Writes the hash straight through the store, skipping the manager's update checks;
            // the store saves it to the database only when the user already has an Id.
            await (Store as UserStore).SetPasswordHashAsync(user, hashedpassword).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds an unsaved User (Id 0) for a directory account, with UserName and SourceUserName
        /// both set to adId and profile fields copied from the directory. Returns null when no
        /// directory is configured or the account is not found.
        /// </summary>
        public User FindInActiveDirectoryById(string adId)
        {
            if (AuthConfig.ActiveDirectory != null)
            {
                var adUser = ActiveDirectoryInfo.FindUser(AuthConfig.ActiveDirectory, adId, Logger.LogException);
                if (adUser != null)
                {
                    var user = new User()
                    {
                        UserName = adId,
                        Source = UserSource.ActiveDirectory, 
                        SourceName = "AD",
                        SourceUserName = adId,
                    };
                    FillAttributes(adUser, user);
                    //We don't have the ntlm hash for AD Users
                    return user;
                }
            }
            return null;
        }

        /// <summary>
        /// Copies first, middle and last name and email from the directory record, storing null as
        /// an empty string. Reports whether any of the four values differed from the user's current
        /// ones.
        /// </summary>
        static bool FillAttributes(AppModel.User adUser, User user)
        {
            var changed = false;
            if (user.FirstName != adUser.FirstName)
            {
                user.FirstName = adUser.FirstName ?? string.Empty;
                changed = true;
            }
            if (user.MiddleName != adUser.MiddleName)
            {
                user.MiddleName = adUser.MiddleName ?? string.Empty;
                changed = true;
            }
            if (user.LastName != adUser.LastName)
            {
                user.LastName = adUser.LastName ?? string.Empty;
                changed = true;
            }
            if (user.Email != adUser.Email)
            {
                user.Email = adUser.Email ?? string.Empty;
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Checks a candidate name in this order: local users in the database, a live directory
        /// lookup, then existing AD links, and each later check runs only if the earlier ones found
        /// nothing. Returns a failed result if the name is taken and null if it is free, so callers
        /// treat null as success.
        /// </summary>
        async Task<IdentityResult> ValidateNewLocalUserNameAsync(string userName)
        {
            //First check whether this userName is available in the database
            var existingUser = (await (Store as UserStore).GetUserByUserNameAsync(userName).ConfigureAwait(false)) != null;
            //Also check in active directory is configured
            if (!existingUser)
                existingUser = (FindInActiveDirectoryById(userName) != null);
            if (!existingUser)
                existingUser = await (Store as UserStore).GetUserAuthSourceByNameAndSourceAsync("AD", userName).ConfigureAwait(false) != null;
            if (existingUser)
                return IdentityResult.Failed(new[] { "This username is already taken. Please try a different username" });
            return null;
        }

        /// <summary>
        /// Runs source-specific uniqueness checks before the base implementation, which runs the
        /// user validator and then the store's CreateAsync. srcName and srcUserName use the same
        /// defaults as the store: AD for directory users, and UserName when SourceUserName is
        /// empty.
        /// </summary>
        public override async Task<IdentityResult> CreateAsync(User user)
        {
            var srcName = user.Source == UserSource.ActiveDirectory ? "AD" : user.SourceName;
            var srcUserName = string.IsNullOrEmpty(user.SourceUserName) ? user.UserName : user.SourceUserName;
            if (user.Source == UserSource.Local)
            {
                //Check if the username is available (could be an AD username)
                var ret = await ValidateNewLocalUserNameAsync(user.UserName).ConfigureAwait(false);
                if (ret != null)
                    return ret;
            }
            else if (user.Source == UserSource.ActiveDirectory)
            {
                //Check if the sourcename/username combination already exists
                var auth = await (Store as UserStore).GetUserAuthSourceByNameAndSourceAsync(srcName, srcUserName).ConfigureAwait(false);
                if (auth != null)
                    return IdentityResult.Failed(new[] { "This user has already been created" });

                //Check if the sourceusername is already taken as a local username
                var local = await (Store as UserStore).GetUserByUserNameAsync(srcUserName).ConfigureAwait(false);
                if (local != null)
                    return IdentityResult.Failed(new[] { "This username is already taken. Please contact your administrator" });

                //Username could be same or different to sourcename. Check.
                if (!StringUtils.EqualsI(user.UserName, srcUserName))
                {
                    // When the display name differs from the directory name it gets the same three
                    // checks as a new local name; for example, directory name u1 with UserName
                    // u1-admin also checks u1-admin.
                    var existingUser = (await (Store as UserStore).GetUserByUserNameAsync(user.UserName).ConfigureAwait(false)) != null;
                    if (!existingUser)
                        existingUser = (FindInActiveDirectoryById(user.UserName) != null);
                    if (!existingUser)
                        existingUser = await (Store as UserStore).GetUserAuthSourceByNameAndSourceAsync(srcName, user.UserName).ConfigureAwait(false) != null;
                    if (existingUser)
                        return IdentityResult.Failed(new[] { "This username is already taken. Please try a different username" });
                }
            }
            else if (user.Source == UserSource.AuthSource)
            {
                //Check if the sourcename/username combination already exists
                var auth = await (Store as UserStore).GetUserAuthSourceByNameAndSourceAsync(srcName, srcUserName).ConfigureAwait(false);
                if (auth != null)
                    return IdentityResult.Failed(new[] { "This user has already been created" });

                //Check if the user.UserName is already taken as a local username
                var local = await (Store as UserStore).GetUserByUserNameAsync(user.UserName).ConfigureAwait(false);
                if (local != null)
                    return IdentityResult.Failed(new[] { "This username is already taken. Please contact your administrator" });
            }
            return await base.CreateAsync(user).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns a failed result when the source link would clash, otherwise null. If the user
        /// already has a link for this source name, that link's user name must equal srcUserName;
        /// if not, no other user may hold that source and user name. Example: a user linked to AD
        /// as u1 whose SourceUserName is now u2 is rejected. An empty source name skips the check.
        /// </summary>
        async Task<IdentityResult> ValidateAuthSourceUserNameAsync(User user)
        {
            var authSources = await (Store as UserStore).FindUserAuthSourcesById(user.Id).ConfigureAwait(false);

            var srcUserName = string.IsNullOrEmpty(user.SourceUserName) ? user.UserName : user.SourceUserName;
            var srcName = user.Source == UserSource.ActiveDirectory ? "AD" : user.SourceName;
            if (!string.IsNullOrEmpty(srcName))
            {
                var authSource = authSources.FirstOrDefault(a => StringUtils.EqualsI(a.SourceName, srcName));
                if (authSource == null)
                {
                    var existingLink = await (Store as UserStore).GetUserAuthSourceByNameAndSourceAsync(srcName, srcUserName).ConfigureAwait(false);
                    if (existingLink != null)
                    {
                        return IdentityResult.Failed(new[] { $"The {srcName} username {srcUserName} is already linked to a different user. Please contact your administrator" });
                    }
                }
                else if (!StringUtils.EqualsI(authSource.UserName, srcUserName))
                {
                    return IdentityResult.Failed(new[] { $"This user is already linked to a different {srcName} username. Please contact your administrator" });
                }
            }

            return null;
        }

        /// <summary>
        /// Loads the stored user to compare with the incoming one, then picks its checks by how the
        /// source changed. A same-source update is caught by the first branch, so the
        /// ActiveDirectory and AuthSource branches run only when a user is switching to that
        /// source. Success is returned only after the store has written the change.
        /// </summary>
        public override async Task<IdentityResult> UpdateAsync(User user)
        {
            var existingUser = await Store.FindByIdAsync(user.Id);
            if (existingUser == null)
            {
                return IdentityResult.Failed(new[] { $"Cannot find user by Id {user.Id}" });
            }

            var srcUserName = string.IsNullOrEmpty(user.SourceUserName) ? user.UserName : user.SourceUserName;

            // Every non-local user must pass the source-link check, whatever else changed.
            if (user.Source != UserSource.Local)
            {
                //check if the users auth sources list has a duplicate with the username
                var validation = await ValidateAuthSourceUserNameAsync(user).ConfigureAwait(false);
                if (validation != null)
                    return validation;
            }

            //Check if the username is modified
            if (existingUser.Source == user.Source)
            {
                // Within the same source only a rename needs checking, and the new name is
                // validated as if it were a new local name.
                if (!StringUtils.EqualsI(existingUser.UserName, user.UserName))
                {
                    var validation = await ValidateNewLocalUserNameAsync(user.UserName).ConfigureAwait(false);
                    if (validation != null)
                        return validation;
                }
            }
            else if (user.Source == UserSource.AuthSource)
            {
                //any username change? validate as new
                if (!StringUtils.EqualsI(existingUser.UserName, user.UserName))
                {
                    //validate (local) as new username
                    var validation = await ValidateNewLocalUserNameAsync(user.UserName).ConfigureAwait(false);
                    if (validation != null)
                        return validation;
                }
            }
            else if (user.Source == UserSource.ActiveDirectory)
            {
                // Moving to the directory with UserName unchanged, only a directory name that
                // differs from UserName needs checking against local users.
                if (StringUtils.EqualsI(existingUser.UserName, user.UserName))
                {
                    if (!StringUtils.EqualsI(srcUserName, user.UserName))
                    {
                        var local = await (Store as UserStore).GetUserByUserNameAsync(srcUserName).ConfigureAwait(false);
                        if (local != null)
                            return IdentityResult.Failed(new[] { "This username is already taken. Please contact your administrator" });
                    }
                }
                else
                {
                    // A rename to the directory name needs only that name to be free of local
                    // users. Otherwise the new name is validated as new, and if the old name was
                    // not the directory name, the directory name is also checked against local
                    // users.
                    if (StringUtils.EqualsI(srcUserName, user.UserName))
                    {
                        var local = await (Store as UserStore).GetUserByUserNameAsync(srcUserName).ConfigureAwait(false);
                        if (local != null)
                            return IdentityResult.Failed(new[] { "This username is already taken. Please contact your administrator" });
                    }
                    else
                    {
                        if (StringUtils.EqualsI(existingUser.UserName, srcUserName))
                        {
                            //external username was same as current username, now it has been changed
                            var validation = await ValidateNewLocalUserNameAsync(user.UserName).ConfigureAwait(false);
                            if (validation != null)
                                return validation;
                        }
                        else
                        {
                            var local = await (Store as UserStore).GetUserByUserNameAsync(srcUserName).ConfigureAwait(false);
                            if (local != null)
                                return IdentityResult.Failed(new[] { "This username is already taken. Please contact your administrator" });
                            var validation = await ValidateNewLocalUserNameAsync(user.UserName).ConfigureAwait(false);
                            if (validation != null)
                                return validation;
                        }
                    }
                }
            }
            else if (existingUser.Source == UserSource.ActiveDirectory && user.Source == UserSource.Local)
            {
                // Moving from the directory to local, a rename is validated unless the new name
                // equals the user name on the user's own AD link, which the validation would
                // otherwise find among AD links and reject.
                var authSources = await (Store as UserStore).FindUserAuthSourcesById(user.Id).ConfigureAwait(false);
                var adSource = authSources.FirstOrDefault(a => StringUtils.EqualsI(a.SourceName, "AD"));
                if (!StringUtils.EqualsI(existingUser.UserName, user.UserName) && (adSource == null || !StringUtils.EqualsI(user.UserName, adSource.UserName)))
                {
                    var validation = await ValidateNewLocalUserNameAsync(user.UserName).ConfigureAwait(false);
                    if (validation != null)
                        return validation;
                }
            }
            else if (existingUser.Source == UserSource.AuthSource && user.Source == UserSource.Local)
            {
                //Since we changed to local, we need to change the username also
                if (!StringUtils.EqualsI(existingUser.UserName, user.UserName))
                {
                    //validate (local) as new username
                    var validation = await ValidateNewLocalUserNameAsync(user.UserName).ConfigureAwait(false);
                    if (validation != null)
                        return validation;
                }
            }

            // Tells the store whether the source differs from the stored user's source.
            await (Store as UserStore).UpdateAsync(user, user.Source != existingUser.Source).ConfigureAwait(false);
            return IdentityResult.Success;
        }

        public async Task ForcePasswordChange(User user)
        {
            // Saves the current stamp guid again. The store then writes DateTime.MinValue as the
            // set date when ForcePasswordChange is true, or the current time otherwise, and keeps
            // the policy and reactivation date.
            await (Store as UserStore).SetSecurityStampAsync(user, user.SecurityStampGuid).ConfigureAwait(false);
        }
    }
}
