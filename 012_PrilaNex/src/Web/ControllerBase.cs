using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Http;
using System.Xml.Linq;
using Microsoft.Owin;
using PrilaNex.AppModel;

namespace PrilaNex.Web
{
    /// <summary>
    /// Base of the API controllers: who is signed in (the token's UserId, name and scope claims),
    /// where the request came from, and the settings every controller shares.
    /// </summary>
    public class ControllerBase : ApiController
    {
        const string NameClaim = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name";

        /// <summary>The web application's folder; App_Data lies under it.</summary>
        public static string ContentRootPath { get; set; }

        public static readonly RandomNumberGenerator secureRandom = RandomNumberGenerator.Create();

        static LogExceptionDelegate defaultLogger = (s, e, m) => { };

        public static void SetDefaultLogger(LogExceptionDelegate logException)
        {
            defaultLogger = logException;
        }

        /// <summary>Writes to the logger set by SetDefaultLogger; the exception may be null.</summary>
        protected static void Log(LogSeverity severity, Exception exception, string message)
        {
            defaultLogger(severity, exception, message);
        }

        /// <summary>The UserId claim of the principal, or 0 when there is none.</summary>
        public static long GetUserId(IPrincipal user)
        {
            var claim = (user as ClaimsPrincipal)?.FindFirst("UserId");
            return claim != null && long.TryParse(claim.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0;
        }

        public long GetUserId() => GetUserId(User);

        public string GetUserName() => (User as ClaimsPrincipal)?.FindFirst(NameClaim)?.Value;

        /// <summary>The space-separated scopes of the caller's token, or null.</summary>
        public string GetTokenScope() => (User as ClaimsPrincipal)?.FindFirst("scope")?.Value;

        public bool IsInternetRequest => Request.GetOwinContext()?.IsInternetRequest() ?? false;

        public string RemoteIpAddress => Request.GetOwinContext()?.Request.RemoteIpAddress;

        /// <summary>
        /// Signs the request in as a user who proved who they are by other means than a bearer
        /// token (a login token in basic authentication, or a user name and password).
        /// </summary>
        public static void SetNonTokenUser(ControllerBase controller, NonTokenUser user)
        {
            controller.User = user;
            var owin = controller.Request.GetOwinContext();
            if (owin != null)
                owin.Request.User = user;
        }

        public static ListItems<T> WrapInList<T>(IEnumerable<T> items) => items.WrapInList();

        public static ListItems<T> WrapInList<T>(IEnumerable<T> items, bool hasMore) => new ListItems<T> { Items = items.ToList(), HasMore = hasMore };

        /// <summary>A page of a list that can be paged both ways: HasMore tells of a next page, HasPrev of a previous one.</summary>
        public static ListItems<T> WrapInList<T>(IEnumerable<T> items, bool hasNext, bool hasPrev) => new ListItems<T> { Items = items.ToList(), HasMore = hasNext, HasPrev = hasPrev };
    }

    /// <summary>A signed-in user known without a bearer token; carries the same claims a token does.</summary>
    public class NonTokenUser : ClaimsPrincipal
    {
        public NonTokenUser(long userId, string userName, string token, string scope)
            : base(new ClaimsIdentity(new[]
            {
                new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", userName ?? ""),
                new Claim("UserId", userId.ToString(CultureInfo.InvariantCulture)),
                new Claim("scope", scope ?? "full"),
            }, "NonToken"))
        {
            Token = token;
        }

        public string Token { get; }
    }

    public static class WebExtensions
    {
        /// <summary>
        /// The key/value entries of a section of the configuration (appSettings, or any section
        /// of &lt;add key value/&gt; entries); empty when the section is absent.
        /// </summary>
        public static NameValueCollection GetNameValues(this Configuration configuration, string sectionName)
        {
            var values = new NameValueCollection();
            var section = configuration.GetSection(sectionName);
            if (section is AppSettingsSection appSettings)
            {
                foreach (KeyValueConfigurationElement e in appSettings.Settings)
                    values[e.Key] = e.Value;
            }
            else if (section != null && section.ElementInformation.IsPresent)
            {
                foreach (var e in XElement.Parse(section.SectionInformation.GetRawXml()).Elements("add"))
                    values[(string)e.Attribute("key")] = (string)e.Attribute("value");
            }
            return values;
        }

        /// <summary>Whether the request came from outside the intranet ranges (set by the first middleware).</summary>
        public static bool IsInternetRequest(this IOwinContext context)
        {
            return context.Get<bool>("PrilaNex.IsInternetRequest");
        }

        public static ListItems<T> WrapInList<T>(this IEnumerable<T> items)
        {
            return new ListItems<T> { Items = items.ToList() };
        }
    }
}
