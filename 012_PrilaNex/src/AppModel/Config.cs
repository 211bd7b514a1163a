/*
 * Sends email through a MailKit SMTP connection, or writes it as .eml files to a pickup directory.
 * SendEmailConfig reads settings from smtp.config if it has entries, otherwise from mailSettings
 * sections, and yields an SmtpConfig per key. ConfigHelpers turns that into a connected,
 * authenticated DSNSmtpClient in up to three attempts, or into a pickup directory. EmailSender
 * creates the client on first send, retries once on a broken connection, and maps failures to
 * SendEmailResult values. Senders can be parked in a MemoryCache, where an in-use flag keeps
 * expiry from closing one a caller has taken back.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Net;
using System.Net.Configuration;
using System.Configuration;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Mail;
using System.Runtime.Caching;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using PrilaNex.Utils;
using SmtpClient = MailKit.Net.Smtp.SmtpClient;
using SmtpStatusCode = MailKit.Net.Smtp.SmtpStatusCode;


namespace PrilaNex.AppModel
{
  /// <summary>
  /// Only the cache hand-off fields are guarded by a lock; client creation and sending take no
  /// lock.
  /// </summary>
  internal class EmailSender
  {
    private SendEmailConfig sendEmailConfig;
    public readonly string Key;
    public readonly SmtpConfig SmtpConfig;

    private MailboxAddress from;
    private DSNSmtpClient client;
    /// <summary>
    /// Set when creation yields neither a client nor a pickup directory; GetClientAsync then stops
    /// re-creating until CloseAsync clears it.
    /// </summary>
    private bool FailedToCreateClient;
    /// <summary>
    /// Non-empty when the config uses a pickup directory; client then stays null and mail is
    /// written as files.
    /// </summary>
    private string pickupDir;

    // Used for cache expiration rules
    private readonly object inUseLock = new object();
    /// <summary>
    /// True while a sender taken from the cache by GetCached is being used, so cache expiry leaves
    /// it open.
    /// </summary>
    private bool inUse;
    /// <summary>
    /// Set when expiry closes the sender, after which GetCached no longer hands it out.
    /// </summary>
    private bool disposed;

    public EmailSender(string key, SendEmailConfig sendEmailConfig, SmtpConfig smtpConfig = null)
    {
      this.sendEmailConfig = sendEmailConfig;
      Key = key;
      // An explicit SmtpConfig wins; otherwise it is looked up by key. A null result later makes
      // client creation fail and sets FailedToCreateClient.
      SmtpConfig = smtpConfig ?? sendEmailConfig.GetSmtpConfig(key, PrilaNex.net.Logger.LogException);
    }

    /// <summary>
    /// Returns null both for pickup-directory delivery and after a failed creation; callers tell
    /// the two apart by FailedToCreateClient.
    /// </summary>
    async Task<DSNSmtpClient> GetClientAsync()
    {
      // Skips re-creation after a failure, so later sends don't each repeat the three connection
      // attempts.
      if (FailedToCreateClient)
        return client;

      // Creation runs only when there is neither a client nor a pickup directory, so a
      // pickup-directory sender never connects.
      if (client == null && string.IsNullOrEmpty(pickupDir))
        (client, from, pickupDir) = await ConfigHelpers.CreateSmtpClientAsync(Key, sendEmailConfig.TrustedHosts, SmtpConfig);

      if (client == null && string.IsNullOrEmpty(pickupDir))
        FailedToCreateClient = true;

      return client;
    }

    public string PickupDir
    {
      get { return pickupDir; }
    }

    /// <summary>
    /// Clears the failure flag so the next GetClientAsync tries again, and drops the client after a
    /// QUIT whose errors are ignored; the pickup directory is kept.
    /// </summary>
    public async Task CloseAsync()
    {
      FailedToCreateClient = false;
      if (client != null)
      {
        try
        {
          await client.DisconnectAsync(true);
        }
        catch
        {
        }

        client.Dispose();
        client = null;
      }
    }

    //Return value indicates whether to try again; this is decided based on the number of attempts but not elapsed time right now (that needs to be incorporated if/when we decide to sleep between attempts).
    public async Task<SendEmailResult> TrySendEmailAsync(Func<Task<MimeMessage>> getEmailAsync)
    {
      DSNSmtpClient client = await GetClientAsync();
      // Returns before getEmailAsync is invoked and asks the caller to skip the remaining
      // messages.
      if (FailedToCreateClient)
        return SendEmailResult.RetryLater(false, true, "Error initializing email client");

      // A null message is a permanent failure that consumes no quota.
      MimeMessage email = await getEmailAsync();
      if (email == null)
        return SendEmailResult.Failure("The email file is empty.", false);

      // A null client without the failure flag means pickup-directory delivery.
      if (client == null)
      {
        // Write it to pickup directory instead
        try
        {
          WriteEmailToPickupDirectory(PickupDir, email);
          return SendEmailResult.Success;
        }
        catch (Exception ex)
        {
          return SendEmailResult.RetryLater(false, true, "Email could not be written to the pickup directory.", ex);
        }
      }

      Exception exception = null;

      //Give it two tries, in case the connection has gone stale.  After that, we give it up.
      bool firstAttempt = true;
      do
      {
        // Trace: an IOException on the first send drops the connection and builds a new one, and
        // the loop runs again; a second IOException returns RetryLater with quota consumed and the
        // remaining messages not skipped.
        exception = null;
        bool closeClient = true;
        try
        {
          // The configured sender address fills From only when the message has none.
          if (from != null && email.From.Count == 0)
            email.From.Add(from);

          await client.SendAsync(email);
          return SendEmailResult.Success;
        }
        catch (ServiceNotConnectedException ex)
        {
          exception = ex;
          //Fall through and try again.
        }
        catch (SmtpCommandException ex)
        {
          // Service unavailable and processing errors retry later and skip the rest. Insufficient
          // storage retries later without consuming quota or skipping. A busy mailbox or temporary
          // auth failure keeps the connection for one more try. Any other status is a permanent
          // failure that consumes quota.
          switch (ex.StatusCode)
          {
            case SmtpStatusCode.ServiceNotAvailable:
            case SmtpStatusCode.ErrorInProcessing:
              return SendEmailResult.RetryLater(true, true, exception: ex);
            case SmtpStatusCode.InsufficientStorage:
              return SendEmailResult.RetryLater(false, false, exception: ex);
            case SmtpStatusCode.MailboxBusy:
            case SmtpStatusCode.TemporaryAuthenticationFailure:
              closeClient = false;
              exception = ex;
              break;
            default:
              return SendEmailResult.Failure($"Error: {ex.ErrorCode}\r\nStatus Code: {ex.StatusCode}", true, ex);
          }
        }
        catch (SmtpProtocolException ex)
        {
          exception = ex;
          //Probably a network glitch; throw away the connection and restart with a new one; if that still doesn't work, we'll give it up once through after exiting the loop
        }
        catch (IOException ex)
        {
          exception = ex;
          //Probably a network glitch; throw away the connection and restart with a new one; if that still doesn't work, we'll give it up once through after exiting the loop
        }
        catch (Exception ex)
        {
          // Unknown errors drop the connection, so the next send starts on a fresh one.
          await CloseAsync();
          return SendEmailResult.Failure("Unexpected error.", true, ex);
        }

        // Stale-connection and network errors drop the connection; busy-mailbox and temporary-auth
        // errors keep it for the second try.
        if (closeClient)
          await CloseAsync();

        if (!firstAttempt)
          return SendEmailResult.RetryLater(true, false, exception: exception);

        firstAttempt = false;
        // If this re-creation fails, the loop ends on FailedToCreateClient and the final
        // RetryLater skips the remaining messages.
        client = await GetClientAsync();
      }
      while (!FailedToCreateClient);

      return SendEmailResult.RetryLater(false, true);
    }


    private static void WriteEmailToPickupDirectory(string pickupDirectory, MimeMessage email)
    {
      // A new GUID name with CreateNew gives each message its own file; an existing file would
      // make the write throw rather than be overwritten.
      using (var targetStream = new FileStream(Path.Combine(pickupDirectory, Guid.NewGuid() + ".eml"), FileMode.CreateNew))
      {
        email.WriteTo(targetStream);
      }
    }

    /// <summary>
    /// Leaves out empty parts, so to "a", cc "" and bcc "c" gives "To: a; BCC: c". None of the
    /// arguments may be null, since Length is read directly.
    /// </summary>
    public static string FormatRecipients(string to, string cc, string bcc)
    {
      StringBuilder bldr = new StringBuilder();
      if (to.Length > 0)
        bldr.Append("To: ").Append(to);
      if (cc.Length > 0)
      {
        if (bldr.Length > 0) bldr.Append("; ");
        bldr.Append("CC: ").Append(cc);
      }

      if (bcc.Length > 0)
      {
        if (bldr.Length > 0) bldr.Append("; ");
        bldr.Append("BCC: ").Append(bcc);
      }
      return bldr.ToString();
    }

    // Email sender caching
    private static string CacheKey(string key, long runId) => $"ValroRix:Email:{key}:{runId}";

    /// <summary>
    /// Marks the sender idle before caching it, so expiry may close it from then on.
    /// </summary>
    public void StoreInCache(MemoryCache cache, long runId, TimeSpan duration)
    {
      lock (inUseLock)
        inUse = false;

      cache.Set(CacheKey(Key, runId), this, new CacheItemPolicy
      {
        AbsoluteExpiration = DateTimeOffset.Now.Add(duration),
        RemovedCallback = OnRemovedFromCache
      });
    }

    private void OnRemovedFromCache(CacheEntryRemovedArguments arguments)
    {
      // Explicit removal, which includes being replaced by another Set on the same key, leaves the
      // sender open.
      if (arguments.RemovedReason == CacheEntryRemovedReason.Removed)
        return;

      // Expiry of a sender a caller still holds leaves it open; otherwise disposed is set under
      // the lock before closing.
      lock (inUseLock)
      {
        if (inUse)
          return;
        disposed = true;
      }

      // The callback does not await the disconnect.
      CloseAsync().FireAndForget();
    }

    /// <summary>
    /// Returns null if nothing is cached, if the entry isn't an EmailSender or if it was already
    /// closed. Otherwise it marks the sender in use so a concurrent expiry won't close it. The
    /// entry stays in the cache.
    /// </summary>
    public static EmailSender GetCached(MemoryCache cache, string key, long runId)
    {
      string cacheKey = CacheKey(key, runId);
      if (!(cache.Get(cacheKey) is EmailSender emailSender)) return null;
      lock (emailSender.inUseLock)
      {
        if (emailSender.disposed) return null;
        emailSender.inUse = true;
      }

      return emailSender;
    }
  }

  /// <summary>
  /// Status is true when sent, false for a permanent failure and null for retry later;
  /// QuotaConsumed and SkipRemaining are flags the caller acts on.
  /// </summary>
  public class SendEmailResult
  {
    private SendEmailResult(bool? status, string message, bool quotaConsumed, bool skipRemaining, Exception exception)
    {
      Status = status;
      Message = message;
      Exception = exception;
      QuotaConsumed = quotaConsumed;
      SkipRemaining = skipRemaining;
    }

    public bool? Status { get; }
    public string Message { get; }
    public Exception Exception { get; }
    public bool QuotaConsumed { get; set; }
    public bool SkipRemaining { get; set; }

    public static SendEmailResult Failure(string message, bool quotaConsumed, Exception exception = null)
    {
      return new SendEmailResult(false, message, quotaConsumed, false, exception);
    }

    public static SendEmailResult RetryLater(bool quotaConsumed, bool skipRemaining, string message = null, Exception exception = null)
    {
      return new SendEmailResult(null, message, quotaConsumed, skipRemaining, exception);
    }

    /// <summary>
    /// Shared by every successful send, and it reports quota as consumed.
    /// </summary>
    public static readonly SendEmailResult Success = new SendEmailResult(true, null, true, false, null);
  }

  public static class ConfigHelpers
  {
    /// <summary>
    /// The config directory is that of the file defining connectionStrings. smtp.config and
    /// IgnoreCertificateErrors.txt are read from it, and lookup errors for the key are not logged.
    /// </summary>
    public static (SmtpConfig, HashSet<string>) ReadSmtpConfig(System.Configuration.Configuration configuration, string key)
    {
      string configDir = Path.GetDirectoryName(configuration.GetSection("connectionStrings").ElementInformation.Source);
      var trustedHosts = ReadTrustedHosts(configDir);
      var emailConfig = new SendEmailConfig(Path.Combine(configDir, "smtp.config"), trustedHosts, configuration);
      var smtpConfig = emailConfig.GetSmtpConfig(key, null);
      return (smtpConfig, trustedHosts);
    }

    /// <summary>
    /// One host name per line, compared case-insensitively; a missing or unreadable file gives an
    /// empty set, never null.
    /// </summary>
    public static HashSet<string> ReadTrustedHosts(string configDir)
    {
      HashSet<string> trustedHosts = null;
      try
      {
        string trustedHostsFile = Path.Combine(configDir, "IgnoreCertificateErrors.txt");
        if (File.Exists(trustedHostsFile))
          trustedHosts = new HashSet<string>(File.ReadAllLines(trustedHostsFile), StringComparer.InvariantCultureIgnoreCase);
      }
      catch
      {
      }
      if (trustedHosts == null)
        trustedHosts = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
      return trustedHosts;
    }

    /// <summary>
    /// EnableSsl maps to STARTTLS, not implicit TLS; without a network element, host, port and
    /// credentials stay null.
    /// </summary>
    public static SmtpConfig ToSmtpConfig(this SmtpSection smtpSection)
    {
      SmtpNetworkElement networkConfig = smtpSection.Network;
      return new SmtpConfig
      {
        From = smtpSection.From,
        DeliveryMethod = smtpSection.DeliveryMethod,
        PickupDirectory = smtpSection.SpecifiedPickupDirectory.PickupDirectoryLocation,
        Host = networkConfig?.Host,
        Port = networkConfig?.Port,
        Username = networkConfig?.UserName,
        Password = networkConfig?.Password,
        SslOptions = networkConfig?.EnableSsl == true ? MailSecureSocketOptions.StartTls : MailSecureSocketOptions.None
      };
    }

    private static readonly LogExceptionDelegate DefaultLog = (s, e, m) => { PrilaNex.net.Logger.LogException(s, e, m); };

    /// <summary>
    /// Filled in by the certificate callback and the connect step, so after an exception the caller
    /// can tell which stage failed.
    /// </summary>
    private class SmtpCreationStatus
    {
      public bool CertValidationFailed;
      public bool ConnectSucceeded;
    }

    /// <summary>
    /// Returns (client, from, pickup directory). A null config gives all nulls, and a
    /// pickup-directory config gives only the directory. Otherwise the result is a connected client
    /// with its sender address, or the address with a null client after failure.
    /// </summary>
    public static async Task<(DSNSmtpClient, MailboxAddress, string)> CreateSmtpClientAsync(
      string key, HashSet<string> trustedHosts, SmtpConfig smtpConfig, LogExceptionDelegate log = null)
    {
      if (log == null)
        log = DefaultLog;
      string pickupDirectory = string.Empty;

      if (smtpConfig == null)
        return (null, null, null);
      if (smtpConfig.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
      {
        pickupDirectory = smtpConfig.PickupDirectory;
        // The {devDirectory} placeholder maps to Temp/emails under the application base directory,
        // created if missing.
        if (pickupDirectory == "{devDirectory}")
        {
          string devDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp", "emails");
          Directory.CreateDirectory(devDirectory);
          pickupDirectory = devDirectory;
        }

        return (null, null, pickupDirectory);
      }

      MailboxAddress from = MailboxAddress.Parse(smtpConfig.From);

      // Only plain connection failures are retried. For example, two timeouts are logged as
      // warnings and a third as critical, ending in a null client. Certificate and authentication
      // failures return on their first occurrence.
      const int maxAttempts = 3;
      for (int attempt = 1; attempt <= maxAttempts; attempt++)
      {
        var creationStatus = new SmtpCreationStatus();
        try
        {
          DSNSmtpClient client = await CreateClientActualAsync(smtpConfig, creationStatus, trustedHosts, log);
          return (client, from, null);
        }
        catch (Exception e)
        {
          string prettyKey = string.IsNullOrEmpty(key) ? "default" : key;
          if (creationStatus.CertValidationFailed)
          {
            // Log this error with critical severity and return failure
            log(LogSeverity.Critical, e, "Certificate validation failed for SMTP with config key " + prettyKey);
            return (null, from, null);
          }

          if (creationStatus.ConnectSucceeded)
          {
            // Log this error with critical severity and return failure
            log(LogSeverity.Critical, e, "Authentication failed for SMTP with config key " + prettyKey);
            return (null, from, null);
          }

          // Keep trying to connect
          bool retry = attempt < maxAttempts;
          log(retry ? LogSeverity.Warning : LogSeverity.Critical, e, "Failed to establish SMTP connection with config key " + prettyKey +
                                                                     (retry ? ". The operation will be retried" : ""));
        }
      }

      return (null, from, null);
    }

    private static async Task<DSNSmtpClient> CreateClientActualAsync(SmtpConfig smtpConfig, SmtpCreationStatus status,
      HashSet<string> trustedHosts, LogExceptionDelegate log)
    {
      var client = new DSNSmtpClient();

      // A nonzero process-wide protocol setting is copied onto the client; zero leaves the
      // client's own default.
      if (ServicePointManager.SecurityProtocol != 0)
        client.SslProtocols = (SslProtocols) ServicePointManager.SecurityProtocol;
      var defaultCallback = SslUtil.MakeCertificateValidationCallback(smtpConfig.Host, trustedHosts, PrilaNex.net.Logger.LogException);
      // Wraps the shared validator only to record a rejection in status, so the caller logs a
      // certificate failure instead of a connect failure.
      client.ServerCertificateValidationCallback =
        (sender, certificate, chain, sslPolicyErrors) =>
        {
          if (!defaultCallback(sender, certificate, chain, sslPolicyErrors))
          {
            // This exception is thrown below with log func, so no need to log it here.
            status.CertValidationFailed = true;
            return false;
          }
          return true;
        };
      // The client is disposed on any exception; clearing dispose hands ownership to the caller.
      bool dispose = true;
      try
      {
        // The options are converted to MailKit's enum by member name, so both enums must keep
        // matching names; a missing port is passed as 0.
        await client.ConnectAsync(smtpConfig.Host, smtpConfig.Port.GetValueOrDefault(),
          (SecureSocketOptions) Enum.Parse(typeof(SecureSocketOptions), smtpConfig.SslOptions.ToString()));
        // Set before authenticating, so any exception after this point is reported as an
        // authentication failure.
        status.ConnectSucceeded = true;
        if (!string.IsNullOrEmpty(smtpConfig.Username))
        {
          // Note: since we don't have an OAuth2 token, disable this authentication mechanism because it is the
          //       only one that MailKit supports (it thinks it's secure because it uses OAuth2 - a misconception)
          client.AuthenticationMechanisms.Remove("XOAUTH2");
          // When the server advertises no authentication, the credentials are not used and no
          // error is raised.
          if (client.Capabilities.HasFlag(SmtpCapabilities.Authentication))
            client.Authenticate(new NetworkCredential(smtpConfig.Username, smtpConfig.Password));
        }

        dispose = false;
        return client;
      }
      finally
      {
        if (dispose)
          client.Dispose();
      }
    }
  }

  /// <summary>
  /// Uses smtp.config whenever it yields any entries. Only otherwise does it read the
  /// system.net/mailSettings/smtp section as "default" plus each section under a mailSettings
  /// group; FromOldFormat reports which source is active.
  /// </summary>
  public class SendEmailConfig
  {
    Dictionary<string, SmtpSection> smtpSections;
    Dictionary<string, PrilaNex.AppModel.SmtpConfig> smtpConfigs;
    public readonly HashSet<string> TrustedHosts;

    public SendEmailConfig(string smtpFilePath, HashSet<string> trustedHosts, System.Configuration.Configuration configuration)
    {
      TrustedHosts = trustedHosts;
      smtpConfigs = SmtpConfig.ParseSettings(smtpFilePath, s => PrilaNex.net.Logger.LogMessage(LogSeverity.Critical, s));
      if (smtpConfigs.Count != 0)
      {
        smtpSections = new Dictionary<string, SmtpSection>();
        return;
      }

      smtpSections = new Dictionary<string, SmtpSection>();
      var defaultSmtpSection = configuration.GetSection("system.net/mailSettings/smtp") as SmtpSection;
      // IsPresent tells a section written in the configuration apart from one that only has
      // defaults.
      if (defaultSmtpSection.ElementInformation.IsPresent)
        smtpSections["default"] = defaultSmtpSection;

      ConfigurationSectionGroup mailSettingsConfigSectionGroup = configuration.GetSectionGroup("mailSettings");
      if (mailSettingsConfigSectionGroup != null)
      {
        foreach (string key in mailSettingsConfigSectionGroup.Sections.Keys)
        {
          ConfigurationSection section = mailSettingsConfigSectionGroup.Sections[key];
          // Sections that aren't SmtpSection are stored as null and reported as missing by
          // GetSmtpSection.
          smtpSections[key] = section as SmtpSection;
        }
      }
    }

    internal bool FromOldFormat => smtpSections.Count > 0;

    /// <summary>
    /// Pickup-directory sections need no sender or network element. Others must have a parseable
    /// From and a network element, or the lookup logs a critical error and returns null.
    /// </summary>
    SmtpSection GetSmtpSection(string key, LogExceptionDelegate log)
    {
      if (!smtpSections.TryGetValue(key, out SmtpSection section) || section == null)
      {
        log?.Invoke(LogSeverity.Critical, null, "Could not find config element " + key + " under mailSettings");
        return null;
      }

      if (section.DeliveryMethod != SmtpDeliveryMethod.SpecifiedPickupDirectory)
      {
        if (string.IsNullOrEmpty(section.From))
        {
          log?.Invoke(LogSeverity.Critical, null, "config element " + key + " should have a from address specified");
          return null;
        }

        if (section.Network == null)
        {
          log?.Invoke(LogSeverity.Critical, null, "network element must be specified under " + key + " smtp config");
          return null;
        }

        try
        {
          MailboxAddress.Parse(section.From);
        }
        catch (Exception e)
        {
          log?.Invoke(LogSeverity.Critical, e, "Invalid from address in SMTP config element " + key);
          return null;
        }
      }
      return section;
    }

    public SmtpConfig GetSmtpConfig(string key, LogExceptionDelegate log)
    {
      key = ConfigKey(key);
      if (smtpSections.Count > 0)
        return GetSmtpSection(key, log)?.ToSmtpConfig();
      // An unknown key in the smtp.config format gives null without logging.
      return smtpConfigs.TryGetValue(key, out PrilaNex.AppModel.SmtpConfig config) ? config : null;
    }

    /// <summary>
    /// Null or empty keys map to "default".
    /// </summary>
    public static string ConfigKey(string key) => !string.IsNullOrEmpty(key) ? key : "default";
  }
  
  /// <summary>
  /// Requests delivery status notifications only on failure, and uses the message's Message-Id as
  /// the envelope ID.
  /// </summary>
  public class DSNSmtpClient : SmtpClient
  {
    protected override DeliveryStatusNotification? GetDeliveryStatusNotifications(MimeMessage message, MailboxAddress mailbox)
      => DeliveryStatusNotification.Failure;

    protected override string GetEnvelopeId(MimeMessage message) => message.MessageId;
  }
}
