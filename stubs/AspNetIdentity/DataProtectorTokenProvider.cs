// Stand-in for Microsoft.AspNet.Identity.Owin.DataProtectorTokenProvider<TUser,TKey>: the server
// sets it up (protector, TokenLifespan) as UserManager's token provider; nothing in the code asks
// it for a token, so it holds only what the setup gives it.
using System;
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
    }
}
