using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Exchange.WebServices.Data;
using Pellara.Office365.Data.Account;
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.Data.Mail;
using Pellara.Office365.Exchange.EwsApi.Interface;
using Pellara.Office365.Exchange.EwsApi.TokenCache;
using Pellara.Office365.Exchange.Progress;
using Pellara.Office365.Exchange.StorageAccess.MountSession.EF.Data;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Log;

namespace Pellara.Office365.Exchange.EwsApi.Impl.Increment
{
    /// <summary>
    /// The EWS connection of a job: GetExchangeService opens the mailbox's ExchangeService from the EwsSetting of
    /// CloudSetting.config (version, time zone, endpoint or Autodiscover, time-out, user agent, proxy, X-AnchorMailbox)
    /// with the administrator's password, or with an application token (AccessTokenCache) when the authentication
    /// method is "Modern", impersonating the mailbox; GetFolderIdFromEntryId converts ids on that connection.
    /// </summary>
    public class EwsServiceAdapter : IEwsServiceAdapter<IJobProgress>
    {
        private const string ModernAuthentication = "Modern";
        private ExchangeService _service;

        public IJobProgress Progress { get; set; }

        public CancellationToken CancelToken { get; set; }

        public TaskScheduler Scheduler { get; set; }

        public void InitTaskSyncContext(ITaskSyncContext<IJobProgress> mainContext)
        {
            Progress = mainContext.Progress;
            CancelToken = mainContext.CancelToken;
            Scheduler = mainContext.Scheduler;
        }

        public ExchangeService GetExchangeService(string mailbox, OrganizationAdminInfo adminInfo)
        {
            if (string.IsNullOrEmpty(mailbox)) throw new ArgumentNullException("mailbox");
            if (adminInfo == null) throw new ArgumentNullException("adminInfo");
            EwsSettingElement setting = CloudConfig.Instance.Office365Config.EwsSetting;

            var versions = (ExchangeVersion[])Enum.GetValues(typeof(ExchangeVersion));
            ExchangeVersion version = versions[Math.Max(0, Math.Min(versions.Length - 1, setting.RequestedExchangeVersion))];
            TimeZoneInfo timeZone = TimeZoneInfo.Local;
            if (setting.OverrideTimezone && !string.IsNullOrEmpty(setting.SelectedTimeZoneId))
            {
                timeZone = TimeZoneInfo.FindSystemTimeZoneById(setting.SelectedTimeZoneId);
            }
            var service = new ExchangeService(version, timeZone);

            bool modern = string.Equals(adminInfo.AuthenticationMethod, ModernAuthentication, StringComparison.OrdinalIgnoreCase);
            if (modern)
            {
                AccessTokenCache.ApplicationId = adminInfo.AppId;
                AccessTokenCache.TenantId = string.IsNullOrEmpty(adminInfo.Tenant) ? CloudConfig.Instance.TenantName : adminInfo.Tenant;
                AccessTokenCache.CertificateData = adminInfo.CertificateData;
                AccessTokenCache.CertificatePassword = adminInfo.CertificatePassword;
                service.Credentials = new OAuthCredentials(AccessTokenCache.GetInstance().GetToken());
            }
            else
            {
                service.Credentials = new WebCredentials(adminInfo.UserName, adminInfo.UserPassword, adminInfo.UserDomain ?? string.Empty);
            }
            // An application always acts as the mailbox; an administrator does for any mailbox but his own.
            if (modern || !string.Equals(mailbox, adminInfo.UserName, StringComparison.OrdinalIgnoreCase))
            {
                service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, mailbox);
            }

            if (setting.OverrideTimeout) service.Timeout = setting.Timeout;
            if (!string.IsNullOrEmpty(setting.UserAgent)) service.UserAgent = setting.UserAgent;
            service.PreAuthenticate = setting.PreAuthenticate;
            service.EnableScpLookup = setting.EnableScpLookups;
            service.HttpHeaders["X-AnchorMailbox"] = setting.SetXAnchorMailbox && !string.IsNullOrEmpty(setting.XAnchorMailbox) ? setting.XAnchorMailbox : mailbox;
            if (setting.SetDefaultProxy)
            {
                service.WebProxy = WebRequest.DefaultWebProxy;
            }
            else if (setting.SpecifyProxySettings && !string.IsNullOrEmpty(setting.ProxyServerName))
            {
                var proxy = new WebProxy(setting.ProxyServerName, setting.ProxyServerPort) { BypassProxyOnLocal = setting.BypassProxyForLocalAddress };
                if (setting.OverrideProxyCredentials && !string.IsNullOrEmpty(setting.ProxyServerUser))
                {
                    proxy.Credentials = new NetworkCredential(setting.ProxyServerUser, setting.ProxyServerPassword, setting.ProxyServerDomain ?? string.Empty);
                }
                service.WebProxy = proxy;
            }

            if (setting.EnableAutodiscovery || string.IsNullOrEmpty(setting.WsUrl))
            {
                service.AutodiscoverUrl(mailbox, url => setting.AllowAutodiscoverRedirect && url.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                service.Url = new Uri(setting.WsUrl);
            }
            LogFactory.LogInstance.WriteLog(LogLevel.Verbose, string.Format("EWS service for [{0}]: url [{1}], version [{2}], {3} authentication.",
                mailbox, service.Url, version, modern ? "application" : "password"));
            _service = service;
            return service;
        }

        public string GetFolderIdFromEntryId(string entryId)
        {
            if (_service == null) throw new InvalidOperationException("GetExchangeService must be called before the ids are converted.");
            var result = (AlternatePublicFolderId)_service.ConvertId(new AlternatePublicFolderId(IdFormat.HexEntryId, entryId), IdFormat.EwsId);
            return result.FolderId;
        }

        public Folder FolderBind(WellKnownFolderName folderName)
        {
            if (_service == null) throw new InvalidOperationException("GetExchangeService must be called before a folder is bound.");
            return Folder.Bind(_service, folderName);
        }

        public IEnumerable<IMailboxDataSync> GetAllMailboxes(string adminName, string adminPassword, IEnumerable<string> selectedMailbox, bool includePublicFolder,
            bool excludeShareMailbox, bool isGetMailboxSize)
        {
            return EwsServiceExtension.GetAllMailboxForExchange(adminName, adminPassword, selectedMailbox, this, includePublicFolder, excludeShareMailbox, isGetMailboxSize)
                .Select(m => new MailboxSyncModel { Id = m.Id, Name = m.Name, DisplayName = m.DisplayName, MailAddress = m.MailAddress, MailboxSize = m.MailboxSize })
                .ToList();
        }
    }
}
