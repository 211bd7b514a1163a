using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PrilaNex.AppModel
{
    /// <summary>An exception that says which of the kinds T names went wrong.</summary>
    public class CustomException<T> : Exception
    {
        public CustomException(T kind, string message, Exception inner = null) : base(message, inner)
        {
            Kind = kind;
        }

        public T Kind { get; }
    }

    /// <summary>An Active Directory to sign users in against and look them up in.</summary>
    public class ActiveDirectoryInfo : ConfigValueSettings
    {
        public ContextType ContextType { get; set; } = ContextType.Domain;
        public ContextOptions ContextOptions { get; set; } = ContextOptions.Negotiate;
        public string ServerName { get; set; }
        public string Container { get; set; }
        public string Domain { get; set; }
        /// <summary>The account that queries the directory; none: the process's own.</summary>
        public string UserName { get; set; }
        public string Password { get; set; }

        public static ActiveDirectoryInfo Parse(string value)
        {
            var info = new ActiveDirectoryInfo();
            info.Load(value);
            return info;
        }

        public static Dictionary<string, ActiveDirectoryInfo> ParseSettings(string path, Action<string> log = null)
            => ConfigParsingHelpers.ParseSettings(path, (v, dir) => Parse(v), log);

        PrincipalContext CreateContext()
        {
            var userId = string.IsNullOrEmpty(UserName) ? null : string.IsNullOrEmpty(Domain) ? UserName : Domain + "\\" + UserName;
            return new PrincipalContext(ContextType, ServerName, Container, ContextOptions, userId, UserName == null ? null : Password);
        }

        static User ToUser(UserPrincipal p) => new User
        {
            UserName = p.SamAccountName,
            Source = UserSource.ActiveDirectory,
            FirstName = p.GivenName,
            MiddleName = p.MiddleName,
            LastName = p.Surname,
            Email = p.EmailAddress,
        };

        /// <summary>
        /// Whether the directory accepts the user's password; with profileData the user's names
        /// and email come back in adUser. A directory that cannot be reached counts as a refusal
        /// and is logged.
        /// </summary>
        public static bool ValidateCredentials(ActiveDirectoryInfo info, bool profileData, string userName, string password, out User adUser, LogExceptionDelegate log)
        {
            adUser = null;
            try
            {
                using (var context = info.CreateContext())
                {
                    if (!context.ValidateCredentials(userName, password, info.ContextOptions))
                        return false;
                    if (profileData)
                    {
                        using (var principal = UserPrincipal.FindByIdentity(context, userName))
                            adUser = principal == null ? null : ToUser(principal);
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                log?.Invoke(LogSeverity.Error, ex, "Active Directory sign-in of " + userName + " failed");
                return false;
            }
        }

        /// <summary>The directory's user with this id, or null when there is none or the directory cannot be reached.</summary>
        public static User FindUser(ActiveDirectoryInfo info, string id, LogExceptionDelegate log)
        {
            try
            {
                using (var context = info.CreateContext())
                using (var principal = UserPrincipal.FindByIdentity(context, id))
                    return principal == null ? null : ToUser(principal);
            }
            catch (Exception ex)
            {
                log?.Invoke(LogSeverity.Error, ex, "Active Directory lookup of " + id + " failed");
                return null;
            }
        }
    }

    /// <summary>
    /// The settings of an HTTP session the worksheet functions open by name: a client certificate
    /// from a file (CertificatePath, CertificatePassword) or from the certificate stores
    /// (CertificateThumbprint). An empty entry is a plain session that keeps cookies.
    /// </summary>
    public class HttpSessionInfo : ConfigValueSettings
    {
        public enum CertificateError
        {
            CertificateNotFound,
            CantLoadCertificate
        }

        public string CertificatePath { get; set; }
        public string CertificatePassword { get; set; }
        public string CertificateThumbprint { get; set; }

        public static HttpSessionInfo Parse(string value, string dir)
        {
            var info = new HttpSessionInfo();
            info.Load(value);
            info.CertificatePath = ConfigParsingHelpers.ResolvePath(dir, info.CertificatePath);
            return info;
        }

        public static Dictionary<string, HttpSessionInfo> ParseSettings(string path, Action<string> log = null)
            => ConfigParsingHelpers.ParseSettings(path, Parse, log);

        /// <summary>A client of the session (info null: a plain one); a certificate that cannot be had throws CustomException&lt;CertificateError&gt;.</summary>
        public static HttpClient CreateClient(HttpSessionInfo info, LogExceptionDelegate log)
        {
            var handler = new HttpClientHandler { CookieContainer = new CookieContainer(), UseCookies = true };
            if (!string.IsNullOrEmpty(info?.CertificatePath))
            {
                if (!System.IO.File.Exists(info.CertificatePath))
                    throw new CustomException<CertificateError>(CertificateError.CertificateNotFound, "Certificate file " + info.CertificatePath + " not found");
                try
                {
                    handler.ClientCertificates.Add(new X509Certificate2(info.CertificatePath, info.CertificatePassword));
                }
                catch (Exception ex)
                {
                    log?.Invoke(LogSeverity.Error, ex, "Could not load certificate " + info.CertificatePath);
                    throw new CustomException<CertificateError>(CertificateError.CantLoadCertificate, "Could not load certificate " + info.CertificatePath + ": " + ex.Message, ex);
                }
            }
            else if (!string.IsNullOrEmpty(info?.CertificateThumbprint))
            {
                var found = new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine }.Select(location =>
                {
                    using (var store = new X509Store(StoreName.My, location))
                    {
                        store.Open(OpenFlags.ReadOnly);
                        return store.Certificates.Find(X509FindType.FindByThumbprint, info.CertificateThumbprint.Replace(" ", ""), false).OfType<X509Certificate2>().FirstOrDefault();
                    }
                }).FirstOrDefault(c => c != null);
                if (found == null)
                    throw new CustomException<CertificateError>(CertificateError.CertificateNotFound, "Certificate " + info.CertificateThumbprint + " not found in the certificate stores");
                handler.ClientCertificates.Add(found);
            }
            return new HttpClient(handler);
        }
    }

    /// <summary>
    /// An OpenID Connect provider users sign in with: Authority (issuer) and ClientId (audience),
    /// the claims that give the user's name and profile, and the HTTP session used to reach it.
    /// </summary>
    public class OAuth2Info : ConfigValueSettings
    {
        public string Authority { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        /// <summary>Name of the HTTP session (httpSessions.config) to reach the provider with.</summary>
        public string HttpSession { get; set; }
        public string LoginButtonLabel { get; set; }
        public string UserNameClaim { get; set; }
        public string RemoveUserNamePrefix { get; set; }
        public string RemoveUserNameSuffix { get; set; }
        public string EmailClaim { get; set; }
        public string FirstNameClaim { get; set; }
        public string MiddleNameClaim { get; set; }
        public string LastNameClaim { get; set; }
        public bool IsolateUserNames { get; set; }

        HttpSessionInfo session;

        public static Dictionary<string, OAuth2Info> ParseSettings(string path, Dictionary<string, HttpSessionInfo> httpSessions, Action<string> log = null)
            => ConfigParsingHelpers.ParseSettings(path, (value, dir) =>
            {
                var info = new OAuth2Info();
                info.Load(value);
                if (!string.IsNullOrEmpty(info.HttpSession) && !(httpSessions?.TryGetValue(info.HttpSession, out info.session) ?? false))
                    throw new ArgumentException("HTTP session " + info.HttpSession + " not found");
                return info;
            }, log);

        async Task<JObject> GetDiscoveryAsync(HttpClient client)
            => JObject.Parse(await client.GetStringAsync(Authority.TrimEnd('/') + "/.well-known/openid-configuration").ConfigureAwait(false));

        /// <summary>
        /// The provider's login page (its discovery document's authorization_endpoint) asking for an
        /// authorization code sent back to redirectUri with the state, for an id token carrying the
        /// nonce. Null (logged) when the provider cannot be reached.
        /// </summary>
        public async Task<string> GetAuthorizationUrlAsync(string redirectUri, string state, string nonce, LogExceptionDelegate log)
        {
            try
            {
                using (var client = HttpSessionInfo.CreateClient(session, log))
                {
                    var endpoint = (string)(await GetDiscoveryAsync(client).ConfigureAwait(false))["authorization_endpoint"];
                    return endpoint + (endpoint.Contains("?") ? "&" : "?") + "response_type=code&scope=openid%20profile%20email&client_id=" + Uri.EscapeDataString(ClientId)
                        + "&redirect_uri=" + Uri.EscapeDataString(redirectUri) + "&state=" + Uri.EscapeDataString(state) + "&nonce=" + Uri.EscapeDataString(nonce);
                }
            }
            catch (Exception ex)
            {
                log?.Invoke(LogSeverity.Error, ex, "The sign-in provider " + Authority + " cannot be reached");
                return null;
            }
        }

        /// <summary>
        /// Posts a token request (authorization code or refresh token grant) with the client's id and
        /// secret to the provider's token endpoint; gives the values of its answer (an error's too), or
        /// null (logged) when there is none.
        /// </summary>
        public async Task<Dictionary<string, object>> RequestTokenAsync(Dictionary<string, string> form, LogExceptionDelegate log)
        {
            try
            {
                using (var client = HttpSessionInfo.CreateClient(session, log))
                {
                    var endpoint = (string)(await GetDiscoveryAsync(client).ConfigureAwait(false))["token_endpoint"];
                    form["client_id"] = ClientId;
                    if (!string.IsNullOrEmpty(ClientSecret))
                        form["client_secret"] = ClientSecret;
                    var response = await client.PostAsync(endpoint, new FormUrlEncodedContent(form)).ConfigureAwait(false);
                    return JsonConvert.DeserializeObject<Dictionary<string, object>>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                }
            }
            catch (Exception ex)
            {
                log?.Invoke(LogSeverity.Error, ex, "The token request to " + Authority + " failed");
                return null;
            }
        }

        /// <summary>
        /// Checks an id token: signed by a key the provider publishes (its discovery document's
        /// jwks_uri), issued by it, for ClientId, and not expired. Returns the token, or null
        /// (logged) when it does not pass.
        /// </summary>
        public async Task<JwtSecurityToken> ValidateTokenAsync(string token, LogExceptionDelegate log)
        {
            try
            {
                using (var client = HttpSessionInfo.CreateClient(session, log))
                {
                    var discovery = await GetDiscoveryAsync(client).ConfigureAwait(false);
                    var keys = new JsonWebKeySet(await client.GetStringAsync((string)discovery["jwks_uri"]).ConfigureAwait(false));
                    var parameters = new TokenValidationParameters
                    {
                        ValidIssuer = (string)discovery["issuer"] ?? Authority,
                        ValidAudience = ClientId,
                        IssuerSigningKeys = keys.GetSigningKeys(),
                    };
                    new JwtSecurityTokenHandler().ValidateToken(token, parameters, out var validated);
                    return (JwtSecurityToken)validated;
                }
            }
            catch (Exception ex)
            {
                log?.Invoke(LogSeverity.Warning, ex, "The id token from " + Authority + " is not valid");
                return null;
            }
        }
    }

    /// <summary>
    /// A SAML2 identity provider users sign in with (an entry of the saml2 settings file): the
    /// provider's single sign-on endpoint, which the sign-in page may frame, the label of its button,
    /// this server's entity id (the requests' issuer, the assertions' audience) and the file of the
    /// certificate the provider signs its assertions with.
    /// </summary>
    public class Saml2Info : ConfigValueSettings
    {
        public string SsoEndpoint { get; set; }
        public string LoginButtonLabel { get; set; }
        public string EntityId { get; set; }
        /// <summary>The provider's signing certificate; a relative path is taken from the settings file's folder.</summary>
        public string Certificate { get; set; }

        public static Dictionary<string, Saml2Info> ParseSettings(string path, Action<string> log = null)
            => ConfigParsingHelpers.ParseSettings(path, (value, dir) =>
            {
                var info = new Saml2Info();
                info.Load(value);
                info.Certificate = ConfigParsingHelpers.ResolvePath(dir, info.Certificate);
                return info;
            }, log);

        /// <summary>
        /// The provider's login URL for an AuthnRequest (HTTP-Redirect binding) with this id, whose
        /// answer is posted to returnUrl with the relay state.
        /// </summary>
        public string GetLoginUrl(string returnUrl, string relayState, string requestId)
        {
            XNamespace samlp = "urn:oasis:names:tc:SAML:2.0:protocol", saml = "urn:oasis:names:tc:SAML:2.0:assertion";
            var request = new XElement(samlp + "AuthnRequest", new XAttribute(XNamespace.Xmlns + "samlp", samlp), new XAttribute("ID", requestId), new XAttribute("Version", "2.0"),
                new XAttribute("IssueInstant", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)), new XAttribute("Destination", SsoEndpoint),
                new XAttribute("ProtocolBinding", "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST"), new XAttribute("AssertionConsumerServiceURL", returnUrl),
                new XElement(saml + "Issuer", EntityId));
            var deflated = new MemoryStream();
            using (var deflate = new DeflateStream(deflated, CompressionMode.Compress))
            {
                var bytes = Encoding.UTF8.GetBytes(request.ToString(SaveOptions.DisableFormatting));
                deflate.Write(bytes, 0, bytes.Length);
            }
            return SsoEndpoint + (SsoEndpoint.Contains("?") ? "&" : "?") + "SAMLRequest=" + Uri.EscapeDataString(Convert.ToBase64String(deflated.ToArray()))
                + "&RelayState=" + Uri.EscapeDataString(relayState);
        }
    }

    public static class SslUtil
    {
        /// <summary>
        /// A server certificate check for host: a certificate without errors passes, and so does
        /// any certificate of a trusted host; otherwise the errors are logged and it fails.
        /// </summary>
        public static RemoteCertificateValidationCallback MakeCertificateValidationCallback(string host, HashSet<string> trustedHosts, LogExceptionDelegate log)
        {
            return (sender, certificate, chain, sslPolicyErrors) =>
            {
                if (sslPolicyErrors == SslPolicyErrors.None)
                    return true;
                if (trustedHosts != null && host != null && trustedHosts.Contains(host))
                    return true;
                var chainErrors = chain?.ChainStatus.Select(s => s.StatusInformation?.Trim()).Where(s => !string.IsNullOrEmpty(s)) ?? Enumerable.Empty<string>();
                log?.Invoke(LogSeverity.Error, null, $"The certificate of {host} ({certificate?.Subject}) is not valid: {sslPolicyErrors}. " + string.Join(" ", chainErrors));
                return false;
            };
        }
    }
}
