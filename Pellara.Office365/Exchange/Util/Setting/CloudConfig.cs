using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using Pellara.Office365.Exchange.Progress;
using Pellara.Office365.Exchange.Util.Setting.CloudSetting;
using Pellara.Office365.Log;

namespace Pellara.Office365.Exchange.Util.Setting
{
    /// <summary>
    /// The settings of the Office 365 jobs, read once from the CloudSetting element of the settings file CloudSetting.config
    /// that lies beside this assembly. A missing file or a missing attribute gives the default written here.
    /// Some values are changed while a job runs (the tenant, thread counts, ...): those changes are kept in memory only.
    /// </summary>
    public class CloudConfig : ConfigurationSection
    {
        internal const string SettingFileName = "CloudSetting.config";
        internal const string SectionName = "CloudSetting";

        private static readonly object _lockObj = new object();
        private static CloudConfig _instance = null;

        public static CloudConfig Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lockObj)
                    {
                        if (_instance == null)
                        {
                            _instance = Load(SettingFilePath);
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// the settings file beside this assembly (its original folder, also when the runner works on a shadow copy).
        /// </summary>
        internal static string SettingFilePath
        {
            get
            {
                var assembly = typeof(CloudConfig).Assembly;
                string folder = null;
                try
                {
                    folder = Path.GetDirectoryName(new Uri(assembly.CodeBase).LocalPath);
                }
                catch (Exception)
                {
                    folder = null;
                }
                if (folder == null || !File.Exists(Path.Combine(folder, SettingFileName)))
                {
                    folder = Path.GetDirectoryName(assembly.Location);
                }
                return Path.Combine(folder, SettingFileName);
            }
        }

        /// <summary>
        /// reads the first CloudSetting element of the file; no file: the defaults.
        /// </summary>
        internal static CloudConfig Load(string settingFile)
        {
            var config = new CloudConfig();
            if (!File.Exists(settingFile))
            {
                return config;
            }
            var readerSettings = new XmlReaderSettings { IgnoreComments = true, IgnoreWhitespace = true, IgnoreProcessingInstructions = true };
            using (var reader = XmlReader.Create(settingFile, readerSettings))
            {
                try
                {
                    if (reader.ReadToFollowing(SectionName))
                    {
                        config.DeserializeElement(reader, false);
                    }
                }
                catch (Exception e) when (e is XmlException || e is ConfigurationErrorsException)
                {
                    var lineInfo = reader as IXmlLineInfo;
                    var message = e is ConfigurationException ? ((ConfigurationException)e).BareMessage : e.Message;
                    throw new ConfigurationErrorsException(string.Format("The settings file {0} is not valid: {1}", settingFile, message),
                        e, settingFile, lineInfo != null ? lineInfo.LineNumber : 0);
                }
            }
            return config;
        }

        /// <summary>
        /// writes the settings to the log when a job starts.
        /// </summary>
        public static void LogConfigToLogFile(JobType jobType)
        {
            var config = Instance;
            var settingFile = SettingFilePath;
            var sb = new StringBuilder();
            sb.AppendFormat("Settings of the {0} job, from {1}:", jobType, File.Exists(settingFile) ? settingFile : "the defaults (no settings file)");
            sb.AppendLine();
            foreach (var property in typeof(CloudConfig).GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var attribute = (ConfigurationPropertyAttribute)property.GetCustomAttributes(typeof(ConfigurationPropertyAttribute), false).FirstOrDefault();
                if (attribute == null || typeof(ConfigurationElement).IsAssignableFrom(property.PropertyType))
                {
                    continue;
                }
                sb.AppendFormat("    {0}:{1}", attribute.Name, property.GetValue(config, null)).AppendLine();
            }
            sb.AppendFormat("    EwsSetting: {0}", config.Office365Config.EwsSetting).AppendLine();
            foreach (var element in config.Office365Config.RetryExceptions.GetAllElements())
            {
                sb.AppendFormat("    RetryException: {0}", element).AppendLine();
            }
            sb.AppendFormat("    SharePoint ExceptionHandler: {0}", config.SharePointConfig.ExceptionHandler.GetDefaultElement()).AppendLine();
            LogFactory.LogInstance.WriteInfo(sb.ToString());
        }

        #region [Values of the running job (not in the settings file)]
        /// <summary>
        /// the tenant of the current job, found from the admin account.
        /// </summary>
        public string TenantName { get; set; }

        /// <summary>
        /// the error codes met by the current job ("429": requests throttled, "2001": ...).
        /// </summary>
        public List<string> ExceptionsList { get; } = new List<string>();

        public string BackupSiteType { get; set; }

        /// <summary>
        /// the template of the site collection being backed up.
        /// </summary>
        public string CurrentSiteTemplate { get; set; } = string.Empty;

        public bool IsRestoretoOriginalLocation { get; set; }

        /// <summary>
        /// the folders the current Exchange restore skipped, separated by ','.
        /// </summary>
        public string SkippedFoldersduringExchangeRestore { get; set; }
        #endregion

        #region [Elements]
        [ConfigurationProperty("Office365Config")]
        public Office365ConfigElement Office365Config
        {
            get { return (Office365ConfigElement)this["Office365Config"]; }
        }

        [ConfigurationProperty("SharePointConfig")]
        public SharePointConfigElement SharePointConfig
        {
            get { return (SharePointConfigElement)this["SharePointConfig"]; }
        }
        #endregion

        #region [Common]
        /// <summary>
        /// folder for temporary files (certificates); empty: a folder Pellara.Office365 in the system's temp folder.
        /// </summary>
        [ConfigurationProperty("TempFolder", DefaultValue = "")]
        public string TempFolder
        {
            get
            {
                var folder = (string)this["TempFolder"];
                return string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "Pellara.Office365") : folder;
            }
        }

        /// <summary>
        /// write every SQL statement of the catalog access to the log.
        /// </summary>
        [ConfigurationProperty("OutputSql", DefaultValue = false)]
        public bool OutputSql
        {
            get { return (bool)this["OutputSql"]; }
        }

        /// <summary>
        /// test switch: the Exchange catalog access does nothing.
        /// </summary>
        [ConfigurationProperty("TestDisableDbAccess", DefaultValue = false)]
        public bool TestDisableDbAccess
        {
            get { return (bool)this["TestDisableDbAccess"]; }
        }

        /// <summary>
        /// job progress: work threads hand their COM calls (activity log, progress) to the main thread.
        /// </summary>
        [ConfigurationProperty("MultiThreadEnable", DefaultValue = true)]
        public bool MultiThreadEnable
        {
            get { return (bool)this["MultiThreadEnable"]; }
        }

        /// <summary>
        /// job progress: ask whether the job is canceled once every this many checks.
        /// </summary>
        [IntegerValidator(MinValue = 1)]
        [ConfigurationProperty("QueryCanceledInterval", DefaultValue = 1)]
        public int QueryCanceledInterval
        {
            get { return (int)this["QueryCanceledInterval"]; }
        }

        /// <summary>
        /// job progress: minutes between two progress reports in the activity log of a backup.
        /// </summary>
        [ConfigurationProperty("UpdateRealProgressToUITimeSpanInMinute", DefaultValue = 5)]
        public int UpdateRealProgressToUITimeSpanInMinute
        {
            get { return (int)this["UpdateRealProgressToUITimeSpanInMinute"]; }
        }

        [ConfigurationProperty("LicenseCheck", DefaultValue = false)]
        public bool LicenseCheck
        {
            get { return (bool)this["LicenseCheck"]; }
            set { this["LicenseCheck"] = value; }
        }
        #endregion

        #region [Exchange]
        [ConfigurationProperty("EnablePublicFolder", DefaultValue = false)]
        public bool EnablePublicFolder
        {
            get { return (bool)this["EnablePublicFolder"]; }
        }

        /// <summary>
        /// local part of the address given to the public folders of a domain.
        /// </summary>
        [ConfigurationProperty("PublicFolderMailboxPrefix", DefaultValue = "publicfolder")]
        public string PublicFolderMailboxPrefix
        {
            get { return (string)this["PublicFolderMailboxPrefix"]; }
        }

        /// <summary>
        /// a folder without a folder class is a valid folder.
        /// </summary>
        [ConfigurationProperty("EnableEmptyFolderClass", DefaultValue = true)]
        public bool EnableEmptyFolderClass
        {
            get { return (bool)this["EnableEmptyFolderClass"]; }
        }

        [ConfigurationProperty("EnableBackupOffice365GroupMembers", DefaultValue = false)]
        public bool EnableBackupOffice365GroupMembers
        {
            get { return (bool)this["EnableBackupOffice365GroupMembers"]; }
        }

        [ConfigurationProperty("ShowEmptyGroups", DefaultValue = true)]
        public bool ShowEmptyGroups
        {
            get { return (bool)this["ShowEmptyGroups"]; }
        }

        [ConfigurationProperty("ShowSecurityGroup", DefaultValue = true)]
        public bool ShowSecurityGroup
        {
            get { return (bool)this["ShowSecurityGroup"]; }
        }

        [ConfigurationProperty("ShowOffice365GroupStyle", DefaultValue = true)]
        public bool ShowOffice365GroupStyle
        {
            get { return (bool)this["ShowOffice365GroupStyle"]; }
        }

        /// <summary>
        /// the address a mailbox is known by: 0 WindowsEmailAddress, 1 UserPrincipalName, 2 PrimarySmtpAddress.
        /// </summary>
        [ConfigurationProperty("MailboxSelectFieldForExchange", DefaultValue = 2)]
        public int MailboxSelectFieldForExchange
        {
            get { return (int)this["MailboxSelectFieldForExchange"]; }
        }

        /// <summary>
        /// the address a SharePoint user is known by: 0 MicrosoftOnlineServicesID, 1 UserPrincipalName, 2 WindowsEmailAddress.
        /// </summary>
        [ConfigurationProperty("MailboxSelectFieldForSharePoint", DefaultValue = 1)]
        public int MailboxSelectFieldForSharePoint
        {
            get { return (int)this["MailboxSelectFieldForSharePoint"]; }
        }

        /// <summary>
        /// test switch: above 0, the mailbox list is this many made-up mailboxes.
        /// </summary>
        [ConfigurationProperty("TestReturnThousandsMailboxes", DefaultValue = 0)]
        public int TestReturnThousandsMailboxes
        {
            get { return (int)this["TestReturnThousandsMailboxes"]; }
        }

        /// <summary>
        /// the folders an Exchange restore skips, as named in the activity log.
        /// </summary>
        [ConfigurationProperty("ExchangeSkipFolderInRestoe", DefaultValue = "TeamsMessagesData,Yammer Root")]
        public string ExchangeSkipFolderInRestoe
        {
            get { return (string)this["ExchangeSkipFolderInRestoe"]; }
        }

        /// <summary>
        /// size in MB of each item buffer of the item writer.
        /// </summary>
        [IntegerValidator(MinValue = 1)]
        [ConfigurationProperty("IOWriterBufferSize", DefaultValue = 1)]
        public int IOWriterBufferSize
        {
            get { return (int)this["IOWriterBufferSize"]; }
        }

        /// <summary>
        /// items waiting to be written at most.
        /// </summary>
        [IntegerValidator(MinValue = 1)]
        [ConfigurationProperty("IOWriterQueueCount", DefaultValue = 10)]
        public int IOWriterQueueCount
        {
            get { return (int)this["IOWriterQueueCount"]; }
        }

        /// <summary>
        /// milliseconds: a longer wait for the item writer is logged.
        /// </summary>
        [ConfigurationProperty("IOWriterWaitThreshold", DefaultValue = 1000)]
        public int IOWriterWaitThreshold
        {
            get { return (int)this["IOWriterWaitThreshold"]; }
        }
        #endregion

        #region [PowerShell]
        /// <summary>
        /// proxy of the remote PowerShell: -1 the EwsSetting proxy settings, else a ProxyAccessType value
        /// (0 None, 1 IEConfig, 2 WinHttpConfig, 4 AutoDetect, 8 NoProxyServer).
        /// </summary>
        [ConfigurationProperty("ProxyConfigValue", DefaultValue = -1)]
        public int ProxyConfigValue
        {
            get { return (int)this["ProxyConfigValue"]; }
        }

        [ConfigurationProperty("LiveIDConnectionUrl", DefaultValue = "https://outlook.office365.com/powershell-liveid/")]
        public string LiveIDConnectionUrl
        {
            get { return (string)this["LiveIDConnectionUrl"]; }
        }

        [ConfigurationProperty("SchemaUrl", DefaultValue = "http://schemas.microsoft.com/powershell/Microsoft.Exchange")]
        public string SchemaUrl
        {
            get { return (string)this["SchemaUrl"]; }
        }

        /// <summary>
        /// the PowerShell value given to [System.Net.ServicePointManager]::SecurityProtocol.
        /// </summary>
        [ConfigurationProperty("SecurityProtocolType", DefaultValue = "[System.Net.SecurityProtocolType]::Tls12")]
        public string SecurityProtocolType
        {
            get { return (string)this["SecurityProtocolType"]; }
        }

        /// <summary>
        /// PowerShell script that answers whether the .NET Framework release is at least {0}.
        /// </summary>
        [ConfigurationProperty("DotNetFrameworkVersionCommand", DefaultValue = "(Get-ItemProperty -Path 'HKLM:\\SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full' -Name Release).Release -ge {0}")]
        public string DotNetFrameworkVersionCommand
        {
            get { return (string)this["DotNetFrameworkVersionCommand"]; }
        }

        /// <summary>
        /// the .NET Framework release number required (461308: 4.7.1).
        /// </summary>
        [ConfigurationProperty("MinimumDotNetFrameworkVersionRequired", DefaultValue = 461308)]
        public int MinimumDotNetFrameworkVersionRequired
        {
            get { return (int)this["MinimumDotNetFrameworkVersionRequired"]; }
        }

        [ConfigurationProperty("RequiredPowerShellVersion", DefaultValue = "5.1")]
        public string RequiredPowerShellVersion
        {
            get { return (string)this["RequiredPowerShellVersion"]; }
        }

        [ConfigurationProperty("RequiredAzureAdModuleVersion", DefaultValue = "2.0.0.0")]
        public string RequiredAzureAdModuleVersion
        {
            get { return (string)this["RequiredAzureAdModuleVersion"]; }
        }

        [ConfigurationProperty("RequiredExchangeOnlineModuleVersion", DefaultValue = "2.0.5")]
        public string RequiredExchangeOnlineModuleVersion
        {
            get { return (string)this["RequiredExchangeOnlineModuleVersion"]; }
        }
        #endregion

        #region [SharePoint threads]
        /// <summary>
        /// SharePoint jobs run their tasks on several threads.
        /// </summary>
        [ConfigurationProperty("SharePointMultiThread", DefaultValue = false)]
        public bool SharePointMultiThread
        {
            get { return (bool)this["SharePointMultiThread"]; }
            set { this["SharePointMultiThread"] = value; }
        }

        /// <summary>
        /// Manual: the thread counts below; Auto: from the processor cores.
        /// </summary>
        [ConfigurationProperty("SharePointThreadSettingType", DefaultValue = ThreadSettingType.Manual)]
        public ThreadSettingType SharePointThreadSettingType
        {
            get { return (ThreadSettingType)this["SharePointThreadSettingType"]; }
        }

        [IntegerValidator(MinValue = 1)]
        [ConfigurationProperty("SharepointListMaxThreadCount", DefaultValue = 4)]
        public int SharepointListMaxThreadCount
        {
            get { return (int)this["SharepointListMaxThreadCount"]; }
            set { this["SharepointListMaxThreadCount"] = value; }
        }

        [IntegerValidator(MinValue = 1)]
        [ConfigurationProperty("SharePointDownloadInitThreadCount", DefaultValue = 2)]
        public int SharePointDownloadInitThreadCount
        {
            get { return (int)this["SharePointDownloadInitThreadCount"]; }
            set { this["SharePointDownloadInitThreadCount"] = value; }
        }

        [IntegerValidator(MinValue = 1)]
        [ConfigurationProperty("SharePointDownloadMaxThreadCount", DefaultValue = 4)]
        public int SharePointDownloadMaxThreadCount
        {
            get { return (int)this["SharePointDownloadMaxThreadCount"]; }
            set { this["SharePointDownloadMaxThreadCount"] = value; }
        }

        [IntegerValidator(MinValue = 1)]
        [ConfigurationProperty("SharepointEnumSiteForTreeThreadCount", DefaultValue = 4)]
        public int SharepointEnumSiteForTreeThreadCount
        {
            get { return (int)this["SharepointEnumSiteForTreeThreadCount"]; }
        }

        [IntegerValidator(MinValue = 1)]
        [ConfigurationProperty("SharepointGetUserThreadCount", DefaultValue = 4)]
        public int SharepointGetUserThreadCount
        {
            get { return (int)this["SharepointGetUserThreadCount"]; }
        }

        [IntegerValidator(MinValue = 1)]
        [ConfigurationProperty("SharePointSiteValidationThreadCount", DefaultValue = 4)]
        public int SharePointSiteValidationThreadCount
        {
            get { return (int)this["SharePointSiteValidationThreadCount"]; }
        }

        /// <summary>
        /// a backup writes the files of a list on another task while it reads the next items.
        /// </summary>
        [ConfigurationProperty("SharePointUseParallelism", DefaultValue = false)]
        public bool SharePointUseParallelism
        {
            get { return (bool)this["SharePointUseParallelism"]; }
        }
        #endregion

        #region [SharePoint]
        /// <summary>
        /// the server is SharePoint on premises (set from the site's address).
        /// </summary>
        [ConfigurationProperty("SharePointLocalServer", DefaultValue = false)]
        public bool SharePointLocalServer
        {
            get { return (bool)this["SharePointLocalServer"]; }
            set { this["SharePointLocalServer"] = value; }
        }

        /// <summary>
        /// a backup downloads the files and attachments of the list items.
        /// </summary>
        [ConfigurationProperty("SharePointTestDownloadFile", DefaultValue = true)]
        public bool SharePointTestDownloadFile
        {
            get { return (bool)this["SharePointTestDownloadFile"]; }
        }

        [ConfigurationProperty("EnableCanceleJob", DefaultValue = false)]
        public bool EnableCanceleJob
        {
            get { return (bool)this["EnableCanceleJob"]; }
        }

        /// <summary>
        /// list items read by one CAML query.
        /// </summary>
        [IntegerValidator(MinValue = 1)]
        [ConfigurationProperty("SharePointLoadListItemCountInCAML", DefaultValue = 1000)]
        public int SharePointLoadListItemCountInCAML
        {
            get { return (int)this["SharePointLoadListItemCountInCAML"]; }
        }

        /// <summary>
        /// above this many changed items of a list, a backup reads all its items instead of each changed one.
        /// </summary>
        [ConfigurationProperty("SharePointLoadItemThreshold", DefaultValue = 100)]
        public int SharePointLoadItemThreshold
        {
            get { return (int)this["SharePointLoadItemThreshold"]; }
        }

        /// <summary>
        /// pause between two reads of list items.
        /// </summary>
        [ConfigurationProperty("SharePointListAllItemSleepTimeInMS", DefaultValue = 0)]
        public int SharePointListAllItemSleepTimeInMS
        {
            get { return (int)this["SharePointListAllItemSleepTimeInMS"]; }
        }

        /// <summary>
        /// the memory-saving backup: a large list is backed up in parts of MaxItemstoProcessInAInterval items.
        /// </summary>
        [ConfigurationProperty("IsUseMemoryFix", DefaultValue = false)]
        public bool IsUseMemoryFix
        {
            get { return (bool)this["IsUseMemoryFix"]; }
        }

        [IntegerValidator(MinValue = 1)]
        [ConfigurationProperty("MaxItemstoProcessInAInterval", DefaultValue = 5000)]
        public int MaxItemstoProcessInAInterval
        {
            get { return (int)this["MaxItemstoProcessInAInterval"]; }
        }

        [ConfigurationProperty("SharePointNormalRequestTimeOutInSecond", DefaultValue = 180)]
        public int SharePointNormalRequestTimeOutInSecond
        {
            get { return (int)this["SharePointNormalRequestTimeOutInSecond"]; }
        }

        [IntegerValidator(MinValue = 1)]
        [ConfigurationProperty("SharePointRetryMaxCount", DefaultValue = 3)]
        public int SharePointRetryMaxCount
        {
            get { return (int)this["SharePointRetryMaxCount"]; }
        }

        [ConfigurationProperty("SharePointRequestRetrySecond", DefaultValue = 5)]
        public int SharePointRequestRetrySecond
        {
            get { return (int)this["SharePointRequestRetrySecond"]; }
        }

        /// <summary>
        /// a request with a time-out runs on a thread of the pool instead of a thread of its own.
        /// </summary>
        [ConfigurationProperty("UseAnotherThreadForTimeOut", DefaultValue = false)]
        public bool UseAnotherThreadForTimeOut
        {
            get { return (bool)this["UseAnotherThreadForTimeOut"]; }
        }

        /// <summary>
        /// seconds a file download or upload may take at most.
        /// </summary>
        [ConfigurationProperty("SharePointDownloadAndUploadFileTimeOut", DefaultValue = 3600)]
        public int SharePointDownloadAndUploadFileTimeOut
        {
            get { return (int)this["SharePointDownloadAndUploadFileTimeOut"]; }
        }

        /// <summary>
        /// seconds a file download or upload may take at least.
        /// </summary>
        [ConfigurationProperty("SharePointDownloadAndUploadFileTimeSecondAtLeast", DefaultValue = 180)]
        public int SharePointDownloadAndUploadFileTimeSecondAtLeast
        {
            get { return (int)this["SharePointDownloadAndUploadFileTimeSecondAtLeast"]; }
        }

        /// <summary>
        /// seconds a file download or upload may take per MB.
        /// </summary>
        [ConfigurationProperty("SharePointDownloadAndUploadFileSecondInSizeMB", DefaultValue = 10)]
        public int SharePointDownloadAndUploadFileSecondInSizeMB
        {
            get { return (int)this["SharePointDownloadAndUploadFileSecondInSizeMB"]; }
        }

        [IntegerValidator(MinValue = 1)]
        [ConfigurationProperty("SharePointDownloadFileBufferSize", DefaultValue = 81920)]
        public int SharePointDownloadFileBufferSize
        {
            get { return (int)this["SharePointDownloadFileBufferSize"]; }
        }

        /// <summary>
        /// internal names of the columns that a restore may fail to add to a content type, separated by ';'.
        /// </summary>
        [ConfigurationProperty("SharePointListNotSupportRestoreColumn", DefaultValue = "")]
        public string SharePointListNotSupportRestoreColumn
        {
            get { return (string)this["SharePointListNotSupportRestoreColumn"]; }
        }

        /// <summary>
        /// templates of the site collections a tenant backup lists, separated by ';'.
        /// </summary>
        [ConfigurationProperty("SharePointSupportedSiteTemplates", DefaultValue = "STS#0;STS#3;GROUP#0;SITEPAGEPUBLISHING#0")]
        public string SharePointSupportedSiteTemplates
        {
            get { return (string)this["SharePointSupportedSiteTemplates"]; }
        }

        /// <summary>
        /// templates of the personal sites (OneDrive) a tenant backup lists, separated by ';'.
        /// </summary>
        [ConfigurationProperty("SharepointSupportedPersonalSiteTemplates", DefaultValue = "SPSPERS#10")]
        public string SharepointSupportedPersonalSiteTemplates
        {
            get { return (string)this["SharepointSupportedPersonalSiteTemplates"]; }
        }

        /// <summary>
        /// site collections whose address contains one of these parts are left out, separated by ';' (no empty part: it matches every site).
        /// </summary>
        [ConfigurationProperty("ExcludeSitesWithPattern", DefaultValue = "/portals/hub;/sites/contenttypehub")]
        public string ExcludeSitesWithPattern
        {
            get { return (string)this["ExcludeSitesWithPattern"]; }
        }

        /// <summary>
        /// sites of these templates are read through the context of their parent, separated by ';'.
        /// </summary>
        public string[] TemplateTypesToUseSingleClientContext
        {
            get { return TemplateTypesToUseSingleClientContextValue.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries); }
        }

        [ConfigurationProperty("TemplateTypesToUseSingleClientContext", DefaultValue = "")]
        private string TemplateTypesToUseSingleClientContextValue
        {
            get { return (string)this["TemplateTypesToUseSingleClientContext"]; }
        }
        #endregion
    }
}
