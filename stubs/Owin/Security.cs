// Stand-in for Microsoft.Owin.Security: AuthenticationTicket, AuthenticationProperties,
// ISecureDataFormat with its ticket format, data protection (IDataProtectionProvider,
// DpapiDataProtectionProvider) and the IAppBuilder helpers for them.
// Data protection: AES-256-CBC with an HMAC-SHA256 tag, under keys derived from a random secret
// kept in this user's local application data folder (so, like DPAPI, protected data can be read
// back only on this machine and account).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.DataProtection;

namespace Microsoft.Owin.Security.DataProtection
{
    public interface IDataProtector
    {
        byte[] Protect(byte[] userData);
        byte[] Unprotect(byte[] protectedData);
    }

    public interface IDataProtectionProvider
    {
        IDataProtector Create(params string[] purposes);
    }

    public class DpapiDataProtectionProvider : IDataProtectionProvider
    {
        static readonly object keyLock = new object();
        static byte[] secret;
        readonly string appName;

        public DpapiDataProtectionProvider(string appName)
        {
            this.appName = appName ?? "";
        }

        public IDataProtector Create(params string[] purposes)
        {
            using (var h = new HMACSHA256(GetSecret()))
            {
                var material = h.ComputeHash(Encoding.UTF8.GetBytes(appName + "\0" + string.Join("\0", purposes ?? new string[0])));
                return new AesHmacDataProtector(material);
            }
        }

        static byte[] GetSecret()
        {
            lock (keyLock)
            {
                if (secret != null)
                    return secret;
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "OwinDataProtection");
                var file = Path.Combine(dir, "secret.key");
                if (File.Exists(file))
                    secret = File.ReadAllBytes(file);
                if (secret == null || secret.Length != 32)
                {
                    secret = new byte[32];
                    using (var rng = RandomNumberGenerator.Create())
                        rng.GetBytes(secret);
                    Directory.CreateDirectory(dir);
                    File.WriteAllBytes(file, secret);
                }
                return secret;
            }
        }
    }

    class AesHmacDataProtector : IDataProtector
    {
        readonly byte[] encKey, macKey;

        public AesHmacDataProtector(byte[] material)
        {
            using (var h = new HMACSHA256(material))
            {
                encKey = h.ComputeHash(new byte[] { 1 });
                macKey = h.ComputeHash(new byte[] { 2 });
            }
        }

        public byte[] Protect(byte[] userData)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = encKey;
                aes.GenerateIV();
                byte[] cipher;
                using (var enc = aes.CreateEncryptor())
                    cipher = enc.TransformFinalBlock(userData, 0, userData.Length);
                var body = aes.IV.Concat(cipher).ToArray();
                using (var h = new HMACSHA256(macKey))
                    return body.Concat(h.ComputeHash(body)).ToArray();
            }
        }

        public byte[] Unprotect(byte[] protectedData)
        {
            if (protectedData == null || protectedData.Length < 16 + 16 + 32)
                throw new CryptographicException("The data is not protected data.");
            var bodyLength = protectedData.Length - 32;
            byte[] mac;
            using (var h = new HMACSHA256(macKey))
                mac = h.ComputeHash(protectedData, 0, bodyLength);
            int diff = 0;
            for (int i = 0; i < 32; i++)
                diff |= mac[i] ^ protectedData[bodyLength + i];
            if (diff != 0)
                throw new CryptographicException("The protected data was altered or protected under another key.");
            using (var aes = Aes.Create())
            {
                aes.Key = encKey;
                aes.IV = protectedData.Take(16).ToArray();
                using (var dec = aes.CreateDecryptor())
                    return dec.TransformFinalBlock(protectedData, 16, bodyLength - 16);
            }
        }
    }
}

namespace Microsoft.Owin.Security
{
    public class AuthenticationProperties
    {
        const string IssuedKey = ".issued", ExpiresKey = ".expires";

        public AuthenticationProperties() : this(null) { }

        public AuthenticationProperties(IDictionary<string, string> dictionary)
        {
            Dictionary = dictionary ?? new Dictionary<string, string>(StringComparer.Ordinal);
        }

        public IDictionary<string, string> Dictionary { get; }

        public DateTimeOffset? IssuedUtc
        {
            get => GetDate(IssuedKey);
            set => SetDate(IssuedKey, value);
        }

        public DateTimeOffset? ExpiresUtc
        {
            get => GetDate(ExpiresKey);
            set => SetDate(ExpiresKey, value);
        }

        DateTimeOffset? GetDate(string key)
        {
            return Dictionary.TryGetValue(key, out var s) && DateTimeOffset.TryParseExact(s, "r", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d)
                ? d : (DateTimeOffset?)null;
        }

