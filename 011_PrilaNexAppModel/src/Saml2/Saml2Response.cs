using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace PrilaNex.AppModel.Saml2
{
    /// <summary>
    /// A SAML2 Response a provider posted back (the SAMLResponse form field). Only its one
    /// assertion is read, and only once ValidateAsync found it signed with the provider's
    /// certificate, for this server's entity id and within its validity.
    /// </summary>
    public class Saml2Response : IAuthResponse
    {
        const string SamlNs = "urn:oasis:names:tc:SAML:2.0:assertion", SamlpNs = "urn:oasis:names:tc:SAML:2.0:protocol";
        readonly Saml2Info info;
        readonly XmlDocument doc;
        readonly XmlNamespaceManager ns;
        XmlElement assertion;

        public Saml2Response(Saml2Info info, string samlResponse)
        {
            this.info = info;
            try
            {
                var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
                document.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(samlResponse ?? "")));
                doc = document;
            }
            catch (Exception ex) when (ex is FormatException || ex is XmlException)
            {
            }
            ns = new XmlNamespaceManager(new NameTable());
            ns.AddNamespace("saml", SamlNs);
            ns.AddNamespace("samlp", SamlpNs);
            ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
        }

        /// <summary>A Response whose status is Success.</summary>
        public bool IsSuccessful()
        {
            return (doc?.SelectSingleNode("/samlp:Response/samlp:Status/samlp:StatusCode/@Value", ns)?.Value) == "urn:oasis:names:tc:SAML:2.0:status:Success";
        }

        /// <summary>
        /// Keeps the Response's one assertion when its enveloped signature (a single reference to the
        /// assertion's ID, which no other element bears) verifies with the provider's certificate, its
        /// audience is the entity id and now lies within its conditions. Otherwise nothing is kept and
        /// the reason is logged. The audience argument is not used: the entity id is.
        /// </summary>
        public Task ValidateAsync(string audience, LogExceptionDelegate log)
        {
            try
            {
                var assertions = doc.SelectNodes("/samlp:Response/saml:Assertion", ns);
                if (assertions.Count != 1)
                    throw new CryptographicException("The response holds " + assertions.Count + " assertions");
                var candidate = (XmlElement)assertions[0];
                var id = candidate.GetAttribute("ID");
                var signature = candidate.SelectSingleNode("ds:Signature", ns) as XmlElement ?? throw new CryptographicException("The assertion is not signed");
                var signed = new SignedXml(candidate);
                signed.LoadXml(signature);
                if (signed.SignedInfo.References.Count != 1 || ((Reference)signed.SignedInfo.References[0]).Uri != "#" + id || doc.SelectNodes("//*[@ID='" + id + "']").Count != 1)
                    throw new CryptographicException("The signature does not cover the assertion");
                if (!signed.CheckSignature(new X509Certificate2(info.Certificate), true))
                    throw new CryptographicException("The assertion's signature does not verify with " + info.Certificate);
                if (candidate.SelectSingleNode("saml:Conditions/saml:AudienceRestriction/saml:Audience", ns)?.InnerText != info.EntityId)
                    throw new CryptographicException("The assertion is not meant for " + info.EntityId);
                var now = DateTime.UtcNow;
                if (Time(candidate, "saml:Conditions/@NotBefore") > now.AddMinutes(5) || Time(candidate, "saml:Conditions/@NotOnOrAfter") <= now)
                    throw new CryptographicException("The assertion is not valid now");
                assertion = candidate;
            }
            catch (Exception ex)
            {
                log?.Invoke(LogSeverity.Warning, ex, "The SAML2 response from " + info.SsoEndpoint + " is not valid");
            }
            return Task.CompletedTask;
        }

        DateTime? Time(XmlElement element, string xpath)
        {
            var value = element.SelectSingleNode(xpath, ns)?.Value;
            return value == null ? (DateTime?)null : XmlConvert.ToDateTime(value, XmlDateTimeSerializationMode.Utc);
        }

        /// <summary>The end of the provider's session (SessionNotOnOrAfter), else of the assertion, else now.</summary>
        public DateTime GetExpiryUtc()
        {
            return (assertion == null ? null : Time(assertion, "saml:AuthnStatement/@SessionNotOnOrAfter") ?? Time(assertion, "saml:Conditions/@NotOnOrAfter")) ?? DateTime.UtcNow;
        }

        /// <summary>The subject's NameID; needs ValidateAsync to have kept the assertion.</summary>
        public string GetUserName()
        {
            return assertion.SelectSingleNode("saml:Subject/saml:NameID", ns)?.InnerText ?? "";
        }

        /// <summary>The id of the AuthnRequest the assertion answers, or null.</summary>
        public string GetInResponseTo()
        {
            return assertion?.SelectSingleNode("saml:Subject/saml:SubjectConfirmation/saml:SubjectConfirmationData/@InResponseTo", ns)?.Value;
        }

        /// <summary>SAML2 gives no access token.</summary>
        public string GetAccessToken()
        {
            return null;
        }

        /// <summary>SAML2 gives no refresh token: its session cannot be renewed.</summary>
        public string GetRefreshToken()
        {
            return null;
        }
    }
}
