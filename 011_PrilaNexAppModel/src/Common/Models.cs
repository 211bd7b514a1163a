using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PrilaNex.AppModel
{
    /// <summary>A list the web API returns, and whether more items remain.</summary>
    public class ListItems<T>
    {
        public List<T> Items { get; set; }
        public bool? HasMore { get; set; }
        public bool? HasPrev { get; set; }
    }

    /// <summary>A user as the web API creates one (NewUserInfo adds the password).</summary>
    public class UserInfo
    {
    }

    /// <summary>
    /// A sign-in provider's answer (OidcTokenResponse, Saml2Response): ValidateAsync checks it
    /// before the user, the request it answers and the expiry are read.
    /// </summary>
    public interface IAuthResponse
    {
        bool IsSuccessful();
        Task ValidateAsync(string audience, LogExceptionDelegate log);
        DateTime GetExpiryUtc();
        string GetUserName();
        string GetInResponseTo();
        string GetAccessToken();
        string GetRefreshToken();
    }

    /// <summary>One user's share of a right, like RoleGrant for a role.</summary>
    public class UserGrant
    {
        public long UserId { get; set; }
        public string UserName { get; set; }
        public bool IsActive { get; set; }
        public int ExplicitAccess { get; set; }
        public int OverallAccess { get; set; }
    }

    /// <summary>A connection string property a database connector offers for editing.</summary>
    public class DatabaseConnectorProperty
    {
        public DatabaseConnectorProperty(string name, string description, DatabaseConnectorPropertyType propertyType)
        {
            Name = name;
            Description = description;
            PropertyType = propertyType;
        }

        public string Name { get; }
        public string Description { get; }
        public DatabaseConnectorPropertyType PropertyType { get; }
    }
}
