// Stand-in for Microsoft.AspNet.Identity.Owin.DataProtectorTokenProvider<TUser,TKey>: a token
// is the protected creation time, user id, purpose and security stamp; it is valid for
// TokenLifespan and only while the user's security stamp is unchanged.
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Owin.Security.DataProtection;

namespace Microsoft.AspNet.Identity.Owin
{
    public class DataProtectorTokenProvider<TUser, TKey> : IUserTokenProvider<TUser, TKey>
        where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
    {
        public DataProtectorTokenProvider(IDataProtector protector)
        {
            Protector = protector ?? throw new ArgumentNullException(nameof(protector));
            TokenLifespan = TimeSpan.FromDays(1);
        }

        public IDataProtector Protector { get; }
        public TimeSpan TokenLifespan { get; set; }

        public async Task<string> GenerateAsync(string purpose, UserManager<TUser, TKey> manager, TUser user)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms, Encoding.UTF8, true))
            {
                w.Write(DateTimeOffset.UtcNow.UtcTicks);
                w.Write(Convert.ToString(user.Id, System.Globalization.CultureInfo.InvariantCulture));
                w.Write(purpose ?? "");
                w.Write(await GetStampAsync(manager, user).ConfigureAwait(false) ?? "");
            }
            return Convert.ToBase64String(Protector.Protect(ms.ToArray()));
        }

        public async Task<bool> ValidateAsync(string purpose, string token, UserManager<TUser, TKey> manager, TUser user)
        {
            try
            {
                var data = Protector.Unprotect(Convert.FromBase64String(token));
                using (var r = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
                {
                    var created = new DateTimeOffset(r.ReadInt64(), TimeSpan.Zero);
                    if (created + TokenLifespan < DateTimeOffset.UtcNow)
                        return false;
                    if (r.ReadString() != Convert.ToString(user.Id, System.Globalization.CultureInfo.InvariantCulture))
                        return false;
                    if (r.ReadString() != (purpose ?? ""))
                        return false;
                    return r.ReadString() == (await GetStampAsync(manager, user).ConfigureAwait(false) ?? "");
                }
            }
            catch (Exception e) when (!(e is OutOfMemoryException))
            {
                return false;
            }
        }

        static Task<string> GetStampAsync(UserManager<TUser, TKey> manager, TUser user)
        {
            return manager.Store is IUserSecurityStampStore<TUser, TKey> s ? s.GetSecurityStampAsync(user) : Task.FromResult("");
        }

        public Task NotifyAsync(string token, UserManager<TUser, TKey> manager, TUser user) => Task.CompletedTask;

        public Task<bool> IsValidProviderForUserAsync(UserManager<TUser, TKey> manager, TUser user) => Task.FromResult(true);
    }
}
