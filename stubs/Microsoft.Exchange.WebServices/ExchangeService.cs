// Stand-in for the EWS Managed API: ExchangeService, the connection to an Exchange Web Services endpoint, with
// the settings a client gives it (EWS version and time zone, URL or Autodiscover, credentials, impersonation,
// time-out, user agent, proxy, pre-authentication, extra HTTP headers such as X-AnchorMailbox, tracing) and the
// credential and impersonation types. Setting them sends nothing: Exchange Online cannot be reached here.
// AutodiscoverUrl answers what Exchange Online's Autodiscover answers for any mailbox of an Office 365 tenant,
// the endpoint https://outlook.office365.com/EWS/Exchange.asmx, after asking the redirection callback about the
// Autodiscover redirection as the real client does.
using System;
using System.Collections.Generic;
using System.Net;

namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>The EWS schema versions, in the real library's order (an integer setting maps onto them).</summary>
    public enum ExchangeVersion
    {
        Exchange2007_SP1,
        Exchange2010,
        Exchange2010_SP1,
        Exchange2010_SP2,
        Exchange2013,
        Exchange2013_SP1,
    }

    public enum ConnectingIdType
    {
        PrincipalName,
        SID,
        SmtpAddress,
    }

    [Flags]
    public enum TraceFlags : long
    {
        None = 0,
        EwsRequest = 1,
        EwsResponse = 2,
        EwsResponseHttpHeaders = 4,
        AutodiscoverRequest = 8,
        AutodiscoverResponse = 16,
        AutodiscoverResponseHttpHeaders = 32,
        AutodiscoverConfiguration = 64,
        DebugMessage = 128,
        EwsRequestHttpHeaders = 256,
        AutodiscoverRequestHttpHeaders = 512,
        All = long.MaxValue,
    }

    /// <summary>Receives the client's trace messages when tracing is on.</summary>
    public interface ITraceListener
    {
        void Trace(string traceType, string traceMessage);
    }

    public delegate bool AutodiscoverRedirectionUrlValidationCallback(string redirectionUrl);

    public abstract class ExchangeCredentials
    {
        internal ExchangeCredentials()
        {
        }
    }

    /// <summary>User name and password (Basic/NTLM); the user name is the user principal name for Exchange Online.</summary>
    public sealed class WebCredentials : ExchangeCredentials
    {
        public WebCredentials(string username, string password) : this(username, password, string.Empty)
        {
        }

        public WebCredentials(string username, string password, string domain)
        {
            Credentials = new NetworkCredential(username, password, domain);
        }

        public ICredentials Credentials { get; private set; }
    }

    /// <summary>An OAuth bearer token (the application's token for the EWS scope).</summary>
    public sealed class OAuthCredentials : ExchangeCredentials
    {
        private readonly string _token;

        public OAuthCredentials(string token)
        {
            if (string.IsNullOrEmpty(token)) throw new ArgumentNullException("token");
            _token = token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? token.Substring(7) : token;
        }

        internal string Token
        {
            get { return _token; }
        }
    }

    /// <summary>The mailbox whose identity a request takes (the ApplicationImpersonation role).</summary>
    public sealed class ImpersonatedUserId
    {
        public ImpersonatedUserId(ConnectingIdType idType, string id)
        {
            IdType = idType;
            Id = id;
        }

        public ConnectingIdType IdType { get; set; }

        public string Id { get; set; }
    }

    public class AutodiscoverLocalException : ServiceLocalException
    {
        public AutodiscoverLocalException(string message) : base(message)
        {
        }
    }

    public sealed partial class ExchangeService
    {
        private const string ExchangeOnlineEwsUrl = "https://outlook.office365.com/EWS/Exchange.asmx";
        private const string ExchangeOnlineAutodiscoverUrl = "https://autodiscover-s.outlook.com/autodiscover/autodiscover.xml";

        private readonly Dictionary<string, string> _httpHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private int _timeout = 100000;

        public ExchangeService() : this(ExchangeVersion.Exchange2013_SP1)
        {
        }

        public ExchangeService(ExchangeVersion requestedServerVersion) : this(requestedServerVersion, TimeZoneInfo.Local)
        {
        }

        public ExchangeService(ExchangeVersion requestedServerVersion, TimeZoneInfo timeZone)
        {
            RequestedServerVersion = requestedServerVersion;
            TimeZone = timeZone ?? TimeZoneInfo.Local;
            UserAgent = "ExchangeServicesClient/15.00.0913.015";
            EnableScpLookup = true;
        }

        public ExchangeVersion RequestedServerVersion { get; private set; }

        public TimeZoneInfo TimeZone { get; private set; }

        /// <summary>The EWS endpoint.</summary>
        public Uri Url { get; set; }

        public ExchangeCredentials Credentials { get; set; }

        public ImpersonatedUserId ImpersonatedUserId { get; set; }

        /// <summary>The request time-out in milliseconds (100000 by default); it must be positive.</summary>
        public int Timeout
        {
            get { return _timeout; }
            set
            {
                if (value < 1) throw new ArgumentException("Timeout must be greater than zero.");
                _timeout = value;
            }
        }

        public string UserAgent { get; set; }

        public IWebProxy WebProxy { get; set; }

        public bool PreAuthenticate { get; set; }

        /// <summary>Headers added to every request (e.g. X-AnchorMailbox).</summary>
        public IDictionary<string, string> HttpHeaders
        {
            get { return _httpHeaders; }
        }

        public bool EnableScpLookup { get; set; }

        public bool TraceEnabled { get; set; }

        public TraceFlags TraceFlags { get; set; }

        public ITraceListener TraceListener { get; set; }

        public void AutodiscoverUrl(string emailAddress)
        {
            AutodiscoverUrl(emailAddress, null);
        }

        /// <summary>
        /// Finds the EWS endpoint of the mailbox. Exchange Online redirects Autodiscover to its own service, so the
        /// callback is asked about that redirection; refusing it leaves the endpoint unknown.
        /// </summary>
        public void AutodiscoverUrl(string emailAddress, AutodiscoverRedirectionUrlValidationCallback validateRedirectionUrlCallback)
        {
            if (string.IsNullOrEmpty(emailAddress) || emailAddress.IndexOf('@') <= 0 || emailAddress.IndexOf('@') == emailAddress.Length - 1)
            {
                throw new AutodiscoverLocalException(string.Format("The e-mail address '{0}' isn't valid for Autodiscover.", emailAddress));
            }
            Trace(TraceFlags.AutodiscoverConfiguration, "AutodiscoverConfiguration", "Determining which endpoints are enabled for host " + emailAddress.Substring(emailAddress.IndexOf('@') + 1));
            if (validateRedirectionUrlCallback == null || !validateRedirectionUrlCallback(ExchangeOnlineAutodiscoverUrl))
            {
                throw new AutodiscoverLocalException("The Autodiscover service couldn't be located.");
            }
            Url = new Uri(ExchangeOnlineEwsUrl);
            Trace(TraceFlags.AutodiscoverConfiguration, "AutodiscoverConfiguration", "Autodiscover service call succeeded: " + ExchangeOnlineEwsUrl);
        }

        internal void Trace(TraceFlags flag, string traceType, string message)
        {
            if (TraceEnabled && TraceListener != null && (TraceFlags & flag) != 0) TraceListener.Trace(traceType, message);
        }
    }
}
