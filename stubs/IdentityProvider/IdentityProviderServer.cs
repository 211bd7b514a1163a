// Stand-in for an identity provider (a sign-in service) that the web server's single sign-on
// reaches: one local HTTP server (HttpListener) answering the provider's side of OpenID Connect and
// SAML2. It signs in the one user it is configured with and asks nothing.
//   OpenID Connect: .well-known/openid-configuration; oidc/keys (its RSA signing key);
//   oidc/authorize redirects back to redirect_uri with an authorization code and the state;
//   oidc/token redeems the code (for the client and redirect_uri it was given to) for an id_token
//   signed RS256 (sub and preferred_username the user, the request's nonce), an access token and a
//   refresh token, and a refresh token for new tokens.
//   SAML2: saml2/sso takes an AuthnRequest (HTTP-Redirect binding) and answers a page that posts a
//   Response with the RelayState to the request's AssertionConsumerServiceURL; its assertion (NameID
//   the user, InResponseTo the request, audience the request's issuer) is signed RSA-SHA256.
// The signing key is made at start and its self-signed certificate written to the given file.
// Start: mono IdentityProvider.exe <url> <userName> <certificateFile>
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace IdentityProvider
{
    public sealed class IdentityProviderServer : IDisposable
    {
        static readonly XNamespace Saml = "urn:oasis:names:tc:SAML:2.0:assertion", Samlp = "urn:oasis:names:tc:SAML:2.0:protocol";
        readonly HttpListener listener = new HttpListener();
        readonly RSA key = new RSACryptoServiceProvider(2048);
        readonly string keyId = Guid.NewGuid().ToString("N");
        readonly ConcurrentDictionary<string, Grant> codes = new ConcurrentDictionary<string, Grant>(), refreshTokens = new ConcurrentDictionary<string, Grant>();

        class Grant
        {
            public string ClientId, RedirectUri, Nonce, UserName;
        }

        public IdentityProviderServer(string url, string userName, string certificateFile)
        {
            Url = url.EndsWith("/") ? url : url + "/";
            UserName = userName;
            var name = new X509Name("CN=PrilaNex stand-in identity provider");
            var keys = DotNetUtilities.GetRsaKeyPair(key);
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.One);
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(1));
            generator.SetPublicKey(keys.Public);
            File.WriteAllBytes(certificateFile, generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private)).GetEncoded());
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(ServeAsync);
        }

        public string Url { get; }

        /// <summary>The user each sign-in signs in.</summary>
        public string UserName { get; set; }

        string Issuer => Url.TrimEnd('/');

        static string NewId() => Guid.NewGuid().ToString("N");

        static string Time(DateTime t) => t.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

        async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        void Handle(HttpListenerContext context)
        {
            var query = context.Request.QueryString;
            try
            {
                switch (context.Request.Url.AbsolutePath.Substring(new Uri(Url).AbsolutePath.Length))
                {
                    case ".well-known/openid-configuration":
                        Write(context, 200, "application/json", JsonConvert.SerializeObject(new
                        {
                            issuer = Issuer, authorization_endpoint = Url + "oidc/authorize", token_endpoint = Url + "oidc/token", jwks_uri = Url + "oidc/keys",
                            response_types_supported = new[] { "code" }, id_token_signing_alg_values_supported = new[] { "RS256" },
                        }));
                        break;
                    case "oidc/keys":
                        var publicKey = key.ExportParameters(false);
                        Write(context, 200, "application/json", JsonConvert.SerializeObject(new { keys = new[] {
                            new { kty = "RSA", use = "sig", alg = "RS256", kid = keyId, n = Base64UrlEncoder.Encode(publicKey.Modulus), e = Base64UrlEncoder.Encode(publicKey.Exponent) } } }));
                        break;
                    case "oidc/authorize":
                        var redirectUri = query["redirect_uri"];
                        if (query["response_type"] != "code" || string.IsNullOrEmpty(redirectUri))
                        {
                            Write(context, 400, "text/plain", "response_type=code and redirect_uri are required");
                            break;
                        }
                        var code = NewId();
                        codes[code] = new Grant { ClientId = query["client_id"], RedirectUri = redirectUri, Nonce = query["nonce"], UserName = UserName };
                        context.Response.Redirect(redirectUri + (redirectUri.Contains("?") ? "&" : "?") + "code=" + code + "&state=" + Uri.EscapeDataString(query["state"] ?? ""));
                        context.Response.Close();
                        break;
                    case "oidc/token":
                        Token(context);
                        break;
                    case "saml2/sso":
                        SamlSignIn(context);
                        break;
                    default:
                        Write(context, 404, "text/plain", "Not found");
                        break;
                }
            }
            catch (Exception ex)
            {
                Write(context, 500, "text/plain", ex.Message);
            }
        }

        void Token(HttpListenerContext context)
        {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream))
                body = reader.ReadToEnd();
            var form = HttpUtility.ParseQueryString(body);
            Grant grant = null;
            if (form["grant_type"] == "authorization_code")
            {
                if (codes.TryRemove(form["code"] ?? "", out grant) && (grant.ClientId != form["client_id"] || grant.RedirectUri != form["redirect_uri"]))
                    grant = null;
            }
            else if (form["grant_type"] == "refresh_token" && refreshTokens.TryGetValue(form["refresh_token"] ?? "", out grant) && grant.ClientId != form["client_id"])
                grant = null;
            if (grant == null)
            {
                Write(context, 400, "application/json", JsonConvert.SerializeObject(new { error = "invalid_grant" }));
                return;
            }
            var refreshToken = form["refresh_token"] ?? NewId();
            refreshTokens[refreshToken] = grant;
            var now = DateTime.UtcNow;
            var idToken = new JwtSecurityToken(Issuer, grant.ClientId, new[]
            {
                new Claim("sub", grant.UserName), new Claim("preferred_username", grant.UserName), new Claim("nonce", grant.Nonce ?? ""),
                new Claim("iat", EpochTime.GetIntDate(now).ToString(CultureInfo.InvariantCulture), ClaimValueTypes.Integer64),
            }, now, now.AddHours(1), new SigningCredentials(new RsaSecurityKey(key) { KeyId = keyId }, SecurityAlgorithms.RsaSha256));
            Write(context, 200, "application/json", JsonConvert.SerializeObject(new
            {
                access_token = NewId(), token_type = "Bearer", expires_in = 3600, refresh_token = refreshToken, id_token = new JwtSecurityTokenHandler().WriteToken(idToken),
            }));
        }

        void SamlSignIn(HttpListenerContext context)
        {
            XElement request;
            using (var inflate = new DeflateStream(new MemoryStream(Convert.FromBase64String(context.Request.QueryString["SAMLRequest"] ?? "")), CompressionMode.Decompress))
                request = XElement.Load(inflate);
            var requestId = (string)request.Attribute("ID");
            var acs = (string)request.Attribute("AssertionConsumerServiceURL");
            var now = DateTime.UtcNow;
            var assertionId = "_" + NewId();
            var response = new XElement(Samlp + "Response", new XAttribute(XNamespace.Xmlns + "samlp", Samlp), new XAttribute(XNamespace.Xmlns + "saml", Saml),
                new XAttribute("ID", "_" + NewId()), new XAttribute("Version", "2.0"), new XAttribute("IssueInstant", Time(now)), new XAttribute("Destination", acs), new XAttribute("InResponseTo", requestId),
                new XElement(Saml + "Issuer", Url + "saml2"),
                new XElement(Samlp + "Status", new XElement(Samlp + "StatusCode", new XAttribute("Value", "urn:oasis:names:tc:SAML:2.0:status:Success"))),
                new XElement(Saml + "Assertion", new XAttribute("ID", assertionId), new XAttribute("Version", "2.0"), new XAttribute("IssueInstant", Time(now)),
                    new XElement(Saml + "Issuer", Url + "saml2"),
                    new XElement(Saml + "Subject", new XElement(Saml + "NameID", UserName),
                        new XElement(Saml + "SubjectConfirmation", new XAttribute("Method", "urn:oasis:names:tc:SAML:2.0:cm:bearer"),
                            new XElement(Saml + "SubjectConfirmationData", new XAttribute("InResponseTo", requestId), new XAttribute("NotOnOrAfter", Time(now.AddMinutes(5))), new XAttribute("Recipient", acs)))),
                    new XElement(Saml + "Conditions", new XAttribute("NotBefore", Time(now.AddMinutes(-1))), new XAttribute("NotOnOrAfter", Time(now.AddMinutes(5))),
                        new XElement(Saml + "AudienceRestriction", new XElement(Saml + "Audience", (string)request.Element(Saml + "Issuer")))),
                    new XElement(Saml + "AuthnStatement", new XAttribute("AuthnInstant", Time(now)), new XAttribute("SessionNotOnOrAfter", Time(now.AddHours(8))), new XAttribute("SessionIndex", assertionId),
                        new XElement(Saml + "AuthnContext", new XElement(Saml + "AuthnContextClassRef", "urn:oasis:names:tc:SAML:2.0:ac:classes:unspecified")))));
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(response.ToString(SaveOptions.DisableFormatting));
            var assertion = (XmlElement)doc.GetElementsByTagName("Assertion", Saml.NamespaceName)[0];
            var signed = new SignedXml(assertion) { SigningKey = key };
            signed.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
            signed.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
            var reference = new Reference("#" + assertionId) { DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256" };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            reference.AddTransform(new XmlDsigExcC14NTransform());
            signed.AddReference(reference);
            signed.ComputeSignature();
            // The signature follows the assertion's Issuer, where the SAML schema places it.
            assertion.InsertAfter(doc.ImportNode(signed.GetXml(), true), assertion.FirstChild);
            Write(context, 200, "text/html", $@"<!DOCTYPE html>
<html><body onload=""document.forms[0].submit()""><form method=""post"" action=""{WebUtility.HtmlEncode(acs)}"">
<input type=""hidden"" name=""SAMLResponse"" value=""{Convert.ToBase64String(Encoding.UTF8.GetBytes(doc.OuterXml))}"" />
<input type=""hidden"" name=""RelayState"" value=""{WebUtility.HtmlEncode(context.Request.QueryString["RelayState"] ?? "")}"" />
<noscript><button type=""submit"">Continue</button></noscript></form></body></html>");
        }

        static void Write(HttpListenerContext context, int status, string contentType, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType + "; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }

        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Start: IdentityProvider.exe <url> <userName> <certificateFile>");
                return 2;
            }
            using (var server = new IdentityProviderServer(args[0], args[1], args[2]))
            {
                Console.WriteLine($"Identity provider stand-in on {server.Url} signs in {server.UserName}; its certificate is {Path.GetFullPath(args[2])}. Ctrl+C stops.");
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            return 0;
        }
    }
}
