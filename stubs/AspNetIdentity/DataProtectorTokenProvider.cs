// Stand-in for Microsoft.AspNet.Identity.Owin.DataProtectorTokenProvider<TUser,TKey>: the server
// sets it up (protector, TokenLifespan) as UserManager's token provider; nothing in the code asks
// it for a token, so it keeps only the lifespan the setup sets.
using System;
using Microsoft.Owin.Security.DataProtection;

namespace Microsoft.AspNet.Identity.Owin
{
    public class DataProtectorTokenProvider<TUser, TKey> : IUserTokenProvider<TUser, TKey>
        where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
    {
        public DataProtectorTokenProvider(IDataProtector protector)
        {
            TokenLifespan = TimeSpan.FromDays(1);
        }

        public TimeSpan TokenLifespan { get; set; }
    }
}
