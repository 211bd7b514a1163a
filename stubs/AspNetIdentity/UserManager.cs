// Stand-in for Microsoft.AspNet.Identity.UserManager<TUser,TKey> and UserValidator<TUser,TKey>:
// users are validated, passwords hashed and checked, and emails sent through the store and
// services the caller sets.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity
{
    public class UserManager<TUser, TKey> : IDisposable where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
    {
        public UserManager(IUserStore<TUser, TKey> store)
        {
            Store = store ?? throw new ArgumentNullException(nameof(store));
            UserValidator = new UserValidator<TUser, TKey>(this);
            PasswordHasher = new PasswordHasher();
        }

        protected internal IUserStore<TUser, TKey> Store { get; set; }
        public IIdentityValidator<TUser> UserValidator { get; set; }
        public IPasswordHasher PasswordHasher { get; set; }
        public IUserTokenProvider<TUser, TKey> UserTokenProvider { get; set; }
        public IIdentityMessageService EmailService { get; set; }

        IUserPasswordStore<TUser, TKey> PasswordStore => Store as IUserPasswordStore<TUser, TKey>
            ?? throw new NotSupportedException("The store is not an IUserPasswordStore.");

        public virtual Task<TUser> FindByIdAsync(TKey userId) => Store.FindByIdAsync(userId);

        public virtual Task<TUser> FindByNameAsync(string userName)
        {
            if (userName == null)
                throw new ArgumentNullException(nameof(userName));
            return Store.FindByNameAsync(userName);
        }

        public virtual async Task<IdentityResult> CreateAsync(TUser user)
        {
            if (user == null)
                throw new ArgumentNullException(nameof(user));
            if (Store is IUserSecurityStampStore<TUser, TKey> stamps)
                await stamps.SetSecurityStampAsync(user, NewSecurityStamp()).ConfigureAwait(false);
            var valid = await UserValidator.ValidateAsync(user).ConfigureAwait(false);
            if (!valid.Succeeded)
                return valid;
            await Store.CreateAsync(user).ConfigureAwait(false);
            return IdentityResult.Success;
        }

        public virtual async Task<IdentityResult> CreateAsync(TUser user, string password)
        {
            if (user == null)
                throw new ArgumentNullException(nameof(user));
            if (password == null)
                throw new ArgumentNullException(nameof(password));
            await PasswordStore.SetPasswordHashAsync(user, PasswordHasher.HashPassword(password)).ConfigureAwait(false);
            return await CreateAsync(user).ConfigureAwait(false);
        }

        public virtual async Task<IdentityResult> UpdateAsync(TUser user)
        {
            if (user == null)
                throw new ArgumentNullException(nameof(user));
            var valid = await UserValidator.ValidateAsync(user).ConfigureAwait(false);
            if (!valid.Succeeded)
                return valid;
            await Store.UpdateAsync(user).ConfigureAwait(false);
            return IdentityResult.Success;
        }

        public virtual async Task<bool> CheckPasswordAsync(TUser user, string password)
        {
            if (user == null || password == null)
                return false;
            var hash = await PasswordStore.GetPasswordHashAsync(user).ConfigureAwait(false);
            return PasswordHasher.VerifyHashedPassword(hash, password) != PasswordVerificationResult.Failed;
        }

        /// <summary>Sends through EmailService to the user's address; does nothing without a service.</summary>
        public virtual async Task SendEmailAsync(TKey userId, string subject, string body)
        {
            if (EmailService == null)
                return;
            var user = await FindByIdAsync(userId).ConfigureAwait(false)
                ?? throw new InvalidOperationException("No user with id " + userId);
            var emails = Store as IUserEmailStore<TUser, TKey>
                ?? throw new NotSupportedException("The store is not an IUserEmailStore.");
            var message = new IdentityMessage
            {
                Destination = await emails.GetEmailAsync(user).ConfigureAwait(false),
                Subject = subject,
                Body = body
            };
            await EmailService.SendAsync(message).ConfigureAwait(false);
        }

        static string NewSecurityStamp() => Guid.NewGuid().ToString();

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                Store?.Dispose();
        }
    }

    /// <summary>A user name must be given (and, if so set, be alphanumeric) and belong to no other user.</summary>
    public class UserValidator<TUser, TKey> : IIdentityValidator<TUser> where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
    {
        readonly UserManager<TUser, TKey> manager;

        public UserValidator(UserManager<TUser, TKey> manager)
        {
            this.manager = manager ?? throw new ArgumentNullException(nameof(manager));
            AllowOnlyAlphanumericUserNames = true;
        }

        public bool AllowOnlyAlphanumericUserNames { get; set; }

        public virtual async Task<IdentityResult> ValidateAsync(TUser item)
        {
            var errors = new List<string>();
            if (string.IsNullOrWhiteSpace(item.UserName))
                errors.Add("Name cannot be null or empty.");
            else
            {
                if (AllowOnlyAlphanumericUserNames && !Regex.IsMatch(item.UserName, @"^[A-Za-z0-9@_\.]+$"))
                    errors.Add($"User name {item.UserName} is invalid, can only contain letters or digits.");
                var owner = await manager.FindByNameAsync(item.UserName).ConfigureAwait(false);
                if (owner != null && !owner.Id.Equals(item.Id))
                    errors.Add($"Name {item.UserName} is already taken.");
            }
            return errors.Count > 0 ? IdentityResult.Failed(errors.ToArray()) : IdentityResult.Success;
        }
    }
}
