/*
 * Wraps Azure AD directory reads behind static calls: listing and filtering groups by type,
 * expanding nested group membership, finding and restoring groups, and reading the tenant id, the
 * SharePoint admin URL, licensed SharePoint users and service principals. Each thread opens its
 * own instance with Open, and every static method forwards to that thread's instance until Close
 * disposes it. The password overload of Open drives a PowerShell runspace: scripts from
 * ScriptHelper are queued, run through PSInvoke, and any error records are turned into exceptions
 * by GetException. The certificate overload builds a Graph client that the Graph-based methods
 * pass to their helper objects. Group lists from both paths end in FilterGroup, which sorts them
 * by display name and turns them into plain Mailbox objects.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Threading;
using Pellara.Office365.Exchange.Data.Mail;
using Pellara.Office365.Exchange.EwsApi.Interface;
using Pellara.Office365.Exchange.Ex;
using Pellara.Office365.Log;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Exchange.Util.Setting;
using Azure.Identity;
using Microsoft.Graph;
using System.Security.Cryptography.X509Certificates;

namespace Pellara.Office365.Exchange.EwsApi.Impl.Common
{
    /// <summary>
    /// Holds one thread's connection state. The password constructor fills it with an open runspace
    /// and a PowerShell pipeline, and the certificate constructor fills it with a Graph client.
    /// Only the methods that match the constructor used will work on a given instance.
    /// </summary>
    public class AzureGroupExtension : IDisposable
    {
        /// <summary>
        /// Single instance for this class.
        /// </summary>
        [ThreadStatic]
        private static AzureGroupExtension _instance = null;
        /// <summary>
        /// Set only after the password constructor's ConnectAzure returns without throwing. Dispose
        /// reads it to decide whether the disconnect script has to run.
        /// </summary>
        private bool _connect = false;
        /// <summary>
        /// Assigned only by the certificate constructor. It is passed on every Graph query and
        /// stays null on runspace-backed instances.
        /// </summary>
        GraphServiceClient graphClient;
        /// <summary>
        /// Sync object
        /// </summary>
        private object _obj = new object();
        /// <summary>
        /// Pipeline shared by every PowerShell-based method. Commands queue on it through AddScript
        /// and are cleared by PSInvoke after each run, so two calls must not interleave on one
        /// instance.
        /// </summary>
        private PowerShell _ps;
        /// <summary>
        /// Opened in the password constructor before it is attached to _ps. It is closed and
        /// disposed in Dispose after the disconnect script has run.
        /// </summary>
        private Runspace _rs;
        /// <summary>
        /// Graph query helper created only by the certificate constructor. Each Graph-based method
        /// passes graphClient to it.
        /// </summary>
        private MSALGraphAPI graphclientService;
        /// <summary>
        /// Disposes this thread's instance and clears the slot. If nothing was opened on this
        /// thread, it only writes the two log lines.
        /// </summary>
        public static void Close()
        {
            WriteInfo("Close ps start.");
            if (_instance != null) { _instance.Dispose(); }
            _instance = null;
            WriteInfo("Close ps end.");
        }

        /// <summary>
        /// Runs a PowerShell script, so it needs an instance opened with a user name and password.
        /// It returns an empty string when no group row comes back.
        /// </summary>
        public static string GetGroupIdByName(string groupName)
        {
            WriteInfo("Get GetGroupIdByName start");
            string returnResult = _instance.GetGroupIdByNameInternal(groupName);
            WriteInfo("Get GetGroupIdByName end. Id:{0}", returnResult);
            return returnResult;
        }

        /// <summary>
        /// Needs an instance opened with the certificate overload, because the lookup goes through
        /// the Graph helper.
        /// </summary>
        public static string GetGroupIdByNameWithGraph(string groupName)
        {
            WriteInfo("Get GetGroupIdByName start");
            string returnResult = _instance.GetGroupIdByNameWithGraphInternal(groupName);
            WriteInfo("Get GetGroupIdByName end. Id:{0}", returnResult);
            return returnResult;
        }

        /// <summary>
        /// Throws through GetException if the restore script writes any error record. It needs the
        /// password-opened instance.
        /// </summary>
        public static void RestoreGroupById(string Id)
        {
            WriteInfo("Get RestoreGroupById start");
            _instance.RestoreGroupByIdInternal(Id);
            WriteInfo("Get RestoreGroupById end");
        }

        /// <summary>
        /// Graph counterpart of RestoreGroupById. It needs the certificate-opened instance.
        /// </summary>
        public static void RestoreGroupByIdWithGraph(string Id)
        {
            WriteInfo("Get RestoreGroupById start");
            _instance.RestoreGroupByIdwithGraph(Id);
            WriteInfo("Get RestoreGroupById end");
        }
        /// <summary>
        /// An empty or whitespace groupTypes lists every group, labelled "All". Otherwise
        /// groupTypes is a comma-separated list such as "MS365, SECURITY", and each entry runs its
        /// own script.
        /// </summary>
        public static List<Office365.Exchange.Data.Mail.Mailbox> GetAllGroups(string groupTypes = "")
        {
            WriteInfo("Get all group start");
            List<Office365.Exchange.Data.Mail.Mailbox> returnResult = _instance.GetAllGroupsInternal(groupTypes);
            WriteInfo("Get all group end. count:{0}", returnResult.Count);
            return returnResult;
        }

        /// <summary>
        /// Accepts the same groupTypes values as GetAllGroups. The groups are fetched from Graph
        /// once and sorted into types locally.
        /// </summary>
        public static List<Office365.Exchange.Data.Mail.Mailbox> GetAllGroupsFromGraph(string groupTypes = "")
        {
            WriteInfo("Get all group start");
            List<Office365.Exchange.Data.Mail.Mailbox> returnResult = _instance.GetAllGroupsInternalFromGaphClient(groupTypes);
            WriteInfo("Get all group end. count:{0}", returnResult.Count);
            return returnResult;
        }

        /// <summary>
        /// Returns the non-group members reached from the named groups, going down through nested
        /// groups, with one entry per display name. Names that match no group come back in
        /// selectedMailboxes. A null list expands every group.
        /// </summary>
        public static List<Data.Mail.Mailbox> GetAllMembersFromGroupsSingleThread(List<string> groupAndMailboxes, out List<string> selectedMailboxes)
        {
            WriteInfo("Get mailbox and group member start");
            List<Office365.Exchange.Data.Mail.Mailbox> returnResult = _instance.GetAllMembersFromGroupsSingleThreadInternal(groupAndMailboxes, out selectedMailboxes);
            WriteInfo("Get mailbox and group member end. member count:{0}", returnResult.Count);
            return returnResult;
        }

        /// <summary>
        /// Same expansion as GetAllMembersFromGroupsSingleThread, with both group listing and
        /// member reads done through Graph.
        /// </summary>
        public static List<Data.Mail.Mailbox> GetAllMembersFromGroupsSingleThreadFromGraph(List<string> groupAndMailboxes, out List<string> selectedMailboxes)
        {
            WriteInfo("Get mailbox and group member start");
            List<Office365.Exchange.Data.Mail.Mailbox> returnResult = _instance.GetAllMembersFromGroupsSingleThreadInternalGraph(groupAndMailboxes, out selectedMailboxes);
            WriteInfo("Get mailbox and group member end. member count:{0}", returnResult.Count);
            return returnResult;
        }
        /// <summary>
        /// A failed sign-in throws out of the constructor, so the assignment in InitInstance does
        /// not happen and this thread's slot keeps its previous value.
        /// </summary>
        public static void Open(string userName, string userPassword)
        {
            WriteInfo("Open ps start.");
            InitInstance(userName, userPassword);
            WriteInfo("Open ps end.");
        }

        /// <summary>
        /// Builds a Graph-backed instance from an app id and a certificate file. No runspace is
        /// created, so the PowerShell-based methods cannot run on this instance.
        /// </summary>
        public static void Open(string userName, string appId, string certificateFilePath, string certificatePassword)
        {
            WriteInfo("Open ps start.");
            InitInstance(userName, appId, certificateFilePath, certificatePassword);
            WriteInfo("Open ps end.");
        }

        /// <summary>
        /// Returns the SharePoint admin site URL built from the tenant's initial domain, not the
        /// domain itself. As a side effect it stores that domain in CloudConfig.
        /// </summary>
        public static string GetAzureAdDomain()
        {
            WriteInfo("Get GetAzureAdDomain start");
            string returnResult = _instance.GetAzureAdDomainInternal();
            WriteInfo("Get GetAzureAdDomain end. sharePointAdminSiteUrl:{0}", returnResult);
            return returnResult;
        }
        
        /// <summary>
        /// Builds the same kind of admin URL from the domain the Graph helper returns. It leaves
        /// CloudConfig unchanged.
        /// </summary>
        public static string GetAzureAdDomainWithGraph()
        {
            WriteInfo("Get GetAzureAdDomain start");
            string returnResult = _instance.GetAzureAdDomainWithGraphInternal();
            WriteInfo("Get GetAzureAdDomain end. sharePointAdminSiteUrl:{0}", returnResult);
            return returnResult;
        }

        /// <summary>
        /// Returns the ObjectId of the last row the tenant script outputs, or an empty string if
        /// the script outputs none.
        /// </summary>
        public static string GetAzureTenantId()
        {
            WriteInfo("Get GetTenantId start");
            string returnResult = _instance.GetTenantId();
            WriteInfo("Get GetTenantId end. TenantId:{0}", returnResult);
            return returnResult;
        }

        /// <summary>
        /// Graph counterpart of GetAzureTenantId. It needs the certificate-opened instance.
        /// </summary>
        public static string GetAzureTenantIdWithGraph()
        {
            WriteInfo("Get GetTenantId start");
            string returnResult = _instance.GetTenantIdWithGraph();
            WriteInfo("Get GetTenantId end. TenantId:{0}", returnResult);
            return returnResult;
        }
        /// <summary>
        /// Failures are logged inside the instance method and give an empty list instead of an
        /// exception.
        /// </summary>
        public static List<String> GetSharepointUserList()
        {
            WriteInfo("Get GetSharepointUserList start");
            List<String> sharepointUserList = _instance.GetSharepointUserListFromAzure();
            WriteInfo("Get GetSharepointUserList end. ");
            return sharepointUserList;
        }
        /// <summary>
        /// Graph counterpart of GetSharepointUserList. Any failure is also logged and gives an
        /// empty list.
        /// </summary>
        public static List<String> GetSharepointUserListFromGraphApi()
        {
            WriteInfo("Get GetSharepointUserList start");
            List<String> sharepointUserList = _instance.GetSharepointUserListWithGraph();
            WriteInfo("Get GetSharepointUserList end. ");
            return sharepointUserList;
        }
        /// <summary>
        /// Needs the certificate-opened instance. The list comes straight from the Graph helper.
        /// </summary>
        public static List<ServicePrincipal> GetAllServicePrincipalList()
        {
            WriteInfo("Get GetAllServicePrincipalListFromGaphClient start");
            List<ServicePrincipal> returnResult = _instance.GetAllServicePrincipalListFromGaphClient();
            WriteInfo("Get GetAllServicePrincipalListFromGaphClient end. count:{0}", returnResult.Count);
            return returnResult;
        }

        /// <summary>
        /// Looks up one service principal by application id through the Graph helper. The log text
        /// reuses the wording of the list call.
        /// </summary>
        public static ServicePrincipal GetServicePrincipalByAppId(string appID)
        {
            WriteInfo("Get GetAllServicePrincipalListFromGaphClient start");
            ServicePrincipal returnResult = _instance.GetServicePrincipalByAppIDFromGraphClient(appID);
            WriteInfo("Get GetAllServicePrincipalListFromGaphClient end.");
            return returnResult;
        }
        /// <summary>
        /// Replaces this thread's instance without disposing the one it replaces. Call Close first
        /// when reopening on the same thread.
        /// </summary>
        private static void InitInstance(string userName, string userPassword)
        {
            _instance = new AzureGroupExtension(userName, userPassword);
        }

        private static void InitInstance(string userName, string appId, string certificateFilePath, string certificatePassword)
        {
            _instance = new AzureGroupExtension(userName, appId, certificateFilePath, certificatePassword);
        }

        /// <summary>
        /// The constructor method.
        /// </summary>
        private AzureGroupExtension(string userName, string userPassword)
        {
            // The runspace is opened and attached to the pipeline before ConnectAzure runs,
            // because the connect scripts execute on it. _connect is set only if sign-in throws
            // nothing.
            _rs = RunspaceFactory.CreateRunspace();
            _ps = PowerShell.Create();
            _rs.Open();
            _ps.Runspace = _rs;
            ConnectAzure(userName, userPassword);
            _connect = true;
        }

        private AzureGroupExtension(string userName, string appId, string certificateFilePath, string certificatePassword)
        {
            // Only the Graph side is initialised here. _ps, _rs and _connect keep their defaults,
            // so Dispose does nothing for this kind of instance.
            CreateConnection createConnection = new CreateConnection();
            graphClient = createConnection.CreateGraphAPIConnection(userName, appId, certificateFilePath, certificatePassword);
            graphclientService = new MSALGraphAPI();
        }
        /// <summary>
        /// The dispose method.
        /// </summary>
        public void Dispose()
        {
            // The disconnect script runs while the pipeline and runspace still exist. It has to
            // come before they are released below.
            if (_connect)
            {
                DisconnectAzure();
            }
            if (_ps != null)
            {
                _ps.Dispose();
                _ps = null;
            }
            if (_rs != null)
            {
                // The runspace is closed before it is disposed. The field is then nulled so it is
                // not used again.
                _rs.Close();
                _rs.Dispose();
                _rs = null;
            }
        }

        /// <summary>
        /// All four log helpers pass their text through string.Format. A message containing literal
        /// braces has to go in as an argument, not as the format.
        /// </summary>
        private static void WriteLog(string format, params object[] args)
        {
            LogFactory.LogInstance.WriteDebug(string.Format(format, args));
        }
        private static void WriteInfo(string format, params object[] args)
        {
            LogFactory.LogInstance.WriteInfo(string.Format(format, args));
        }
        private static void WriteError(string format, params object[] args)
        {
            LogFactory.LogInstance.WriteError(string.Format(format, args));
        }
        private static void WriteWarning(string format, params object[] args)
        {
            LogFactory.LogInstance.WriteWarning(string.Format(format, args));
        }
        /// <summary>
        /// Connect to Azure
        /// </summary>
        private void ConnectAzure(string adminUserName, string adminPassword)
        {
            // The TLS setup script is queued ahead of the connect script, so one PSInvoke runs
            // both in that order. Any error record written during the run becomes an exception
            // from GetException.
            PowerShell powerShell = _ps;
            powerShell.AddScript(EwsServiceExtension.GetSecurityTypeTlsScript());
            powerShell.AddScript(ScriptHelper.GetConnectAzureScript(adminUserName, adminPassword));

            Collection<PSObject> powerShellResult = PSInvoke();
            if (powerShell.Streams.Error != null && powerShell.Streams.Error.Count > 0)
            {
                throw GetException(powerShell.Streams.Error);
            }
        }
        private void ConnectAzure(string adminUserName, string appId, string certificateFilePath, string certificatePassword)
        {
            PowerShell powerShell = _ps;
            powerShell.AddScript(EwsServiceExtension.GetSecurityTypeTlsScript());
            powerShell.AddScript(ScriptHelper.GetConnectAzureScript(adminUserName, appId, certificateFilePath, certificatePassword));
            PSInvoke();
        }
        /// <summary>
        /// Invokes the queued powershell commands.
        /// </summary>
        /// <returns>The powershell object result.</returns>
        private Collection<PSObject> PSInvoke()
        {
            // Every PowerShell query funnels through here. Callers queue scripts first and check
            // _ps.Streams.Error afterwards.
            try
            {
                // Clearing the error stream first means the records that callers check afterwards
                // come only from this run.
                _ps.Streams.Error.Clear();
                return _ps.Invoke();
            }
            finally
            {
                // Clearing the commands in finally, even when Invoke throws, keeps scripts from
                // one call from being run again by the next.
                _ps.Commands.Clear();
            }
        }
        /// <summary>
        /// Disconnects from Office 365
        /// </summary>
        private void DisconnectAzure()
        {
            // Called from Dispose while the runspace is still open. Any error records the script
            // writes are left in the stream.
            PowerShell powerShell = _ps;
            powerShell.AddScript(ScriptHelper.GetDisconnectAzureScript());
            PSInvoke();
        }
        #region converter
        /// <summary>
        /// Get Office365 exception
        /// </summary>
        private Exception GetException(PSDataCollection<ErrorRecord> erros)
        {
            // Joins every error record into one multi-line message, which the pattern checks below
            // search.
            StringBuilder str = new StringBuilder();
            foreach (var error in erros)
                str.AppendLine(error.ToString());
            var errorMsg = str.ToString();
            Office365Exception exception = null;
            // IndexOf > 0 counts a hit only when the text appears after the first character of the
            // joined message.
            if (errorMsg.IndexOf("Connect-AzureAD") > 0)
            {
                // The not-installed exception built here is thrown only as the inner exception of
                // the account error below. If no authentication pattern matches, it is not used.
                exception = new Office365Exception(Resource.Message.Not_Installed_AzureAd_Command);
                exception.NeedRetry = RetryStatus.No;
            }
            else if (errorMsg.IndexOf("Authentication Failure") > 0)
            {
                exception = new AccountErrorException();
                exception.NeedRetry = RetryStatus.No;
            }
            // Any of these substrings maps the failure to an invalid-admin-credential account
            // error that is not retried. "Authentic" alone matches the first two spellings as
            // well.
            if (errorMsg.IndexOf("Authentication Failure") > 0 ||
                errorMsg.IndexOf("FailedAuthentication") > 0 ||
                errorMsg.IndexOf("Authentic") > 0 ||
                errorMsg.IndexOf("invalid_grant") > 0 ||
                errorMsg.IndexOf("unknown_user_type") > 0 ||
                errorMsg.IndexOf("multi-factor authentication to access") > 0)
            {
                var ex = new AccountErrorException(AccountError.InvalidAdminCred, exception);
                ex.NeedRetry = RetryStatus.No;
                throw ex;

            }
            // Every other failure is logged and thrown as a plain Office365Exception carrying the
            // full joined text. The method never returns normally, so the throw at each call site
            // is never reached.
            var ex2 = new Office365Exception(errorMsg);
            ex2.NeedRetry = RetryStatus.No;
            WriteError("{0}", errorMsg);
            throw ex2;
        }
        /// <summary>
        /// Get the group id from an azure ps command result
        /// </summary>
        private string ConvertGroupToId(PSObject groupsObj)
        {
            WriteInfo("ConvertGroupToID Start");
            string groupId = string.Empty;
            // Any exception while reading the properties, such as a null Id value, is swallowed,
            // and the method then returns the empty string.
            try
            {
                foreach (var prop in groupsObj.Properties)
                {
                    if (prop.Name == "Id")
                    {
                        groupId = prop.Value.ToString();
                        break;
                    }

                }

            }
            catch (Exception)
            {
            }
            WriteInfo("ConvertGroupToId end");
            return groupId;
        }
        /// <summary>
        /// Convert azure ps command result to a Office365 mailbox object 
        /// </summary>
        private MailboxWithSecurity ConvertGroup(PSObject groupsObj, string groupType)
        {
            string displayName = string.Empty;
            string objId = string.Empty;
            string mailAddress = string.Empty;
            string grouptypeStr = string.Empty;
            bool securityEnabled = false;
            bool mailEnabled = false;
            // Always true here. The mail address is therefore the lower-cased display name, and
            // the Mail property is ignored: "Sales Team" becomes "sales team".
            bool useDisplayNameAsAddress = true;
            foreach (var prop in groupsObj.Properties)
            {
                if (prop.Name == "DisplayName")
                    displayName = prop.Value.ToString();
                else if (prop.Name == "Id")
                {
                    objId = prop.Value.ToString();
                }
                else if (prop.Name == "Mail")
                {
                    if (prop.Value != null)
                        mailAddress = prop.Value.ToString().ToLower();
                }
                else if (prop.Name == "GroupTypes" && prop.Value != null)
                {
                    var groupTypeList = prop.Value as List<string>;
                    if (groupTypeList != null && groupTypeList.Count > 0)
                    {
                        grouptypeStr = string.Join(",", groupTypeList);
                    }
                }
                else if (prop.Name == "SecurityEnabled")
                {
                    securityEnabled = Convert.ToBoolean(prop.Value);
                }
                else if (prop.Name == "MailEnabled")
                {
                    mailEnabled = Convert.ToBoolean(prop.Value);
                }
            }

            // Group entries are keyed by this lower-cased display name later on, which is why the
            // display name stands in for the address.
            mailAddress = useDisplayNameAsAddress ? displayName.ToLower() : mailAddress;
            MailboxWithSecurity returnResult = new MailboxWithSecurity(displayName, mailAddress);
            returnResult.Id = objId;
            returnResult.MailboxType = Office365MailboxTypeUtil.GetOffice365MailboxTypeStr(Office365MailboxType.Office365Group);
            // The label comes from the caller, not from the GroupTypes property read above.
            returnResult.GroupTypes = groupType;
            // The two flags are kept on MailboxWithSecurity only until FilterGroup converts the
            // entries to plain Mailbox objects.
            returnResult.Security = securityEnabled;
            returnResult.MailEnabled = mailEnabled;
            return returnResult;
        }

        /// <summary>
        /// Graph counterpart of GetGroupIdByNameInternal. The result is returned exactly as the
        /// helper gives it.
        /// </summary>
        private string GetGroupIdByNameWithGraphInternal(string groupName)
        {
            WriteInfo("GetGroupIdByNameWithGraphInternal start");
            return graphclientService.GetGroupIdByName(graphClient, groupName);
        }
        private string GetGroupIdByNameInternal(string groupName)
        {

            string groupId = "";
            PowerShell powerShell = _ps;
            powerShell.AddScript(ScriptHelper.GetGroupIdScripts(groupName));
            Collection<PSObject> powerShellResult = PSInvoke();
            if (powerShell.Streams.Error != null && powerShell.Streams.Error.Count > 0)
            {
                throw GetException(powerShell.Streams.Error);
            }
            foreach (PSObject PSObjRow in powerShellResult)
            {
                // Only the first result row is used. Any other rows with the same name are
                // ignored.
                groupId = ConvertGroupToId(PSObjRow);

                break;
            }
            return groupId;
        }
        /// <summary>
        /// Get Azure AD Domain
        /// </summary>
        private string GetAzureAdDomainWithGraphInternal()
        {
            WriteInfo("GetAzureAdDomainWithGraphInternal start");
            string sharePointAdminSiteUrl = "";
            string domainFirst = graphclientService.GetDomainName(graphClient);
            sharePointAdminSiteUrl = "https://" + domainFirst.Split('.')[0] + "-admin.sharepoint.com";
            WriteInfo("GetAzureAdDomainWithGraphInternal end");
            return sharePointAdminSiteUrl;

        }
        private string GetAzureAdDomainInternal()
        {
            string sharePointAdminSiteUrl = "";
            PowerShell powerShell = _ps;
            powerShell.AddScript(ScriptHelper.Get_AzureADDomain());
            Collection<PSObject> powerShellResult = PSInvoke();
            if (powerShell.Streams.Error != null && powerShell.Streams.Error.Count > 0)
            {
                throw GetException(powerShell.Streams.Error);
            }
            // Projects each result row to Name and IsInitial and round-trips it through JSON. This
            // maps the PowerShell properties onto SpDomain by name.
            var domainjson = JsonConvert.SerializeObject(from d in powerShellResult
                                                         select new
                                                         {
                                                             Name = d.Properties["Name"].Value,
                                                             IsInitial = d.Properties["IsInitial"].Value
                                                         }, new JsonSerializerSettings
                                                         {
                                                             PreserveReferencesHandling = PreserveReferencesHandling.Objects,
                                                             Formatting = Newtonsoft.Json.Formatting.Indented
                                                         });
            EwsServiceExtension.SpDomain[] domains = JsonConvert.DeserializeObject<EwsServiceExtension.SpDomain[]>(domainjson, new JsonSerializerSettings
            {
                PreserveReferencesHandling = PreserveReferencesHandling.Objects,
                Formatting = Newtonsoft.Json.Formatting.Indented
            });
            // Picks the domain flagged as initial. If no row has IsInitial true, FirstOrDefault
            // yields null and reading Name throws.
            var domainFirst = domains.FirstOrDefault(s => s.IsInitial == true).Name;
            // Stored so other code can read the tenant name from CloudConfig. The Graph path does
            // not set it.
            CloudConfig.Instance.TenantName = domainFirst;
            sharePointAdminSiteUrl = "https://" + domainFirst.Split('.')[0] + "-admin.sharepoint.com";
            return sharePointAdminSiteUrl;
        }
        /// <summary>
        /// Get Licensed sharepoint Users From Azure
        /// </summary>
        private List<string> GetSharepointUserListWithGraph()
        {
            WriteInfo("GetSharepointUserListWithGraph end");
            List<string> sharepointUserList = new List<string>();
            // sharepointUserList is replaced only after every step succeeds. A failure at any step
            // therefore returns the empty list created above.
            try
            {
                // Asks the helper for the SHAREPOINT subscription data. Its
                // subscriptionFeatureFromPlanList is the key set tested in GetSPLicensedUsersList.
                var SubscriptionList = graphclientService.GetSubscriptionList(graphClient, "SHAREPOINT");
                var usersList = graphclientService.GetUsersListwithSkus(graphClient);
                // The tenant id is needed because the subscription keys are matched as tenant id,
                // underscore, SKU id.
                string tenantId = GetTenantIdWithGraph();
                sharepointUserList = GetSPLicensedUsersList(usersList, SubscriptionList.subscriptionFeatureFromPlanList, tenantId);

            }
            catch (Exception ex)
            {
                WriteError("GetSharepointUserListFromAzure() fails with exception {0} {1}", ex.Message, ex.StackTrace);
            }
            WriteInfo("GetSharepointUserListWithGraph end");
            return sharepointUserList;
        }
        private List<string> GetSharepointUserListFromAzure()
        {
            List<string> sharepointUserList = new List<string>();
            // Any exception in the four steps is logged and the empty list is returned. Partial
            // results are never returned.
            try
            {
                // The subscriptions are read first because GetFeatureFromPlanSubscriptionList runs
                // one script per index of this list.
                var SubscriptionList = GetSubscriptionsList();
                var spSubscriptionList = GetFeatureFromPlanSubscriptionList(SubscriptionList);
                // Users come back keyed by user principal name, each with the SKU ids assigned to
                // them.
                var usersList = GetAzureADUsersList();
                string tenantId = GetTenantId();
                sharepointUserList = GetSPLicensedUsersList(usersList, spSubscriptionList, tenantId);

            }
            catch (Exception ex)
            {
                WriteError("GetSharepointUserListFromAzure() fails with exception {0} {1}", ex.Message, ex.StackTrace);
            }
            return sharepointUserList;
        }


        /// <summary>
        /// Restore deleted Group by ID.
        /// </summary>
        private void RestoreGroupByIdInternal(string Id)
        {
            PowerShell powerShell = _ps;
            // Throws through GetException if the restore script writes any error record. Nothing
            // else is read from the result.
            powerShell.AddScript(ScriptHelper.RestoreGroupIdScripts(Id));
            Collection<PSObject> powerShellResult = PSInvoke();
            if (powerShell.Streams.Error != null && powerShell.Streams.Error.Count > 0)
            {
                throw GetException(powerShell.Streams.Error);
            }

        }

        /// <summary>
        /// Restore Group
        /// </summary>
        private void RestoreGroupByIdwithGraph(string Id)
        {
            WriteInfo("RestoreGroupByIdwithGraph start");
            // The Graph helper is given the id as passed. No result or error is checked here.
            graphclientService.RestoreDeletedGroupifExists(graphClient, Id);
        }
        private List<ServicePrincipal> GetAllServicePrincipalListFromGaphClient()
        {
            WriteInfo("GetAllServicePrincipalListFromGaphClient start");
            // Graph counterpart used only by GetAllServicePrincipalList. It returns the helper's
            // list as is.
            return graphclientService.GetServicPrincipal(graphClient);
        }
        private ServicePrincipal GetServicePrincipalByAppIDFromGraphClient(string appId)
        {
            WriteInfo("GetAllServicePrincipalListFromGaphClient start");
            return graphclientService.GetServicPrincipalByID(graphClient, appId);
        }
        private void AddGroupMemberIntoList(Microsoft.Graph.Group group, string groupType, ref List<MailboxWithSecurity> returnResult, int groupMemberCount)
        {
            // Equivalent to ShowEmptyGroups || groupMemberCount > 0. When empty groups are hidden,
            // a count of 0 drops the group.
            if (CloudConfig.Instance.ShowEmptyGroups || (!CloudConfig.Instance.ShowEmptyGroups && groupMemberCount > 0))
            {
                string displayName = string.Empty;
                // As in ConvertGroup, the lower-cased display name is used as the mail address.
                displayName = group.DisplayName.ToLower();
                var groupNew = new MailboxWithSecurity(group.DisplayName, displayName);
                groupNew.Id = group.Id;
                groupNew.MailboxType = Office365MailboxTypeUtil.GetOffice365MailboxTypeStr(Office365MailboxType.Office365Group);
                groupNew.GroupTypes = groupType;
                // Both nullable flags must be set on the Graph group. Reading Value on a null flag
                // throws InvalidOperationException.
                groupNew.Security = group.SecurityEnabled.Value;
                groupNew.MailEnabled = group.MailEnabled.Value;
                returnResult.Add(groupNew);
            }
        }

        /// <summary>
        /// Get the groups of the given types from the graph client
        /// </summary>
        private List<Office365.Exchange.Data.Mail.Mailbox> GetAllGroupsInternalFromGaphClient(string groupTypes = "")
        {
            List<MailboxWithSecurity> returnResult = null;
            // An empty or whitespace filter adds every group once, labelled "All". Member counts
            // are fetched only when empty groups are hidden, at one Graph call per group.
            if (string.IsNullOrWhiteSpace(groupTypes))
            {
                WriteInfo("Started getting all the groups from graph client");
                var graphHelper = new TeamGroup();
                var allGroups = graphHelper.GetAllGroups(graphClient);
                WriteInfo($"Got {allGroups.Count()} groups from the azure ad ");
                returnResult = new List<MailboxWithSecurity>(allGroups.Count());
                foreach (var singleGroup in allGroups)
                {
                    int groupMemberCount = 0;
                    if (!CloudConfig.Instance.ShowEmptyGroups)
                    {
                        int currentGroupMemberCount = graphclientService.GetGroupMembersCount(graphClient, singleGroup.Id);
                        WriteInfo($"Got {currentGroupMemberCount} group member for the group {singleGroup.Id} ");
                        groupMemberCount = currentGroupMemberCount;
                    }
                    AddGroupMemberIntoList(singleGroup, "All", ref returnResult, groupMemberCount);
                }
            }
            else
            {
                WriteInfo("Started getting all the groups from graph client");
                var graphHelper = new TeamGroup();
                var allGroups = graphHelper.GetAllGroups(graphClient);
                WriteInfo($"Got {allGroups.Count()} groups from the azure ad ");
                returnResult = new List<MailboxWithSecurity>(allGroups.Count());
                // With a filter, every group is first sorted into exactly one bucket by the checks
                // below. The requested types are then read from those buckets.
                var ms365GrupsList = new List<Microsoft.Graph.Group>();
                var distributionGroupList = new List<Microsoft.Graph.Group>();
                var mailSecurityGroupList = new List<Microsoft.Graph.Group>();
                var mailEnabledGroupList = new List<Microsoft.Graph.Group>();
                var securityGroupList = new List<Microsoft.Graph.Group>();
                foreach (var singleGroup in allGroups)
                {
                    var unified = "Unified";
                    bool ms365Group = false;
                    // A GroupTypes entry of "Unified" marks a Microsoft 365 group. A Graph group
                    // with a null GroupTypes would make Contains throw.
                    ms365Group = singleGroup.GroupTypes.Contains(unified);
                    // The conditions are tried in order, so a mail-enabled Unified group lands in
                    // the MS365 bucket whatever its security flag is.
                    if (ms365Group && singleGroup.MailEnabled == true)
                    {
                        ms365GrupsList.Add(singleGroup);
                    }
                    else if (!ms365Group && singleGroup.MailEnabled == false && singleGroup.SecurityEnabled == true)
                    {
                        securityGroupList.Add(singleGroup);
                    }
                    else if (!ms365Group && singleGroup.MailEnabled == true && singleGroup.SecurityEnabled == true)
                    {
                        mailSecurityGroupList.Add(singleGroup);
                    }
                    else if (!ms365Group && singleGroup.MailEnabled == true && singleGroup.SecurityEnabled == false)
                    {
                        distributionGroupList.Add(singleGroup);
                    }
                    else
                    {
                        // Groups matching none of the four patterns, for example a Unified group
                        // that is not mail-enabled, land here.
                        mailEnabledGroupList.Add(singleGroup);
                    }
                }
                // The filter is split on commas and each entry is trimmed. Empty entries are
                // dropped: "MS365,,SECURITY " gives "MS365" and "SECURITY".
                string[] groupTypesArray = groupTypes.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string singgleGroupType in groupTypesArray)
                {
                    string trimmedgroupType = singgleGroupType.Trim();

                    // Entries are compared case-sensitively. "ShowAll" adds the MS365,
                    // DISTRIBUTION, SECURITY and MAIL_ENABLED_SECURITY buckets, and unknown
                    // entries add nothing.
                    if ((trimmedgroupType == "MS365") || (trimmedgroupType == "ShowAll"))
                    {
                        foreach (var singleGroup in ms365GrupsList)
                        {

                            int groupMemberCount = 0;
                            if (!CloudConfig.Instance.ShowEmptyGroups)
                            {
                                int currentGroupMemberCount = graphclientService.GetGroupMembersCount(graphClient, singleGroup.Id);
                                WriteInfo($"Got {currentGroupMemberCount} group member for the group {singleGroup.Id} ");
                                groupMemberCount = currentGroupMemberCount;
                            }
                            // Nothing removes repeats across entries. "MS365,ShowAll" adds each
                            // MS365 group twice.
                            AddGroupMemberIntoList(singleGroup, "MS365", ref returnResult, groupMemberCount);
                        }
                    }
                    if ((trimmedgroupType == "DISTRIBUTION") || (trimmedgroupType == "ShowAll"))
                    {
                        foreach (var singleGroup in distributionGroupList)
                        {
                            int groupMemberCount = 0;
                            if (!CloudConfig.Instance.ShowEmptyGroups)
                            {
                                int currentGroupMemberCount = graphclientService.GetGroupMembersCount(graphClient, singleGroup.Id);
                                WriteInfo($"Got {currentGroupMemberCount} group member for the group {singleGroup.Id} ");
                                groupMemberCount = currentGroupMemberCount;
                            }
                            AddGroupMemberIntoList(singleGroup, "DISTRIBUTION", ref returnResult, groupMemberCount);
                        }
                    }
                    if ((trimmedgroupType == "SECURITY") || (trimmedgroupType == "ShowAll"))
                    {
                        foreach (var singleGroup in securityGroupList)
                        {

                            int groupMemberCount = 0;
                            if (!CloudConfig.Instance.ShowEmptyGroups)
                            {
                                int currentGroupMemberCount = graphclientService.GetGroupMembersCount(graphClient, singleGroup.Id);
                                WriteInfo($"Got {currentGroupMemberCount} group member for the group {singleGroup.Id} ");
                                groupMemberCount = currentGroupMemberCount;
                            }
                            AddGroupMemberIntoList(singleGroup, "SECURITY", ref returnResult, groupMemberCount);
                        }
                    }
                    if ((trimmedgroupType == "MAIL_ENABLED_SECURITY") || (trimmedgroupType == "ShowAll"))
                    {
                        foreach (var singleGroup in mailSecurityGroupList)
                        {
                            int groupMemberCount = 0;
                            if (!CloudConfig.Instance.ShowEmptyGroups)
                            {
                                int currentGroupMemberCount = graphclientService.GetGroupMembersCount(graphClient, singleGroup.Id);
                                WriteInfo($"Got {currentGroupMemberCount} group member for the group {singleGroup.Id} ");
                                groupMemberCount = currentGroupMemberCount;
                            }
                            AddGroupMemberIntoList(singleGroup, "MAIL_ENABLED_SECURITY", ref returnResult, groupMemberCount);
                        }
                    }
                }
            }
            // Both branches finish in FilterGroup, which sorts by display name and converts to
            // plain Mailbox objects.
            return FilterGroup(returnResult);

        }
        /// <summary>
        /// Get the groups of the given types with azure ps commands
        /// </summary>
        private List<Office365.Exchange.Data.Mail.Mailbox> GetAllGroupsInternal(string groupTypes = "")
        {
            List<MailboxWithSecurity> returnResult = null;
            // The unfiltered branch runs one script for all groups and labels every kept row
            // "All".
            if (string.IsNullOrWhiteSpace(groupTypes))
            {
                WriteInfo("GetAllGroupsScript() Prepartion");
                PowerShell powerShell = _ps;
                powerShell.AddScript(ScriptHelper.GetAllGroupsScript(""));
                WriteInfo("GetAllGroupsScript() start command execution");
                Collection<PSObject> powerShellResult = PSInvoke();
                WriteInfo("GetAllGroupsScript() end command execution");
                if (powerShell.Streams.Error != null && powerShell.Streams.Error.Count > 0)
                {
                    throw GetException(powerShell.Streams.Error);
                }
                returnResult = new List<MailboxWithSecurity>(powerShellResult.Count);
                WriteInfo("GetAllGroupsScript() Start making the respons, count {0}", powerShellResult.Count);
                foreach (PSObject groupInfo in powerShellResult)
                {
                    // Rows without an Id property are skipped entirely.
                    PSPropertyInfo groupId = groupInfo.Properties.FirstOrDefault(p => p.Name == "Id");
                    if (groupId != null)
                    {
                        int groupMemberCount = 0;
                        if (!CloudConfig.Instance.ShowEmptyGroups)
                        {
                            // Every GetGroupMemberCount call runs its own script, so hiding empty
                            // groups costs one extra invocation per group.
                            groupMemberCount = GetGroupMemberCount(powerShell, (string)groupId.Value);
                        }
                        if (CloudConfig.Instance.ShowEmptyGroups || (!CloudConfig.Instance.ShowEmptyGroups && groupMemberCount > 0))
                        {
                            returnResult.Add(ConvertGroup(groupInfo, "All"));
                        }
                    }
                }
                WriteInfo("GetAllGroupsScript() end making the respons, count {0}", powerShellResult.Count);
            }
            else
            {
                // Each trimmed, non-empty entry runs its own script. Results are appended in the
                // order of the entries.
                string[] groupTypesArray = groupTypes.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                returnResult = new List<MailboxWithSecurity>(1);
                foreach (string singgleGroupType in groupTypesArray)
                {
                    string trimmedgroupType = singgleGroupType.Trim();
                    PowerShell powerShell = _ps;
                    // The trimmed entry is handed to the script builder. The branches below then
                    // apply their own checks on top of what the script returns.
                    powerShell.AddScript(ScriptHelper.GetAllGroupsScript(trimmedgroupType));
                    Collection<PSObject> powerShellResult = PSInvoke();
                    if (powerShell.Streams.Error != null && powerShell.Streams.Error.Count > 0)
                    {
                        throw GetException(powerShell.Streams.Error);
                    }

                    WriteInfo("GetAllGroupsScript() Start making the respons, count {0}", powerShellResult.Count);
                    foreach (PSObject groupInfo in powerShellResult)
                    {
                        // Kept only if GroupTypes contains "Unified" and the group is mail-enabled
                        // without security. GroupTypes must be present as a List<string>, or the
                        // Any call throws.
                        if (trimmedgroupType == "MS365")
                        {
                            var groupTypeProperty = groupInfo.Properties.FirstOrDefault(p => p.Name == "GroupTypes");
                            var groupId = groupInfo.Properties.FirstOrDefault(p => p.Name == "Id");
                            if (groupId != null && (groupTypeProperty.Value as List<string>).Any(u => u == "Unified"))
                            {
                                int groupMemberCount = 0;
                                if (!CloudConfig.Instance.ShowEmptyGroups)
                                {
                                    groupMemberCount = GetGroupMemberCount(powerShell, (string)groupId.Value);
                                }
                                if (CloudConfig.Instance.ShowEmptyGroups || (!CloudConfig.Instance.ShowEmptyGroups && groupMemberCount > 0))
                                {
                                    var newMailbox = ConvertGroup(groupInfo, trimmedgroupType);
                                    if ((newMailbox.MailEnabled == true) && (newMailbox.Security == false))
                                    {
                                        returnResult.Add(newMailbox);
                                    }
                                }
                            }
                        }
                        else if (trimmedgroupType == "DISTRIBUTION")
                        {
                            var groupTypeProperty = groupInfo.Properties.FirstOrDefault(p => p.Name == "GroupTypes");
                            var groupId = groupInfo.Properties.FirstOrDefault(p => p.Name == "Id");
                            // Kept only if GroupTypes is an empty list and the group is
                            // mail-enabled without security. This separates distribution lists
                            // from Unified groups.
                            if (groupId != null && (groupTypeProperty.Value as List<string>).Count == 0)
                            {
                                int groupMemberCount = 0;
                                if (!CloudConfig.Instance.ShowEmptyGroups)
                                {
                                    groupMemberCount = GetGroupMemberCount(powerShell, (string)groupId.Value);
                                }
                                if (CloudConfig.Instance.ShowEmptyGroups || (!CloudConfig.Instance.ShowEmptyGroups && groupMemberCount > 0))
                                {
                                    var newMailbox = ConvertGroup(groupInfo, trimmedgroupType);
                                    if ((newMailbox.MailEnabled == true) && (newMailbox.Security == false))
                                    {
                                        returnResult.Add(newMailbox);
                                    }
                                }
                            }
                        }
                        else if (trimmedgroupType == "SECURITY")
                        {
                            // Kept only if the group is security-enabled and not mail-enabled.
                            var groupId = groupInfo.Properties.FirstOrDefault(p => p.Name == "Id");
                            if (groupId != null)
                            {
                                int groupMemberCount = 0;
                                if (!CloudConfig.Instance.ShowEmptyGroups)
                                {
                                    groupMemberCount = GetGroupMemberCount(powerShell, (string)groupId.Value);
                                }
                                if (CloudConfig.Instance.ShowEmptyGroups || (!CloudConfig.Instance.ShowEmptyGroups && groupMemberCount > 0))
                                {
                                    var newMailbox = ConvertGroup(groupInfo, trimmedgroupType);
                                    if ((newMailbox.MailEnabled == false) && (newMailbox.Security == true))
                                    {
                                        returnResult.Add(newMailbox);
                                    }
                                }
                            }
                        }
                        else if (trimmedgroupType == "MAIL_ENABLED_SECURITY")
                        {
                            // Kept only if the group is both mail-enabled and security-enabled.
                            var groupId = groupInfo.Properties.FirstOrDefault(p => p.Name == "Id");
                            if (groupId != null)
                            {
                                int groupMemberCount = 0;
                                if (!CloudConfig.Instance.ShowEmptyGroups)
                                {
                                    groupMemberCount = GetGroupMemberCount(powerShell, (string)groupId.Value);
                                }
                                if (CloudConfig.Instance.ShowEmptyGroups || (!CloudConfig.Instance.ShowEmptyGroups && groupMemberCount > 0))
                                {
                                    var newMailbox = ConvertGroup(groupInfo, trimmedgroupType);
                                    if ((newMailbox.MailEnabled == true) && (newMailbox.Security == true))
                                    {
                                        returnResult.Add(newMailbox);
                                    }
                                }
                            }
                        }
                        else if (trimmedgroupType == "ShowAll")
                        {
                            // ShowAll keeps every row with an Id. It then relabels each row from
                            // its flags instead of filtering it.
                            var groupId = groupInfo.Properties.FirstOrDefault(p => p.Name == "Id");
                            if (groupId != null)
                            {
                                int groupMemberCount = 0;
                                if (!CloudConfig.Instance.ShowEmptyGroups)
                                {
                                    groupMemberCount = GetGroupMemberCount(powerShell, (string)groupId.Value);
                                }
                                if (CloudConfig.Instance.ShowEmptyGroups || (!CloudConfig.Instance.ShowEmptyGroups && groupMemberCount > 0))
                                {
                                    var newMailbox = ConvertGroup(groupInfo, "");
                                    // The flags are tested in order. A group with both flags false
                                    // matches no branch and keeps the empty label.
                                    if ((newMailbox.MailEnabled == true) && (newMailbox.Security == true))
                                    {
                                        newMailbox.GroupTypes = "MAIL_ENABLED_SECURITY";
                                    }
                                    else if ((newMailbox.MailEnabled == false) && (newMailbox.Security == true))
                                    {
                                        newMailbox.GroupTypes = "SECURITY";
                                    }
                                    else if ((newMailbox.MailEnabled == true) && (newMailbox.Security == false) && !((groupInfo.Properties["GroupTypes"]?.Value as List<string>)?.Contains("Unified") ?? false))
                                    {
                                        newMailbox.GroupTypes = "Distribution";
                                    }
                                    else if ((newMailbox.MailEnabled == true) && (newMailbox.Security == false))
                                    {
                                        // Reached only when the Unified marker is present, so
                                        // these become MS365.
                                        newMailbox.GroupTypes = "MS365";
                                    }
                                    LogFactory.LogInstance.WriteInfo($"Group Name {newMailbox.DisplayName}");
                                    returnResult.Add(newMailbox);

                                }
                            }
                        }
                        else
                        {
                            // Any other entry keeps every row with an Id, unfiltered, labelled
                            // with the entry text itself.
                            var groupId = groupInfo.Properties.FirstOrDefault(p => p.Name == "Id");
                            if (groupId != null)
                            {
                                int groupMemberCount = 0;
                                if (!CloudConfig.Instance.ShowEmptyGroups)
                                {
                                    WriteInfo("Validate group members", powerShellResult.Count);
                                    groupMemberCount = GetGroupMemberCount(powerShell, (string)groupId.Value);
                                }
                                if (CloudConfig.Instance.ShowEmptyGroups || (!CloudConfig.Instance.ShowEmptyGroups && groupMemberCount > 0))
                                {
                                    returnResult.Add(ConvertGroup(groupInfo, trimmedgroupType));
                                }
                            }
                        }
                    }
                    WriteInfo("GetAllGroupsScript() end making the respons, count {0}", powerShellResult.Count);
                }
            }
            return FilterGroup(returnResult);

        }

        /// <summary>
        /// Get the count of members in given group
        /// </summary>
        private int GetGroupMemberCount(PowerShell ps, string groupId)
        {
            StringBuilder scriptBuilder = new StringBuilder();
            // The group id is placed in a single-quoted PowerShell literal with each quote
            // doubled: an id a'b becomes 'a''b'.
            scriptBuilder.AppendFormat("$memberCount = (Get-AzureAdGroupMember -All 1 -ObjectId '{0}').Count; \n", groupId == null ? null : groupId.Replace("'", "''"));
            scriptBuilder.Append("return $memberCount; \n");
            ps.AddScript(scriptBuilder.ToString());
            Collection<PSObject> powerShellResult = PSInvoke();
            // Reads the first result as an int. An empty result or a non-int value throws here,
            // and the error stream is not consulted. The script runs on _ps through PSInvoke,
            // whatever pipeline is passed in.
            return (int)powerShellResult[0].BaseObject;
        }


        private int GetGroupMemberCountWithGraph(string groupId)
        {
            WriteInfo("GetGroupMemberCountWithGraph start");
            // Graph counterpart of GetGroupMemberCount. It returns the helper's count as is.
            return graphclientService.GetGroupMembersCount(graphClient, groupId);
        }

        /// <summary>
        /// Sort the groups by display name and convert them to Office365 mailbox objects
        /// </summary>
        private List<Office365.Exchange.Data.Mail.Mailbox> FilterGroup(List<MailboxWithSecurity> result)
        {
            // Sorts in place by display name with culture-sensitive string comparison. Despite the
            // name, nothing is removed.
            result.Sort((m1, m2) => { return m1.DisplayName.CompareTo(m2.DisplayName); });
            List<Office365.Exchange.Data.Mail.Mailbox> returnResult = new List<Office365.Exchange.Data.Mail.Mailbox>(result.Count);
            foreach (var m in result)
            {
                // Convert drops the Security and MailEnabled flags, so callers receive plain
                // Mailbox objects.
                returnResult.Add(MailboxWithSecurity.Convert(m));
            }
            return returnResult;
        }

        private List<Office365.Exchange.Data.Mail.Mailbox> GetAllMembersFromGroupsSingleThreadInternal(List<string> groupAndMailboxes, out List<string> selectedMailboxes)
        {
            // Holds the display names of groups already expanded. This stops a group from being
            // expanded twice and stops cycles among nested groups.
            HashSet<string> groupAlreadyBeenSolveed = new HashSet<string>();
            Queue<Office365.Exchange.Data.Mail.Mailbox> groupNeedToBeSolveed = new Queue<Office365.Exchange.Data.Mail.Mailbox>();
            // Calls the static wrapper, which resolves to this same thread's instance. Groups are
            // listed unfiltered and labelled "All".
            List<Office365.Exchange.Data.Mail.Mailbox> groupList = GetAllGroups();
            // Keys are lower-cased display names. The caller's strings are looked up as given, so
            // only lower-case names can match a group.
            var allGroups = CollectionUtil.Dic_ConvertToDictionary(groupList, m => m.DisplayName.ToLower());


            selectedMailboxes = new List<string>();
            SortedDictionary<string, Office365.Exchange.Data.Mail.Mailbox> memberList = new SortedDictionary<string, Office365.Exchange.Data.Mail.Mailbox>();
            List<Office365.Exchange.Data.Mail.Mailbox> groupMembers = new List<Office365.Exchange.Data.Mail.Mailbox>();
            if (groupAndMailboxes != null)
            {
                foreach (var groupOrMailbox in groupAndMailboxes)
                {
                    Office365.Exchange.Data.Mail.Mailbox groupDetail;
                    // A name that matches a group is queued for expansion. Any other name is
                    // passed back untouched as a mailbox selection.
                    if (allGroups.TryGetValue(groupOrMailbox, out groupDetail))
                    {
                        groupNeedToBeSolveed.Enqueue(groupDetail);
                    }
                    else
                    {
                        selectedMailboxes.Add(groupOrMailbox);
                    }
                }
            }
            else
            {
                // A null input list expands every group. selectedMailboxes then stays empty.
                foreach (var group in groupList)
                {
                    groupNeedToBeSolveed.Enqueue(group);
                }
            }

            string groupTypeStr = Office365MailboxTypeUtil.GetOffice365MailboxTypeStr(Office365MailboxType.Office365Group);

            int doneCount = 0;
            // Breadth-first walk. Each pass expands one unseen group and queues any sub-groups not
            // yet seen, and the loop ends when the queue runs dry.
            while (true)
            {
                Office365.Exchange.Data.Mail.Mailbox currentGroup;
                while (true)
                {
                    if (groupNeedToBeSolveed.Count == 0)
                    {
                        currentGroup = null;
                        break;
                    }
                    currentGroup = groupNeedToBeSolveed.Dequeue();
                    // Groups already expanded are discarded as they are dequeued. A group queued
                    // twice is therefore still expanded only once.
                    if (!groupAlreadyBeenSolveed.Contains(currentGroup.DisplayName))
                    {
                        groupAlreadyBeenSolveed.Add(currentGroup.DisplayName);
                        break;
                    }
                }

                if (currentGroup == null)
                {
                    break;
                }
                WriteInfo("Start get group [{0}][{1}]'s members.", currentGroup.Id, currentGroup.DisplayName);
                List<Office365.Exchange.Data.Mail.Mailbox> tempResult = null;
                // Member rows come from the PowerShell path. Users without mail and unknown object
                // types are already removed.
                tempResult = GetGroupMembersEx(currentGroup.Id);
                var groupMembers_MemeberGroup = new List<Office365.Exchange.Data.Mail.Mailbox>();
                var groupMembers_OtherMemebers = new List<Office365.Exchange.Data.Mail.Mailbox>();
                foreach (Exchange.Data.Mail.Mailbox member in tempResult)
                {
                    // Sub-groups are recognised by the group mailbox type that ConvertGroupMember
                    // sets for Group objects.
                    if (groupTypeStr == member.MailboxType)
                    {
                        groupMembers_MemeberGroup.Add(member);
                        WriteInfo("    Group {0} contains a sub Group {1}.", currentGroup.DisplayName, member.DisplayName);
                    }
                    else
                    {
                        groupMembers_OtherMemebers.Add(member);
                    }
                }
                foreach (Office365.Exchange.Data.Mail.Mailbox member in groupMembers_OtherMemebers)
                {
                    // Members are de-duplicated by display name, and the first member seen with a
                    // name wins. Two different users sharing a display name collapse into one.
                    if (!memberList.ContainsKey(member.DisplayName))
                    {
                        memberList.Add(member.DisplayName, member);
                    }
                }
                groupMembers.AddRange(groupMembers_OtherMemebers);
                foreach (var member in groupMembers_MemeberGroup)
                {
                    // A sub-group is queued only if it has not been expanded. Its display name is
                    // the key, as in the visited set.
                    if (!groupAlreadyBeenSolveed.Contains(member.DisplayName))
                    {
                        groupNeedToBeSolveed.Enqueue(member);
                    }
                }
                int currentDoneCount = Interlocked.Increment(ref doneCount);
                WriteInfo("End get group [{0}][{1}]'s members: count:[{2}]. Progress:[{3}].", currentGroup.Id, currentGroup.DisplayName, tempResult.Count, currentDoneCount);
            }
            // The SortedDictionary returns the members ordered by display name.
            return memberList.Values.ToList();
        }

        private List<Office365.Exchange.Data.Mail.Mailbox> GetAllMembersFromGroupsSingleThreadInternalGraph(List<string> groupAndMailboxes, out List<string> selectedMailboxes)
        {
            HashSet<string> groupAlreadyBeenSolveed = new HashSet<string>();
            Queue<Office365.Exchange.Data.Mail.Mailbox> groupNeedToBeSolveed = new Queue<Office365.Exchange.Data.Mail.Mailbox>();
            // Same walk as the PowerShell version, but both the group list and the member reads
            // use the Graph client.
            List<Office365.Exchange.Data.Mail.Mailbox> groupList = GetAllGroupsFromGraph();
            var allGroups = CollectionUtil.Dic_ConvertToDictionary(groupList, m => m.DisplayName.ToLower());


            selectedMailboxes = new List<string>();
            SortedDictionary<string, Office365.Exchange.Data.Mail.Mailbox> memberList = new SortedDictionary<string, Office365.Exchange.Data.Mail.Mailbox>();
            List<Office365.Exchange.Data.Mail.Mailbox> groupMembers = new List<Office365.Exchange.Data.Mail.Mailbox>();
            if (groupAndMailboxes != null)
            {
                foreach (var groupOrMailbox in groupAndMailboxes)
                {
                    Office365.Exchange.Data.Mail.Mailbox groupDetail;
                    if (allGroups.TryGetValue(groupOrMailbox, out groupDetail))
                    {
                        groupNeedToBeSolveed.Enqueue(groupDetail);
                    }
                    else
                    {
                        selectedMailboxes.Add(groupOrMailbox);
                    }
                }
            }
            else
            {
                foreach (var group in groupList)
                {
                    groupNeedToBeSolveed.Enqueue(group);
                }
            }

            string groupTypeStr = Office365MailboxTypeUtil.GetOffice365MailboxTypeStr(Office365MailboxType.Office365Group);

            int doneCount = 0;
            while (true)
            {
                Office365.Exchange.Data.Mail.Mailbox currentGroup;
                while (true)
                {
                    if (groupNeedToBeSolveed.Count == 0)
                    {
                        currentGroup = null;
                        break;
                    }
                    currentGroup = groupNeedToBeSolveed.Dequeue();
                    if (!groupAlreadyBeenSolveed.Contains(currentGroup.DisplayName))
                    {
                        groupAlreadyBeenSolveed.Add(currentGroup.DisplayName);
                        break;
                    }
                }

                if (currentGroup == null)
                {
                    break;
                }
                WriteInfo("Start get group [{0}][{1}]'s members.", currentGroup.Id, currentGroup.DisplayName);
                List<Office365.Exchange.Data.Mail.Mailbox> tempResult = null;
                // The Graph path returns users with their own mail address, which may be empty,
                // and groups keyed by lower-cased display name.
                tempResult = GetGroupMembersExFromGraphApi(currentGroup.Id);
                var groupMembers_MemeberGroup = new List<Office365.Exchange.Data.Mail.Mailbox>();
                var groupMembers_OtherMemebers = new List<Office365.Exchange.Data.Mail.Mailbox>();
                foreach (Exchange.Data.Mail.Mailbox member in tempResult)
                {
                    if (groupTypeStr == member.MailboxType)
                    {
                        groupMembers_MemeberGroup.Add(member);
                        WriteInfo("    Group {0} contains a sub Group {1}.", currentGroup.DisplayName, member.DisplayName);
                    }
                    else
                    {
                        groupMembers_OtherMemebers.Add(member);
                    }
                }
                foreach (Office365.Exchange.Data.Mail.Mailbox member in groupMembers_OtherMemebers)
                {
                    if (!memberList.ContainsKey(member.DisplayName))
                    {
                        memberList.Add(member.DisplayName, member);
                    }
                }
                groupMembers.AddRange(groupMembers_OtherMemebers);
                foreach (var member in groupMembers_MemeberGroup)
                {
                    if (!groupAlreadyBeenSolveed.Contains(member.DisplayName))
                    {
                        groupNeedToBeSolveed.Enqueue(member);
                    }
                }
                int currentDoneCount = Interlocked.Increment(ref doneCount);
                WriteInfo("End get group [{0}][{1}]'s members: count:[{2}]. Progress:[{3}].", currentGroup.Id, currentGroup.DisplayName, tempResult.Count, currentDoneCount);
            }
            return memberList.Values.ToList();
        }
        /// <summary>
        /// Convert azure ps command result to a Office365 mailbox object 
        /// </summary>
        private Office365.Exchange.Data.Mail.Mailbox ConvertGroupMember(PSObject groupsObj, string groupId)
        {
            string displayName = string.Empty;
            string objId = string.Empty;
            string mailAddress = string.Empty;
            string grouptypeStr = string.Empty;
            string mailboxTypeStr = string.Empty;
            // Set to false only for User objects. Users then keep their real mail address, while
            // groups use the lower-cased display name.
            bool useDisplayNameAsAddress = true;
            bool objectTypeValid = true;
            bool mailEnabled = true;  // if this group have not mail address , this flag is false.
            foreach (var prop in groupsObj.Properties)
            {
                if (prop.Name == "DisplayName")
                    displayName = prop.Value.ToString();
                else if (prop.Name == "ObjectId")
                {
                    objId = prop.Value.ToString();
                }
                else if (prop.Name == "Mail")
                {
                    if (prop.Value != null)
                    {
                        mailAddress = prop.Value.ToString().ToLower();
                    }
                    else
                    {
                        mailEnabled = false;
                    }

                }
                else if (prop.Name == "GroupTypes")
                {
                    var groupTypeList = prop.Value as List<string>;
                    if (groupTypeList != null && groupTypeList.Count > 0)
                    {
                        grouptypeStr = string.Join(",", groupTypeList);
                    }
                }
                else if (prop.Name == "ObjectType")
                {
                    string objType = prop.Value.ToString();
                    // Only "User" and "Group" are accepted. Any other object type marks the row
                    // invalid, and the row is dropped below.
                    if (objType == "User")
                    {
                        mailboxTypeStr = Office365MailboxTypeUtil.GetOffice365MailboxTypeStr(Office365MailboxType.User);
                        useDisplayNameAsAddress = false;
                    }
                    else if (objType == "Group")
                        mailboxTypeStr = Office365MailboxTypeUtil.GetOffice365MailboxTypeStr(Office365MailboxType.Office365Group);
                    else
                        objectTypeValid = false;
                }

            }

            // Example: a Group row named "Finance" gets "finance" as its address. A User row keeps
            // its lower-cased Mail value.
            mailAddress = useDisplayNameAsAddress ? displayName.ToLower() : mailAddress;
            Office365.Exchange.Data.Mail.Mailbox returnResult = new Office365.Exchange.Data.Mail.Mailbox(displayName, mailAddress);
            returnResult.Id = objId;
            returnResult.MailboxType = mailboxTypeStr;
            // Returns null for a user without a Mail value or for an unsupported object type.
            // GetGroupMembersEx skips the null.
            if ((!useDisplayNameAsAddress && !mailEnabled) || !objectTypeValid)
            {
                WriteWarning(string.Format("Group [{0}]'s member [{1}][{2}] not have a mail address, will skip.", groupId, displayName, objId));
                return null;
            }
            return returnResult;
        }

        /// <summary>
        /// Convert a graph user to a Office365 mailbox object 
        /// </summary>
        private Office365.Exchange.Data.Mail.Mailbox ConvertGroupMemberUserGraphApi(Microsoft.Graph.User user, string groupId)
        {
            string displayName = string.Empty;
            string objId = string.Empty;
            string mailAddress = string.Empty;
            string grouptypeStr = string.Empty;
            string mailboxTypeStr = string.Empty;
            displayName = user.DisplayName;
            objId = user.Id;
            // A missing Mail becomes an empty string rather than null. This method therefore never
            // returns null.
            mailAddress = user.Mail?.ToLower() ?? string.Empty;
            mailboxTypeStr = Office365MailboxTypeUtil.GetOffice365MailboxTypeStr(Office365MailboxType.User);

            Office365.Exchange.Data.Mail.Mailbox returnResult = new Office365.Exchange.Data.Mail.Mailbox(displayName, mailAddress);
            returnResult.Id = objId;
            returnResult.MailboxType = mailboxTypeStr;
            return returnResult;
        }

        /// <summary>
        /// Convert a graph group to a Office365 mailbox object 
        /// </summary>
        private Office365.Exchange.Data.Mail.Mailbox ConvertGroupMemberGroupGraphApi(Microsoft.Graph.Group groupsObj, string groupId)
        {
            string displayName = string.Empty;
            string objId = string.Empty;
            string mailAddress = string.Empty;
            string grouptypeStr = string.Empty;
            string mailboxTypeStr = string.Empty;
            // Fixed at true, so the group's Mail value is replaced by the lower-cased display name
            // below and the skip check does not return null.
            bool useDisplayNameAsAddress = true;
            bool objectTypeValid = true;
            bool mailEnabled = true;  // if this group have not mail address , this flag is false.

            displayName = groupsObj.DisplayName.ToString();
            objId = groupsObj.Id;
            mailAddress = groupsObj.Mail?.ToLower() ?? string.Empty;
            if(groupsObj.MailEnabled.HasValue)
            {
                mailEnabled = groupsObj.MailEnabled.Value;
            }
            // A null GroupTypes on the Graph group makes string.Join throw here.
            grouptypeStr = string.Join(",", groupsObj.GroupTypes);
            mailboxTypeStr = Office365MailboxTypeUtil.GetOffice365MailboxTypeStr(Office365MailboxType.Office365Group);
            mailAddress = useDisplayNameAsAddress ? displayName.ToLower() : mailAddress;
            Office365.Exchange.Data.Mail.Mailbox returnResult = new Office365.Exchange.Data.Mail.Mailbox(displayName, mailAddress);
            returnResult.Id = objId;
            returnResult.MailboxType = mailboxTypeStr;
            if (!useDisplayNameAsAddress && !mailEnabled)
            {
                WriteWarning(string.Format("Group [{0}]'s member [{1}][{2}] not have a mail address, will skip.", groupId, displayName, objId));
                return null;
            }
            return returnResult;
        }

        public string GetTenantIdWithGraph()
        {
            WriteInfo("GetTenantIdWithGraph start");
            // Graph counterpart of GetTenantId. The helper's value is returned as is.
            return graphclientService.GetTenantID(graphClient);
        }
        /// <summary>
        /// Get the tenant id with azure ps commands
        /// </summary>
        public string GetTenantId()
        {
            var tenantId = string.Empty;
            PowerShell powerShell = _ps;
            powerShell.AddScript(ScriptHelper.Get_TenantId());
            Collection<PSObject> powerShellResult = PSInvoke();
            if (powerShell.Streams.Error != null && powerShell.Streams.Error.Count > 0)
            {
                throw GetException(powerShell.Streams.Error);
            }
            // The loop keeps overwriting tenantId. The last row's ObjectId wins, and no rows
            // leaves the empty string.
            foreach (PSObject PSObjRow in powerShellResult)
            {
                tenantId = PSObjRow.Properties["ObjectId"].Value.ToString();
            }
            return tenantId;
        }
        public List<String> GetSPLicensedUsersList(Dictionary<String, List<String>> usersList, HashSet<string> SPSubscriptionList, String tenantId)
        {
            List<String> sharepointUsersList = new List<String>();
            foreach (KeyValuePair<String, List<String>> userRows in usersList)
            {
                bool skuAssignedStatus = false;
                foreach (string skusRows in userRows.Value)
                {
                    // Keys are built as tenant id, underscore, SKU id: tenant "t1" and SKU "s9"
                    // are looked up as "t1_s9". The first match marks the user as licensed.
                    if (SPSubscriptionList.Contains(tenantId + "_" + skusRows))
                    {
                        skuAssignedStatus = true;
                        break;
                    }
                }
                if (skuAssignedStatus)
                {
                    WriteInfo("Licensed Sharepoint User : {0}", userRows.Key);
                    sharepointUsersList.Add(userRows.Key);
                    continue;
                }
            }
            return sharepointUsersList;
        }
        public Dictionary<String, List<String>> GetAzureADUsersList()
        {
            Dictionary<String, List<String>> usersLicensesList = new Dictionary<String, List<String>>();
            PowerShell powerShell = _ps;
            powerShell.AddScript(ScriptHelper.Get_UserList());
            Collection<PSObject> powerShellResult = PSInvoke();
            if (powerShell.Streams.Error != null && powerShell.Streams.Error.Count > 0)
            {
                throw GetException(powerShell.Streams.Error);
            }
            foreach (PSObject PSObjRow in powerShellResult)
            {
                // Each result row carries one user principal name and one SKU id. Rows for the
                // same user are merged into one list.
                List<string> skuIdsList = new List<string>();
                skuIdsList.Add(PSObjRow.Properties["SkuID"].Value.ToString());
                // Example: rows (a, s1), (a, s2), (b, s1) give a → [s1, s2] and b → [s1].
                if (usersLicensesList.ContainsKey(PSObjRow.Properties["UserPrincipalName"].Value.ToString()))
                {
                    usersLicensesList[PSObjRow.Properties["UserPrincipalName"].Value.ToString()].Add(PSObjRow.Properties["SkuID"].Value.ToString());
                }
                else
                    usersLicensesList.Add(PSObjRow.Properties["UserPrincipalName"].Value.ToString(), skuIdsList);
            }
            return usersLicensesList;
        }

        public HashSet<string> GetFeatureFromPlanSubscriptionList(List<O365Subscription> subsList)
        {
            HashSet<string> spSubscriptionList = new HashSet<string>();
            for (int i = 0; i < subsList.Count; i++)
            {
                bool spPresentInsidePlan = false;
                PowerShell powerShell = _ps;
                // The script is built from the index alone. The plan rows it returns are credited
                // to subsList[i], so the list must be in the order the script expects.
                powerShell.AddScript(ScriptHelper.Get_FeaturePresentInsidePlan(i));
                Collection<PSObject> powerShellResult = PSInvoke();
                if (powerShell.Streams.Error != null && powerShell.Streams.Error.Count > 0)
                {
                    throw GetException(powerShell.Streams.Error);
                }
                foreach (PSObject PSObjRow in powerShellResult)
                {
                    // Uses an ordinal, case-sensitive Contains. Any service plan name containing
                    // "SHAREPOINT" marks the subscription.
                    if (PSObjRow.Properties["ServicePlanName"].Value.ToString().Contains("SHAREPOINT"))
                    {
                        spPresentInsidePlan = true;
                        break;
                    }
                }
                if (spPresentInsidePlan)
                {
                    // The subscription's ObjectId is the key that GetSPLicensedUsersList later
                    // matches as tenant id, underscore, SKU id.
                    spSubscriptionList.Add(subsList[i].ObjectId);
                }

            }
            return spSubscriptionList;
        }
        public List<O365Subscription> GetSubscriptionsList()
        {

            var subscriptionList = new List<O365Subscription>();
            PowerShell powerShell = _ps;
            powerShell.AddScript(ScriptHelper.Get_SubscriptionList());
            Collection<PSObject> powerShellResult = PSInvoke();
            if (powerShell.Streams.Error != null && powerShell.Streams.Error.Count > 0)
            {
                throw GetException(powerShell.Streams.Error);
            }
            // Projects each row to ObjectId and SkuPartNumber and round-trips it through JSON.
            // This fills O365Subscription by property name.
            var json = JsonConvert.SerializeObject(from d in powerShellResult
                                                   select new
                                                   {
                                                       ObjectId = d.Properties["ObjectId"].Value,
                                                       SkuPartNumber = d.Properties["SkuPartNumber"].Value,
                                                   }, new JsonSerializerSettings
                                                   {
                                                       PreserveReferencesHandling = PreserveReferencesHandling.Objects,
                                                       Formatting = Newtonsoft.Json.Formatting.Indented
                                                   });

            O365Subscription[] subscriptions = JsonConvert.DeserializeObject<O365Subscription[]>(json, new JsonSerializerSettings
            {
                PreserveReferencesHandling = PreserveReferencesHandling.Objects,
                Formatting = Newtonsoft.Json.Formatting.Indented
            });
            foreach (O365Subscription subscription in subscriptions)
            {
                subscriptionList.Add(subscription);
            }
            return subscriptionList;
        }

        /// <summary>
        /// Get the members of a group with azure ps commands
        /// </summary>
        private List<Office365.Exchange.Data.Mail.Mailbox> GetGroupMembersEx(string groupId)
        {
            PowerShell powerShell = _ps;
            // The group id is passed to the script builder as given. Any error record turns into
            // an exception before any row is converted.
            powerShell.AddScript(ScriptHelper.GetGroupMemberScript(groupId));
            Collection<PSObject> powerShellResult = PSInvoke();
            if (powerShell.Streams.Error != null && powerShell.Streams.Error.Count > 0)
            {
                throw GetException(powerShell.Streams.Error);
            }
            List<Office365.Exchange.Data.Mail.Mailbox> returnResult = new List<Office365.Exchange.Data.Mail.Mailbox>(powerShellResult.Count);
            foreach (PSObject groupInfo in powerShellResult)
            {
                // ConvertGroupMember returns null for users without mail and for unsupported
                // object types. Those rows are skipped.
                var member = ConvertGroupMember(groupInfo, groupId);
                if (member != null)
                    returnResult.Add(member);
            }
            return returnResult;
        }

        /// <summary>
        /// Get the user and group members of a group from the graph client
        /// </summary>
        private List<Office365.Exchange.Data.Mail.Mailbox> GetGroupMembersExFromGraphApi(string groupId)
        {
            TeamGroup graphHelper = new TeamGroup();
            // User members are read first and group members are appended after them. Both lists
            // come from separate Graph calls.
            var userMembers = graphHelper.GetAllGroupsMembers(graphClient, groupId);
            List<Office365.Exchange.Data.Mail.Mailbox> returnResult = new List<Office365.Exchange.Data.Mail.Mailbox>(userMembers.Count);
            foreach (var groupInfo in userMembers)
            {
                var member = ConvertGroupMemberUserGraphApi(groupInfo, groupId);
                if (member != null)
                    returnResult.Add(member);
            }
            // Nested groups are converted with the group mailbox type. The member walk recognises
            // that type and queues them for expansion.
            var groupResult = graphclientService.GetAllGroupsInsideGroup(graphClient, groupId);
            foreach (var groupInfo in groupResult)
            {
                var member = ConvertGroupMemberGroupGraphApi(groupInfo, groupId);
                if (member != null)
                    returnResult.Add(member);
            }
            return returnResult;
        }

        #endregion
        /// <summary>
        /// Carries the security and mail-enabled flags while groups are listed. FilterGroup
        /// converts each entry to a plain Mailbox before it leaves the class.
        /// </summary>
        class MailboxWithSecurity : Office365.Exchange.Data.Mail.Mailbox
        {
            public bool Security { get; set; }

            public bool MailEnabled { get; set; }
            public MailboxWithSecurity(string displayName, string mailAddress)
                : base(displayName, mailAddress)
            {

            }
            /// <summary>
            /// Copies the listed properties onto a new base Mailbox. Security, MailEnabled and any
            /// property not listed here are not carried over.
            /// </summary>
            public static Office365.Exchange.Data.Mail.Mailbox Convert(MailboxWithSecurity mailbox)
            {
                var result = new Office365.Exchange.Data.Mail.Mailbox(mailbox.DisplayName, mailbox.MailAddress);
                result.ArchiveStatus = mailbox.ArchiveStatus;
                result.DisplayName = mailbox.DisplayName;
                result.ExchangeGuid = mailbox.ExchangeGuid;
                result.Id = mailbox.Id;
                result.MailboxSize = mailbox.MailboxSize;
                result.MailboxType = mailbox.MailboxType;
                result.GroupTypes = mailbox.GroupTypes;
                result.Name = mailbox.Name;
                result.OtherMailboxAddresses = mailbox.OtherMailboxAddresses;
                return result;
            }
        }
    }
}