        void SetDate(string key, DateTimeOffset? value)
        {
            if (value.HasValue)
                Dictionary[key] = value.Value.ToString("r", CultureInfo.InvariantCulture);
            else
                Dictionary.Remove(key);
        }
    }

    public class AuthenticationTicket
    {
        public AuthenticationTicket(ClaimsIdentity identity, AuthenticationProperties properties)
        {
            Identity = identity;
            Properties = properties ?? new AuthenticationProperties();
        }

        public ClaimsIdentity Identity { get; }
        public AuthenticationProperties Properties { get; }
    }

    public interface ISecureDataFormat<TData>
    {
        string Protect(TData data);
        TData Unprotect(string protectedText);
    }

    /// <summary>A ticket written as bytes, protected, then base64url-encoded.</summary>
    public class TicketDataFormat : ISecureDataFormat<AuthenticationTicket>
    {
        const int FormatVersion = 1;
        readonly IDataProtector protector;

        public TicketDataFormat(IDataProtector protector)
        {
            this.protector = protector;
        }

        public string Protect(AuthenticationTicket data)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms, Encoding.UTF8, true))
            {
                w.Write(FormatVersion);
                var id = data.Identity;
                w.Write(id.AuthenticationType ?? "");
                w.Write(id.NameClaimType ?? "");
                w.Write(id.RoleClaimType ?? "");
                var claims = id.Claims.ToList();
                w.Write(claims.Count);
                foreach (var c in claims)
                {
                    w.Write(c.Type);
                    w.Write(c.Value);
                    w.Write(c.ValueType ?? "");
                    w.Write(c.Issuer ?? "");
                }
                w.Write(data.Properties.Dictionary.Count);
                foreach (var p in data.Properties.Dictionary)
                {
                    w.Write(p.Key);
                    w.Write(p.Value ?? "");
                }
            }
            return Base64UrlEncode(protector.Protect(ms.ToArray()));
        }

        /// <summary>Null when the text is not a ticket protected by this format's protector.</summary>
        public AuthenticationTicket Unprotect(string protectedText)
        {
            try
            {
                var bytes = protector.Unprotect(Base64UrlDecode(protectedText));
                using (var r = new BinaryReader(new MemoryStream(bytes), Encoding.UTF8))
                {
                    if (r.ReadInt32() != FormatVersion)
                        return null;
                    var authType = r.ReadString();
                    var nameType = r.ReadString();
                    var roleType = r.ReadString();
                    var claims = new List<Claim>();
                    for (int n = r.ReadInt32(); n > 0; n--)
                    {
                        var type = r.ReadString();
                        var value = r.ReadString();
                        var valueType = r.ReadString();
                        var issuer = r.ReadString();
                        claims.Add(new Claim(type, value, valueType, string.IsNullOrEmpty(issuer) ? null : issuer));
                    }
                    var props = new Dictionary<string, string>(StringComparer.Ordinal);
                    for (int n = r.ReadInt32(); n > 0; n--)
                        props[r.ReadString()] = r.ReadString();
                    var identity = new ClaimsIdentity(claims, authType, nameType, roleType);
                    return new AuthenticationTicket(identity, new AuthenticationProperties(props));
                }
            }
            catch (Exception e) when (e is CryptographicException || e is FormatException || e is IOException || e is ArgumentException)
            {
                return null;
            }
        }

        static string Base64UrlEncode(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        static byte[] Base64UrlDecode(string text)
        {
            var s = (text ?? "").Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
        }
    }
}

namespace Owin
{
    public static class SecurityAppBuilderExtensions
    {
        const string DataProtectionProviderKey = "security.DataProtectionProvider";
        const string DefaultSignInKey = "Microsoft.Owin.Security.Constants.DefaultSignInAsAuthenticationType";

        /// <summary>The provider the host gave, or null.</summary>
        public static IDataProtectionProvider GetDataProtectionProvider(this IAppBuilder app)
        {
            return app.Properties.TryGetValue(DataProtectionProviderKey, out var p) ? p as IDataProtectionProvider : null;
        }

        /// <summary>A protector from the host's provider, or else from the DPAPI-like one named after the application.</summary>
        public static IDataProtector CreateDataProtector(this IAppBuilder app, params string[] purposes)
        {
            var provider = app.GetDataProtectionProvider()
                ?? new DpapiDataProtectionProvider(app.Properties.TryGetValue("host.AppName", out var n) ? n as string : null);
            return provider.Create(purposes);
        }

        public static void SetDefaultSignInAsAuthenticationType(this IAppBuilder app, string authenticationType)
        {
            app.Properties[DefaultSignInKey] = authenticationType;
        }
    }
}
