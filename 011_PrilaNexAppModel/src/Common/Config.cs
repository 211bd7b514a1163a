using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using PrilaNex.Utils;

namespace PrilaNex.AppModel
{
    /// <summary>
    /// Reads the product's settings files: each is an appSettings-style file, a root element with
    /// &lt;add key="..." value="..."/&gt; entries (connectionStrings: name, providerName,
    /// connectionString), that a configuration names by configSource.
    /// </summary>
    public static class ConfigParsingHelpers
    {
        /// <summary>The key/value entries of the file, in file order; none when the file is missing.</summary>
        public static List<KeyValuePair<string, string>> ReadConfigFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return new List<KeyValuePair<string, string>>();
            return XDocument.Load(path).Root.Elements("add")
                .Select(e => new KeyValuePair<string, string>((string)e.Attribute("key"), (string)e.Attribute("value") ?? ""))
                .Where(p => !string.IsNullOrEmpty(p.Key))
                .ToList();
        }

        /// <summary>The named database connections of a connectionStrings file.</summary>
        public static List<KeyValuePair<string, DbConnectionConfig>> ReadDbConfigFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return new List<KeyValuePair<string, DbConnectionConfig>>();
            return XDocument.Load(path).Root.Elements("add")
                .Where(e => !string.IsNullOrEmpty((string)e.Attribute("name")))
                .Select(e => new KeyValuePair<string, DbConnectionConfig>((string)e.Attribute("name"),
                    new DbConnectionConfig((string)e.Attribute("providerName"), (string)e.Attribute("connectionString"))))
                .ToList();
        }

        /// <summary>The full path of the file a section of the configuration is read from (its configSource).</summary>
        public static string GetConfigPath(this Configuration configuration, string sectionName)
        {
            var source = configuration.GetSection(sectionName)?.SectionInformation.ConfigSource;
            if (string.IsNullOrEmpty(source))
                return null;
            if (Path.IsPathRooted(source))
                return source;
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(configuration.FilePath), source));
        }

        /// <summary>A number of seconds as a time span; empty gives null, and so does text that is no number (noted in errors).</summary>
        public static TimeSpan? ParseTimeSpan(string value, string name, StringBuilder errors)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) && seconds >= 0)
                return TimeSpan.FromSeconds(seconds);
            errors.AppendLine($"{name} must be a number of seconds, not '{value}'");
            return null;
        }

        /// <summary>Each entry of the file parsed; an entry that does not parse is logged and left out.</summary>
        internal static Dictionary<string, T> ParseSettings<T>(string path, Func<string, string, T> parse, Action<string> log)
        {
            var result = new Dictionary<string, T>(StringComparer.InvariantCultureIgnoreCase);
            var dir = string.IsNullOrEmpty(path) ? null : Path.GetDirectoryName(Path.GetFullPath(path));
            foreach (var kv in ReadConfigFile(path))
            {
                try
                {
                    result[kv.Key] = parse(kv.Value, dir);
                    if (result[kv.Key] is IConfigSetting setting && !string.IsNullOrEmpty(setting.ErrorsEncounteredInParsing))
                        log?.Invoke($"The entry {kv.Key} of {path} is not valid: {setting.ErrorsEncounteredInParsing}");
                }
                catch (Exception ex)
                {
                    log?.Invoke($"The entry {kv.Key} of {path} is not valid: {ex.Message}");
                }
            }
            return result;
        }

        internal static string ResolvePath(string dir, string path)
            => string.IsNullOrEmpty(path) || string.IsNullOrEmpty(dir) || Path.IsPathRooted(path) ? path : Path.GetFullPath(Path.Combine(dir, path));
    }

    /// <summary>
    /// A settings entry written as "Name=value;Name2=value2" (connection string syntax): each
    /// public property is read from and written under its own name. Passwords, secrets, keys and
    /// tokens are masked when shown.
    /// </summary>
    public abstract class ConfigValueSettings : IConfigSetting
    {
        string errors;

        /// <summary>Empty when the entry parsed; else each value that did not parse, with why.</summary>
        public string ErrorsEncounteredInParsing => errors ?? "";

        protected void Load(string value)
        {
            var found = new StringBuilder();
            var builder = new DbConnectionStringBuilder();
            try
            {
                builder.ConnectionString = value ?? "";
            }
            catch (ArgumentException ex)
            {
                found.AppendLine(ex.Message);
            }
            foreach (var p in Properties(GetType()))
            {
                if (!builder.TryGetValue(p.Name, out var entry) || entry == null || (entry as string) == "")
                    continue;
                try
                {
                    p.SetValue(this, Convert((string)entry, p.PropertyType, p.Name));
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException || ex is NotSupportedException)
                {
                    found.AppendLine(p.Name + ": " + ex.Message);
                }
            }
            errors = found.ToString().Trim();
        }

        public string ToString(bool maskSecrets)
        {
            var builder = new DbConnectionStringBuilder();
            foreach (var p in Properties(GetType()))
            {
                var value = p.GetValue(this);
                if (value == null)
                    continue;
                string text = value is byte[] bytes ? bytes.ToHexString()
                    : value is TimeSpan ts ? ts.TotalSeconds.ToString(CultureInfo.InvariantCulture)
                    : value is bool b ? (b ? "true" : "false")
                    : System.Convert.ToString(value, CultureInfo.InvariantCulture);
                builder[p.Name] = maskSecrets && IsSecret(p.Name) && text.Length > 0 ? "********" : text;
            }
            return builder.ConnectionString;
        }

        public override string ToString() => ToString(false);

        static IEnumerable<PropertyInfo> Properties(Type t)
            => t.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0);

        static bool IsSecret(string name)
            => name.Contains("Password") || name.Contains("Passphrase") || name.EndsWith("Secret") || name.EndsWith("Key") || name.EndsWith("Token");

        static object Convert(string text, Type type, string name)
        {
            var t = Nullable.GetUnderlyingType(type) ?? type;
            if (t == typeof(string)) return text;
            if (t == typeof(bool)) return bool.Parse(text);
            if (t == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (t == typeof(byte[])) return Utilities.ParseHexString(text.Replace(":", "").Replace(" ", "").ToUpperInvariant());
            if (t == typeof(TimeSpan))
            {
                var errors = new StringBuilder();
                return ConfigParsingHelpers.ParseTimeSpan(text, name, errors) ?? throw new FormatException(errors.ToString().Trim());
            }
            if (t.IsEnum) return Enum.Parse(t, text, true);
            throw new NotSupportedException(name);
        }
    }

    public class FtpConnectionInfo : ConfigValueSettings
    {
        /// <summary>"ftp" or "sftp".</summary>
        public string Protocol { get; set; }
        public string Host { get; set; }
        public string Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>SFTP key file; a relative path is taken from the settings file's folder.</summary>
        public string PrivateKeyPath { get; set; }
        public string PrivateKeyPassphrase { get; set; }
        /// <summary>The server's host key (SFTP) or certificate hash (FTPS) that is trusted.</summary>
        public byte[] Fingerprint { get; set; }
        /// <summary>A FluentFTP FtpEncryptionMode name: None, Implicit, Explicit, Auto.</summary>
        public string Ssl { get; set; }
        public bool? UseProxy { get; set; }
        public string ProxyType { get; set; }
        public string ProxyHost { get; set; }
        public string ProxyPort { get; set; }
        public string ProxyUsername { get; set; }
        public string ProxyPassword { get; set; }

        public static FtpConnectionInfo Parse(string value, string dir)
        {
            var info = new FtpConnectionInfo();
            info.Load(value);
            info.PrivateKeyPath = ConfigParsingHelpers.ResolvePath(dir, info.PrivateKeyPath);
            return info;
        }

        public static Dictionary<string, FtpConnectionInfo> ParseSettings(string path, Action<string> log = null)
            => ConfigParsingHelpers.ParseSettings(path, Parse, log);
    }

    public class AmazonS3BucketInfo : ConfigValueSettings
    {
        public string BucketName { get; set; }
        /// <summary>Folder inside the bucket that all keys are under.</summary>
        public string Prefix { get; set; }
        public string Region { get; set; }
        public string ServiceURL { get; set; }
        /// <summary>Empty: the SDK's default credentials (instance role, profile).</summary>
        public string AccessKeyId { get; set; }
        public string SecretAccessKey { get; set; }
        /// <summary>Local folder that keeps copies of read blobs; relative to the settings file's folder.</summary>
        public string CacheFolder { get; set; }

        public static AmazonS3BucketInfo Parse(string value, string dir)
        {
            var info = new AmazonS3BucketInfo();
            info.Load(value);
            info.CacheFolder = ConfigParsingHelpers.ResolvePath(dir, info.CacheFolder);
            return info;
        }

        public static Dictionary<string, AmazonS3BucketInfo> ParseSettings(string path, Action<string> log = null)
            => ConfigParsingHelpers.ParseSettings(path, Parse, log);
    }

    public class AzureBlobStorageInfo : ConfigValueSettings
    {
        public string BlobContainerUri { get; set; }
        /// <summary>"StorageKey", "SAS", or empty for access without credentials.</summary>
        public string AuthType { get; set; }
        public string AccountName { get; set; }
        public string AccountKey { get; set; }
        public string BlobSasToken { get; set; }
        /// <summary>Folder inside the container that all keys are under.</summary>
        public string Prefix { get; set; }
        /// <summary>Local folder that keeps copies of read blobs; relative to the settings file's folder.</summary>
        public string CacheFolder { get; set; }

        public static AzureBlobStorageInfo Parse(string value, string dir)
        {
            var info = new AzureBlobStorageInfo();
            info.Load(value);
            info.CacheFolder = ConfigParsingHelpers.ResolvePath(dir, info.CacheFolder);
            return info;
        }

        public static Dictionary<string, AzureBlobStorageInfo> ParseSettings(string path, Action<string> log = null)
            => ConfigParsingHelpers.ParseSettings(path, Parse, log);
    }

    /// <summary>A mailbox the runner watches: EWS, EWS with OAuth (EWSOAuth) or IMAP.</summary>
    public class EmailConnectionInfo : ConfigValueSettings
    {
        public string Type { get; set; }
        public string Url { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
        /// <summary>How often the mailbox is polled; written as seconds.</summary>
        public TimeSpan? Interval { get; set; }
        public string Version { get; set; }
        public bool? EnableScpLookup { get; set; }
        public string ClientId { get; set; }
        public string TenantId { get; set; }
        public string ClientSecret { get; set; }
        public string WebProxyAddress { get; set; }
        public string WebProxyCredentialsUserName { get; set; }
        public string WebProxyCredentialsPassword { get; set; }
        public string WebProxyCredentialsDomain { get; set; }

        public static EmailConnectionInfo Parse(string value)
        {
            var info = new EmailConnectionInfo();
            info.Load(value);
            return info;
        }

        public static Dictionary<string, EmailConnectionInfo> ParseSettings(string path, Action<string> log = null)
            => ConfigParsingHelpers.ParseSettings(path, (v, dir) => Parse(v), log);
    }

    public class SmtpConfig : ConfigValueSettings
    {
        public string From { get; set; }
        public System.Net.Mail.SmtpDeliveryMethod DeliveryMethod { get; set; }
        public string PickupDirectory { get; set; }
        public string Host { get; set; }
        public int? Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public MailSecureSocketOptions SslOptions { get; set; }
        /// <summary>At most this many emails are sent within QuotaWindowInSeconds.</summary>
        public int? SendingQuota { get; set; }
        public int? QuotaWindowInSeconds { get; set; }

        public static SmtpConfig Parse(string value)
        {
            var config = new SmtpConfig();
            config.Load(value);
            return config;
        }

        /// <summary>The entries of smtp.config by key; none when the file is missing.</summary>
        public static Dictionary<string, SmtpConfig> ParseSettings(string path, Action<string> log = null)
            => ConfigParsingHelpers.ParseSettings(path, (v, dir) => Parse(v), log);
    }
}
