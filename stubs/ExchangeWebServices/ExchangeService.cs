// Plain stand-in for Microsoft.Exchange.WebServices.Data.ExchangeService and its settings classes
// (the EWS Managed API is not served here). Settings are kept as given; every call that would go
// to an Exchange server throws ServiceRequestException, since no Exchange server can be reached here.
using System;
using System.Collections.Generic;
using System.Net;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion
    {
        Exchange2007_SP1,
        Exchange2010,
        Exchange2010_SP1,
        Exchange2010_SP2,
        Exchange2013,
        Exchange2013_SP1,
    }

    [Flags]
    public enum TraceFlags : long
    {
        None = 0,
        All = long.MaxValue,
    }

    public interface ITraceListener
    {
        void Trace(string traceType, string traceMessage);
    }

    public delegate bool AutodiscoverRedirectionUrlValidationCallback(string redirectionUrl);

    public class ServiceRequestException : Exception
    {
        public ServiceRequestException(string message) : base(message) { }
    }

    public class ServiceLocalException : Exception
    {
        public ServiceLocalException(string message) : base(message) { }
    }

    public abstract class ExchangeCredentials
    {
    }

    public class WebCredentials : ExchangeCredentials
    {
        public WebCredentials(string username, string password) : this(username, password, null) { }

        public WebCredentials(string username, string password, string domain)
        {
            Credentials = new NetworkCredential(username, password, domain);
        }

        public ICredentials Credentials { get; }
    }

    public class OAuthCredentials : ExchangeCredentials
    {
        public OAuthCredentials(string token)
        {
            if (string.IsNullOrEmpty(token))
                throw new ArgumentNullException(nameof(token));
            Token = token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? token : "Bearer " + token;
        }

        public string Token { get; }
    }

    public enum ConnectingIdType
    {
        PrincipalName,
        SID,
        SmtpAddress,
    }

    public class ImpersonatedUserId
    {
        public ImpersonatedUserId(ConnectingIdType idType, string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    public class ExchangeService
    {
        public ExchangeService() : this(ExchangeVersion.Exchange2013_SP1) { }

        public ExchangeService(ExchangeVersion requestedServerVersion)
        {
        }

        public ExchangeCredentials Credentials { get; set; }
        public bool UseDefaultCredentials { get; set; }
        public ImpersonatedUserId ImpersonatedUserId { get; set; }
        public IDictionary<string, string> HttpHeaders { get; } = new Dictionary<string, string>();
        public IWebProxy WebProxy { get; set; }
        public Uri Url { get; set; }
        public bool EnableScpLookup { get; set; } = true;
        public bool TraceEnabled { get; set; }
        public TraceFlags TraceFlags { get; set; }
        public ITraceListener TraceListener { get; set; }

        public void AutodiscoverUrl(string emailAddress, AutodiscoverRedirectionUrlValidationCallback validateRedirectionUrlCallback)
        {
            if (string.IsNullOrEmpty(emailAddress) || emailAddress.IndexOf('@') <= 0)
                throw new ServiceLocalException($"'{emailAddress}' is not a valid SMTP address for auto-discovery.");
            throw Unreachable("Auto-discovery for " + emailAddress);
        }

        public StreamingSubscription SubscribeToStreamingNotifications(IEnumerable<FolderId> folderIds, params EventType[] eventTypes)
        {
            CheckUrl();
            throw Unreachable("Subscribing to streaming notifications");
        }

        public void LoadPropertiesForItems(IEnumerable<Item> items, PropertySet propertySet)
        {
            CheckUrl();
            throw Unreachable("Loading item properties");
        }

        internal void CheckUrl()
        {
            if (Url == null)
                throw new ServiceLocalException("The Url property on the ExchangeService object must be set.");
        }

        internal Exception Unreachable(string what)
        {
            string message = $"{what} needs an Exchange server{(Url == null ? "" : " at " + Url)}; this build has no Exchange Web Services client.";
            if (TraceEnabled && TraceListener != null)
                TraceListener.Trace("EwsRequest", message);
            return new ServiceRequestException(message);
        }
    }
}
