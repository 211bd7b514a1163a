/*
 * Declares plain data shapes for schema versions, downgrade scripts, users and their login
 * sources, single sign-on settings, roles and rights. Most members are property bags, and the only
 * logic lives in Role.Split and Right.Normalize. Right's constants name permissions that are
 * checked elsewhere, such as ViewDocument in the S3 document listing and EditDocument in its
 * delete and rename operations.
 */
using System.Collections.Generic;
using System.Linq;

namespace PrilaNex.AppModel
{
    public class SchemaVersion
    {
        public int Version { get; set; }
        public double Upgraded { get; set; }
    }

    public class VersionRecord
    {
        public long Id { get; set; }
        public long Version { get; set; }
        public double Modified { get; set; }
    }

    public class DowngradeScript
    {
        public long Version { get; set; }
        public int Revision { get; set; }
        public string Script { get; set; }
    }

    /// <summary>
    /// Server is a Guid and ServesUI a plain bool, so both always hold a value even when never set.
    /// </summary>
    public class ActivityRunnerRecord
    {
        public System.Guid Server { get; set; }
        public string Url { get; set; }
        public bool ServesUI { get; set; }
        public string Status { get; set; }
        public int Count { get; set; }
    }

    public class User
    {
        public long Id { get; set; }
        public string UserName { get; set; }
        public UserSource Source { get; set; }

        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string HashedPassword { get; set; }
        public string SecurityStamp { get; set; }
        public string Profile { get; set; }
        public long? PrimaryUserId { get; set; }
        /// <summary>
        /// The initializers make a new User start unlocked and enabled. PrimaryUserId and
        /// ForcePasswordChange are nullable and stay null unless set.
        /// </summary>
        public bool LockedOut { get; set; } = false;
        public double LastFailedLoginTime { get; set; }
        public double LastSuccessfulLoginTime { get; set; }
        public string SourceName { get; set; }
        public string SourceUserName { get; set; }
        public string SourceInfo { get; set; }
        public bool? ForcePasswordChange { get; set; }
        public bool Enabled { get; set; } = true;
    }

    public class UserIdFullNameEmail
    {
        public long Id { get; set; }
        public string UserFullName { get; set; }
        public string Email { get; set; }
    }

    public class UserAuthSource
    {
        public string SourceName { get; set; }
        public string UserName { get; set; }
        public long UserId { get; set; }
        public string Info { get; set; }
        public string UsersUserName { get; set; }
    }

    public class Saml2Config
    {
        public string Key { get; set; }
        public string LoginButtonLabel { get; set; }
    }

    public class ExternalConnection
    {
        public long Id { get; set; }
        public string ConnectionName { get; set; }
        public ExternalConnectionType Type { get; set; }
        public string Module { get; set; }
    }

    public class OidcConfig
    {
        public string Key { get; set; }
        public string LoginButtonLabel { get; set; }
    }
    /// <summary>
    /// AllowLocalUsers and AllowADUsers are nullable, so an absent setting stays distinct from an
    /// explicit false. Saml2 and Oidc each list entries made of a Key and a login button label.
    /// </summary>
    public class SingleSignOnConfig
    {
        public string Path { get; set; }
        public Saml2Config[] Saml2 { get; set; }
        public OidcConfig[] Oidc { get; set; }
        public bool? AllowLocalUsers { get; set; }
        public bool? AllowADUsers { get; set; }
    }

    public class FailedLogin
    {
        public long UserId { get; set; }
        public double Time { get; set; }
    }

    public class Role
    {
        /// <summary>
        /// Holds the same string as Right.Admin, so the admin role and the admin right share one
        /// name.
        /// </summary>
        public const string Admin = "sk.Admin";
        public string Name { get; set; }
        public bool IsActive { get; set; }
        public int UserCount { get; set; }

        /// <summary>
        /// When StringUtils.SplitByFirst splits name on '.', the first part counts as a product
        /// only if extAppKeys contains it or it equals "beacon". In every other case product is ""
        /// and role is the whole name, so with an empty extAppKeys a name such as sk.Admin comes
        /// back unchanged as the role.
        /// </summary>
        public static void Split(IEnumerable<string> extAppKeys, string name, out string product, out string role)
        {
            if (StringUtils.SplitByFirst(name, '.', out var productName, out var roleName))
            {
                if (extAppKeys.Contains(productName) || productName == "beacon")
                {
                    product = productName;
                    role = roleName;
                    return;
                }
            }
            product = "";
            role = name;
        }
    }

