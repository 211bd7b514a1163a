/*
 * Turns SMTP configuration into connected MailKit clients. SendEmailConfig loads keyed SmtpConfig
 * entries from smtp.config and falls back to System.Net mailSettings sections only when that file
 * yields none; those sections are validated and converted at lookup. CreateSmtpClientAsync takes
 * one SmtpConfig and either returns a pickup directory or connects, authenticates and returns a
 * DSNSmtpClient. It retries only failures that happen before the connection completes. Certificate
 * checks use the host list that ReadTrustedHosts reads.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Configuration;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using PrilaNex.net;

namespace PrilaNex.AppModel
{
    public static class ConfigHelpers
    {
        public static (SmtpConfig ConfigEntry, HashSet<string> TrustedHosts) ReadSmtpConfig(System.Configuration.Configuration configuration, string key)
        {
            // smtp.config and IgnoreCertificateErrors.txt are looked for beside the file that
            // defines connectionStrings.
            var configDir = Path.GetDirectoryName(configuration.GetSection("connectionStrings").ElementInformation.Source);
            var trustedHosts = ReadTrustedHosts(configDir);
            var config = new SendEmailConfig(Path.Combine(configDir, "smtp.config"), trustedHosts, configuration);
            // A null log means lookup problems go unreported.
            return (config.GetSmtpConfig(key, null), trustedHosts);
        }

        public static HashSet<string> ReadTrustedHosts(string configDir)
        {
            HashSet<string> trustedHosts = null;
            try
            {
                var ignorePath = Path.Combine(configDir, "IgnoreCertificateErrors.txt");
                if (File.Exists(ignorePath))
                {
                    // One host per line, compared case-insensitively. Any error reading the file
                    // is swallowed and gives an empty set, the same as a missing file.
                    trustedHosts = new HashSet<string>(File.ReadAllLines(ignorePath), StringComparer.InvariantCultureIgnoreCase);
                }
            }
            catch
            {
            }

            if (trustedHosts == null)
            {
                trustedHosts = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            }

            return trustedHosts;
        }

        public static SmtpConfig ToSmtpConfig(this SmtpSection smtpSection)
        {
            var networkElement = smtpSection.Network;
            // EnableSsl true maps to StartTls and anything else, including a missing network
            // element, to None. A missing network element also leaves host, port and credentials
            // null.
            return new SmtpConfig
            {
                From = smtpSection.From,
                DeliveryMethod = smtpSection.DeliveryMethod,
                PickupDirectory = smtpSection.SpecifiedPickupDirectory.PickupDirectoryLocation,
                Host = networkElement?.Host,
                Port = networkElement?.Port,
                Username = networkElement?.UserName,
                Password = networkElement?.Password,
                SslOptions = networkElement?.EnableSsl == true ? MailSecureSocketOptions.StartTls : MailSecureSocketOptions.None,
            };
        }

        static readonly LogExceptionDelegate DefaultLog = (s, e, m) => Logger.LogException(s, e, m);

        public static async Task<(DSNSmtpClient Client, MailboxAddress From, string PickupDirectory)> CreateSmtpClientAsync(
            string key, HashSet<string> trustedHosts, SmtpConfig smtpConfig, LogExceptionDelegate log = null)
        {
            if (log == null) log = DefaultLog;
            var pickupDir = string.Empty;
            // A null config returns all nulls, which EmailSender treats as a failed creation.
            if (smtpConfig == null)
            {
                return (null, null, null);
            }

            if (smtpConfig.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
            {
                pickupDir = smtpConfig.PickupDirectory;
                // The placeholder is replaced by BaseDirectory\Temp\emails, which is created if
                // absent.
                if (pickupDir == "{devDirectory}")
                {
                    var defaultPickupDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp", "emails");
                    Directory.CreateDirectory(defaultPickupDir);
                    pickupDir = defaultPickupDir;
                }
                return (null, null, pickupDir);
            }

            // This is parsed outside the retry loop, so an invalid From address throws to the
            // caller instead of being retried.
            var from = MailboxAddress.Parse(smtpConfig.From);

            int max = 3;
            // i advances only in the catch. With max 3, failures at i=1 and i=2 log warnings; the
            // third failure makes i 4, logs an error and leaves the loop.
            for (int i = 1; i <= max; )
            {
                // A new status per attempt keeps flags from an earlier attempt from carrying over.
                var status = new SmtpCreationStatus();
                try
                {
                    var client = await CreateClientActualAsync(smtpConfig, status, trustedHosts, log);
                    return (client, from, null);
                }
                catch (Exception ex)
                {
                    var configKey = string.IsNullOrEmpty(key) ? "default" : key;
                    // A certificate rejection, or a failure after the connect completed, returns
                    // at once; only failures before the connect completes are retried.
                    if (status.CertValidationFailed)
                    {
                        log(LogSeverity.error, ex, $"Certificate validation failed for SMTP with config key {configKey}");
                        return (null, from, null);
                    }
                    if (status.ConnectSucceeded)
                    {
                        log(LogSeverity.error, ex, $"Authentication failed for SMTP with config key {configKey}");
                        return (null, from, null);
                    }
                    
                    var wasLastAttempt = ++i > max;
                    log(wasLastAttempt ? LogSeverity.error : LogSeverity.warning, ex, $"Failed to establish SMTP connection with config key {configKey}" + (wasLastAttempt ? "" : ". The operation will be retried"));
                }
            }
            
            return (null, from, null);
        }

        class SmtpCreationStatus
        {
            public bool CertValidationFailed;
            public bool ConnectSucceeded;
        }

        private static async Task<DSNSmtpClient> CreateClientActualAsync(SmtpConfig smtpConfig,
            SmtpCreationStatus status, HashSet<string> trustedHosts, LogExceptionDelegate log)
        {
            var client = new DSNSmtpClient();
            // The process-wide protocol setting is cast by numeric value when it is not the
            // default zero; otherwise SslProtocols is left unchanged.
            if (ServicePointManager.SecurityProtocol != default(SecurityProtocolType))
            {
                client.SslProtocols = (SslProtocols)ServicePointManager.SecurityProtocol;
            }
            var defaultCallback = SslUtil.MakeCertificateValidationCallback(smtpConfig.Host, trustedHosts, Logger.LogException);
            // Wraps the shared validation callback so that a rejection is recorded in status,
            // which the caller reads after the exception.
            client.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
            {
                if (!defaultCallback(sender, certificate, chain, sslPolicyErrors))
                {
                    status.CertValidationFailed = true;
                    return false;
                }
                return true;
            };

            // This is cleared only just before returning, so the finally block disposes the client
            // on every exception path.
            var dispose = true;
            try
            {
                // SslOptions is mapped to SecureSocketOptions by member name, so both enums must
                // share names or Enum.Parse throws. A null Port is passed as 0.
                await client.ConnectAsync(smtpConfig.Host, smtpConfig.Port.GetValueOrDefault(), (SecureSocketOptions)Enum.Parse(typeof(SecureSocketOptions), smtpConfig.SslOptions.ToString()));
                // Anything thrown after this point, including during Authenticate, is logged by
                // the caller as an authentication failure.
                status.ConnectSucceeded = true;

                if (!string.IsNullOrEmpty(smtpConfig.Username))
                {
                    // Removing XOAUTH2 keeps Authenticate from picking that mechanism for a user
                    // name and password. Authentication is skipped when the server advertises no
                    // AUTH capability.
                    client.AuthenticationMechanisms.Remove("XOAUTH2");
                    if ((client.Capabilities & SmtpCapabilities.Authentication) > 0)
                    {
                        client.Authenticate(new NetworkCredential(smtpConfig.Username, smtpConfig.Password));
                    }
                }

                dispose = false;
                return client;
            }
            finally
            {
                if (dispose)
                {
                    client.Dispose();
                }
            }
        }
    }

    public class SendEmailConfig
    {
        private Dictionary<string, SmtpSection> smtpSections;
        private Dictionary<string, SmtpConfig> smtpConfigs;

        public readonly HashSet<string> TrustedHosts;

        public SendEmailConfig(string smtpFilePath, HashSet<string> trustedHosts, System.Configuration.Configuration configuration)
        {
            TrustedHosts = trustedHosts;
            smtpConfigs = SmtpConfig.ParseSettings(smtpFilePath, s => Logger.LogMessage(LogSeverity.error, s));
            // The mailSettings fallback is read only when smtp.config gives no entries; otherwise
            // smtpSections stays empty and lookups go to smtpConfigs.
            if (smtpConfigs.Count == 0)
            {
                smtpSections = new Dictionary<string, SmtpSection>();
                var noKeySmtpConfigSection = configuration.GetSection("system.net/mailSettings/smtp") as SmtpSection;
                if (noKeySmtpConfigSection.ElementInformation.IsPresent)
                {
                    smtpSections["default"] = noKeySmtpConfigSection;
                }

                var mailSettingsGroup = configuration.GetSectionGroup("mailSettings");
                if (mailSettingsGroup != null)
                {
                    foreach (var key in mailSettingsGroup.Sections.Keys)
                    {
                        // Each section in the group is keyed by its name. A section that is not an
                        // SmtpSection is stored as null, and GetSmtpSection later reports it as
                        // not found.
                        smtpSections[(string) key] = mailSettingsGroup.Sections[(string) key] as SmtpSection;
                    }
                }
            }
            else
            {
                smtpSections = new Dictionary<string, SmtpSection>();
            }
        }

        internal bool FromOldFormat => smtpSections.Count > 0;

        private SmtpSection GetSmtpSection(string key, LogExceptionDelegate log)
        {
            smtpSections.TryGetValue(key, out var section);
            if (section == null)
            {
                log?.Invoke(LogSeverity.error, null, $"Could not find config element {key} under mailSettings");
                return null;
            }

            // Pickup-directory sections skip the sender and network checks; every other section
            // needs a parseable From and a network element.
            if (section.DeliveryMethod != SmtpDeliveryMethod.SpecifiedPickupDirectory)
            {
                if (string.IsNullOrEmpty(section.From))
                {
                    log?.Invoke(LogSeverity.error, null, $"config element {key} should have a from address specified");
                    return null;
                }

                if (section.Network == null)
                {
                    log?.Invoke(LogSeverity.error, null, $"network element must be specified under {key} smtp config");
                    return null;
                }

                try
                {
                    MailboxAddress.Parse(section.From);
                }
                catch (Exception ex)
                {
                    log?.Invoke(LogSeverity.error, ex, $"Invalid from address in SMTP config element {key}");
                    return null;
                }
            }

            return section;
        }

        public SmtpConfig GetSmtpConfig(string key, LogExceptionDelegate log)
        {
            key = ConfigKey(key);
            // When old-format sections were loaded, they are validated and converted on every
            // lookup. An unknown key yields null in either branch.
            if (smtpSections.Count > 0)
            {
                return GetSmtpSection(key, log)?.ToSmtpConfig();
            }

            if (smtpConfigs.TryGetValue(key, out var smtpConfig))
            {
                return smtpConfig;
            }

            return null;
        }

        /// <summary>
        /// Null or empty keys become "default", the key under which the un-keyed system.net smtp
        /// section is stored.
        /// </summary>
        public static string ConfigKey(string key) => string.IsNullOrEmpty(key) ? "default" : key;
    }

    /// <summary>
    /// SmtpClient that requests failure delivery status notifications and uses the message id as the envelope id.
    /// </summary>
    public class DSNSmtpClient : MailKit.Net.Smtp.SmtpClient
    {
        /// <summary>
        /// The message and mailbox are ignored, so every recipient of every message gets the same
        /// failure-only notification request.
        /// </summary>
        protected override DeliveryStatusNotification? GetDeliveryStatusNotifications(MimeMessage message, MailboxAddress mailbox)
        {
            return DeliveryStatusNotification.Failure;
        }

        protected override string GetEnvelopeId(MimeMessage message)
        {
            return message.MessageId;
        }
    }
}