    public class IdamRight
    {
        public string module { get; set; }
        public string group { get; set; }
        public string role { get; set; }
        public string changeRef { get; set; }
    }
    public class Right
    {
        /// <summary>
        /// Every built-in right name below carries the sk. prefix; ViewDocument and EditDocument
        /// are the two used by the S3 document operations.
        /// </summary>
        public const string Admin = "sk.Admin";
        public const string ManageUsers = "sk.ManageUsers";
        public const string CreateRoles = "sk.CreateRoles";
        public const string ManageUserRoles = "sk.ManageUserRoles";

        public const string DefineRights = "sk.DefineRights";
        public const string ManageUserRights = "sk.ManageUserRights";

        public const string CreateActivity = "sk.CreateActivity";
        public const string EditActivity = "sk.EditActivity";
        public const string ViewActivity = "sk.ViewActivity";
        public const string ViewActivityFile = "sk.ViewActivityFile";
        public const string RunActivity = "sk.RunActivity";
        public const string RunActivityLink = "sk.RunActivityLink";

        public const string CreateViews = "sk.CreateViews";
        public const string EditViews = "sk.EditViews";
        public const string RunViews = "sk.RunViews";

        public const string ViewSecurityMatrix = "sk.ViewSecurityMatrix";
        public const string ViewSecurityActions = "sk.ViewSecurityActions";

        public const string InternetAccess = "sk.InternetAccess";
        public const string PurgeActivityRuns = "sk.PurgeActivityRuns";

        public const string CreateActivitySchema = "sk.CreateActivitySchema";
        public const string ManageUserPasswords = "sk.ManageUserPasswords";
        public const string ViewDocument = "sk.ViewDocument";
        public const string EditDocument = "sk.EditDocument";
        public const string ViewExternalConnections = "sk.ViewExternalConnections";
        public const string ReadGuideRepo = "sk.ReadGuideRepo";
        public const string WriteGuideRepo = "sk.WriteGuideRepo";
        public const string ReadDocsRepo = "sk.ReadDocsRepo";
        public const string WriteDocsRepo = "sk.WriteDocsRepo";

        public string Name { get; set; }
        public string SchemaName { get; set; }
        public string TableName { get; set; }
        public string KeyColumnName { get; set; }

        /// <summary>
        /// Replaces a null, empty or whitespace-only KeyColumnName with ""; any other value is kept
        /// as it is.
        /// </summary>
        public void Normalize()
        {
            if (string.IsNullOrWhiteSpace(this.KeyColumnName))
            {
                this.KeyColumnName = "";
            }
        }

        public string Description { get; set; }

        /// <summary>
        /// Serialized through RawJsonConverter instead of the default string handling.
        /// </summary>
        [Newtonsoft.Json.JsonConverter(typeof(RawJsonConverter))]
        public string DisplayInfo { get; set; }

        public List<SpecificRightInfo> SpecificInfos { get; set; }
    }

    public class ImpliedRight
    {
        public string RightName { get; set; }
        public string ImpliedRightName { get; set; }
    }

    public class JoinedColumnInfo
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Schema { get; set; }
        public string Table { get; set; }
        public System.Tuple<string, string>[] Joins { get; set; }
    }

    public class RightDisplayInfo
    {
        public string[] Columns { get; set; }
        public JoinedColumnInfo[] JoinedColumns { get; set; }
    }

    /// <summary>
    /// InternetAccess is nullable, so an unset value stays distinct from false; UserCount and
    /// RoleCount default to 0.
    /// </summary>
    public class SpecificRightInfo
    {
        public string KeyColumnValue { get; set; }
        public string DisplayValue1 { get; set; }
        public string DisplayValue2 { get; set; }
        public string DisplayValue3 { get; set; }
        public bool ForUsers { get; set; }
        public int UserCount { get; set; }
        public int RoleCount { get; set; }
        public bool? InternetAccess { get; set; }
    }

    /// <summary>
    /// One row per user and role pair: the role name together with the user's identity fields and
    /// Enabled flag.
    /// </summary>
    public class UserRole
    {
        public long UserId { get; set; }
        public string RoleName { get; set; }
        public string UserName { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public bool Enabled { get; set; }
    }
}
