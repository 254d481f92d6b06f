/*
 * Lists and administers Exchange Online mailboxes, users, groups and public folders through
 * PowerShell runspaces, Microsoft Graph calls and an EWS adapter, returning the results as Mailbox
 * objects. Most operations come in two forms. One uses an admin name and password over a remote
 * WSMan runspace from CreateRunspace. The other uses an app id and certificate:
 * CreateFileForStoringCertificate writes a temporary .pfx, a local runspace runs
 * Connect-ExchangeOnline, and a finally block deletes the file. Listing methods build a Pipeline
 * with a Create...PipeLine helper, invoke it in a Get...Result reader that turns each PSObject
 * into a Mailbox, and pick the address by the CloudConfig select-field setting. Shared state sits
 * in CloudConfig.Instance and in PublicFolderUtil, GroupMailboxUtil and AzureGroupExtension, which
 * must be opened before group calls and is closed in finally.
 */
using Pellara.Office365.Exchange.Ex;
using Pellara.Office365.Exchange.Progress;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Log;
using ServiceResponse = Microsoft.Exchange.WebServices.Data.ServiceResponse;
using ServicePrincipal = Microsoft.Graph.ServicePrincipal;
using Mailbox = Pellara.Office365.Exchange.Data.Mail.Mailbox;
using Message = Pellara.Office365.Exchange.Resource.Message;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Management.Automation.Remoting;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using System.Net.Mail;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Linq;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using Pellara.Office365.Data.Account;
using System.Threading.Tasks;
using Pellara.Office365.Exchange.Data.Mail;
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.EwsApi.Impl.Common;

namespace Pellara.Office365.Exchange.EwsApi.Interface
{
    /// <summary>
    /// The class is static, so no state is kept between calls except what goes through
    /// CloudConfig.Instance, AzureGroupExtension and the utility registries it feeds.
    /// </summary>
    public static class EwsServiceExtension
    {
        /// <summary>
        /// Flattens an EWS ServiceResponse into one log line: error message, error code and result,
        /// then each ErrorDetails pair and each ErrorProperties entry with its own running index
        /// starting at 0. With two details the text reads " [0]: key:K value:V [1]: key:K2
        /// value:V2". The errorDetais and errorProperties labels are written even when both
        /// collections are null or empty.
        /// </summary>
        public static string GetDetailInformation(this ServiceResponse response)
        {
            StringBuilder sb = new StringBuilder();
            // Result is converted with ToString, so the enum name such as Error or Warning appears
            // in the text.
            sb.Append("Response details: errorMsg:").Append(response.ErrorMessage).Append(" errorCode:").Append(response.ErrorCode).Append(" result:").Append(response.Result.ToString()).Append(" errorDetais:");
            if (response.ErrorDetails != null && response.ErrorDetails.Count > 0)
            {
                int i = 0;
                foreach (var pair in response.ErrorDetails)
                {
                    // i is incremented after it is appended, so the first entry is labelled [0].
                    sb.Append(" [").Append(i++).Append("]: key:").Append(pair.Key).Append(" value:").Append(pair.Value);
                }
            }
            sb.Append(" errorProperties:");
            if (response.ErrorProperties != null && response.ErrorProperties.Count > 0)
            {
                int i = 0;
                foreach (var str in response.ErrorProperties)
                {
                    // Each property entry shows its runtime type's full name followed by its own
                    // ToString text.
                    sb.Append(" [").Append(i++).Append("]:").Append(str.Type.FullName).Append(" strProperty:").Append(str.ToString());
                }
            }
            return sb.ToString();
        }

        public class DomainList
        {

            [JsonProperty("@odata.context")]
            public string OdataContext { get; set; }

            [JsonProperty("value")]
            public List<domain> value { get; set; }

        }

        /// <summary>
        /// One Graph domain entry. Property names follow the JSON keys, so Json.NET binds them
        /// without attributes.
        /// </summary>
        public class domain
        {
            public string authenticationType { get; set; }
            public string availabilityStatus { get; set; }
            public string id { get; set; }
            public bool isAdminManaged { get; set; }
            public bool isDefault { get; set; }
            public bool isInitial { get; set; }
            public bool isRoot { get; set; }
            public bool isVerified { get; set; }
            /// <summary>
            /// Kept as object so whatever JSON shape the list of services has deserializes without
            /// a typed model.
            /// </summary>
            public object supportedServices { get; set; }
            public string state { get; set; }
            public string passwordValidityPeriodInDays { get; set; }
            public string passwordNotificationWindowInDays { get; set; }
        }

        /// <summary>
        /// Target type of the JSON round trip in GetTenantName. Name and IsInitial are the two
        /// columns selected from Get-AzureADDomain.
        /// </summary>
        public class SpDomain
        {
            public string Name { get; set; }
            public bool IsInitial { get; set; }
        }

        /// <summary>
        /// One Graph app role assignment. CheckApiPermissionsForOffice365 reads only appRoleId and
        /// compares it with its required id list.
        /// </summary>
        public class RoleData
        {
            public string id { get; set; }
            public object deletedDateTime { get; set; }
            public string appRoleId { get; set; }
            public DateTime createdDateTime { get; set; }
            public string principalDisplayName { get; set; }
            public string principalId { get; set; }
            public string principalType { get; set; }
            public string resourceDisplayName { get; set; }
            public string resourceId { get; set; }
        }

        /// <summary>
        /// Deserialization target for the app role assignment listing read in
        /// CheckApiPermissionsForOffice365. value holds the assignments that method counts.
        /// </summary>
        public class AppRoleAssignmentsResponse
        {
            [JsonProperty("@odata.context")]
            public string OdataContext { get; set; }

            [JsonProperty("value")]
            public List<RoleData> value { get; set; }
        }

        /// <summary>
        /// Holds the service principal ids found by AddApiPermissionsForOffice365: the
        /// application's own principal and the three resource principals that role assignments are
        /// posted against.
        /// </summary>
        private class Office365Component
        {
            /// <summary>
            /// Used as principalId in every assignment body and as the path segment of the
            /// assignment POST address.
            /// </summary>
            public string ApplicationPrincipalId { get; set; }
            public string SharePointResourceId { get; set; }
            public string ExchangeResourceId { get; set; }
            public string OneDriveResourceId { get; set; }
            public Office365AppRole[] SharePoint { get; set; }
            public Office365AppRole[] Exchange { get; set; }
            public Office365AppRole[] OneDrive { get; set; }
        }

        /// <summary>
        /// Copy of one resource app role whose Value is in a requested permission list. Only Id is
        /// sent in assignment bodies; the other fields mirror the Graph role.
        /// </summary>
        private class Office365AppRole
        {
            public string[] AllowedMemberTypes { get; set; }
            public string Description { get; set; }
            public string DisplayName { get; set; }
            public string Id { get; set; }
            public bool IsEnabled { get; set; }
            public string Value { get; set; }
        }

        /// <summary>
        /// Prepares text for a PowerShell single-quoted literal by doubling each quote character.
        /// PowerShell also accepts the typographic single quotes U+2018, U+2019, U+201A and U+201B
        /// as delimiters, so those are doubled as well. Example: O'Neil becomes O''Neil, which
        /// PowerShell reads back as O'Neil. Null is returned as null, and string.Format then
        /// inserts nothing.
        /// </summary>
        private static string EscapePowerShellSingleQuoted(string value)
        {
            if (value == null)
                return value;
            return value.Replace("'", "''").Replace("\u2018", "\u2018\u2018").Replace("\u2019", "\u2019\u2019").Replace("\u201A", "\u201A\u201A").Replace("\u201B", "\u201B\u201B");
        }

        /// <summary>
        /// Prepares text for a PowerShell double-quoted string by putting the backtick escape
        /// before backticks, dollar signs, straight double quotes and the typographic double quotes
        /// U+201C, U+201D and U+201E. Backticks are doubled first; doing that later would double
        /// the backticks just inserted. Example: a$b"c becomes a`$b`"c, so $b is not expanded as a
        /// variable. Null is returned unchanged.
        /// </summary>
        private static string EscapePowerShellDoubleQuoted(string value)
        {
            if (value == null)
                return value;
            return value.Replace("`", "``").Replace("$", "`$").Replace("\"", "`\"").Replace("\u201C", "`\u201C").Replace("\u201D", "`\u201D").Replace("\u201E", "`\u201E");
        }

        /// <summary>
        /// Creates one mailbox through the remote Exchange PowerShell endpoint, using Basic
        /// authentication with the admin credentials. mailboxName must be a full address:
        /// MailAddress throws FormatException otherwise. Its local part fills Alias, Name,
        /// FirstName and DisplayName, so local part user1 puts user1 in all four. The account gets
        /// a random Guid string as its password and is not forced to change it at next logon.
        /// </summary>
        public static void CreateMailbox(string mailboxName, string adminName, string adminPassword)
        {
            PSCredential UserCredential = new PSCredential(adminName, StringToSecureString(adminPassword));
            WSManConnectionInfo connectionInfo = new WSManConnectionInfo(
                    new Uri("https://outlook.office365.com/PowerShell-LiveID"),
                    "http://schemas.microsoft.com/powershell/Microsoft.Exchange", UserCredential
                    );
            connectionInfo.AuthenticationMechanism = AuthenticationMechanism.Basic;
            connectionInfo.SkipRevocationCheck = true;
            // Parsed before the runspace is created, so an invalid address fails before any
            // connection is made.
            MailAddress address = new MailAddress(mailboxName);

            using (Runspace runspace = RunspaceFactory.CreateRunspace(connectionInfo))
            {
                using (Pipeline pipeline = runspace.CreatePipeline())
                {
                    Command cmd = new Command("New-Mailbox");
                    cmd.Parameters.Add("MicrosoftOnlineServicesID", mailboxName);
                    cmd.Parameters.Add("Alias", address.User);
                    cmd.Parameters.Add("Name", address.User);
                    // The password is a fresh Guid text, which the caller never sees.
                    cmd.Parameters.Add("Password", StringToSecureString(Guid.NewGuid().ToString()));
                    cmd.Parameters.Add("FirstName", address.User);
                    cmd.Parameters.Add("DisplayName", address.User);
                    cmd.Parameters.Add("ResetPasswordOnNextLogon", false);
                    pipeline.Commands.Add(cmd);
                    // Open is called only after the pipeline is composed. Invoke runs New-Mailbox
                    // remotely and res is not inspected, so a failure surfaces only as an
                    // exception from Invoke.
                    runspace.Open();
                    var res = pipeline.Invoke();
                }
                runspace.Close();
            }
        }

        /// <summary>
        /// List form of CreateMailbox over a single connection. Every address gets its own
        /// New-Mailbox command appended to one pipeline, and one Invoke runs them all. An invalid
        /// address throws FormatException while the pipeline is being built, before the runspace is
        /// opened.
        /// </summary>
        public static void CreateMailboxes(List<string> notExistMailboxes, string adminName, string adminPassword)
        {
            PSCredential UserCredential = new PSCredential(adminName, StringToSecureString(adminPassword));
            WSManConnectionInfo connectionInfo = new WSManConnectionInfo(
                    new Uri("https://outlook.office365.com/PowerShell-LiveID"),
                    "http://schemas.microsoft.com/powershell/Microsoft.Exchange", UserCredential
                    );
            connectionInfo.AuthenticationMechanism = AuthenticationMechanism.Basic;
            connectionInfo.SkipRevocationCheck = true;

            using (Runspace runspace = RunspaceFactory.CreateRunspace(connectionInfo))
            {
                using (Pipeline pipeline = runspace.CreatePipeline())
                {
                    foreach (string mailboxName in notExistMailboxes)
                    {
                        // The local part of each address feeds the same four name fields as in
                        // CreateMailbox.
                        MailAddress address = new MailAddress(mailboxName);
                        Command cmd = new Command("New-Mailbox");
                        cmd.Parameters.Add("MicrosoftOnlineServicesID", mailboxName);
                        cmd.Parameters.Add("Alias", address.User);
                        cmd.Parameters.Add("Name", address.User);
                        cmd.Parameters.Add("Password", StringToSecureString(Guid.NewGuid().ToString()));
                        cmd.Parameters.Add("FirstName", address.User);
                        cmd.Parameters.Add("DisplayName", address.User);
                        cmd.Parameters.Add("ResetPasswordOnNextLogon", false);
                        pipeline.Commands.Add(cmd);
                    }
                    runspace.Open();
                    var res = pipeline.Invoke();
                }
                runspace.Close();
            }
        }

        /// <summary>
        /// Builds, but does not open, a WSMan runspace to the endpoint URL and schema from
        /// CloudConfig. It uses Basic credentials and carries the calling thread's culture and UI
        /// culture. Proxy settings follow a fixed precedence. An explicit ProxyConfigValue other
        /// than -1 is cast to ProxyAccessType. Failing that, SetDefaultProxy selects the IE proxy
        /// configuration. Failing that, SpecifyProxySettings sets proxy credentials only when
        /// OverrideProxyCredentials is on and a proxy user name is present. Callers must call Open
        /// on the result.
        /// </summary>
        private static Runspace CreateRunspace(string adminName, string adminPassword)
        {
            string url = CloudConfig.Instance.LiveIDConnectionUrl;
            string schemaUri = CloudConfig.Instance.SchemaUrl;
            // The admin name is written to the log; the password is not.
            LogFactory.LogInstance.WriteLog(LogLevel.Warning, string.Format("adminUser: {0}", adminName));
            PSCredential UserCredential = new PSCredential(adminName, StringToSecureString(adminPassword));
            WSManConnectionInfo connectionInfo = new WSManConnectionInfo(
                    new Uri(url),
                    schemaUri, UserCredential);
            connectionInfo.AuthenticationMechanism = AuthenticationMechanism.Basic;
            connectionInfo.SkipRevocationCheck = true;
            // Remote commands run with the local thread's culture and UI culture rather than the
            // server defaults.
            connectionInfo.Culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            connectionInfo.UICulture = System.Threading.Thread.CurrentThread.CurrentUICulture;
            LogFactory.LogInstance.WriteLog(LogLevel.Verbose, string.Format("Current cultureinfo:{0}", connectionInfo.Culture.DisplayName));
            if (CloudConfig.Instance.ProxyConfigValue != -1)
            {
                LogFactory.LogInstance.WriteLog(LogLevel.Warning, "Proxy Config", "value:{0}", CloudConfig.Instance.ProxyConfigValue);
                // The configured integer is cast without a range check, so it must be a defined
                // ProxyAccessType value.
                connectionInfo.ProxyAccessType = (ProxyAccessType)CloudConfig.Instance.ProxyConfigValue;
            }
            else if (CloudConfig.Instance.Office365Config.EwsSetting.SetDefaultProxy)
            {
                LogFactory.LogInstance.WriteLog(LogLevel.Warning, "Proxy IE");
                connectionInfo.ProxyAccessType = ProxyAccessType.IEConfig;
            }
            else if (CloudConfig.Instance.Office365Config.EwsSetting.SpecifyProxySettings)
            {
                if (CloudConfig.Instance.Office365Config.EwsSetting.OverrideProxyCredentials && !string.IsNullOrEmpty(CloudConfig.Instance.Office365Config.EwsSetting.ProxyServerUser))
                {
                    // The proxy password is shown as asterisks in the log; only the user name is
                    // real.
                    LogFactory.LogInstance.WriteLog(LogLevel.Warning, string.Format("SetUser {0} [{1}]", CloudConfig.Instance.Office365Config.EwsSetting.ProxyServerUser, "******"));
                    connectionInfo.ProxyAuthentication = AuthenticationMechanism.Basic;
                    connectionInfo.ProxyCredential = new PSCredential(CloudConfig.Instance.Office365Config.EwsSetting.ProxyServerUser, StringToSecureString(CloudConfig.Instance.Office365Config.EwsSetting.ProxyServerPassword));
                }
            }
            return RunspaceFactory.CreateRunspace(connectionInfo);
        }

        /// <summary>
        /// Method to fetch user details for SharePoint
        /// </summary>
        /// <param name="adminName"></param>
        /// <param name="adminPassword"></param>
        /// <returns>Combine result of mailbox and security group</returns>
        public static Tuple<List<string>, Dictionary<string, string>> GetAllUserForSharePoint(string adminName, string adminPassword)
        {
            Runspace runspace = null;
            Dictionary<string, string> groupguidresult;
            List<Mailbox> mailboxList = new List<Mailbox>();
            Pipeline pipe = null;
            // Set only after Open succeeds, so a runspace whose Open threw is disposed in finally
            // but not closed.
            bool runspaceOpened = false;
            try
            {
                runspace = CreateRunspace(adminName, adminPassword);
                runspace.Open();
                runspaceOpened = true;
                List<Mailbox> result = null;
                // Builds Get-User piped into Select-Object. GetUserResultForSharePoint invokes it
                // and drops disabled or invalid accounts.
                pipe = CreateGetAllUserPipeLineForSharePoint(runspace);
                result = GetUserResultForSharePoint(pipe, adminName, out groupguidresult);
                mailboxList.AddRange(result);
            }
            finally
            {
                // Cleanup runs on success and failure alike: close the runspace if it was opened,
                // dispose the pipeline, then dispose the runspace.
                if (runspaceOpened)
                    runspace.Close();
                if (pipe != null)
                    pipe.Dispose();
                if (runspace != null)
                    runspace.Dispose();
            }
            // The list is sorted by MailAddress with culture-aware string comparison. The
            // Guid-to-address dictionary is returned as filled.
            mailboxList.Sort((m1, m2) => { return m1.MailAddress.CompareTo(m2.MailAddress); });

            // Item1 holds the sorted addresses; Item2 maps each returned user's Guid to the same
            // address.
            return new Tuple<List<string>, Dictionary<string, string>>(mailboxList.Select(m => m.MailAddress).ToList(), groupguidresult);
        }
        /// <summary>
        /// Method to create runspace for requesting user details
        /// </summary>
        /// <param name="certificatepath"></param>
        /// <param name="clientid"></param>
        /// <param name="tenantid"></param>
        /// <returns></returns>
        public static Runspace CreateRunSpaceForModernAuthentication(string certificatepath, string certificatepassword, string clientid, string tenantid)
        {
            // Falls back to the bare module name, which PowerShell resolves through its own module
            // search, when no manifest file is found below PSModulePath.
            var modulefilepath = "ExchangeOnlineManagement";
            string psModulePath = System.Environment.GetEnvironmentVariable("PSModulePath");
            try
            {
                if (psModulePath != null)
                {
                    // PSModulePath entries are separated by semicolons. Each existing directory is
                    // searched recursively, and the first ExchangeOnlineManagement.psd1 found
                    // wins, so a directory listed earlier takes precedence.
                    string[] paths = psModulePath.Split(';');
                    foreach (string path in paths)
                    {
                        if (System.IO.Directory.Exists(path))
                        {
                            string[] files = System.IO.Directory.GetFiles(path, "ExchangeOnlineManagement.psd1", SearchOption.AllDirectories);
                            if (files.Length > 0)
                            {
                                LogFactory.LogInstance.WriteLog(LogLevel.Verbose, string.Format("Found file at {0} ", files[0]));

                                modulefilepath = files[0];
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed directory search is only logged; the bare module name from above is
                // used instead.
                LogFactory.LogInstance.WriteLog(LogLevel.Verbose, string.Format("CreateRunSpaceForModernAuthentication Not able to search files {0} ", ex.StackTrace.ToString()));
            }

            // The module is imported into the initial session state, so its commands exist as soon
            // as the runspace opens.
            InitialSessionState iss = InitialSessionState.CreateDefault();
            iss.ImportPSModule(new[] { modulefilepath });
            Runspace runspace = RunspaceFactory.CreateRunspace(iss);
            runspace.Open();
            PowerShell ps = PowerShell.Create();
            ps.Runspace = runspace;
            try
            {

                // The .pfx is loaded here to read its thumbprint; EphemeralKeySet keeps the
                // private key in memory instead of persisting it.
                var cert = new X509Certificate2(certificatepath, certificatepassword, X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.EphemeralKeySet);
                Command connectCmd = new Command("Connect-ExchangeOnline");
                // Connect-ExchangeOnline is given the thumbprint, so the certificate must be
                // findable by that thumbprint on this machine.
                // CreateRunSpaceForModernAuthenticationIfFailed passes the certificate object
                // instead.
                connectCmd.Parameters.Add("CertificateThumbPrint", cert.Thumbprint);
                connectCmd.Parameters.Add("AppId", clientid);
                connectCmd.Parameters.Add("Organization", tenantid);
                ps.Commands.AddCommand(connectCmd);
                Collection<PSObject> result = ps.Invoke();
                // Records on the error stream do not throw. They are only logged, and the runspace
                // is still returned.
                var errorStreamdata = ps.Streams.Error.ReadAll();
                if (errorStreamdata.Count != 0)
                {
                    LogFactory.LogInstance.WriteLog(LogLevel.Verbose, string.Format("CreateRunSpaceForModernAuthentication {0} ", errorStreamdata.ToString()));
                }
            }

            catch (RuntimeException rex)
            {
                // A RuntimeException closes this runspace. When the message reports the runspace
                // budget as exceeded, RemoveAllSession clears sessions and pauses 20 seconds.
                // After that comes one retry that connects with the certificate object.
                runspace.Close();

                if (rex.Message.IndexOf("exceeded your budget to create runspace") >= 0)
                {
                    RemoveAllSession();
                }
                LogFactory.LogInstance.WriteLog(LogLevel.Verbose, "CreateRunSpaceForModernAuthentication exception occured {0}", rex.StackTrace.ToString());

                // Whatever the retry returns or throws becomes this method's outcome; there is no
                // second retry here.
                return CreateRunSpaceForModernAuthenticationIfFailed(certificatepath, certificatepassword, clientid, tenantid);

            }

            return ps.Runspace;
        }

        /// <summary>
        /// Method to fetch user details for SharePoint in modern authentication
        /// </summary>
        /// <param name="adminName"></param>
        /// <param name="adminPassword"></param>
        /// <param name="clientid"></param>
        /// <param name="tenantid"></param>
        /// <param name="certificatepath"></param>
        /// <param name="certificatepassword"></param>
        /// <param name="authtype"></param>
        /// <returns></returns>
        public static Tuple<List<string>, Dictionary<string, string>> GetAllUserForSharePoint(string adminName, string adminPassword, string clientid, string tenantid,
            string certificatepath, string certificatepassword, string authtype)
        {

            Runspace runspace = null;
            List<Mailbox> mailboxList = new List<Mailbox>();
            Dictionary<string, string> groupguidresult;
            Pipeline pipe = null;
            bool runspaceOpened = false;
            try
            {
                // Primary path: a module-loaded runspace connected by thumbprint, queried with
                // Get-User piped into Select-Object.
                try
                {
                    runspace = CreateRunSpaceForModernAuthentication(certificatepath, certificatepassword, clientid, tenantid);
                    runspaceOpened = true;
                    List<Mailbox> result = null;
                    pipe = CreateGetAllUserPipeLineForSharePointMA(runspace);
                    result = GetUserResultForSharePoint(pipe, adminName, out groupguidresult);
                    mailboxList.AddRange(result);
                }
                catch (Exception exp)
                {
                    LogFactory.LogInstance.WriteLog(LogLevel.Verbose, "Trying fallback mechanism to fetch sharePoint users ");
                    bool res = false;
                    try
                    {
                        // The failed runspace is closed before being replaced. runspaceOpened
                        // stays true for the new one, so finally closes the fallback runspace.
                        if (runspaceOpened)
                            runspace.Close();
                        runspace = RunspaceFactory.CreateRunspace();
                        runspace.Open();
                        runspaceOpened = true;
                        List<Mailbox> result = null;
                        pipe = CreateGetAllUserPipeLineForSharePointEx(runspace, clientid, tenantid, certificatepath, certificatepassword, authtype);
                        // The fallback pipeline has no Select-Object step.
                        // GetUserResultForSharePoint matches properties by name, so the full
                        // Get-User objects carry the same fields.
                        result = GetUserResultForSharePoint(pipe, adminName, out groupguidresult);
                        mailboxList.AddRange(result);
                        res = true;
                    }
                    catch (Exception ex)
                    {
                        // This exact message means the installed Connect-ExchangeOnline has no
                        // CertificateThumbPrint parameter; it is reported as the Exchange Online
                        // module being missing. Other fallback errors are rethrown.
                        if (ex.Message == "A parameter cannot be found that matches parameter name 'CertificateThumbPrint'.")
                        {
                            throw new Exception(Message.Exchange_Online_Module_Missing);
                        }
                        else
                        {
                            throw ex;
                        }
                    }
                    if (res == false)
                    {
                        throw exp;
                    }
                }
            }
            finally
            {
                if (runspaceOpened)
                    runspace.Close();
                if (pipe != null)
                    pipe.Dispose();
                if (runspace != null)
                    runspace.Dispose();
            }
            // Same ordering and return shape as the password-based overload.
            mailboxList.Sort((m1, m2) => { return m1.MailAddress.CompareTo(m2.MailAddress); });

            return new Tuple<List<string>, Dictionary<string, string>>(mailboxList.Select(m => m.MailAddress).ToList(), groupguidresult);
        }


        /// <summary>
        /// Method to add the securitytype
        /// </summary>
        /// <param name="pipe"></param>
        public static void AddSecurityTypeCommand(Pipeline pipe)
        {
        }
        /// <summary>
        /// Method to return the security type in string for fallback mechanism
        /// </summary>
        /// <returns>String</returns>
        public static string GetSecurityTypeTlsScript()
        {
            // Returns a PowerShell statement, ending in a newline, that sets
            // ServicePointManager.SecurityProtocol to the CloudConfig value, for use at the start
            // of a script.
            return string.Format("[System.Net.ServicePointManager]::SecurityProtocol = {0}; \n", CloudConfig.Instance.SecurityProtocolType);
        }
        /// <summary>
        /// Method to create pipeline for requesting user details
        /// </summary>
        /// <param name="runspace"></param>
        /// <returns></returns>
        private static Pipeline CreateGetAllUserPipeLineForSharePoint(Runspace runspace)
        {
            // Pipeline shape: Get-User for all user-type recipients, then Select-Object keeping
            // the fields GetUserResultForSharePoint reads. The runspace must already be connected.
            Pipeline pipe = runspace.CreatePipeline();
            AddSecurityTypeCommand(pipe);
            Command getAllUserCmd = CreateGetAllUserCommandForSharePoint();
            pipe.Commands.Add(getAllUserCmd);

            Command selectcmd = CreateSelectUserCommandForSharePoint();
            pipe.Commands.Add(selectcmd);

            return pipe;
        }

        /// <summary>
        /// Second connection attempt after the thumbprint connect fails. It imports the module by
        /// name only, without the PSModulePath search, opens a new runspace, and connects by
        /// passing the loaded X509Certificate2 object, so no certificate store lookup is involved.
        /// Error-stream records are only logged. A RuntimeException closes the runspace, clears
        /// sessions on the budget message, and is rethrown to the caller.
        /// </summary>
        public static Runspace CreateRunSpaceForModernAuthenticationIfFailed(string certificatepath, string certificatepassword, string clientid, string tenantid)
        {
            LogFactory.LogInstance.WriteLog(LogLevel.Verbose, "Inside CreateRunSpaceForModernAuthenticationIfFailed");
            var modulefilepath = "ExchangeOnlineManagement";
            InitialSessionState iss = InitialSessionState.CreateDefault();
            iss.ImportPSModule(new[] { modulefilepath });
            Runspace runspace = RunspaceFactory.CreateRunspace(iss);
            runspace.Open();
            PowerShell ps = PowerShell.Create();
            ps.Runspace = runspace;

            try
            {
                var cert = new X509Certificate2(certificatepath, certificatepassword, X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.EphemeralKeySet);
                Command connectCmd = new Command("Connect-ExchangeOnline");
                // The certificate object itself is passed, not its thumbprint, which is what
                // distinguishes this attempt from the first.
                connectCmd.Parameters.Add("Certificate", cert);
                connectCmd.Parameters.Add("AppId", clientid);
                connectCmd.Parameters.Add("Organization", tenantid);
                ps.Commands.AddCommand(connectCmd);
                Collection<PSObject> result = ps.Invoke();
                var errorStreamdata = ps.Streams.Error.ReadAll();
                if (errorStreamdata.Count != 0)
                {
                    LogFactory.LogInstance.WriteLog(LogLevel.Verbose, string.Format("CreateRunSpaceForModernAuthentication {0} ", errorStreamdata.ToString()));
                }
            }

            catch (RuntimeException rex)
            {
                LogFactory.LogInstance.WriteLog(LogLevel.Verbose, "Exception in CreateRunSpaceForModernAuthenticationIfFailed {0}", rex.ToString());

                runspace.Close();
                // Same budget check as in CreateRunSpaceForModernAuthentication: RemoveAllSession
                // removes every PowerShell session and waits 20 seconds before the exception goes
                // on up.
                if (rex.Message.IndexOf("exceeded your budget to create runspace") >= 0)
                {
                    RemoveAllSession();
                }
                
                
                if (rex.Message.IndexOf("Connect-ExchangeOnline") >= 0)
                {
                    throw rex;
                }
                throw;
            }
            return ps.Runspace;
        }

        /// <summary>
        /// Method to create pipeline for requesting user details from EXO
        /// </summary>
        /// <param name="runspace"></param>
        /// <returns></returns>
        private static Pipeline CreateGetAllUserPipeLineForSharePointMA(Runspace runspace)
        {
            // Same Get-User and Select-Object pipeline as CreateGetAllUserPipeLineForSharePoint.
            // It works because the runspace from CreateRunSpaceForModernAuthentication has already
            // run Connect-ExchangeOnline, so Get-User resolves in that session.
            Pipeline pipe = runspace.CreatePipeline();
            AddSecurityTypeCommand(pipe);

            Command getAllUserCmd = CreateGetAllUserCommandForSharePoint();
            pipe.Commands.Add(getAllUserCmd);

            Command selectcmd = CreateSelectUserCommandForSharePoint();
            pipe.Commands.Add(selectcmd);

            return pipe;
        }
        /// <summary>
        /// Method to create pipeline for requesting user details from EXO in fallback
        /// </summary>
        /// <param name="runspace"></param>
        /// <param name="clientid"></param>
        /// <param name="tenantid"></param>
        /// <param name="certificatepath"></param>
        /// <param name="certificatepassword"></param>
        /// <param name="authtype"></param>
        /// <returns></returns>
        private static Pipeline CreateGetAllUserPipeLineForSharePointEx(Runspace runspace, string clientid, string tenantid, string certificatepath, string certificatepassword, string authtype)
        {
            // Three scripts run in order in one runspace. The first stores the certificate
            // password as a SecureString in $certPassword, the second connects with the .pfx path,
            // and the third lists users. Scripts share the runspace's global scope, so
            // $certPassword set by the first is visible to the second. The path is escaped for
            // single quotes; the password, app id and organization for double quotes.
            Pipeline pipe = runspace.CreatePipeline();
            AddSecurityTypeCommand(pipe);

            pipe.Commands.AddScript(string.Format("$certPassword = ConvertTo-SecureString \"{0}\" -AsPlainText -Force", EscapePowerShellDoubleQuoted(certificatepassword)));
            pipe.Commands.AddScript(string.Format("Connect-ExchangeOnline -CertificateFilePath '{0}' -CertificatePassword $certPassword -AppID \"{1}\" -Organization \"{2}\"", EscapePowerShellSingleQuoted(certificatepath), EscapePowerShellDoubleQuoted(clientid), EscapePowerShellDoubleQuoted(tenantid)));
            // Same recipient types as CreateGetAllUserCommandForSharePoint, written as script text
            // instead of a Command object.
            pipe.Commands.AddScript("Get-User -ResultSize \"Unlimited\" -RecipientTypeDetails UserMailbox, User, MailUser");
            return pipe;
        }

        /// <summary>
        /// Method to create pipeline for requesting user details from EXO
        /// </summary>
        /// <param name="runspace"></param>
        /// <param name="clientid"></param>
        /// <param name="tenantid"></param>
        /// <param name="certificatepath"></param>
        /// <param name="certificatepassword"></param>
        /// <param name="authtype"></param>
        /// <returns></returns>
        private static Pipeline CreateGetAllUserPipeLineForSharePoint(Runspace runspace, string clientid, string tenantid, string certificatepath, string certificatepassword, string authtype)
        {
            // If certificatepath names an existing file, the .pfx bytes are imported with a
            // persisted user key and added to CurrentUser\My, and the connection uses the
            // thumbprint. Otherwise the path string is passed to Connect-ExchangeOnline as a
            // certificate file path. In both branches the organization comes from
            // CloudConfig.Instance.TenantName rather than the tenantid argument.
            Pipeline pipe = runspace.CreatePipeline();
            AddSecurityTypeCommand(pipe);
            if (System.IO.File.Exists(certificatepath))
            {
                LogFactory.LogInstance.WriteInfo("certificate file exists");
                X509Certificate2 cert = new X509Certificate2();
                FileStream stream = new FileStream(certificatepath, FileMode.Open, FileAccess.Read);
                int flength = (int)stream.Length;
                byte[] prvkey = new byte[flength];
                flength = stream.Read(prvkey, 0, flength);
                stream.Close();
                // PersistKeySet keeps the private key after this object is gone, which the store
                // entry added next needs for later thumbprint connections.
                cert.Import(prvkey, certificatepassword, X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet);


                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);

                store.Open(OpenFlags.ReadWrite);
                store.Add(cert);
                store.Close();
                var thumbprint = cert.Thumbprint;
                CheckAndRegisterCertificate(cert.GetRawCertDataString(), certificatepassword);

                pipe.Commands.AddScript(string.Format("$certPassword = ConvertTo-SecureString \"{0}\" -AsPlainText -Force", EscapePowerShellDoubleQuoted(certificatepassword)));
                // The thumbprint read from the imported certificate identifies the store entry
                // just added.
                pipe.Commands.AddScript(string.Format("Connect-ExchangeOnline -CertificateThumbprint '{0}' -CertificatePassword $certPassword -AppID \"{1}\" -Organization \"{2}\"", EscapePowerShellSingleQuoted(thumbprint), EscapePowerShellDoubleQuoted(clientid), EscapePowerShellDoubleQuoted(CloudConfig.Instance.TenantName)));
                pipe.Commands.AddScript("Get-User -ResultSize \"Unlimited\" -RecipientTypeDetails UserMailbox, User, MailUser");
            }
            else
            {
                LogFactory.LogInstance.WriteInfo("certificate file not exists");

                pipe.Commands.AddScript(string.Format("$certPassword = ConvertTo-SecureString \"{0}\" -AsPlainText -Force", EscapePowerShellDoubleQuoted(certificatepassword)));
                pipe.Commands.AddScript(string.Format("Connect-ExchangeOnline -CertificateFilePath '{0}' -CertificatePassword $certPassword -AppID \"{1}\" -Organization \"{2}\"", EscapePowerShellSingleQuoted(certificatepath), EscapePowerShellDoubleQuoted(clientid), EscapePowerShellDoubleQuoted(CloudConfig.Instance.TenantName)));
                pipe.Commands.AddScript("Get-User -ResultSize \"Unlimited\" -RecipientTypeDetails UserMailbox, User, MailUser");
            }

            return pipe;
        }


        /// <summary>
        /// Method to create command for requesting user details from EXO
        /// </summary>
        /// <returns></returns>
        private static Command CreateGetAllUserCommandForSharePoint()
        {
            // ResultSize Unlimited lifts the cmdlet's default result cap so every user comes back.
            // RecipientTypeDetails limits output to UserMailbox, User and MailUser.
            Command getAllUserCmd = new Command("Get-User");
            getAllUserCmd.Parameters.Add("ResultSize", "Unlimited");
            getAllUserCmd.Parameters.Add("RecipientTypeDetails", new string[] { "UserMailbox", "User", "MailUser" });
            return getAllUserCmd;
        }
        /// <summary>
        /// Method to create command for selecting data
        /// </summary>
        /// <returns></returns>
        private static Command CreateSelectUserCommandForSharePoint()
        {
            // These names must match the ones GetUserResultForSharePoint looks for; dropping a
            // name here leaves that field empty on every Mailbox.
            var arguments = new string[] { "Name", "DisplayName", "WindowsEmailAddress", "Guid", "RecipientTypeDetails", "MicrosoftOnlineServicesID", "UserPrincipalName", "AccountDisabled", "IsValid" };
            Command selectCmd = new Command("Select-Object");
            selectCmd.Parameters.Add("Property", arguments);
            return selectCmd;
        }
        /// <summary>
        /// Method to get mailbox list for SharePoint
        /// </summary>
        /// <param name="pipe"></param>
        /// <param name="adminName"></param>
        /// <returns>List of mailboxes</returns>
        private static List<Mailbox> GetUserResultForSharePoint(Pipeline pipe, string adminName, out Dictionary<string, string> groupguidresult)
        {
            // Created before Invoke, so the out parameter is always assigned when the method
            // returns normally.
            groupguidresult = new Dictionary<string, string>();
            Collection<PSObject> res = pipe.Invoke();
            var mailboxList = new List<Mailbox>(res.Count);
            string displayName = string.Empty, primaryAddress = string.Empty, name = string.Empty, guid = string.Empty,
                     mailboxType = string.Empty, mailboxPrincipleName = string.Empty, windowsEmailAddress = string.Empty;
            
            bool accountDisabled = false;
            bool isValid = true;
            var domain = adminName.GetDomain();
            string onlineServicesId = string.Empty;
            
            foreach (PSObject o in res)
            {
                displayName = string.Empty;
                primaryAddress = string.Empty;
                name = string.Empty;
                guid = string.Empty;
                mailboxType = string.Empty;
                mailboxPrincipleName = string.Empty;
                windowsEmailAddress = string.Empty;
                accountDisabled = false;
                isValid = true;
                foreach (var p in o.Properties)
                {
                    // Properties are matched by exact name. Each p.Value is dereferenced with
                    // ToString, so a null value for a selected property throws
                    // NullReferenceException and ends the listing.
                    if (p.Name == "DisplayName")
                        displayName = p.Value.ToString();
                    else if (p.Name == "MicrosoftOnlineServicesID")
                        onlineServicesId = p.Value.ToString().ToLower();
                    else if (p.Name == "WindowsEmailAddress")
                    {
                        windowsEmailAddress = p.Value.ToString().ToLower();
                    }
                    else if (p.Name == "Guid")
                        guid = p.Value.ToString();
                    else if (p.Name == "Name")
                        name = p.Value.ToString();
                    else if (p.Name == "RecipientTypeDetails")
                        mailboxType = p.Value.ToString();
                    else if (p.Name == "UserPrincipalName")
                        mailboxPrincipleName = p.Value.ToString().ToLower();
                    else if (p.Name == "AccountDisabled")
                    {
                        string value = p.Value.ToString();
                        // bool.TryParse sets its out value to false on failure, which is already
                        // the wanted default; unparseable text therefore counts as enabled.
                        if (!bool.TryParse(value, out accountDisabled))
                        {
                            accountDisabled = false;
                        }
                    }
                    else if (p.Name == "IsValid")
                    {
                        string value = p.Value.ToString();
                        // TryParse leaves isValid false when the text is not a boolean, so it is
                        // set back to true: an unparseable IsValid counts as valid.
                        if (!bool.TryParse(value, out isValid))
                        {
                            isValid = true;
                        }
                    }
                }
                // Picks one address per user from the three candidates by the rule in
                // GetMailboxAddressForSharePoint. It throws NotSupportedException when all three
                // are empty, which stops the whole listing.
                primaryAddress = GetMailboxAddressForSharePoint(onlineServicesId, mailboxPrincipleName, windowsEmailAddress);
              

                // Only valid and enabled accounts go into the list and the Guid map.
                // Dictionary.Add throws ArgumentException if the same Guid appears twice.
                if (isValid && !accountDisabled)
                { 
                    mailboxList.Add(new Mailbox(displayName, primaryAddress) { Name = name, Id = guid, MailboxType = mailboxType });
                    groupguidresult.Add(guid, primaryAddress);
                }
                else
                {
                    // Skipped accounts are logged with display name and chosen address, whether
                    // they were disabled or invalid.
                    LogFactory.LogInstance.WriteInfo(string.Format("User {0}[{1}] is disabled.", displayName, primaryAddress));
                }
            }
            return mailboxList;
           
        }

        /// <summary>
        /// Method to get mailbox address for SharePoint
        /// </summary>
        /// <param name="onlineServeIdAddress"></param>
        /// <param name="userPrincipleAddress"></param>
        /// <param name="windowsEmailAddress"></param>
        /// <returns>String</returns>
        private static string GetMailboxAddressForSharePoint(string onlineServeIdAddress, string userPrincipleAddress, string windowsEmailAddress)
        {
            // Candidates are stored by enum position: 0 online services id, 1 user principal name,
            // 2 Windows email address. The slot named by MailboxSelectFieldForSharePoint wins when
            // it is non-empty; otherwise the first non-empty slot in that order is used. Example:
            // with setting 2 and an empty Windows email, a set online services id is returned. A
            // setting outside 0 to 2 throws IndexOutOfRangeException.
            string[] address = new String[3];
            address[(int)SharePointMailboxSelectField.MicrosoftOnlineServicesID] = onlineServeIdAddress;
            address[(int)SharePointMailboxSelectField.UserPrincipalName] = userPrincipleAddress;
            address[(int)SharePointMailboxSelectField.WindowsEmailAddress] = windowsEmailAddress;
            int mailboxSelectField = CloudConfig.Instance.MailboxSelectFieldForSharePoint;
            if (!String.IsNullOrEmpty(address[mailboxSelectField]))
            {
                return address[mailboxSelectField];
            }
            for (int i = 0; i < 3; i++)
            {
                if (!String.IsNullOrEmpty(address[i]))
                {
                    return address[i];
                }
            }
            // Reached only when all three candidates are null or empty.
            throw new NotSupportedException("All address is empty for sharepoint.");
        }

        /// <summary>
        /// The member order fixes both the array slots and the fallback order above. Reordering
        /// changes which address is picked and what each configured integer means.
        /// </summary>
        private enum SharePointMailboxSelectField
        {
            MicrosoftOnlineServicesID,
            UserPrincipalName,
            WindowsEmailAddress
        }

        /// <summary>
        /// Removes every PowerShell session by piping Get-PSSession into Remove-PSSession in a
        /// fresh local PowerShell instance, and logs the Success marker it prints. It is called
        /// when the service reports the runspace budget as exceeded. It always sleeps 20 seconds at
        /// the end, even when removal failed, so callers reconnect only after that pause.
        /// </summary>
        public static void RemoveAllSession()
        {
            try
            {
                string script = "Get-PSSession | Remove-PSSession;Write-Output \"Success\"";
                using (var ps = PowerShell.Create())
                {
                   
                    ps.AddScript(script);
                    Collection<PSObject> results = ps.Invoke();
                    foreach (var result in results)
                    {
                        if (result != null)
                        {
                            LogFactory.LogInstance.WriteLog(LogLevel.Verbose, string.Format("Remove all session {0}", result.ToString()));
                        }
                        
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed; callers cannot tell whether sessions were
                // removed.
                LogFactory.LogInstance.WriteLog(LogLevel.Error, string.Format("Remove all session failed, error:{0}, stacktrace:{1}.", ex.Message, ex.StackTrace));
            }
            System.Threading.Thread.Sleep(20000);
        }

        
        /// <summary>
        /// Creates and opens a remote runspace, trying up to four times: the post-increment check
        /// runs with tryCount 0, 1, 2 and 3 and stops at 4. Each failure waits about 20 seconds,
        /// either inside RemoveAllSession when the budget message appears or through a direct
        /// sleep. No exception escapes when every attempt fails. The last created runspace, not
        /// opened, is returned, or null if CreateRunspace itself always threw.
        /// </summary>
        private static Runspace OpenRunspaceWithRetry(string adminName, string adminPassword)
        {
            Runspace runspace = null;
            int tryCount = 0;
            while (tryCount++ <=3)
            {
                try
                {
                    runspace = CreateRunspace(adminName, adminPassword);
                    runspace.Open();
                }
                catch (Exception ex)
                {
                    LogFactory.LogInstance.WriteLog(LogLevel.Error, string.Format("Get all user failed, error:{0}, stacktrace:{1}.", ex.Message, ex.StackTrace));
                    if (ex.Message.IndexOf("exceeded your budget to create runspace") >= 0)
                    {
                        RemoveAllSession();
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(20000);
                    }
                    continue;
                }
                // Reached only when Open succeeded, which ends the loop with an opened runspace.
                break;
            }
            return runspace;
        }

        /// <summary>
        /// Expands a selection of mailbox and group names into mailboxes. All tenant mailboxes are
        /// fetched first, without the selection; a null selection returns them all. Names that
        /// AzureGroupExtension cannot resolve as groups come back in invalidNames and are matched
        /// against that list directly. Those direct matches and the group members found in the
        /// tenant list are merged by CombineResult. AzureGroupExtension.Close runs in finally even
        /// when the mailbox fetch failed before Open.
        /// </summary>
        public static List<Mailbox> GetAllMailboxAndMembersInGroups(string adminName, string adminPassword, IEnumerable<string> mailboxAndGroup, IEwsServiceAdapter<IJobProgress> ewsAdpater, bool includePublicFolder, bool excludeShareMailbox, bool isGetMailboxSize)
        {
            List<string> invalidNames;
            try
            {
                List<Mailbox> allMailboxWorkAround = GetAllMailboxForExchange(adminName,adminPassword,null, ewsAdpater, includePublicFolder, excludeShareMailbox, isGetMailboxSize);
                if(mailboxAndGroup == null)
                {
                    return allMailboxWorkAround;
                }
                List<string> lstMailboxAndGroup = mailboxAndGroup.ToList();
                AzureGroupExtension.Open(adminName, adminPassword);
                // Group names are expanded to member mailboxes; entries that are not groups are
                // reported through invalidNames instead of failing.
                var allGroupUsers = AzureGroupExtension.GetAllMembersFromGroupsSingleThread(lstMailboxAndGroup, out invalidNames);
                List<Mailbox> groupMailboxes;
                if(invalidNames.Count > 0)
                {
                    groupMailboxes = new List<Mailbox>(invalidNames.Count);
                    HashSet<string> hashMailbox = CollectionUtil.Hash_ConvertToHash(invalidNames, m => m, null);
                    foreach (var mailboxTemp in allMailboxWorkAround)
                    {
                        // LicenseCheck switches the key compared from MailAddress to DisplayName,
                        // matching how GetMailboxesResultForExchange builds Mailbox objects under
                        // that flag.
                        if (CloudConfig.Instance.LicenseCheck)
                        {
                            if (hashMailbox.Contains(mailboxTemp.DisplayName))
                                groupMailboxes.Add(mailboxTemp);
                        }
                        else
                        {
                            if (hashMailbox.Contains(mailboxTemp.MailAddress))
                                groupMailboxes.Add(mailboxTemp);
                        }
                    }
                }
                else
                    groupMailboxes = new List<Mailbox>(0);
                // All tenant mailboxes keyed by lowercased address. CombineResult uses it to
                // confirm that group members exist in Exchange and to copy their Id.
                var dictForMailbox = CollectionUtil.Dic_ConvertToDictionary(allMailboxWorkAround, m => m.MailAddress.ToLower(), null);
                return CombineResult(allGroupUsers, groupMailboxes, dictForMailbox);
            }
            finally
            {
                AzureGroupExtension.Close();
            }
        }

        /// <summary>
        /// Certificate form of GetAllMailboxAndMembersInGroups: mailboxes come from the certificate
        /// overload of GetAllMailboxForExchange and group members from Graph. The temporary .pfx
        /// for AzureGroupExtension.Open is written only after the null-selection check, so a null
        /// selection never creates it. It is deleted in finally when it exists.
        /// </summary>
        public static List<Mailbox> GetAllMailboxAndMembersInGroups(string adminName, string authenticationMethod,
            string appId, string certificateData, string certificatePassword, string thumbprint, IEnumerable<string> mailboxAndGroup, 
            IEwsServiceAdapter<IJobProgress> ewsAdpater, bool includePublicFolder, bool excludeShareMailbox, bool isGetMailboxSize)
        {
            string certificateFilePath = string.Empty;
            List<string> invalidNames;
            try
            {
                List<Mailbox> allMailboxWorkAround = GetAllMailboxForExchange(adminName, authenticationMethod, appId, certificateData, certificatePassword, thumbprint, null, ewsAdpater, includePublicFolder, excludeShareMailbox, isGetMailboxSize);
                if (mailboxAndGroup == null)
                {
                    return allMailboxWorkAround;
                }
                List<string> lstMailboxAndGroup = mailboxAndGroup.ToList();
                // A separate copy from the one GetAllMailboxForExchange writes and deletes for
                // itself.
                certificateFilePath = CreateFileForStoringCertificate(certificateData, certificatePassword);
                AzureGroupExtension.Open(adminName, appId, certificateFilePath, certificatePassword);
                var allGroupUsers = AzureGroupExtension.GetAllMembersFromGroupsSingleThreadFromGraph(lstMailboxAndGroup, out invalidNames);
                List<Mailbox> groupMailboxes;
                
                if (invalidNames.Count > 0)
                {
                    groupMailboxes = new List<Mailbox>(invalidNames.Count);
                    HashSet<string> hashMailbox = CollectionUtil.Hash_ConvertToHash(invalidNames, m => m, null);
                    foreach (var mailboxTemp in allMailboxWorkAround)
                    {
                        if (CloudConfig.Instance.LicenseCheck)
                        {
                            if (hashMailbox.Contains(mailboxTemp.DisplayName))
                                groupMailboxes.Add(mailboxTemp);
                        }
                        else
                        {
                            if (hashMailbox.Contains(mailboxTemp.MailAddress))
                                groupMailboxes.Add(mailboxTemp);
                        }
                    }
                }
                else
                    groupMailboxes = new List<Mailbox>(0);
                var dictForMailbox = CollectionUtil.Dic_ConvertToDictionary(allMailboxWorkAround, m => m.MailAddress.ToLower(), null);
                return CombineResult(allGroupUsers, groupMailboxes, dictForMailbox);
            }
            finally
            {
                if (certificateFilePath != string.Empty)
                {
                    if (Pellara.Office365.Exchange.Util.IOEx.FileExist(certificateFilePath, false))
                    {
                        Pellara.Office365.Exchange.Util.IOEx.FileDelete(certificateFilePath, false);
                    }
                }
                AzureGroupExtension.Close();
            }
        }

        /// <summary>
        /// Merges direct matches with group members in a SortedDictionary keyed by DisplayName, so
        /// the result is ordered by display name and each display name appears once. Direct matches
        /// go in first and win any clash. A group member is kept only if its lowercased address is
        /// in dictForMailbox, and it then takes that tenant mailbox's Id; otherwise a warning is
        /// logged. Every kept mailbox's address is lowercased in place, which changes the caller's
        /// objects.
        /// </summary>
        private static List<Mailbox> CombineResult(List<Mailbox> groupAccounts, List<Mailbox> allMailbox, Dictionary<string, Mailbox> dictForMailbox)
        {
            SortedDictionary<string, Mailbox> combineResult = new SortedDictionary<string, Mailbox>();
            foreach (Mailbox mailbox in allMailbox)
            {
                if(!combineResult.ContainsKey(mailbox.DisplayName))
                {
                    combineResult.Add(mailbox.DisplayName, mailbox);
                }
            }

            foreach (var mailbox in groupAccounts)
            {
                if (!combineResult.ContainsKey(mailbox.DisplayName))
                {
                    // Keyed the same way as the dictionary built by the caller, so address case
                    // differences between Graph and Exchange do not matter.
                    if (dictForMailbox.TryGetValue(mailbox.MailAddress.ToLower(), out Mailbox mailboxTemp))
                    {
                        mailbox.Id = mailboxTemp.Id;
                        combineResult.Add(mailbox.DisplayName, mailbox);
                    }
                    else
                    {
                        LogFactory.LogInstance.WriteWarning(string.Format("Group member [{0}][{1}] can't find in the Exchange Online. will not backup.",mailbox.DisplayName, mailbox.MailAddress));
                    }
                }
            }
            // Runs after both passes so group members and direct matches all end with lowercased
            // addresses.
            foreach (var result in combineResult.Values)
            {
                result.MailAddress = result.MailAddress.ToLower();
            }
            return combineResult.Values.ToList();
        }

        /// <summary>
        /// Returns groups and mailboxes in one list ordered by DisplayName. Groups are inserted
        /// first, so a mailbox whose display name equals a group's display name is left out.
        /// AzureGroupExtension is opened before GetAllGroups and closed in finally.
        /// </summary>
        public static List<Mailbox> GetGroupsAndMailboxes(string adminName, string adminPassword, IEwsServiceAdapter<IJobProgress> ewsAdpater,bool includePublicFolder, bool excludeShareMailbox, bool isGetMailboxSize)
        {
            try
            {
                AzureGroupExtension.Open(adminName, adminPassword);
                var allGroupsWorkAround = AzureGroupExtension.GetAllGroups();
                // The mailbox fetch runs while AzureGroupExtension is open; it is independent of
                // that connection.
                var allMailboxWorkAround = GetAllMailboxForExchange(adminName, adminPassword,null, ewsAdpater, includePublicFolder, excludeShareMailbox, isGetMailboxSize);

                SortedDictionary<string, Mailbox> combineResult = new SortedDictionary<string, Mailbox>();
                foreach (var groups in allGroupsWorkAround)
                {
                    if (!combineResult.ContainsKey(groups.DisplayName))
                    {
                        combineResult.Add(groups.DisplayName, groups);
                    }
                }
                foreach (var mailbox in allMailboxWorkAround)
                {
                    if (!combineResult.ContainsKey(mailbox.DisplayName))
                    {
                        combineResult.Add(mailbox.DisplayName, mailbox);
                    }
                }

                return combineResult.Values.ToList();
            }
            finally
            {
                AzureGroupExtension.Close();
            }
        }

        /// <summary>
        /// Certificate form of GetGroupsAndMailboxes. Groups come from Graph through a temporary
        /// .pfx. Mailboxes come from the certificate overload of GetAllMailboxForExchange, which
        /// writes and deletes its own copy of the file. The same group-first rule applies to equal
        /// display names.
        /// </summary>
        public static List<Mailbox> GetGroupsAndMailboxes(string adminName, string authenticationMethod,
            string appId, string certificateData, string certificatePassword, string thumbprint, 
            IEwsServiceAdapter<IJobProgress> ewsAdpater, bool includePublicFolder, bool excludeShareMailbox, bool isGetMailboxSize)
        {
            string certificateFilePath = string.Empty;
            try
            {
                certificateFilePath = CreateFileForStoringCertificate(certificateData, certificatePassword);
                AzureGroupExtension.Open(adminName, appId, certificateFilePath, certificatePassword);
                var allGroupsWorkAround = AzureGroupExtension.GetAllGroupsFromGraph();
                var allMailboxWorkAround = GetAllMailboxForExchange(adminName, authenticationMethod, appId, certificateData, certificatePassword, thumbprint, null, ewsAdpater, includePublicFolder, excludeShareMailbox, isGetMailboxSize);

                SortedDictionary<string, Mailbox> combineResult = new SortedDictionary<string, Mailbox>();
                foreach (var groups in allGroupsWorkAround)
                {
                    if (!combineResult.ContainsKey(groups.DisplayName))
                    {
                        combineResult.Add(groups.DisplayName, groups);
                    }
                }
                foreach (var mailbox in allMailboxWorkAround)
                {
                    if (!combineResult.ContainsKey(mailbox.DisplayName))
                    {
                        combineResult.Add(mailbox.DisplayName, mailbox);
                    }
                }
                return combineResult.Values.ToList();
            }
            finally
            {
                if (!string.IsNullOrEmpty(certificateFilePath))
                {
                    if (Pellara.Office365.Exchange.Util.IOEx.FileExist(certificateFilePath, false))
                    {
                        if (Pellara.Office365.Exchange.Util.IOEx.FileExist(certificateFilePath, false))
                        {
                            Pellara.Office365.Exchange.Util.IOEx.FileDelete(certificateFilePath, false);
                        }
                    }
                }
                AzureGroupExtension.Close();
            }
        }

        /// <summary>
        /// Lists groups only, sorted by DisplayName with culture-aware CompareTo, between
        /// AzureGroupExtension Open and Close.
        /// </summary>
        public static List<Mailbox> GetAllGroupsForOther(string adminName, string adminPassword, IEwsServiceAdapter<IJobProgress> ewsAdpater, bool includePublicFolder)
        {
            try
            {
                AzureGroupExtension.Open(adminName, adminPassword);

                List<Mailbox> allGroupsWorkAround = AzureGroupExtension.GetAllGroups();

                allGroupsWorkAround.Sort((m1, m2) => { return m1.DisplayName.CompareTo(m2.DisplayName); });

                return allGroupsWorkAround;              
            }
            finally
            {
                AzureGroupExtension.Close();
            }
        }

        /// <summary>
        /// groupTypes is handed to AzureGroupExtension.GetAllGroups; what the empty default selects
        /// is decided there. The result is sorted by DisplayName.
        /// </summary>
        public static List<Mailbox> GetAllGroups(string adminName, string adminPassword, string groupTypes = "")
        {
            try
            {
                var allGroupsWorkAround = new List<Mailbox>();

                AzureGroupExtension.Open(adminName, adminPassword);

                allGroupsWorkAround.AddRange(AzureGroupExtension.GetAllGroups(groupTypes));

                allGroupsWorkAround.Sort((m1, m2) => { return m1.DisplayName.CompareTo(m2.DisplayName); });

                return allGroupsWorkAround;
            }
            finally
            {
                AzureGroupExtension.Close();
            }
        }

        /// <summary>
        /// Graph form of GetAllGroups. The caller supplies an existing .pfx path, which this method
        /// neither creates nor deletes.
        /// </summary>
        public static List<Mailbox> GetAllGroups(string adminName, string appId, string certificatePath, string certificatePassword, string groupTypes = "")
        {
            try
            {
                var allGroupsWorkAround = new List<Mailbox>();

                AzureGroupExtension.Open(adminName, appId, certificatePath, certificatePassword);

                allGroupsWorkAround.AddRange(AzureGroupExtension.GetAllGroupsFromGraph(groupTypes));

                allGroupsWorkAround.Sort((m1, m2) => { return m1.DisplayName.CompareTo(m2.DisplayName); });

                return allGroupsWorkAround;
            }
            finally
            {
                AzureGroupExtension.Close();
            }
        }

        /// <summary>
        /// Logs one line per mailbox with display name, Id, address, type and archive status, or a
        /// permission warning when the sequence is empty. Count() enumerates the sequence once and
        /// the loop enumerates it again, so a lazily computed sequence is evaluated twice.
        /// </summary>
        public static void WriteResultToLog(IEnumerable<Mailbox> allMailboxes)
        {
            if(allMailboxes.Count() > 0)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Get mailbox group result:");
                foreach (Mailbox mailbox in allMailboxes)
                {
                    sb.Append(mailbox.DisplayName).Append("[").Append(mailbox.Id).Append("],[").Append(mailbox.MailAddress).Append("], type:").Append(mailbox.MailboxType).Append(", achieve:").AppendLine(mailbox.ArchiveStatus.ToString());
                }
                LogFactory.LogInstance.WriteInfo(sb.ToString());
            }
            else
            {
                LogFactory.LogInstance.WriteWarning("No mailboxes can find in the server, please check account permission, whether enable group.");
            }
        }

        /// <summary>
        /// Main mailbox listing for password credentials. It validates the account through EWS,
        /// then over one remote runspace runs Get-Mailbox for user, shared, room and equipment
        /// mailboxes and, if asked, their sizes. When includePublicFolder is set it also lists
        /// public folder mailboxes, their folders and group mailboxes. The selection is applied
        /// afterwards in memory. The list is sorted by size, largest first, when sizes are
        /// requested, else by MailAddress.
        /// </summary>
        public static List<Mailbox> GetAllMailboxForExchange(string adminName, string adminPassword, IEnumerable<string> selectedMailbox, IEwsServiceAdapter<IJobProgress> ewsAdpater, bool includePublicFolder, bool excludeShareMailbox, bool isGetMailboxSize)
        {
            ValidateUserNameAndPassword(adminName, adminPassword, ewsAdpater);
            // A positive TestReturnThousandsMailboxes skips Exchange after validation and returns
            // that many synthetic mailboxes numbered from 0. Example: 2 gives Test0 and Test1 with
            // Ids 0 and 1.
            if (CloudConfig.Instance.TestReturnThousandsMailboxes > 0)
            {
                int count = CloudConfig.Instance.TestReturnThousandsMailboxes;
                List<Mailbox> mailboxList = new List<Mailbox>(count);
                for(int i=0; i < count; i++)
                {
                    Mailbox m = new Mailbox()
                    {
                        DisplayName = string.Format("Test{0}",i),
                        Id = i.ToString(),
                        MailAddress = string.Format("Test{0}@test.com", i),
                        Name = string.Format("Test{0}", i)
                    };
                    mailboxList.Add(m);
                }
                return mailboxList;
            }
            // Always true here. It is passed as isOutofMax to the pipeline builders, so no
            // server-side filter is added and selectedMailbox is applied in memory further down.
            bool isPowerShellRemotingSupport = true;
            Runspace runspace = null;
            List<Mailbox> allMailboxes = new List<Mailbox>();
            Pipeline pipeGetMailbox = null;
            Pipeline pipeGetMailboxPublic = null;
            Pipeline pipeGetPublicFolder = null;
            Pipeline pipeGetMailboxSize = null;
            Pipeline pipeGetPublicMailboxSize = null;
            Pipeline pipeGetGroupMailbox = null;
            bool runspaceOpened = false;
            // Stays null unless isGetMailboxSize is set; it is read only under the same flag
            // later.
            List<MailboxSize> allMailboxSize = null;

            if (isPowerShellRemotingSupport)
            {
                try
                {
                    runspace = OpenRunspaceWithRetry(adminName, adminPassword);
                    runspaceOpened = true;
                    List<Mailbox> resultPart = null;

                    LogFactory.LogInstance.WriteDebug("Getting mailbox start");

                    // First query: regular mailboxes, with the public-folder flag false.
                    pipeGetMailbox = CreateGetAllMailboxPipeLineForExchange(runspace, isPowerShellRemotingSupport, selectedMailbox, false, excludeShareMailbox);
                    resultPart = GetMailboxesResultForExchange(pipeGetMailbox, false, adminName);

                    LogFactory.LogInstance.WriteDebug(string.Format("Getting mailbox end:{0}.", resultPart.Count));

                    if (isGetMailboxSize)
                    {
                        LogFactory.LogInstance.WriteDebug("Getting mailbox-size start");

                        // The size query does not use resultPart: SetAllMailboxSizeCommand asks
                        // for user and shared mailboxes only. Room and equipment mailboxes
                        // therefore get no size entry and later receive long.MaxValue.
                        pipeGetMailboxSize = CreateGetAllMailboxSizePipeLine(runspace, resultPart, false);
                        allMailboxSize = GetMailboxesSizeResult(pipeGetMailboxSize, false, adminName);

                        LogFactory.LogInstance.WriteDebug(string.Format("Getting mailbox-size end:{0}.", allMailboxSize.Count));
                    }

                    allMailboxes.AddRange(resultPart);
                    LogFactory.LogInstance.WriteLog(LogLevel.Verbose, string.Format("Include public folder:{0}.", includePublicFolder));
                    if (includePublicFolder)
                    {
                        try
                        {
                            LogFactory.LogInstance.WriteDebug("Getting public mailbox start");

                            // Same Get-Mailbox with the PublicFolder switch.
                            // GetMailboxesResultForExchange with isPublicFolder true sets the Id
                            // to ExchangeGuid and builds the address from the display name.
                            pipeGetMailboxPublic = CreateGetAllMailboxPipeLineForExchange(runspace, isPowerShellRemotingSupport, selectedMailbox, true, excludeShareMailbox);
                            resultPart = GetMailboxesResultForExchange(pipeGetMailboxPublic, true, adminName);

                            LogFactory.LogInstance.WriteDebug(string.Format("Getting public mailbox end:{0}.", resultPart.Count));
                            
                            if (isGetMailboxSize)
                            {
                                LogFactory.LogInstance.WriteDebug("Getting public mailbox-size start");

                                pipeGetPublicMailboxSize = CreateGetAllMailboxSizePipeLine(runspace, resultPart, true);
                                List<MailboxSize> allMailboxSizePart = GetMailboxesSizeResult(pipeGetPublicMailboxSize, true, adminName);

                                LogFactory.LogInstance.WriteDebug(string.Format("Getting public mailbox-size end:{0}.", allMailboxSizePart.Count));

                                // allMailboxSize was created by the regular size query above under
                                // the same flag, so it is not null here.
                                allMailboxSize.AddRange(allMailboxSizePart);
                            }

                            // Registers the public folder mailboxes with PublicFolderUtil before
                            // their folders are read.
                            PublicFolderUtil.SetPublicFolderMailbox(resultPart);
                            try
                            {
                                foreach (Mailbox item in resultPart)
                                {
                                    // One Get-PublicFolder pipeline per public folder mailbox,
                                    // keyed by that mailbox's Id.
                                    pipeGetPublicFolder = CreatePublicFolderPipeLine(runspace, item.Id);
                                    LogFactory.LogInstance.WriteDebug("Getting public mailbox folder start for mailbox: {0}", item.MailAddress);
                                    List<PublicFolder> publicFolders;
                                    var res = GetPublicFolderResult(pipeGetPublicFolder, adminName, out publicFolders);
                                    int index = 0;
                                    foreach (PublicFolder folder in publicFolders)
                                    {
                                        // Each EntryId from PowerShell is turned into an EWS
                                        // folder id by the adapter and stored back by position;
                                        // index and the foreach walk the same list in step.
                                        string folderId = ewsAdpater.GetFolderIdFromEntryId(folder.EntryId);
                                        publicFolders[index++].FolderId = folderId;
                                    }
                                    PublicFolderUtil.SetPublicFolderMailbox(res, publicFolders);
                                    // Content mailboxes reported by Get-PublicFolder are added to
                                    // the result in addition to the public folder mailboxes.
                                    allMailboxes.AddRange(res);
                                    LogFactory.LogInstance.WriteDebug(string.Format("Getting public mailbox folder end:{0}.", publicFolders.Count));
                                }

                                // Group mailboxes are listed only on the public-folder path and
                                // share its error handling.
                                pipeGetGroupMailbox = CreateGetAllGroupMailbox(runspace);
                                var groupMailboxRes = GetGroupMailboxes(pipeGetGroupMailbox);
                                allMailboxes.AddRange(groupMailboxRes);
                                GroupMailboxUtil.SetGroupMailbox(groupMailboxRes);
                            }
                            catch (System.Management.Automation.RemoteException exper)
                            {
                                // CommandNotFoundException means the account cannot run
                                // Get-PublicFolder. That is logged and the mailboxes gathered so
                                // far are kept; other remote errors become an Office365Exception
                                // marked for retry.
                                if (exper.ErrorRecord.FullyQualifiedErrorId == "CommandNotFoundException")
                                {
                                    LogFactory.LogInstance.WriteLog(LogLevel.Warning, string.Format("The user {0} doesn't have the right to execute the command Get-PublicFolder.", adminName));
                                }
                                else
                                {
                                    throw Office365Exception.CatchOffice365Exception(exper, "Can't get public folder", RetryStatus.Retry);
                                }
                            }
                        }
                        catch (System.Management.Automation.RemoteException ex)
                        {
                            // A missing PublicFolder parameter on Get-Mailbox also points to
                            // missing rights and is only logged. Other remote errors are wrapped
                            // and marked as not needing retry.
                            if (ex.Message.IndexOf("cannot be found that matches parameter name 'PublicFolder'") >= 0)
                            {
                                LogFactory.LogInstance.WriteLog(LogLevel.Warning, string.Format("user {0} doesn't have query public folder right.", adminName));
                            }
                            else throw Office365Exception.ThrowOffice365Exception(() => new Office365Exception(ex), RetryStatus.NoNeedRetry);
                        }
                    }
                }
                finally
                {
                    //We need to close the runspace as Com+ based instance doesn't call explicit dispose. auto dispose is also not happenning fast
                    if (runspaceOpened)
                        runspace.Close();
                    // Each pipeline is disposed after the runspace is closed; null checks cover
                    // pipelines never created because an earlier step threw.
                    if (pipeGetMailbox != null)
                        pipeGetMailbox.Dispose();
                    if (pipeGetPublicFolder != null)
                        pipeGetPublicFolder.Dispose();
                    if (pipeGetMailboxPublic != null)
                        pipeGetMailboxPublic.Dispose();
                    if (pipeGetMailboxSize != null)
                        pipeGetMailboxSize.Dispose();
                    if (pipeGetPublicMailboxSize != null)
                        pipeGetPublicMailboxSize.Dispose();
                    if (pipeGetGroupMailbox != null)
                        pipeGetGroupMailbox.Dispose();
                    if (runspace != null)
                        runspace.Dispose();
                }
            }
            LogFactory.LogInstance.WriteDebug("Getting mailbox all information end and sort");
            // Selected addresses are lowercased. Under LicenseCheck they are compared with
            // DisplayName, otherwise with MailAddress, which GetMailboxesResultForExchange already
            // lowercased. An empty selection keeps every mailbox.
            if (isPowerShellRemotingSupport && selectedMailbox != null && selectedMailbox.Count() > 0)
            {
                HashSet<string> hashMailbox = new HashSet<string>();
                foreach (var mailboxAddress in selectedMailbox)
                {
                    hashMailbox.Add(mailboxAddress.ToLower());
                }
                List<Mailbox> tempMailbox = new List<Mailbox>(allMailboxes.Count);
                foreach (var mailboxTemp in allMailboxes)
                {
                    if(CloudConfig.Instance.LicenseCheck)
                    {
                        if (hashMailbox.Contains(mailboxTemp.DisplayName))
                        {
                            tempMailbox.Add(mailboxTemp);
                        }
                    }
                    else
                    {
                        if (hashMailbox.Contains(mailboxTemp.MailAddress))
                        {
                            tempMailbox.Add(mailboxTemp);
                        }
                    }
                }
                allMailboxes = tempMailbox;
            }

            if (isGetMailboxSize)
            {
                // Sizes are looked up by Id for public folder mailboxes and by ExchangeGuid for
                // the others, and a missing entry becomes long.MaxValue. Sorting ascending and
                // then reversing puts the largest first, so mailboxes without a size lead: sizes
                // 5, unknown, 9 end up as unknown, 9, 5.
                Dictionary<string, MailboxSize> dictMailboxSize = CollectionUtil.Dic_ConvertToDictionary(allMailboxSize, m => m.Id, null);
                string publicFolderMailboxType = Office365MailboxTypeUtil.GetOffice365MailboxTypeStr(Office365MailboxType.Public);
                foreach (var m in allMailboxes)
                {
                    string mailboxId = m.MailboxType == publicFolderMailboxType ? m.Id : m.ExchangeGuid;
                    if (dictMailboxSize.TryGetValue(mailboxId, out MailboxSize mailboxSize))
                    {
                        m.MailboxSize = mailboxSize.Size;
                    }
                    else
                    {
                        m.MailboxSize = long.MaxValue;
                    }
                }

                allMailboxes.Sort((m1, m2) => { return m1.MailboxSize.CompareTo(m2.MailboxSize); });
                allMailboxes.Reverse();

                return allMailboxes;
            }
            else
            {
                // Without sizes, the list is ordered by MailAddress using culture-aware string
                // comparison.
                allMailboxes.Sort((m1, m2) => { return m1.MailAddress.CompareTo(m2.MailAddress); });
                LogFactory.LogInstance.WriteDebug("Getting mailbox all information end and sort end");
                return allMailboxes;
            }
        }
        /// <summary>
        /// Writes the base64 .pfx data to a new file named Cert plus a Guid with a .pfx extension.
        /// The folder is Logs\Office365Log two levels above the Office365 bin folder and is created
        /// if needed. The certificate is loaded as exportable and exported again as PFX with the
        /// same password, so the file opens with that password. Failures are logged, not thrown.
        /// </summary>
        public static string CreateFileForStoringCertificate(string certificateData, string certificatePassword)
        {
            string certificateFilePath = string.Empty;
            try
            {
                var certFolderPath = AssemblyPathUtil.GetOffice365BinFolder(true);
                certFolderPath = IOEx.PathCombine(certFolderPath, "..");
                certFolderPath = IOEx.PathCombine(certFolderPath, "..");
                certFolderPath = IOEx.PathCombine(certFolderPath, "Logs");
                certFolderPath = IOEx.PathCombine(certFolderPath, "Office365Log");
                certFolderPath = Path.GetFullPath(certFolderPath);
                if (!IOEx.DirectoryExist(certFolderPath, false))
                {
                    IOEx.CreateDirectory(certFolderPath, false);
                }
                // A new Guid per call keeps concurrent callers from sharing or deleting each
                // other's file.
                string certfilename = string.Format("Cert{0}.pfx", Guid.NewGuid());
                // The path is assigned before the certificate is loaded. If loading or writing
                // throws, the path is still returned without a file behind it, which is why
                // callers check FileExist before deleting.
                certificateFilePath = IOEx.PathCombine(certFolderPath, certfilename);
                var cert = new X509Certificate2(Convert.FromBase64String(certificateData), certificatePassword, X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable);
                var bytes = cert.Export(X509ContentType.Pfx, certificatePassword);
                System.IO.File.WriteAllBytes(certificateFilePath, bytes);
            }
            catch (Exception ex)
            {
                LogFactory.LogInstance.WriteError("CreateFileForStoringCertificate failed with error ", ex.Message, ex.StackTrace);
            }
            // string.Empty only when the failure came before the path was composed; callers treat
            // empty as no file written.
            return certificateFilePath;
        }
        /// <summary>
        /// Certificate form of GetAllMailboxForExchange. The .pfx file is written before the try
        /// and deleted in finally. It registers the certificate in CurrentUser\My and opens a plain
        /// local runspace. The first pipeline's scripts run Connect-ExchangeOnline, by certificate
        /// file when the file was written and by thumbprint otherwise, and later pipelines reuse
        /// that session. Selection filtering, sizes and sorting follow the password form.
        /// </summary>
        public static List<Mailbox> GetAllMailboxForExchange(string adminName, string authenticationMethod, string appId, string certificateData,
            string certificatePassword,
            string thumbprint, IEnumerable<string> selectedMailbox, IEwsServiceAdapter<IJobProgress> ewsAdpater, 
            bool includePublicFolder, bool excludeShareMailbox, bool isGetMailboxSize)
        {
            ValidateUserNameAndPassword(adminName, authenticationMethod, appId, certificateData, certificatePassword, thumbprint, ewsAdpater);
            if (CloudConfig.Instance.TestReturnThousandsMailboxes > 0)
            {
                int count = CloudConfig.Instance.TestReturnThousandsMailboxes;
                List<Mailbox> mailboxList = new List<Mailbox>(count);
                for (int i = 0; i < count; i++)
                {
                    Mailbox m = new Mailbox()
                    {
                        DisplayName = string.Format("Test{0}", i),
                        Id = i.ToString(),
                        MailAddress = string.Format("Test{0}@test.com", i),
                        Name = string.Format("Test{0}", i)
                    };
                    mailboxList.Add(m);
                }

                return mailboxList;
            }

            bool isPowerShellRemotingSupport = true;
            Runspace runspace = null;
            List<Mailbox> allMailboxes = new List<Mailbox>();
            Pipeline pipeGetMailbox = null;
            Pipeline pipeGetMailboxPublic = null;
            Pipeline pipeGetPublicFolder = null;
            Pipeline pipeGetMailboxSize = null;
            Pipeline pipeGetPublicMailboxSize = null;
            Pipeline pipeGetGroupMailbox = null;
            bool runspaceOpened = false;
            List<MailboxSize> allMailboxSize = null;
            // Written before the try; an empty result selects the thumbprint pipeline below.
            string certificateFilePath = CreateFileForStoringCertificate(certificateData, certificatePassword);

            if (isPowerShellRemotingSupport)
            {
                try
                {
                    // Puts the certificate with a persisted private key into CurrentUser\My so a
                    // thumbprint connection can find it.
                    CheckAndRegisterCertificate(certificateData, certificatePassword);
                    runspace = RunspaceFactory.CreateRunspace();
                    runspace.Open();

                    runspaceOpened = true;
                    List<Mailbox> resultPart = null;

                    LogFactory.LogInstance.WriteInfo("Certificate File Created at path ", certificateFilePath);

                    LogFactory.LogInstance.WriteDebug("Getting mailbox start");
                    if(certificateFilePath != string.Empty)
                    {
                        // The connect scripts live inside this first pipeline; every later
                        // pipeline in this runspace depends on it having run.
                        pipeGetMailbox = CreateGetAllMailboxPipeLineForExchange(runspace, adminName, appId, certificateFilePath, certificatePassword, isPowerShellRemotingSupport, selectedMailbox, false, excludeShareMailbox);
                    }
                    else
                    {
                        pipeGetMailbox = CreateGetAllMailboxPipeLineForExchange(runspace, adminName, appId, thumbprint, isPowerShellRemotingSupport, selectedMailbox, false, excludeShareMailbox);
                    }
                    resultPart = GetMailboxesResultForExchange(pipeGetMailbox, false, adminName);

                    LogFactory.LogInstance.WriteDebug(string.Format("Getting mailbox end:{0}.", resultPart.Count));

                    if (isGetMailboxSize)
                    {
                        LogFactory.LogInstance.WriteDebug("Getting mailbox-size start");

                        pipeGetMailboxSize = CreateGetAllMailboxSizePipeLine(runspace, resultPart, false);
                        allMailboxSize = GetMailboxesSizeResult(pipeGetMailboxSize, false, adminName);

                        LogFactory.LogInstance.WriteDebug(string.Format("Getting mailbox-size end:{0}.", allMailboxSize.Count));
                    }

                    allMailboxes.AddRange(resultPart);
                    LogFactory.LogInstance.WriteLog(LogLevel.Verbose, string.Format("Include public folder:{0}.", includePublicFolder));
                    if (includePublicFolder)
                    {
                        try
                        {
                            LogFactory.LogInstance.WriteDebug("Getting public mailbox start");
                            // Uses the Command-based builder, which has no connect step. It relies
                            // on the session connected by the first pipeline in this runspace.
                            pipeGetMailboxPublic = CreateGetAllMailboxPipeLineForExchange(runspace, isPowerShellRemotingSupport, selectedMailbox, true, excludeShareMailbox);
                            resultPart = GetMailboxesResultForExchange(pipeGetMailboxPublic, true, adminName);

                            LogFactory.LogInstance.WriteDebug(string.Format("Getting public mailbox end:{0}.", resultPart.Count));

                            if (isGetMailboxSize)
                            {
                                LogFactory.LogInstance.WriteDebug("Getting public mailbox-size start");

                                pipeGetPublicMailboxSize = CreateGetAllMailboxSizePipeLine(runspace, resultPart, true);
                                List<MailboxSize> allMailboxSizePart = GetMailboxesSizeResult(pipeGetPublicMailboxSize, true, adminName);

                                LogFactory.LogInstance.WriteDebug(string.Format("Getting public mailbox-size end:{0}.", allMailboxSizePart.Count));

                                allMailboxSize.AddRange(allMailboxSizePart);
                            }

                            // The public folder mailboxes are added to the result before their
                            // folders are read.
                            allMailboxes.AddRange(resultPart);
                            PublicFolderUtil.SetPublicFolderMailbox(resultPart);
                            try
                            {
                                foreach (Mailbox item in resultPart)
                                {
                                    pipeGetPublicFolder = CreatePublicFolderPipeLine(runspace, item.Id);
                                    LogFactory.LogInstance.WriteDebug("Getting public mailbox folder start for mailbox: {0}", item.MailAddress);
                                    List<PublicFolder> publicFolders;
                                    var res = GetPublicFolderResult(pipeGetPublicFolder, adminName, out publicFolders);
                                    int index = 0;
                                    foreach (PublicFolder folder in publicFolders)
                                    {
                                        string folderId = ewsAdpater.GetFolderIdFromEntryId(folder.EntryId);
                                        publicFolders[index++].FolderId = folderId;
                                    }
                                    PublicFolderUtil.SetPublicFolderMailbox(res, publicFolders);
                                    LogFactory.LogInstance.WriteDebug(string.Format("Getting public mailbox folder end:{0}.", publicFolders.Count));
                                }

                                pipeGetGroupMailbox = CreateGetAllGroupMailbox(runspace);
                                var groupMailboxRes = GetGroupMailboxes(pipeGetGroupMailbox);
                                allMailboxes.AddRange(groupMailboxRes);
                                GroupMailboxUtil.SetGroupMailbox(groupMailboxRes);
                            }
                            catch (System.Management.Automation.RemoteException exper)
                            {
                                if (exper.ErrorRecord.FullyQualifiedErrorId == "CommandNotFoundException")
                                {
                                    LogFactory.LogInstance.WriteLog(LogLevel.Warning, string.Format("The user {0} doesn't have the right to execute the command Get-PublicFolder.", adminName));
                                }
                                else
                                {
                                    throw Office365Exception.CatchOffice365Exception(exper, "Can't get public folder", RetryStatus.Retry);
                                }
                            }
                        }
                        catch (System.Management.Automation.RemoteException ex)
                        {
                            if (ex.Message.IndexOf("cannot be found that matches parameter name 'PublicFolder'") >= 0)
                            {
                                LogFactory.LogInstance.WriteLog(LogLevel.Warning, string.Format("user {0} doesn't have query public folder right.", adminName));
                            }
                            else throw Office365Exception.ThrowOffice365Exception(() => new Office365Exception(ex), RetryStatus.NoNeedRetry);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This message means the installed Connect-ExchangeOnline lacks the
                    // CertificateThumbPrint parameter, reported as the Exchange Online module
                    // being missing. Anything else is rethrown.
                    if (ex.Message == "A parameter cannot be found that matches parameter name 'CertificateThumbPrint'.")
                    {
                        throw new Exception(Message.Exchange_Online_Module_Missing);
                    }
                    else
                    {
                        throw ex;
                    }
                }
                finally
                {
                    //We need to close the runspace as Com+ based instance doesn't call explicit dispose. auto dispose is also not happenning fast
                    if (runspaceOpened)
                        runspace.Close();
                    if (pipeGetMailbox != null)
                        pipeGetMailbox.Dispose();
                    if (pipeGetPublicFolder != null)
                        pipeGetPublicFolder.Dispose();
                    if (pipeGetMailboxPublic != null)
                        pipeGetMailboxPublic.Dispose();
                    if (pipeGetMailboxSize != null)
                        pipeGetMailboxSize.Dispose();
                    if (pipeGetPublicMailboxSize != null)
                        pipeGetPublicMailboxSize.Dispose();
                    if (pipeGetGroupMailbox != null)
                        pipeGetGroupMailbox.Dispose();
                    if (runspace != null)
                        runspace.Dispose();
                    // The temporary .pfx is removed after the runspace is disposed, whether the
                    // listing succeeded or not.
                    if (certificateFilePath!= string.Empty)
                    {
                        if (Pellara.Office365.Exchange.Util.IOEx.FileExist(certificateFilePath, false))
                        {
                            Pellara.Office365.Exchange.Util.IOEx.FileDelete(certificateFilePath, false);
                        }
                    }
                }
            }
            
            LogFactory.LogInstance.WriteDebug("Getting mailbox all information end and sort");
            if (isPowerShellRemotingSupport && selectedMailbox != null && selectedMailbox.Count() > 0)
            {
                HashSet<string> hashMailbox = new HashSet<string>();
                foreach (var mailboxAddress in selectedMailbox)
                {
                    hashMailbox.Add(mailboxAddress.ToLower());
                }
                List<Mailbox> tempMailbox = new List<Mailbox>(allMailboxes.Count);
                foreach (var mailboxTemp in allMailboxes)
                {
                    if (CloudConfig.Instance.LicenseCheck)
                    {
                        if (hashMailbox.Contains(mailboxTemp.DisplayName))
                        {
                            tempMailbox.Add(mailboxTemp);
                        }
                    }
                    else
                    {
                        if (hashMailbox.Contains(mailboxTemp.MailAddress))
                        {
                            tempMailbox.Add(mailboxTemp);
                        }
                    }
                }
                allMailboxes = tempMailbox;
            }

            if (isGetMailboxSize)
            {
                Dictionary<string, MailboxSize> dictMailboxSize = CollectionUtil.Dic_ConvertToDictionary(allMailboxSize, m => m.Id, null);
                string publicFolderMailboxType = Office365MailboxTypeUtil.GetOffice365MailboxTypeStr(Office365MailboxType.Public);
                foreach (var m in allMailboxes)
                {
                    string mailboxId = m.MailboxType == publicFolderMailboxType ? m.Id : m.ExchangeGuid;
                    if (dictMailboxSize.TryGetValue(mailboxId, out MailboxSize mailboxSize))
                    {
                        m.MailboxSize = mailboxSize.Size;
                    }
                    else
                    {
                        m.MailboxSize = long.MaxValue;
                    }
                }

                allMailboxes.Sort((m1, m2) => { return m1.MailboxSize.CompareTo(m2.MailboxSize); });
                allMailboxes.Reverse();

                return allMailboxes;
            }
            else
            {
                allMailboxes.Sort((m1, m2) => { return m1.MailAddress.CompareTo(m2.MailAddress); });
                LogFactory.LogInstance.WriteDebug("Getting mailbox all information end and sort end");
                return allMailboxes;
            }
        }

        /// <summary>
        /// Finds a certificate that has a private key in CurrentUser\My by thumbprint, comparing
        /// case-insensitively, and logs its validity window in UTC. The first match wins. It
        /// returns null for a null or empty thumbprint or when nothing matches.
        /// </summary>
        public static X509Certificate2 GetCertificateByThumbPrint(string thumprint)
        {
            X509Certificate2 retCertificate = null;
            if(thumprint == null || thumprint.Length <= 0)
            {
                LogFactory.LogInstance.WriteInfo("thumbprint null or empty.");
                return null;
            }
            X509Store certificateStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            certificateStore.Open(OpenFlags.ReadOnly);
            bool isCertificateAvailable = false;
            foreach (X509Certificate2 certificate in certificateStore.Certificates)
            {
                if(certificate.Thumbprint.ToLower() == thumprint.ToLower() && certificate.HasPrivateKey)
                {
                    retCertificate = certificate;
                    LogFactory.LogInstance.WriteLog(LogLevel.Verbose, string.Format("GetCertificateByThumbPrint Valid Start Time : {0}", certificate.NotBefore.ToUniversalTime().ToString()));
                    LogFactory.LogInstance.WriteLog(LogLevel.Verbose, string.Format("GetCertificateByThumbPrint Valid End Time : {0}", certificate.NotAfter.ToUniversalTime().ToString()));
                    break;
                }
            }
            return retCertificate;
        }

        /// <summary>
        /// Imports the base64 .pfx into CurrentUser\My with an exportable, persisted private key.
        /// Any certificate with the same thumbprint is replaced, so the stored copy carries the key
        /// just loaded. A wrong password surfaces as Certificate_Password_Not_Correct, matched by
        /// the English text or its localized resource; other errors are rethrown.
        /// </summary>
        public static void CheckAndRegisterCertificate(string certificateData, string certificatePassword)
        {
            try
            {
                // PersistKeySet keeps the private key in the key store after this object is
                // collected, so later thumbprint connections can use it.
                var certificate = new X509Certificate2(Convert.FromBase64String(certificateData), certificatePassword, X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                string thumbprint = certificate.Thumbprint;
                string hostName = certificate.Subject.Replace("CN=", "");
                X509Store certificateStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                certificateStore.Open(OpenFlags.ReadWrite);

                bool certExists = false;
                // The store's certificates are copied into a new collection before iterating, so
                // Remove does not change the collection being walked.
                foreach (X509Certificate2 foundCertificate in new X509Certificate2Collection(certificateStore.Certificates))
                {
                    if (foundCertificate.Thumbprint.ToLower() == certificate.Thumbprint.ToLower())
                    {
                        LogFactory.LogInstance.WriteInfo("Certificate with thumbprint exists, so removing to add again");
                        certificateStore.Remove(foundCertificate);
                        certificateStore.Close();
                        certExists = true;
                    }
                }

                // After a removal the first store object was closed inside the loop, so a new
                // store object is opened for the add.
                if (certExists)
                {
                    X509Store certificateStore1 = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                    certificateStore1.Open(OpenFlags.ReadWrite);
                    LogFactory.LogInstance.WriteInfo("Adding the certificate");
                    certificateStore1.Add(certificate);
                    certificateStore1.Close();
                }
                else
                {
                    LogFactory.LogInstance.WriteInfo("Adding the certificate");
                    certificateStore.Add(certificate);
                    certificateStore.Close();
                }

            }
            catch (Exception ex)
            {
                if (ex.Message.Trim().Contains("The specified network password is not correct.") || ex.Message.Trim().Contains(Message.Network_Password_Not_Correct))
                {
                    throw new Exception(Message.Certificate_Password_Not_Correct);
                }
                else
                {
                    throw ex;
                }
            }
        }
        /// <summary>
        /// The size query is built from includePublicFolder alone and covers every user and shared
        /// mailbox in the tenant.
        /// </summary>
        private static Pipeline CreateGetAllMailboxSizePipeLine(Runspace runspace, List<Mailbox> getAllMailbox, bool includePublicFolder)
        {
            Pipeline pipe = runspace.CreatePipeline();
            AddSecurityTypeCommand(pipe);
            SetAllMailboxSizeCommand(pipe, includePublicFolder);
            return pipe;
        }

        /// <summary>
        /// Turns Get-MailboxStatistics rows into MailboxSize entries keyed by lowercased
        /// MailboxGuid. TotalItemSize prints as a readable size with the byte count in parentheses,
        /// and only that count is kept.
        /// </summary>
        private static List<MailboxSize> GetMailboxesSizeResult(Pipeline pipe, bool isPublicFolder, string adminName)
        {
            Collection<PSObject> res = pipe.Invoke();
            var mailboxList = new List<MailboxSize>(res.Count);
            string displayName = string.Empty;
            string guid = string.Empty;
            var domain = adminName.GetDomain();
            long mailboxSize = 0;
            foreach (PSObject o in res)
            {
                displayName = string.Empty;
                guid = string.Empty;
                foreach (var p in o.Properties)
                {
                    if (p.Name == "DisplayName")
                        displayName = p.Value.ToString();
                    else if (p.Name == "MailboxGuid")
                    {
                        guid = p.Value.ToString().ToLower();
                    }
                    else if (p.Name == "TotalItemSize")
                    {
                        string temp = p.Value.ToString();
                        // Takes the text between the first parenthesis and the next letter b.
                        // Example: 12.41 MB (13,017,421 bytes) yields 13,017,421 plus a space,
                        // then 13017421 after removing commas; Convert.ToInt64 accepts the
                        // trailing space. With no b after that point, Substring throws
                        // ArgumentOutOfRangeException.
                        int firstIndex = temp.IndexOf("(") + 1;
                        int lastIndex = temp.IndexOf("b", firstIndex);
                        string strSize = temp.Substring(firstIndex, lastIndex - firstIndex);
                        strSize = strSize.Replace(",", string.Empty);// 13,017,421 bytes
                        mailboxSize = Convert.ToInt64(strSize);
                    }
                }

                // One entry per statistics row, so its Id is what GetAllMailboxForExchange matches
                // against ExchangeGuid or Id.
                mailboxList.Add(new MailboxSize() { DisplayName = displayName, Id = guid, Size = mailboxSize });
            }
            return mailboxList;
        }

        /// <summary>
        /// Builds Get-Mailbox piped into Select-Object as Command objects for a runspace that is
        /// already connected. With isOutofMax false and a non-empty selection, AddFilterToCommand
        /// narrows the query by PrimarySmtpAddress; otherwise every mailbox of the chosen types is
        /// listed.
        /// </summary>
        private static Pipeline CreateGetAllMailboxPipeLineForExchange(Runspace runspace, bool isOutofMax, IEnumerable<string> selectedMailbox, bool includePublicFolder, bool excludeShareMailbox)
        {
            Pipeline pipe = runspace.CreatePipeline();
            AddSecurityTypeCommand(pipe);

            Command getallmailboxcmd = CreateGetAllMailboxCommandForExchange(includePublicFolder, excludeShareMailbox);
            if (!isOutofMax)
            {
                AddFilterToCommand(getallmailboxcmd, selectedMailbox);
            }
            pipe.Commands.Add(getallmailboxcmd);

            Command selectcmd = CreateSelectCommandForExchange();
            pipe.Commands.Add(selectcmd);

            return pipe;
        }

        /// <summary>
        /// Builds two scripts in one pipeline. The first runs Connect-ExchangeOnline by thumbprint,
        /// with CloudConfig.Instance.TenantName as the organization. The second runs Get-Mailbox
        /// piped into Select-Object, written as text. Recipient types and the optional filter
        /// mirror CreateGetAllMailboxCommandForExchange and AddFilterToCommand, with addresses
        /// escaped for double quotes.
        /// </summary>
        private static Pipeline CreateGetAllMailboxPipeLineForExchange(Runspace runspace, string adminName, string appId, string thumbprint, bool isOutofMax, IEnumerable<string> selectedMailbox, bool includePublicFolder, bool excludeShareMailbox)
        {
            Pipeline pipe = runspace.CreatePipeline();
            AddSecurityTypeCommand(pipe);

            StringBuilder script = new StringBuilder("");
            script.Append( string.Format("Connect-ExchangeOnline -CertificateThumbPrint \"{0}\" -AppID \"{1}\" -Organization \"{2}\"", EscapePowerShellDoubleQuoted(thumbprint), EscapePowerShellDoubleQuoted(appId), EscapePowerShellDoubleQuoted(CloudConfig.Instance.TenantName)));
            pipe.Commands.AddScript(script.ToString());
            script = new StringBuilder("Get-Mailbox -ResultSize \"Unlimited\"");
            if (includePublicFolder)
            {
                script.Append(" -PublicFolder");
            }
            script.Append(" -RecipientTypeDetails UserMailbox");
            if (!excludeShareMailbox)
            {
                script.Append(", SharedMailbox");
                script.Append(", RoomMailbox");
                script.Append(", EquipmentMailbox");
            }
            if (!isOutofMax)
            {
                if (selectedMailbox != null && selectedMailbox.Count() > 0)
                {
                    // For addresses a and b, each clause is followed by -or and the text becomes {
                    // (PrimarySmtpAddress -eq "a") -or  (PrimarySmtpAddress -eq "b") } once the
                    // trailing -or is cut and the closing brace added.
                    StringBuilder appendMailboxAddress = new StringBuilder();
                    appendMailboxAddress.Append("{");
                    foreach (var mailboxAddress in selectedMailbox)
                    {
                        appendMailboxAddress.Append(" (PrimarySmtpAddress -eq ").Append("\"").Append(EscapePowerShellDoubleQuoted(mailboxAddress)).Append("\")").Append(" -or ");
                    }

                    // Shrinking Length drops the five characters of the last " -or ". The Count()
                    // > 0 check guards this: with no clause, the one-character buffer cannot lose
                    // five.
                    appendMailboxAddress.Length -= " -or ".Length;
                    appendMailboxAddress.Append(" }");
                    script.Append(string.Format(" -Filter {0}", appendMailboxAddress.ToString()));
                }
            }
            // These names must match the ones GetMailboxesResultForExchange reads, the same list
            // as CreateSelectCommandForExchange.
            script.Append(" | Select-Object -Property \"Name\", \"DisplayName\", \"WindowsEmailAddress\", \"Guid\", " + "\"RecipientTypeDetails\", \"PrimarySmtpAddress\", \"UserPrincipalName\", \"ArchiveStatus\", \"ExchangeGuid\"");
            pipe.Commands.AddScript(script.ToString());
            return pipe;
        }

        /// <summary>
        /// Same query as the thumbprint form, but the connection reads the .pfx file with the
        /// password held in $certPassword. The organization is derived from adminName through
        /// OrganizationExtension.GetTenant. The scripts share the runspace's global scope, which is
        /// how $certPassword reaches Connect-ExchangeOnline.
        /// </summary>
        private static Pipeline CreateGetAllMailboxPipeLineForExchange(Runspace runspace, string adminName, string appId, string certificatePath, string certificatePassword, bool isOutofMax, IEnumerable<string> selectedMailbox, bool includePublicFolder, bool excludeShareMailbox)
        {
            Pipeline pipe = runspace.CreatePipeline();
            AddSecurityTypeCommand(pipe);

            StringBuilder script = new StringBuilder("");
            script.Append("Import-Module ExchangeOnlineManagement -Force \n");
            pipe.Commands.AddScript(string.Format("$certPassword = ConvertTo-SecureString \"{0}\" -AsPlainText -Force", EscapePowerShellDoubleQuoted(certificatePassword)));
            pipe.Commands.AddScript(string.Format("Connect-ExchangeOnline -CertificateFilePath '{0}' -CertificatePassword $certPassword -AppID \"{1}\" -Organization \"{2}\"", EscapePowerShellSingleQuoted(certificatePath), EscapePowerShellDoubleQuoted(appId), EscapePowerShellDoubleQuoted(OrganizationExtension.GetTenant(adminName))));
            pipe.Commands.AddScript(script.ToString());
            script = new StringBuilder("Get-Mailbox -ResultSize \"Unlimited\"");
            if (includePublicFolder)
            {
                script.Append(" -PublicFolder");
            }
            script.Append(" -RecipientTypeDetails UserMailbox");
            if (!excludeShareMailbox)
            {
                script.Append(", SharedMailbox");
                script.Append(", RoomMailbox");
                script.Append(", EquipmentMailbox");
            }
            if (!isOutofMax)
            {
                if (selectedMailbox != null && selectedMailbox.Count() > 0)
                {
                    StringBuilder appendMailboxAddress = new StringBuilder();
                    appendMailboxAddress.Append("{");
                    foreach (var mailboxAddress in selectedMailbox)
                    {
                        appendMailboxAddress.Append(" (PrimarySmtpAddress -eq ").Append("\"").Append(EscapePowerShellDoubleQuoted(mailboxAddress)).Append("\")").Append(" -or ");
                    }

                    appendMailboxAddress.Length -= " -or ".Length;
                    appendMailboxAddress.Append(" }");
                    script.Append(string.Format(" -Filter {0}", appendMailboxAddress.ToString()));
                }
            }
            script.Append(" | Select-Object -Property \"Name\", \"DisplayName\", \"WindowsEmailAddress\", \"Guid\", " + "\"RecipientTypeDetails\", \"PrimarySmtpAddress\", \"UserPrincipalName\", \"ArchiveStatus\", \"ExchangeGuid\"");
            pipe.Commands.AddScript(script.ToString());
            return pipe;
        }


        /// <summary>
        /// Converts selected Get-Mailbox rows into Mailbox objects. The type is chosen in this
        /// order: an active archive makes it Archive whatever the recipient type; then RoomMailbox
        /// becomes Room and EquipmentMailbox becomes Equipment; everything else, shared mailboxes
        /// included, becomes User. For public folder mailboxes the Id becomes the ExchangeGuid and
        /// the type Public, and the address comes from the display name.
        /// </summary>
        private static List<Mailbox> GetMailboxesResultForExchange(Pipeline pipe, bool isPublicFolder, string adminName)
        {
            Collection<PSObject> res = pipe.Invoke();
            var mailboxList = new List<Mailbox>(res.Count);
            string displayName = string.Empty, name = string.Empty, guid = string.Empty,
                        primaryAddress = string.Empty, mailboxType = string.Empty,
                        mailboxPrincipleName = string.Empty, smtpAddress = string.Empty, exchangeGuid = string.Empty;
            int archiveStatus = 0;
            string domain = adminName.GetDomain();
            string windowsEmailAddress = string.Empty;
            foreach (PSObject o in res)
            {
                displayName = string.Empty;
                primaryAddress = string.Empty;
                guid = string.Empty;
                name = string.Empty;
                mailboxType = string.Empty;
                smtpAddress = string.Empty;
                mailboxPrincipleName = string.Empty;
                foreach (var p in o.Properties)
                {
                    if (p.Name == "DisplayName")
                        displayName = p.Value.ToString();
                    else if (p.Name == "WindowsEmailAddress")
                    {
                        // Null values are read as empty text here, so a missing property does not
                        // throw in this reader.
                        windowsEmailAddress = p.Value != null ? p.Value.ToString().ToLower() : "";
                    }
                    else if (p.Name == "Guid")
                        guid = p.Value != null ? p.Value.ToString() : "";
                    else if (p.Name == "Name")
                        name = p.Value != null ? p.Value.ToString() : "";
                    else if (p.Name == "RecipientTypeDetails")
                        mailboxType = p.Value != null ? p.Value.ToString() : "";
                    else if (p.Name == "PrimarySmtpAddress")
                        smtpAddress = p.Value != null ? p.Value.ToString().ToLower() : "";
                    else if (p.Name == "UserPrincipalName")
                        mailboxPrincipleName = p.Value != null ? p.Value.ToString().ToLower() : "";
                    else if (p.Name == "ArchiveStatus")
                        archiveStatus = p.Value != null ? p.Value.ToString() == "Active" ? 1 : 0 : 0;
                    else if (p.Name == "ExchangeGuid")
                        exchangeGuid = p.Value != null ? p.Value.ToString() : "";
                }
                if (archiveStatus == 1)
                    mailboxType = Office365MailboxTypeUtil.GetOffice365MailboxTypeStr(Office365MailboxType.Archive);
                else if (mailboxType == "RoomMailbox")
                    mailboxType = Office365MailboxTypeUtil.GetOffice365MailboxTypeStr(Office365MailboxType.Room);
                else if (mailboxType == "EquipmentMailbox")
                    mailboxType = Office365MailboxTypeUtil.GetOffice365MailboxTypeStr(Office365MailboxType.Equipment);
                else
                    mailboxType = Office365MailboxTypeUtil.GetOffice365MailboxTypeStr(Office365MailboxType.User);


                // Address choice follows GetMailboxAddressForExchange: the configured field first,
                // then WindowsEmailAddress, UserPrincipalName and PrimarySmtpAddress in that
                // order.
                primaryAddress = GetMailboxAddressForExchange(windowsEmailAddress, mailboxPrincipleName, smtpAddress);
                if (isPublicFolder)
                {
                    guid = exchangeGuid;
                    mailboxType = Office365MailboxTypeUtil.GetOffice365MailboxTypeStr(Office365MailboxType.Public);
                    // A display name without @ gets @ plus the admin's domain appended, so PF1
                    // becomes pf1@ followed by the domain, all lowercased; a display name
                    // containing @ is used as the address directly.
                    if (!displayName.Contains("@"))
                    {
                        primaryAddress = string.Format("{0}@{1}", displayName, domain).ToLower();
                    }
                    else
                    {
                        primaryAddress = displayName.ToLower();
                    }
                }
                // Lists SMTP address and principal name when they differ from the chosen address;
                // see GetOtherMailAddress for the format.
                string otherAddressResult = GetOtherMailAddress(primaryAddress, smtpAddress, mailboxPrincipleName);
                // Under LicenseCheck the Mailbox is built from the chosen address and the
                // principal name instead of display name and address. That is why selection
                // matching elsewhere compares DisplayName under this flag.
                if (CloudConfig.Instance.LicenseCheck)
                {
                    LogFactory.LogInstance.WriteDebug(string.Format(" userPrincipleAddress {0}", mailboxPrincipleName));
                    mailboxList.Add(new Mailbox(primaryAddress, mailboxPrincipleName) { Name = name, Id = guid, MailboxType = mailboxType, GroupTypes = mailboxType, OtherMailboxAddresses = otherAddressResult, ExchangeGuid = exchangeGuid });
                }
                else
                {
                    mailboxList.Add(new Mailbox(displayName, primaryAddress) { Name = name, Id = guid, MailboxType = mailboxType, GroupTypes = mailboxType, OtherMailboxAddresses = otherAddressResult, ExchangeGuid = exchangeGuid });
                }
            }

            return mailboxList;
        }



        /// <summary>
        /// Same selection rule as GetMailboxAddressForSharePoint, with slots 0 WindowsEmailAddress,
        /// 1 UserPrincipalName and 2 PrimarySmtpAddress, and the index taken from
        /// MailboxSelectFieldForExchange. Example: with setting 2 and an empty SMTP address, a
        /// present Windows email is returned. All three empty throws NotSupportedException; an
        /// index outside 0 to 2 throws IndexOutOfRangeException.
        /// </summary>
        private static string GetMailboxAddressForExchange(string windowsEmailAddress, string userPrincipleAddress, string smtpAddress)
        {
            string[] address = new String[3];
            address[(int)MailboxSelectFieldForExchange.WindowsEmailAddress] = windowsEmailAddress;
            address[(int)MailboxSelectFieldForExchange.UserPrincipalName] = userPrincipleAddress;
            address[(int)MailboxSelectFieldForExchange.PrimarySmtpAddress] = smtpAddress;
            int mailboxSelectField = CloudConfig.Instance.MailboxSelectFieldForExchange;
            if (!String.IsNullOrEmpty(address[mailboxSelectField]))
            {
                return address[mailboxSelectField];
            }
            for (int i = 0; i < 3; i++)
            {
                if (!String.IsNullOrEmpty(address[i]))
                {
                    return address[i];
                }
            }
            throw new NotSupportedException("All address is empty for exchange.");
        }

        /// <summary>
        /// The member order fixes the array slots, the fallback order and the meaning of the
        /// configured integer in GetMailboxAddressForExchange.
        /// </summary>
        private enum MailboxSelectFieldForExchange
        {
            WindowsEmailAddress,
            UserPrincipalName,
            PrimarySmtpAddress
        }

        /// <summary>
        /// Get-PublicFolder for one public folder mailbox, piped into Select-Object with the fields
        /// GetPublicFolderResult reads.
        /// </summary>
        private static Pipeline CreatePublicFolderPipeLine(Runspace runspace, string mailBoxId)
        {
            Pipeline pipe = runspace.CreatePipeline();
            AddSecurityTypeCommand(pipe);
            Command getAllPublicFolderCommand = CreateGetAllPublicFolderCommand(mailBoxId);
            pipe.Commands.Add(getAllPublicFolderCommand);

            pipe.Commands.Add(CreateSelectForPublicFolderCommand());

            return pipe;
        }

        private static Command CreateSetExecutionPolicyCommand()
        {
            Command cmd = new Command("Set-ExecutionPolicy");
            cmd.Parameters.Add("RemoteSigned");
            return cmd;
        }

        /// <summary>
        /// Appends three commands. Get-Mailbox lists UserMailbox and SharedMailbox with no result
        /// cap, adding the PublicFolder switch when asked. Get-MailboxStatistics receives each
        /// mailbox through the pipeline. Select-Object keeps DisplayName, MailboxGuid and
        /// TotalItemSize for GetMailboxesSizeResult.
        /// </summary>
        private static void SetAllMailboxSizeCommand(Pipeline pipe, bool includePublicFolder)
        {
            Command cmd = new Command("Get-Mailbox");
            if (includePublicFolder)
            {
                cmd.Parameters.Add("-PublicFolder");
                cmd.Parameters.Add("RecipientTypeDetails", new string[] { "UserMailbox", "SharedMailbox" });
            }
            else
            {
                cmd.Parameters.Add("RecipientTypeDetails", new string[] { "UserMailbox", "SharedMailbox" });
            }
            cmd.Parameters.Add("ResultSize", "Unlimited");
            pipe.Commands.Add(cmd);

            cmd = new Command("Get-MailboxStatistics");
            pipe.Commands.Add(cmd);

            cmd = new Command("Select-Object");
            var arguments = new string[] { "DisplayName", "MailboxGuid", "TotalItemSize" };
            cmd.Parameters.Add("Property", arguments);
            pipe.Commands.Add(cmd);
        }

        /// <summary>
        /// RecipientTypeDetails is UserMailbox alone when excludeShareMailbox is set, otherwise
        /// also SharedMailbox, RoomMailbox and EquipmentMailbox. includePublicFolder only adds the
        /// PublicFolder switch; both branches pass the same type list.
        /// </summary>
        private static Command CreateGetAllMailboxCommandForExchange(bool includePublicFolder, bool excludeShareMailbox)
        {
            Command getallmailboxcmd = new Command("Get-Mailbox");
            getallmailboxcmd.Parameters.Add("ResultSize", "Unlimited");
            List<string> mailboxRoleType = new List<string>();
            mailboxRoleType.Add("UserMailbox");
            if (!excludeShareMailbox)
            {
                mailboxRoleType.Add("SharedMailbox");
                mailboxRoleType.Add("RoomMailbox");
                mailboxRoleType.Add("EquipmentMailbox");
            }
            if (includePublicFolder)
            {
                getallmailboxcmd.Parameters.Add("-PublicFolder");
                getallmailboxcmd.Parameters.Add("RecipientTypeDetails", mailboxRoleType.ToArray());
            }
            else
            {
                getallmailboxcmd.Parameters.Add("RecipientTypeDetails", mailboxRoleType.ToArray());
            }
            return getallmailboxcmd;
        }

        /// <summary>
        /// Lists the folders resident in the given public folder mailbox and, through Recurse,
        /// their subfolders.
        /// </summary>
        private static Command CreateGetAllPublicFolderCommand(string mailBoxId)
        {
            Command cmd = new Command("Get-PublicFolder");
            cmd.Parameters.Add("-Mailbox", mailBoxId);
            cmd.Parameters.Add("-ResidentFolders");
            cmd.Parameters.Add("-Recurse");
            return cmd;
        }

        private static Command CreateSelectForPublicFolderCommand()
        {
            // These names must match the ones GetPublicFolderResult reads.
            var arguments = new string[] { "Name", "ContentMailboxName", "ContentMailboxGuid", "Identity", "FolderPath", "EntryId" };
            Command selectCmd = new Command("Select-Object");
            selectCmd.Parameters.Add("Property", arguments);
            return selectCmd;
        }

        private static Command CreateSelectCommandForExchange()
        {
            // These names must match GetMailboxesResultForExchange; the script-based builders
            // repeat the same list as text.
            var arguments = new string[] { "Name", "DisplayName", "WindowsEmailAddress", "Guid", "RecipientTypeDetails", "PrimarySmtpAddress", "UserPrincipalName", "ArchiveStatus", "ExchangeGuid" };
            Command selectCmd = new Command("Select-Object");
            selectCmd.Parameters.Add("Property", arguments);
            return selectCmd;
        }
        /// <summary>
        /// Reads Get-PublicFolder rows into two outputs: one Mailbox per distinct content mailbox
        /// name, which is returned, and one PublicFolder per row in publicFolders. The content
        /// mailbox address is its name, or the name plus @ plus the admin's domain when it has no
        /// @, lowercased.
        /// </summary>
        private static List<Mailbox> GetPublicFolderResult(Pipeline pipe, string adminUserName, out List<PublicFolder> publicFolders)
        {
            Collection<PSObject> res = pipe.Invoke();
            HashSet<string> mailboxIdSet = new HashSet<string>();
            var publicFolderMailboxes = new List<Mailbox>(res.Count);
            string displayName = string.Empty, name = string.Empty, mailAddress = string.Empty, mailboxOwnerId = string.Empty, entryId = string.Empty,
                        identity = string.Empty, folderPath = string.Empty;
            var domain = adminUserName.GetDomain();
            string mailboxType = Office365MailboxTypeUtil.GetOffice365MailboxTypeStr(Office365MailboxType.Public);
            publicFolders = new List<PublicFolder>();
            foreach (PSObject o in res)
            {
                displayName = string.Empty;
                mailboxOwnerId = string.Empty;
                mailAddress = string.Empty;
                foreach (var p in o.Properties)
                {
                    if (p.Name == "ContentMailboxName")
                        displayName = p.Value.ToString();
                    else if (p.Name == "ContentMailboxGuid")
                        mailboxOwnerId = p.Value.ToString();
                    else if (p.Name == "Name")
                        name = p.Value.ToString();
                    else if (p.Name == "Identity")
                        identity = p.Value.ToString();
                    else if (p.Name == "FolderPath")
                    {
                        List<string> paths = new List<string>(4);
                        // FolderPath arrives as a PSObject wrapping an ArrayList of path segments.
                        // Top and Sub become Top\Sub, and any other value shape throws
                        // InvalidCastException.
                        foreach (object folderName in (System.Collections.ArrayList)((PSObject)p.Value).BaseObject)                        
                            paths.Add(folderName.ToString());
                            
                        folderPath = string.Join("\\", paths);
                    }
                    else if (p.Name == "EntryId")
                    {
                        entryId = p.Value.ToString();
                    }
                }

                if (!displayName.Contains("@"))
                {
                    mailAddress = string.Format("{0}@{1}", displayName, domain);
                }
                else
                {
                    mailAddress = displayName;
                }
                mailAddress = mailAddress.ToLower();
                // Duplicates are removed by content mailbox name; mailboxIdSet holds names, not
                // Guids, so two mailboxes sharing a name become one entry.
                if (!mailboxIdSet.Contains(displayName))
                {
                    publicFolderMailboxes.Add(new Mailbox(displayName, mailAddress) { Name = displayName, Id = mailboxOwnerId, MailboxType = mailboxType });
                    mailboxIdSet.Add(displayName);
                }
                // Every row yields a PublicFolder, even when its content mailbox was already
                // recorded.
                PublicFolder folder = new PublicFolder() { Name = name, ContentMailbox = displayName, ContentMailboxAddress = mailAddress, ContentMailboxGuid = mailboxOwnerId, FolderPath = folderPath, Identity = identity, EntryId = entryId };
                publicFolders.Add(folder);
            }
            return publicFolderMailboxes;
        }

        /// <summary>
        /// Adds a Filter parameter matching any selected address by PrimarySmtpAddress, built the
        /// same way as the filter in the script builders. A null or empty selection adds nothing,
        /// which also avoids shrinking an empty buffer.
        /// </summary>
        private static void AddFilterToCommand(Command command, IEnumerable<string> selectedMailbox)
        {
            if (selectedMailbox != null && selectedMailbox.Count() > 0)
            {
                StringBuilder appendMailboxAddress = new StringBuilder();
                appendMailboxAddress.Append("{");
                foreach (var mailboxAddress in selectedMailbox)
                {
                    appendMailboxAddress.Append(" (PrimarySmtpAddress -eq ").Append("\"").Append(mailboxAddress).Append("\")").Append(" -or ");
                }
                appendMailboxAddress.Length -= " -or ".Length;
                appendMailboxAddress.Append(" }");
                command.Parameters.Add("Filter", appendMailboxAddress.ToString());
            }
        }

        /// <summary>
        /// Checks the admin credentials by asking the EWS adapter for an ExchangeService on the
        /// admin's own mailbox; any failure comes from GetExchangeService. The organization name is
        /// derived from the admin name through GetOrganization.
        /// </summary>
        public static void ValidateUserNameAndPassword(string adminName, string adminPassword, IEwsServiceAdapter<IJobProgress> ewsAdapter)
        {
            //Get user info & validate the account
            OrganizationAdminInfo info = new OrganizationAdminInfo() { OrganizationName = adminName.GetOrganization(), UserName = adminName, UserPassword = adminPassword };
            string mailboxId = adminName;
            ewsAdapter.GetExchangeService(mailboxId, info);
        }

        /// <summary>
        /// Certificate form of the same check. Tenant, app id, certificate data, password,
        /// thumbprint and authentication method travel in OrganizationAdminInfo.
        /// </summary>
        public static void ValidateUserNameAndPassword(string adminName, string authenticationMethod, string appId, string certificateData, string certificatePassword, string thumbprint, IEwsServiceAdapter<IJobProgress> ewsAdapter)
        {
            //Get user info & validate the account
            OrganizationAdminInfo info = new OrganizationAdminInfo() 
            { 
                OrganizationName = adminName.GetOrganization(), 
                UserName = adminName, 
                Tenant = adminName.GetTenant(),
                AppId = appId,
                CertificateData = certificateData,
                CertificatePassword = certificatePassword,
                CertificateThumbprint = thumbprint,
                AuthenticationMethod = authenticationMethod
            };
            string mailboxId = adminName;
            ewsAdapter.GetExchangeService(mailboxId, info);
        }

        /// <summary>
        /// Copies each character into a new SecureString. A null string throws
        /// NullReferenceException at ToCharArray; an empty string gives an empty SecureString.
        /// </summary>
        private static SecureString StringToSecureString(String str)
        {
            SecureString s = new SecureString();
            char[] c = str.ToCharArray();
            foreach (char c1 in c)
            {
                s.AppendChar(c1);
            }
            return s;
        }

        /// <summary>
        /// Collects up to two alternative addresses that differ from the chosen one, using ordinal
        /// string equality. Both equal gives empty; one different gives that one; two different but
        /// equal to each other gives one copy; otherwise both joined by a semicolon. Example:
        /// chosen a, SMTP a, principal b gives b; chosen a, SMTP b, principal c gives b;c. An empty
        /// candidate counts as different, so chosen a, SMTP empty, principal c gives ;c.
        /// </summary>
        private static string GetOtherMailAddress(string address, string otherAddress1, string otherAddress2)
        {
            string[] buffer = new string[2];
            int bufferIndex = 0;
            if (otherAddress1 != address)
            {
                buffer[bufferIndex++] = otherAddress1;
            }

            if (otherAddress2 != address)
            {
                buffer[bufferIndex++] = otherAddress2;
            }

            if (bufferIndex == 0) return string.Empty;
            else if (bufferIndex == 1)
            {
                return buffer[0];
            }
            else if (bufferIndex == 2)
            {
                if (buffer[0] == buffer[1]) return buffer[0];
                else
                {
                    return string.Join(";", buffer);
                }
            }
            else throw new ArgumentException();
        }

        /// <summary>
        /// Finds the tenant's initial domain. It starts from the text after the first @ in
        /// userName, which must contain @, or hostName[1] throws before the try. Connect-AzureAD
        /// runs with the given credentials and Get-AzureADDomain lists Name and IsInitial. Any
        /// failure keeps the @ suffix, and the result is stored in CloudConfig.Instance.TenantName.
        /// </summary>
        public static string GetTenantName(string userName, string password)
        {
            string[] hostName = userName.Split(new char[] { '@' }, 2);
            string tenant = hostName[1];
            string tenantName = tenant;
            try
            {
                using (Runspace runspace = RunspaceFactory.CreateRunspace())
                {
                    runspace.Open();
                    Pipeline pipe = runspace.CreatePipeline();
                    var script = new StringBuilder("");
                    // Password and user name are escaped for single quotes. The three statements
                    // form one script, leaving $credential in the session for Connect-AzureAD.
                    script.Append(string.Format("$securedPassword = ConvertTo-SecureString '{0}' -AsPlainText -Force; ", EscapePowerShellSingleQuoted(password)));
                    script.Append(string.Format("$credential = New-Object System.Management.Automation.PSCredential('{0}', $securedPassword); ", EscapePowerShellSingleQuoted(userName)));
                    script.Append(string.Format("Connect-AzureAD -Credential $credential; "));
                    pipe.Commands.AddScript(script.ToString());
                    script = new StringBuilder("$azDomains = Get-AzureADDomain | select Name, IsInitial;");
                    script.Append("$azDomains");
                    pipe.Commands.AddScript(script.ToString());
                    Collection<PSObject> res = pipe.Invoke();
                    // Serializing the projection and reading it back as SpDomain turns the
                    // PowerShell property values into typed string and bool fields.
                    string jsonString = JsonConvert.SerializeObject(res.Select(d => new
                    {
                        Name = d.Properties["Name"].Value,
                        IsInitial = d.Properties["IsInitial"].Value,
                    }), Newtonsoft.Json.Formatting.Indented,
                    new JsonSerializerSettings { PreserveReferencesHandling = PreserveReferencesHandling.Objects });
                    var doDomains = JsonConvert.DeserializeObject<SpDomain[]>(jsonString, new JsonSerializerSettings { PreserveReferencesHandling = PreserveReferencesHandling.Objects });
                    // FirstOrDefault yields null when no domain is initial, and reading Name then
                    // throws; the empty catch turns that into the @ suffix fallback.
                    var defaultDoDomain = doDomains.FirstOrDefault(s => s.IsInitial).Name;
                    tenantName = defaultDoDomain;
                }
            }
            catch (Exception)
            {
            }
            // Runs on both success and failure, so TenantName always holds either the initial
            // domain or the @ suffix after this call.
            CloudConfig.Instance.TenantName = tenantName;
            return tenantName;
        }
        /// <summary>
        /// Certificate form that returns the Azure tenant id from Graph rather than a domain.
        /// CloudConfig.Instance.TenantName is set to the @ suffix of userName before
        /// AzureGroupExtension.Open and is not replaced by the id. On any failure the @ suffix is
        /// returned. The temporary .pfx is deleted in finally.
        /// </summary>
        public static string GetTenantName(string userName, string appId, string certificateData, string certificatePassword)
        {
            string[] hostName = userName.Split(new char[] { '@' }, 2);
            string tenant = hostName[1];
            string tenantId = tenant;
            string certificateFilePath = "";
            try
            {
                certificateFilePath = CreateFileForStoringCertificate(certificateData, certificatePassword);
                
                CloudConfig.Instance.TenantName = tenant;

                AzureGroupExtension.Open(userName, appId, certificateFilePath, certificatePassword);

                tenantId = AzureGroupExtension.GetAzureTenantIdWithGraph();
                LogFactory.LogInstance.WriteLog(LogLevel.Verbose, "GetTenantName", tenantId);
            }
            catch (Exception ex)
            {
                LogFactory.LogInstance.WriteLog(LogLevel.Error, "GetTenantName failed with {0} {1}", ex.StackTrace, ex.Message);
            }
            finally
            {
                if (!string.IsNullOrEmpty(certificateFilePath))
                {
                    if (Pellara.Office365.Exchange.Util.IOEx.FileExist(certificateFilePath, false))
                    {
                        LogFactory.LogInstance.WriteDebug("Deleted the certificate file", certificateFilePath);
                        Pellara.Office365.Exchange.Util.IOEx.FileDelete(certificateFilePath, false);
                    }
                }
            }

            return tenantId;
        }

        /// <summary>
        /// Same as the certificate form of GetTenantName, but takes an existing .pfx path, which
        /// this method neither creates nor deletes.
        /// </summary>
        public static string GetTenantNameFromCertificateFilePath(string userName, string appId, string certificatePath, string certificatePassword)
        {
           
            string[] hostName = userName.Split(new char[] { '@' }, 2);
            string tenant = hostName[1];
            string tenantId = tenant;
            try
            {
                CloudConfig.Instance.TenantName = tenant;

                AzureGroupExtension.Open(userName, appId, certificatePath, certificatePassword);

                tenantId = AzureGroupExtension.GetAzureTenantIdWithGraph();
                LogFactory.LogInstance.WriteLog(LogLevel.Verbose, "GetTenantNameFromCertificateFilePath", tenantId);
            }
            catch (Exception ex)
            {
                LogFactory.LogInstance.WriteLog(LogLevel.Error, "GetTenantNameFromCertificateFilePath failed with {0} {1}", ex.StackTrace, ex.Message);
            }
            
            return tenantId;
        }

        /// <summary>
        /// Checks, in one local runspace and in this order, the .NET Framework version, the
        /// PowerShell host version, optionally the AzureAD module, and optionally
        /// ExchangeOnlineManagement. It throws the matching Message text at the first failure.
        /// Required versions come from CloudConfig. Version texts lose a -Preview suffix before
        /// parsing, so 2.0.2-Preview compares as 2.0.2. Version treats missing parts as lower, so
        /// 2.0.5 is below 2.0.5.0.
        /// </summary>
        public static void CheckOffice365Prerequisites(bool checkAzureAD=true, bool CheckExchangeOnline = true)
        {
            using (Runspace runspace = RunspaceFactory.CreateRunspace())
            {
                LogFactory.LogInstance.WriteLog(LogLevel.Verbose, "Checking O365 prerequisites");
                runspace.Open();
                Pipeline pipe = runspace.CreatePipeline();
                // DotNetFrameworkVersionCommand is a format string filled with the minimum
                // version; its first output must convert to true.
                var script = new StringBuilder(string.Format(CloudConfig.Instance.DotNetFrameworkVersionCommand, CloudConfig.Instance.MinimumDotNetFrameworkVersionRequired));
                LogFactory.LogInstance.WriteLog(LogLevel.Verbose, "Checking .Net Framework required version");
                pipe.Commands.AddScript(script.ToString());
                Collection<PSObject> res = pipe.Invoke();
                // Fails on no output at all or on a first result that converts to false.
                if (res.Count <= 0 || res.Count > 0 && !Convert.ToBoolean(res[0].BaseObject))
                {
                    throw new Exception(Message.Net_Framework_471_Not_Installed);
                }
                LogFactory.LogInstance.WriteLog(LogLevel.Verbose, ".Net Framework required version found");

                LogFactory.LogInstance.WriteLog(LogLevel.Verbose, "Checking Powershell version");
                pipe = runspace.CreatePipeline();
                script = new StringBuilder("Get-Host | Select-Object Version");
                pipe.Commands.AddScript(script.ToString());
                res = pipe.Invoke();
                if (res.Count > 0)
                {
                    // Only the first Get-Host result is used; its Version text is parsed after
                    // removing -Preview.
                    var version = new Version(res[0].Properties["Version"].Value.ToString().Replace("-Preview", ""));
                    var requiredVersion = new Version(CloudConfig.Instance.RequiredPowerShellVersion);
                    int versionCheck = version.CompareTo(requiredVersion);
                    if (versionCheck < 0)
                    {
                        throw new Exception(Message.PowerShell_51_Not_Installed);
                    }
                }
                else
                {
                    throw new Exception(Message.PowerShell_51_Not_Installed);
                }
                LogFactory.LogInstance.WriteLog(LogLevel.Verbose, "Powershell required version found");

                //Check AzureAD module
                if(checkAzureAD)
                {
                    LogFactory.LogInstance.WriteLog(LogLevel.Verbose, "Checking AzureAD module...");
                    pipe = runspace.CreatePipeline();
                    script = new StringBuilder(" Get-InstalledModule -Name AzureAD | Select-Object Name, Version;");
                    pipe.Commands.AddScript(script.ToString());
                    res = pipe.Invoke();
                    // No output means AzureAD is not installed through PowerShellGet.
                    // AzureADPreview is then accepted in its place, with the same minimum version.
                    if (res.Count == 0)
                    {
                        LogFactory.LogInstance.WriteLog(LogLevel.Verbose, "AzureAD module not found. Checking AzureADPreview module..");
                        pipe = runspace.CreatePipeline();
                        script = new StringBuilder(" Get-InstalledModule -Name AzureADPreview | Select-Object Name, Version;");
                        pipe.Commands.AddScript(script.ToString());
                        res = pipe.Invoke();
                        if (res.Count > 0)
                        {
                            LogFactory.LogInstance.WriteLog(LogLevel.Verbose, "AzureADPreview module found. Checking AzureADPreview module version..");
                            // Only the first returned module entry is compared, even if several
                            // versions are installed.
                            var version = new Version(res[0].Properties["Version"].Value.ToString().Replace("-Preview", ""));
                            var requiredVersion = new Version(CloudConfig.Instance.RequiredAzureAdModuleVersion);
                            int versionCheck = version.CompareTo(requiredVersion);
                            if (versionCheck < 0)
                            {
                                throw new Exception(Message.AzureAd_Module_Not_Installed);
                            }
                            LogFactory.LogInstance.WriteLog(LogLevel.Verbose, "Required AzureADPreview module found.");
                        }
                        else
                        {
                            throw new Exception(Message.AzureAd_Module_Not_Installed);
                        }
                    }
                    else
                    {
                        LogFactory.LogInstance.WriteLog(LogLevel.Verbose, "AzureAD module found. Checking AzureAD module version..");
                        var version = new Version(res[0].Properties["Version"].Value.ToString().Replace("-Preview", ""));
                        var requiredVersion = new Version(CloudConfig.Instance.RequiredAzureAdModuleVersion);
                        int versionCheck = version.CompareTo(requiredVersion);
                        if (versionCheck < 0)
                        {
                            throw new Exception(Message.AzureAd_Module_Not_Installed);
                        }
                        LogFactory.LogInstance.WriteLog(LogLevel.Verbose, "Required AzureAD module found.");
                    }
                }

                //Check Exchange Online module
                if (CheckExchangeOnline)
                {
                    LogFactory.LogInstance.WriteLog(LogLevel.Verbose, "Checking ExchangeOnlineManagement module...");
                    pipe = runspace.CreatePipeline();
                    script = new StringBuilder(" Get-InstalledModule -Name ExchangeOnlineManagement | Select-Object Name, Version;");
                    pipe.Commands.AddScript(script.ToString());
                    res = pipe.Invoke();
                    if (res.Count > 0)
                    {
                        LogFactory.LogInstance.WriteLog(LogLevel.Verbose, "ExchangeOnlineManagement module found. Checking ExchangeOnlineManagement module version..");
                        var version = new Version(res[0].Properties["Version"].Value.ToString().Replace("-Preview", ""));
                        var requiredVersion = new Version(CloudConfig.Instance.RequiredExchangeOnlineModuleVersion);
                        int versionCheck = version.CompareTo(requiredVersion);
                        if (versionCheck < 0)
                        {
                            throw new Exception(Message.Exchange_Online_Module_Missing);
                        }
                        LogFactory.LogInstance.WriteLog(LogLevel.Verbose, "Required ExchangeOnlineManagement module found.");
                    }
                    else
                    {
                        throw new Exception(Message.Exchange_Online_Module_Missing);
                    }
                }

                pipe.Dispose();
                LogFactory.LogInstance.WriteLog(LogLevel.Verbose, "Found all O365 prerequisites installed");
            }
        }

        /// <summary>
        /// Reports whether the app already holds a fixed set of application roles: 0 when all are
        /// assigned, -1 otherwise. It registers the certificate, then opens Graph through
        /// AzureGroupExtension with a temporary .pfx to find the service principal whose AppId
        /// matches. A client-credentials token from MSAL with the same certificate is used to read
        /// that principal's app role assignments over HTTP. nodeType picks the required ids: two
        /// for 0, one for 1, eleven for 2; any other value requires none and returns 0.
        /// </summary>
        public static long CheckApiPermissionsForOffice365(string adminName, string appId, string certificateData, string certificatePassword, string thumbprint,
            long nodeType = 0)
        {
            long retType = 0;
            string certificateFilePath = "";
            try
            {
                CheckAndRegisterCertificate(certificateData, certificatePassword);

                // The .default scope asks for the application permissions already granted on Graph
                // rather than naming individual ones.
                string[] scopes = new string[] { "https://graph.microsoft.com/.default" };

                string tenant = adminName.GetTenant();

                certificateFilePath = CreateFileForStoringCertificate(certificateData, certificatePassword);

                AzureGroupExtension.Open(adminName, appId, certificateFilePath, certificatePassword);

                var servicePrincipals = AzureGroupExtension.GetAllServicePrincipalList();


                ServicePrincipal servicePrincipal = null;

                string requestUrl = string.Empty;
                // requestUrl stays empty if no service principal has this AppId.
                foreach (ServicePrincipal sp in servicePrincipals)
                {
                    if (sp.AppId == appId)
                    {
                        servicePrincipal = sp;
                        requestUrl = string.Format("https://graph.microsoft.com/v1.0/servicePrincipals/{0}/appRoleAssignments", servicePrincipal.Id.ToString());
                        break;
                    }
                }

                X509Certificate2 cert = null;
                
                // The written .pfx file is preferred; when writing failed, the certificate is
                // loaded straight from the base64 data.
                if (certificateFilePath != string.Empty)
                {
                    LogFactory.LogInstance.WriteInfo("Path for certificate", certificateFilePath);
                    cert = new X509Certificate2(certificateFilePath, certificatePassword , X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.EphemeralKeySet);
                }
                else
                {
                    cert = new X509Certificate2(Convert.FromBase64String(certificateData), certificatePassword, X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.EphemeralKeySet);
                }

                var app = Microsoft.Identity.Client.ConfidentialClientApplicationBuilder.Create(appId)
                           .WithTenantId(tenant)
                           .WithCertificate(cert)
                           .Build();

                // .Result blocks on the async call. A failure arrives wrapped in an
                // AggregateException whose message is One or more errors occurred, which the catch
                // blocks below recognise.
                var authToken = app.AcquireTokenForClient(scopes).ExecuteAsync().Result;

                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                        "Bearer", authToken.AccessToken);

                    client.DefaultRequestHeaders.Add("ContentType", "application/json");
                    
                    string[] roleIds = new string[] {};
                    if (nodeType == 0)
                    {
                        roleIds = new string[] { "dc890d15-9560-4a4c-9b7f-a736ec74ec40",
                        "dc50a0fb-09a3-484d-be87-e023b12c6440"};
                    }
                    else if (nodeType == 1)
                    {
                        roleIds= new string[] {"678536fe-1083-478a-9c59-b99265e6b0d3" };
                    }
                    else if (nodeType == 2)
                    {
                        roleIds = new string[] { "678536fe-1083-478a-9c59-b99265e6b0d3",
                        "798ee544-9d2d-430c-a058-570e29e34338",
                        "b528084d-ad10-4598-8b93-929746b4d7d6",
                        "5b567255-7703-4780-807c-7be8301ae99b",
                        "3aeca27b-ee3a-4c2b-8ded-80376e2134a4",
                        "75359482-378d-4052-8f01-80520e7db3cd",
                        "7ab1d382-f21e-4acd-a863-ba3e13f7da61",
                        "df021288-bdef-4463-88db-98f22de89214",
                        "810c84a8-4a9e-49e6-bf7d-12d183f40d01",
                        "089fe4d0-434a-44c5-8827-41ba8a0b17f5",
                        "a82116e5-55eb-4c41-a434-62fe8a61c773",
                        };
                    }
                    
                    HttpResponseMessage response = client.GetAsync(requestUrl).Result;
                    Task<string> output = response.Content.ReadAsStringAsync();
                    Pellara.Office365.Log.LogFactory.LogInstance.WriteLog(LogLevel.Debug, string.Format(" APP Roles Response {0}", output.Result.ToString()));
                    var json = JsonConvert.DeserializeObject<AppRoleAssignmentsResponse>(output.Result);
                    int permissionsCount = 0;
                   
                    // Counts assignments whose appRoleId is in roleIds and stops once the count
                    // equals the number required. Example for nodeType 0: both ids present brings
                    // the count to 2 and 0 is returned; only one present returns -1.
                    foreach (var roleAssignment in json.value)
                    {
                        if (roleIds.Contains(roleAssignment.appRoleId))
                        {
                            Pellara.Office365.Log.LogFactory.LogInstance.WriteLog(LogLevel.Debug, string.Format(" Role with ID {0} assigned to the application", roleAssignment.appRoleId));
                            permissionsCount++;
                            if(roleIds.Count() == permissionsCount)
                            {
                                break;
                            }
                        }

                    }

                    if(roleIds.Count() == permissionsCount)
                    {
                        Pellara.Office365.Log.LogFactory.LogInstance.WriteLog(LogLevel.Debug, string.Format(" Application have all role assigned."));
                        retType = 0;
                    }
                    else
                    {
                        Pellara.Office365.Log.LogFactory.LogInstance.WriteLog(LogLevel.Debug, string.Format(" Application doesn't have {0} roles assigned", roleIds.Count() - permissionsCount));
                        retType = -1;
                    }
                }
            }
            catch(System.Management.Automation.CmdletInvocationException ex)
            {
                Pellara.Office365.Log.LogFactory.LogInstance.WriteLog(LogLevel.Debug, string.Format("Exception occurred {0}.", ex.Message.ToString()));
                if (ex.Message.Contains("Authorization_RequestDenied"))
                {
                    throw new Exception(string.Format(Message.AzureAd_Authorization_RequestDenied,appId));
                }
                else
                {
                    var exceptionMessage = ex.GetBaseException();
                    if (exceptionMessage != null)
                    {
                        if (exceptionMessage.Message.Contains("unauthorized_client") &&
                            exceptionMessage.Message.Contains(string.Format(Message.AzureAd_Unauthorized_Client, appId, adminName.GetTenant())))
                        {
                            throw new Exception(string.Format(Message.AzureAd_Unauthorized_Client, appId, adminName.GetTenant()));
                        }
                        else if (exceptionMessage.Message.Contains("invalid_request") &&
                            exceptionMessage.Message.Contains(string.Format("Tenant '{0}' not found.", adminName.GetTenant())))
                        {
                            throw new Exception(string.Format(Message.AzureAd_Tenant_Not_Found, adminName, adminName.GetTenant()));
                        }
                    }
                    if(ex.Message.StartsWith("One or more errors occurred.") && ex.InnerException != null && ex.InnerException != null && ex.InnerException.InnerException.Message.StartsWith("AADSTS700027: Client assertion contains an invalid signature."))
                    {
                            throw new Exception(string.Format(Message.AzureAd_Invalid_Client_Assertion, appId));
                    }
                    if (ex.Message.StartsWith("One or more errors occurred.") && ex.InnerException != null && ex.InnerException != null && ex.InnerException.InnerException.Message.StartsWith("AADSTS700016:"))
                    {
                        throw new Exception(string.Format(Message.AzureAd_Invalid_Client_Assertion, appId));
                    }
                    if (ex.Message.Contains("The term \'Connect-AzureAD\' is not recognized as the name of a cmdlet"))
                    {
                        throw new Exception(Message.AzureAd_Module_Not_Installed);
                    }
                    throw ex;
                }
            }
            catch (Exception ex)
            {
                // Other exceptions are logged and rethrown as new exceptions. Known texts become
                // Message entries, a bare aggregate message becomes
                // Office365_Prerequisites_Not_Found, and anything else keeps only its message.
                Pellara.Office365.Log.LogFactory.LogInstance.WriteLog(LogLevel.Warning, string.Format("Unable to process the API permission assignment. More detail: {0}", ex.Message));
                if (ex.Message.Contains("The term \'Connect-AzureAD\' is not recognized as the name of a cmdlet"))
                {
                    throw new Exception(Message.AzureAd_Module_Not_Installed);
                }
                if (ex.Message.Contains("Could not load type 'System.Runtime.InteropServices.OSPlatform' from assembly 'mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089'"))
                {
                    throw new Exception(Message.Net_Framework_471_Not_Installed);
                }
                if (ex.Message == "One or more errors occurred.")
                {
                    throw new Exception(Message.Office365_Prerequisites_Not_Found);
                }
                throw new Exception(ex.Message);
            }
            finally
            {
                // The temporary .pfx is deleted whether the check succeeded or threw.
                if (!string.IsNullOrEmpty(certificateFilePath))
                {
                    if (Pellara.Office365.Exchange.Util.IOEx.FileExist(certificateFilePath, false))
                    {
                        Pellara.Office365.Log.LogFactory.LogInstance.WriteDebug("Deleted the certificate file", certificateFilePath);
                        Pellara.Office365.Exchange.Util.IOEx.FileDelete(certificateFilePath, false);
                    }
                }
            }
            return retType;
        }

        /// <summary>
        /// Returns true only when the admin mailbox is a member of the Discovery Management role
        /// group and a management role assignment named impersonationAssignment_ plus the local
        /// part of adminName exists. It connects to Exchange Online with the temporary .pfx, reads
        /// the admin mailbox Guid and compares it with each member Guid. A final script outputs 0
        /// only when the assignment is missing. Example: for local part backup the assignment
        /// checked is impersonationAssignment_backup.
        /// </summary>
        public static bool CheckExchangeAccessRoles(string adminName, string appId, string certificateData, string CertificatePassword, long nodeType = 0)
        {
            string certificateFilePath = "";
            var checkresult = false;
            try
            {
                using (Runspace runspace = RunspaceFactory.CreateRunspace())
                {
                    runspace.Open();
                    Pipeline pipe = runspace.CreatePipeline();

                    string useridname = adminName.Split('@')[0];

                    string impersonatedRole = string.Format("impersonationAssignment_{0}", useridname);
                    certificateFilePath = CreateFileForStoringCertificate(certificateData, CertificatePassword);

                    StringBuilder script = new StringBuilder("");
                    script.Append("Import-Module ExchangeOnlineManagement -Force \n");
                    pipe.Commands.AddScript(string.Format("$certPassword = ConvertTo-SecureString \"{0}\" -AsPlainText -Force", EscapePowerShellDoubleQuoted(CertificatePassword)));
                    pipe.Commands.AddScript(string.Format("Connect-ExchangeOnline -CertificateFilePath '{0}' -CertificatePassword $certPassword -AppID \"{1}\" -Organization \"{2}\"", EscapePowerShellSingleQuoted(certificateFilePath), EscapePowerShellDoubleQuoted(appId), EscapePowerShellDoubleQuoted(adminName.GetTenant())));
                    pipe.Commands.AddScript(script.ToString());

                    script = new StringBuilder("");

                    script.Append(string.Format("Get-Mailbox -Identity \"{0}\"| select  Guid", EscapePowerShellDoubleQuoted(adminName)));
                    pipe.Commands.AddScript(script.ToString());

                    // The connect scripts run in this first Invoke; the later pipelines in the
                    // same runspace reuse that session.
                    Collection<PSObject> res = pipe.Invoke();
                    string userguid = "";
                    foreach (PSObject obj in res)
                    {
                        foreach (var prop in obj.Properties)
                        {
                            if (prop.Name == "Guid")
                            {
                                userguid = prop.Value.ToString();
                                break;
                            }

                        }

                    }
                    script = new StringBuilder("");
                    script.Append(string.Format("Get-RoleGroupMember -Identity \"Discovery Management\"| select  Guid"));
                    pipe = runspace.CreatePipeline();

                    pipe.Commands.AddScript(script.ToString());
                    Collection<PSObject> resrole = pipe.Invoke();

                    Pellara.Office365.Log.LogFactory.LogInstance.WriteLog(LogLevel.Verbose, string.Format("Checking the discovery management role for user  , {0}", adminName));

                    foreach (PSObject obj in resrole)
                    {
                        string guidValue = "";

                        foreach (var prop in obj.Properties)
                        {
                            if (prop.Name == "Guid")
                            {
                                guidValue = prop.Value.ToString();
                                // Guids are compared as text with ordinal equality, so both sides
                                // must use the same format.
                                if (guidValue.Equals(userguid))
                                {
                                    Pellara.Office365.Log.LogFactory.LogInstance.WriteLog(LogLevel.Verbose, string.Format("The backup user is part of Discovery management is assigned , {0}", adminName));
                                    checkresult = true;
                                    break;
                                }
                            }

                        }
                        if (checkresult)
                        {
                            break;
                        }
                    }
                    Pellara.Office365.Log.LogFactory.LogInstance.WriteLog(LogLevel.Verbose, string.Format( " check  if impersonated role is aassigned , {0}" ,impersonatedRole));

                    script = new StringBuilder("");
                    script.Append("$impAssignment = Get-ManagementRoleAssignment '" + EscapePowerShellSingleQuoted(impersonatedRole) + "' \n");
                    // With the assignment present the script prints nothing, impresult is empty
                    // and checkresult keeps the membership result. With it absent the script
                    // prints 0, which forces false.
                    script.Append("If (-Not $impAssignment) { return 0 } \n");

                    pipe = runspace.CreatePipeline();
                    pipe.Commands.AddScript(script.ToString());
                    Collection<PSObject> impresult = pipe.Invoke();
                    if (impresult.Count > 0 )
                    {
                        if (impresult[0].ToString() == "0")
                        {
                            checkresult = false;

                           Pellara.Office365.Log.LogFactory.LogInstance.WriteLog(LogLevel.Verbose, string.Format("impersonatedrole is not assigned , {0}", impersonatedRole));
                        }
                    }
                    runspace.Close();
                }
            }
            catch (Exception ex)
            {
                Pellara.Office365.Log.LogFactory.LogInstance.WriteLog(LogLevel.Warning, string.Format("Unable to process the role assignment. More detail: {0}", ex.Message));
               
                // Known failure texts map to Message entries: access denied to No_App_Permission,
                // a missing OSPlatform type to the .NET Framework message, an unknown
                // Connect-ExchangeOnline to the module-missing message, and the missing
                // CertificateThumbPrint parameter to the invalid client assertion message.
                if (ex.Message == "Connecting to remote server outlook.office365.com failed with the following error message : Access is denied. For more information, see the about_Remote_Troubleshooting Help topic.")
                {
                    throw new Exception(Message.No_App_Permission);
                }
                if (ex.Message.Contains("Could not load type 'System.Runtime.InteropServices.OSPlatform' from assembly 'mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089'"))
                {
                    throw new Exception(Message.Net_Framework_471_Not_Installed);
                }
                if (ex.Message.Contains("The term \'Connect-ExchangeOnline\' is not recognized as the name of a cmdlet"))
                {
                    throw new Exception(Message.Exchange_Online_Module_Missing);
                }
                if(ex.Message == "A parameter cannot be found that matches parameter name 'CertificateThumbPrint'.")
                {
                    throw new Exception(Message.AzureAd_Invalid_Client_Assertion);
                }
                throw ex;
            }
            finally
            {
                if (!string.IsNullOrEmpty(certificateFilePath))
                {
                    if (Pellara.Office365.Exchange.Util.IOEx.FileExist(certificateFilePath, false))
                    {
                        Pellara.Office365.Exchange.Util.IOEx.FileDelete(certificateFilePath, false);
                    }
                }
            }
            return checkresult;
        }

        /// <summary>
        /// Grants application roles to the app's service principal through Graph. Among the
        /// tenant's service principals it finds the app by AppId and the SharePoint Online,
        /// Exchange Online and Microsoft Graph resources by exact display name. It keeps each
        /// resource's roles whose value is in the matching permission list, then POSTs one
        /// appRoleAssignment per role with a client-credentials token. nodeType selects the
        /// targets: 0 Exchange and Graph, 1 all three, 2 SharePoint and Graph.
        /// </summary>
        public static long AddApiPermissionsForOffice365(string adminName, string appId, string certificateData, string certificatePassword, string thumbprint,
            long nodeType = 0)
        {
            string certificateFilePath = "";
            long result = -1;
            try
            {
                CheckAndRegisterCertificate(certificateData, certificatePassword);

                string[] SharePointOnlinePermissions = new string[] { "Sites.FullControl.All", "User.ReadWrite.All" };

                string[] ExchangeOnlinePermissions = new string[] { "Exchange.ManageAsApp", "full_access_as_app" };

                string[] MicrosoftOneDrivePermissions = new string[] { "Calendars.Read", "Contacts.Read", "Directory.Read.All",
                    "Files.ReadWrite.All", "Group.Read.All", "Mail.Read", "Notes.Read.All", "People.Read.All", "Sites.FullControl.All", "User.Read", "User.Read.All" };

                certificateFilePath = CreateFileForStoringCertificate(certificateData, certificatePassword);
                AzureGroupExtension.Open(adminName, appId, certificateFilePath, certificatePassword);
                var servicePrincipals = AzureGroupExtension.GetAllServicePrincipalList();

                ServicePrincipal appPrincipalSp = null, sharePointResourceSp = null, exchangeResourceSp = null, oneDriveResourceSp = null;
                List<Office365AppRole> SpAppRoles = new List<Office365AppRole>();
                List<Office365AppRole> ExchAppRoles = new List<Office365AppRole>();
                List<Office365AppRole> OneDriveAppRoles = new List<Office365AppRole>();
                Office365Component office365Component = new Office365Component();
                foreach (ServicePrincipal sp in servicePrincipals)
                {
                    if (sp.AppId == appId)
                    {
                        appPrincipalSp = sp;
                        office365Component.ApplicationPrincipalId = appPrincipalSp.Id;
                    }
                    // Display names are compared exactly and case-sensitively; a resource with
                    // another name is not found and its roles are not assigned.
                    if (sp.DisplayName == "Office 365 SharePoint Online")
                    {
                        sharePointResourceSp = sp;
                        office365Component.SharePointResourceId = sharePointResourceSp.Id;
                        foreach (var role in sp.AppRoles)
                        {
                            if (SharePointOnlinePermissions.Contains(role.Value))
                            {
                                Office365AppRole appRole = new Office365AppRole
                                {
                                    Value = role.Value,
                                    DisplayName = role.DisplayName,
                                    AllowedMemberTypes = role.AllowedMemberTypes.ToArray(),
                                    Id = role.Id.ToString(),
                                    IsEnabled = role.IsEnabled.Value,
                                    Description = role.Description,
                                };
                                SpAppRoles.Add(appRole);
                            }

                        }
                    }

                    if (sp.DisplayName == "Office 365 Exchange Online")
                    {
                        exchangeResourceSp = sp;
                        office365Component.ExchangeResourceId = exchangeResourceSp.Id;

                        foreach (var role in exchangeResourceSp.AppRoles)
                        {
                            if (ExchangeOnlinePermissions.Contains(role.Value))
                            {
                                Office365AppRole appRole = new Office365AppRole
                                {
                                    Value = role.Value,
                                    DisplayName = role.DisplayName,
                                    AllowedMemberTypes = role.AllowedMemberTypes.ToArray(),
                                    Id = role.Id.ToString(),
                                    IsEnabled = role.IsEnabled.Value,
                                    Description = role.Description,
                                };
                                ExchAppRoles.Add(appRole);
                            }

                        }
                    }

                    if (sp.DisplayName == "Microsoft Graph")
                    {
                        oneDriveResourceSp = sp;
                        office365Component.OneDriveResourceId = oneDriveResourceSp.Id;

                        foreach (var role in oneDriveResourceSp.AppRoles)
                        {
                            if (MicrosoftOneDrivePermissions.Contains(role.Value))
                            {
                                Office365AppRole appRole = new Office365AppRole
                                {
                                    Value = role.Value,
                                    DisplayName = role.DisplayName,
                                    AllowedMemberTypes = role.AllowedMemberTypes.ToArray(),
                                    Id = role.Id.ToString(),
                                    IsEnabled = role.IsEnabled.Value,
                                    Description = role.Description,
                                };
                                OneDriveAppRoles.Add(appRole);
                            }

                        }
                    }

                }

                //Assign the API permission roles to App
                
                string tenant = adminName.GetTenant();
                string[] scopes = new string[] { "https://graph.microsoft.com/.default" };

                X509Certificate2 cert = null;
                if (certificateFilePath != string.Empty)
                {
                    LogFactory.LogInstance.WriteInfo("Path for certificate", certificateFilePath);
                    cert = new X509Certificate2(certificateFilePath, certificatePassword, X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.EphemeralKeySet);
                }
                else
                {
                    cert = new X509Certificate2(Convert.FromBase64String(certificateData), certificatePassword, X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.EphemeralKeySet);
                }
                var app = Microsoft.Identity.Client.ConfidentialClientApplicationBuilder.Create(appId)
                           .WithTenantId(tenant)
                           .WithCertificate(cert)
                           .Build();

                var authToken = app.AcquireTokenForClient(scopes).ExecuteAsync().Result;

                using (HttpClient client = new HttpClient())
                {
                    string assignRoleURL = string.Format("https://graph.microsoft.com/v1.0/servicePrincipals/{0}/appRoleAssignments", office365Component.ApplicationPrincipalId);
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                        "Bearer", authToken.AccessToken);

                    client.DefaultRequestHeaders.Add("ContentType", "application/json");

                    if (nodeType == 1 || nodeType == 2)
                    {
                        foreach (var assignmentItem in SpAppRoles)
                        {
                            // The braces are concatenated around string.Format because literal
                            // braces inside a format string would have to be doubled. The body
                            // carries the role id, the app principal id and the resource principal
                            // id.
                            string assignmentJson = "{" +
                                  string.Format("\"appRoleId\":\"{0}\", \"principalId\":\"{1}\", \"resourceId\":\"{2}\", \"@odata.type\":\"microsoft.graph.appRoleAssignment\" ", assignmentItem.Id, office365Component.ApplicationPrincipalId, office365Component.SharePointResourceId)
                                      + "}";

                            try
                            {
                                var content = new StringContent(assignmentJson, Encoding.UTF8, "application/json");
                                HttpResponseMessage response = client.PostAsync(assignRoleURL, content).Result;
                                Task<string> output2 = response.Content.ReadAsStringAsync();
                                // A reply saying the permission already exists is skipped. An
                                // exception ends this resource's loop without changing result.
                                if (output2.Result.Contains("Permission being assigned already exists on the object"))
                                {
                                    continue;
                                }
                            }
                            catch (Exception)
                            {
                                break;
                            }
                        }
                    }

                    if (nodeType == 0 || nodeType == 1)
                    {
                        foreach (var assignmentItem in ExchAppRoles)
                        {
                            string assignmentJson = "{" +
                                  string.Format("\"appRoleId\":\"{0}\", \"principalId\":\"{1}\", \"resourceId\":\"{2}\", \"@odata.type\":\"microsoft.graph.appRoleAssignment\" ", assignmentItem.Id, office365Component.ApplicationPrincipalId, office365Component.ExchangeResourceId)
                                      + "}";

                            try
                            {
                                var content = new StringContent(assignmentJson, Encoding.UTF8, "application/json");
                                HttpResponseMessage response = client.PostAsync(assignRoleURL, content).Result;
                                Task<string> output2 = response.Content.ReadAsStringAsync();
                                if (output2.Result.Contains("Permission being assigned already exists on the object"))
                                {
                                    continue;
                                }
                            }
                            catch (Exception)
                            {
                                break;
                            }
                        }
                    }

                    if (nodeType == 2 || nodeType == 0 || nodeType == 1)
                    {
                        // result becomes 0 once the Graph loop starts and returns to -1 only if a
                        // Graph POST throws. A nodeType outside 0 to 2 never enters this block and
                        // returns -1.
                        result = 0;
                        foreach (var assignmentItem in OneDriveAppRoles)
                        {
                            string assignmentJson = "{" +
                                  string.Format("\"appRoleId\":\"{0}\", \"principalId\":\"{1}\", \"resourceId\":\"{2}\", \"@odata.type\":\"microsoft.graph.appRoleAssignment\" ", assignmentItem.Id, office365Component.ApplicationPrincipalId, office365Component.OneDriveResourceId)
                                      + "}";

                            try
                            {
                                var content = new StringContent(assignmentJson, Encoding.UTF8, "application/json");
                                HttpResponseMessage response = client.PostAsync(assignRoleURL, content).Result;
                                Task<string> output2 = response.Content.ReadAsStringAsync();
                                if (output2.Result.Contains("Permission being assigned already exists on the object"))
                                {
                                    result = 0;
                                    continue;
                                }
                            }
                            catch (Exception)
                            {
                                result = -1;
                                break;
                            }
                        }
                    }

                }
            }
            catch(System.Management.Automation.CmdletInvocationException ex)
            {
                // Same mapping of CmdletInvocationException messages as in
                // CheckApiPermissionsForOffice365, without the aggregate-message case.
                if (ex.Message.Contains("Authorization_RequestDenied"))
                {
                    throw new Exception(string.Format(Message.AzureAd_Authorization_RequestDenied, appId));
                }
                else
                {
                    var exceptionMessage = ex.GetBaseException();
                    if(exceptionMessage != null)
                    {
                        if(exceptionMessage.Message.Contains("unauthorized_client") &&
                            exceptionMessage.Message.Contains(string.Format(Message.AzureAd_Unauthorized_Client, appId, adminName.GetTenant())))
                        {
                            throw new Exception(string.Format(Message.AzureAd_Unauthorized_Client, appId, adminName.GetTenant()));
                        }
                        else if (exceptionMessage.Message.Contains("invalid_request") &&
                            exceptionMessage.Message.Contains(String.Format("Tenant '{0}' not found.",adminName.GetTenant())))
                        {
                            throw new Exception(string.Format(Message.AzureAd_Tenant_Not_Found, adminName,adminName.GetTenant()));
                        }
                    }

                    if (ex.Message.StartsWith("One or more errors occurred.") && ex.InnerException != null && ex.InnerException != null && ex.InnerException.InnerException.Message.StartsWith("AADSTS700027: Client assertion contains an invalid signature."))
                    {
                        throw new Exception(string.Format(Message.AzureAd_Invalid_Client_Assertion, appId));
                    }
                    if (ex.Message.StartsWith("One or more errors occurred.") && ex.InnerException != null && ex.InnerException != null && ex.InnerException.InnerException.Message.StartsWith("AADSTS700016:"))
                    {
                        throw new Exception(string.Format(Message.AzureAd_Invalid_Client_Assertion, appId));
                    }
                    if (ex.Message.Contains("The term \'Connect-AzureAD\' is not recognized as the name of a cmdlet"))
                    {
                        throw new Exception(Message.AzureAd_Module_Not_Installed);
                    }
                    throw ex;
                }
            }
            catch (Exception ex)
            {
                Pellara.Office365.Log.LogFactory.LogInstance.WriteLog(LogLevel.Warning, string.Format("Unable to process the API permission assignment. More detail: {0}", ex.Message));
                if (ex.Message.Contains("The term \'Connect-AzureAD\' is not recognized as the name of a cmdlet"))
                {
                    throw new Exception(Message.AzureAd_Module_Not_Installed);
                }
                if (ex.Message.Contains("Could not load type 'System.Runtime.InteropServices.OSPlatform' from assembly 'mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089'"))
                {
                    throw new Exception(Message.Net_Framework_471_Not_Installed);
                }
                throw new Exception(ex.Message);
            }
            finally
            {
                if (!string.IsNullOrEmpty(certificateFilePath))
                {
                    if (Pellara.Office365.Exchange.Util.IOEx.FileExist(certificateFilePath, false))
                    {
                        Pellara.Office365.Log.LogFactory.LogInstance.WriteDebug("Deleted the certificate file", certificateFilePath);
                        Pellara.Office365.Exchange.Util.IOEx.FileDelete(certificateFilePath, false);
                    }
                }
            }
            return result;
        }
        
        /// <summary>
        /// Gives the admin account Exchange rights in one script over a certificate-file
        /// connection. It creates the ApplicationImpersonation assignment named
        /// impersonationAssignment_ plus the local part of adminName when it does not exist, and
        /// adds adminName to Discovery Management. Both cmdlets use SilentlyContinue, so their
        /// errors do not throw and 0 is returned once Invoke completes. Connection and module
        /// errors map to Message texts as in CheckExchangeAccessRoles.
        /// </summary>
        public static long AddExchangeAccessRoles(string adminName, string appId, string certificateData, string certificatepassword, long nodeType = 0)
        {
            long returnResult = -1;
            string certificateFilePath = "";
            try
            {
                Pellara.Office365.Log.LogFactory.LogInstance.WriteInfo(string.Format(" CloudConfig.Instance.TenantName {0}", CloudConfig.Instance.TenantName), CloudConfig.Instance.TenantName);
                using (Runspace runspace = RunspaceFactory.CreateRunspace())
                {
                    runspace.Open();
                    
                    Pipeline pipe = runspace.CreatePipeline();

                    string useridname = adminName.Split('@')[0];

                    StringBuilder script = new StringBuilder("");
                    script.Append("Import-Module ExchangeOnlineManagement -Force \n");
                    certificateFilePath = CreateFileForStoringCertificate(certificateData, certificatepassword);

                    script.Append("Import-Module ExchangeOnlineManagement -Force \n");
                    pipe.Commands.AddScript(string.Format("$certPassword = ConvertTo-SecureString \"{0}\" -AsPlainText -Force", EscapePowerShellDoubleQuoted(certificatepassword)));
                    pipe.Commands.AddScript(string.Format("Connect-ExchangeOnline -CertificateFilePath '{0}' -CertificatePassword $certPassword -AppID \"{1}\" -Organization \"{2}\"", EscapePowerShellSingleQuoted(certificateFilePath), EscapePowerShellDoubleQuoted(appId), EscapePowerShellDoubleQuoted(adminName.GetTenant())));
                    pipe.Commands.AddScript(script.ToString());

                    string impersonatedRole = string.Format("impersonationAssignment_{0}", useridname);


                    script = new StringBuilder("");
                    script.Append("$impAssignment = Get-ManagementRoleAssignment '" + EscapePowerShellSingleQuoted(impersonatedRole) + "' \n");
                    // The assignment's -User receives only the local part, while
                    // Add-RoleGroupMember receives the full admin name.
                    script.Append("If (-Not $impAssignment) { New-ManagementRoleAssignment '" + EscapePowerShellSingleQuoted(impersonatedRole) + "' -Role ApplicationImpersonation -User \"" + EscapePowerShellDoubleQuoted(useridname) + "\" -ErrorAction SilentlyContinue } \n");
                    script.Append(string.Format("Add-RoleGroupMember -Identity \"Discovery Management\" -Member \"{0}\" -ErrorAction SilentlyContinue \n", EscapePowerShellDoubleQuoted(adminName)));

                    pipe.Commands.AddScript(script.ToString());

                    // One Invoke runs the password, connect, module and role scripts in order; its
                    // output is not inspected.
                    pipe.Invoke();
                    runspace.Close();
                    returnResult = 0;
                }
            }
            catch (Exception ex)
            {
                Pellara.Office365.Log.LogFactory.LogInstance.WriteLog(LogLevel.Warning, string.Format("Unable to process the role assignment. More detail: {0}", ex.Message));
                if (ex.Message == "Connecting to remote server outlook.office365.com failed with the following error message : Access is denied. For more information, see the about_Remote_Troubleshooting Help topic.")
                {
                    throw new Exception(Message.No_App_Permission);
                }
                if (ex.Message.Contains("Could not load type 'System.Runtime.InteropServices.OSPlatform' from assembly 'mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089'"))
                {
                    throw new Exception(Message.Net_Framework_471_Not_Installed);
                }
                if (ex.Message.Contains("The term \'Connect-ExchangeOnline\' is not recognized as the name of a cmdlet"))
                {
                    throw new Exception(Message.Exchange_Online_Module_Missing);
                }
                if (ex.Message == "A parameter cannot be found that matches parameter name 'CertificateThumbPrint'.")
                {
                    throw new Exception(Message.AzureAd_Invalid_Client_Assertion);
                }
                throw ex;
            }
            finally
            {
                if (!string.IsNullOrEmpty(certificateFilePath))
                {
                    if (Pellara.Office365.Exchange.Util.IOEx.FileExist(certificateFilePath, false))
                    {
                        Pellara.Office365.Exchange.Util.IOEx.FileDelete(certificateFilePath, false);
                    }
                }
            }
            return returnResult;
        }


        /// <summary>
        /// Get-Recipient limited to GroupMailbox with no result cap, piped into Select-Object. The
        /// runspace must already be connected.
        /// </summary>
        private static Pipeline CreateGetAllGroupMailbox(Runspace runspace)
        {
            Pipeline pipe = runspace.CreatePipeline();
            AddSecurityTypeCommand(pipe);
            Command getAllMailboxCmd = CreateGetAllGroupMailboxCommand();
            pipe.Commands.Add(getAllMailboxCmd);

            Command selectCmd = CreateSelectCommandForGroupExchange();
            pipe.Commands.Add(selectCmd);

            return pipe;
        }
        private static Command CreateSelectCommandForGroupExchange()
        {
            var arguments = new string[] { "DisplayName", "PrimarySmtpAddress", "Guid", "ExchangeGuid", "Name" };
            Command selectCmd = new Command("Select-Object");
            selectCmd.Parameters.Add("Property", arguments);
            return selectCmd;
        }

        private static Command CreateGetAllGroupMailboxCommand()
        {
            Command cmd = new Command("Get-Recipient");
            cmd.Parameters.Add("RecipientTypeDetails", "GroupMailbox");
            cmd.Parameters.Add("ResultSize", "Unlimited");
            return cmd;
        }

        /// <summary>
        /// Connects with the .pfx file and password, then runs the same Get-Recipient query as
        /// script text.
        /// </summary>
        private static Pipeline CreateGetAllGroupMailbox(Runspace runspace, string adminName, string appId, string certificatePath, string certificatePassword)
        {
            Pipeline pipe = runspace.CreatePipeline();
            AddSecurityTypeCommand(pipe);
            pipe.Commands.AddScript(string.Format("$certPassword = ConvertTo-SecureString \"{0}\" -AsPlainText -Force", EscapePowerShellDoubleQuoted(certificatePassword)));
            pipe.Commands.AddScript(string.Format("Connect-ExchangeOnline -CertificateFilePath '{0}' -CertificatePassword $certPassword -AppID \"{1}\" -Organization \"{2}\"", EscapePowerShellSingleQuoted(certificatePath), EscapePowerShellDoubleQuoted(appId), EscapePowerShellDoubleQuoted(OrganizationExtension.GetTenant(adminName))));
            pipe.Commands.AddScript("Get-Recipient -RecipientTypeDetails 'GroupMailbox' -ResultSize 'Unlimited' | Select-Object 'DisplayName', 'PrimarySmtpAddress', 'Guid', 'ExchangeGuid', 'Name'");
            return pipe;
        }

        /// <summary>
        /// Each row becomes a Mailbox of type Group whose address and OtherMailboxAddresses are
        /// both the lowercased PrimarySmtpAddress. Values are read with ToString without null
        /// checks, so a null selected property throws.
        /// </summary>
        private static List<Mailbox> GetGroupMailboxes(Pipeline pipe)
        {
            Collection<PSObject> res = pipe.Invoke();
            var mailboxList = new List<Mailbox>(res.Count);
            string displayName = string.Empty, name = string.Empty, guid = string.Empty,
                        primaryAddress = string.Empty, mailboxType = string.Empty, smtpAddress = string.Empty,
                        exchangeGuid = string.Empty;
            foreach (PSObject o in res)
            {
                displayName = string.Empty;
                primaryAddress = string.Empty;
                guid = string.Empty;
                name = string.Empty;
                mailboxType = string.Empty;
                smtpAddress = string.Empty;
                foreach (var p in o.Properties)
                {
                    if (p.Name == "DisplayName")
                        displayName = p.Value.ToString();
                    else if (p.Name == "Guid")
                        guid = p.Value.ToString();
                    else if (p.Name == "Name")
                        name = p.Value.ToString();
                    else if (p.Name == "PrimarySmtpAddress")
                        smtpAddress = p.Value.ToString().ToLower();
                    else if (p.Name == "ExchangeGuid")
                        exchangeGuid = p.Value.ToString();
                }

                mailboxType = Office365MailboxTypeUtil.GetOffice365MailboxTypeStr(Office365MailboxType.Group);
                mailboxList.Add(new Mailbox(displayName, smtpAddress) { Name = name, Id = guid, MailboxType = mailboxType,
                    OtherMailboxAddresses = smtpAddress,
                    ExchangeGuid = exchangeGuid });
            }

            return mailboxList;
        }

        /// <summary>
        /// Lists all group mailboxes and registers them with GroupMailboxUtil as a side effect. It
        /// returns true when one Id equals identity by ordinal string comparison, so the Guid text
        /// must match in case and format.
        /// </summary>
        public static bool IsGroupMailboxPresent(string identity, string adminName, string adminPassword, IEwsServiceAdapter<IJobProgress> ewsAdpater)
        {
            ValidateUserNameAndPassword(adminName, adminPassword, ewsAdpater);

            Runspace runspace = null;
            bool result = false;

            List<Mailbox> groupMailboxResult = new List<Mailbox>();
            Pipeline pipeGetGroupMailbox = null;
            bool runspaceOpened = false;

            try
            {
                // The same four-attempt open as the mailbox listing, with about 20 seconds between
                // failures.
                runspace = OpenRunspaceWithRetry(adminName, adminPassword);
                runspaceOpened = true;
                pipeGetGroupMailbox = CreateGetAllGroupMailbox(runspace);
                groupMailboxResult = GetGroupMailboxes(pipeGetGroupMailbox);
                GroupMailboxUtil.SetGroupMailbox(groupMailboxResult);

                foreach (Mailbox item in groupMailboxResult)
                {
                    if (item.Id == identity)
                    {
                        result = true;
                        break;
                    }
                }
            }
            finally
            {
                //We need to close the runspace as Com+ based instance doesn't call explicit dispose. auto dispose is also not happenning fast
                if (runspaceOpened)
                    runspace.Close();

                if (pipeGetGroupMailbox != null)
                    pipeGetGroupMailbox.Dispose();
                if (runspace != null)
                    runspace.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Certificate form of IsGroupMailboxPresent: a plain local runspace connected through a
        /// temporary .pfx, which finally deletes before closing the runspace.
        /// </summary>
        public static bool IsGroupMailboxPresent(string identity, string adminName, string authenticationMethod,
            string appId, string certificateData, string certificatePassword, string thumbprint, 
            IEwsServiceAdapter<IJobProgress> ewsAdpater)
        {
            ValidateUserNameAndPassword(adminName, authenticationMethod, appId, certificateData, certificatePassword, thumbprint, ewsAdpater);

            Runspace runspace = null;
            bool result = false;

            List<Mailbox> groupMailboxResult = new List<Mailbox>();
            Pipeline pipeGetGroupMailbox = null;
            bool runspaceOpened = false;
            string certificateFilePath = string.Empty;
            try
            {
                runspace = RunspaceFactory.CreateRunspace();
                runspace.Open();
                runspaceOpened = true;
                certificateFilePath = CreateFileForStoringCertificate(certificateData, certificatePassword);
                pipeGetGroupMailbox = CreateGetAllGroupMailbox(runspace, adminName, appId, certificateFilePath, certificatePassword);
                groupMailboxResult = GetGroupMailboxes(pipeGetGroupMailbox);
                GroupMailboxUtil.SetGroupMailbox(groupMailboxResult);

                foreach (Mailbox item in groupMailboxResult)
                {
                    if (item.Id == identity)
                    {
                        result = true;
                        break;
                    }
                }
            }
            finally
            {
                if (certificateFilePath != string.Empty)
                {
                    if (Pellara.Office365.Exchange.Util.IOEx.FileExist(certificateFilePath, false))
                    {
                        Pellara.Office365.Exchange.Util.IOEx.FileDelete(certificateFilePath, false);
                    }
                }
                //We need to close the runspace as Com+ based instance doesn't call explicit dispose. auto dispose is also not happenning fast
                if (runspaceOpened)
                    runspace.Close();

                if (pipeGetGroupMailbox != null)
                    pipeGetGroupMailbox.Dispose();
                if (runspace != null)
                    runspace.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Get-Mailbox for one identity, keeping only the three address properties
        /// GetMailboxAddress reads.
        /// </summary>
        private static Pipeline CreateGetIdentityMailboxAddress(Runspace runspace, string identity)
        {
            Pipeline pipe = runspace.CreatePipeline();
            AddSecurityTypeCommand(pipe);
            Command getAllMailboxCmd = CreateGetAllMailboxCommandForMaiboxAddress(identity);
            pipe.Commands.Add(getAllMailboxCmd);
            Command selectCmd = CreateSelectCommandForAddress();
            pipe.Commands.Add(selectCmd);

            return pipe;
        }

        /// <summary>
        /// Certificate-file form: the connect scripts run first, then Get-Mailbox for the identity
        /// as text, with the identity escaped for single quotes.
        /// </summary>
        private static Pipeline CreateGetIdentityMailboxAddress(Runspace runspace, string identity, string adminName, 
            string appId, string certificatePath, string certificatePassword)
        {
            Pipeline pipe = runspace.CreatePipeline();
            AddSecurityTypeCommand(pipe);

            StringBuilder script = new StringBuilder("");
            script.Append("Import-Module ExchangeOnlineManagement -Force \n");
            pipe.Commands.AddScript(string.Format("$certPassword = ConvertTo-SecureString \"{0}\" -AsPlainText -Force", EscapePowerShellDoubleQuoted(certificatePassword)));
            pipe.Commands.AddScript(string.Format("Connect-ExchangeOnline -CertificateFilePath '{0}' -CertificatePassword $certPassword -AppID \"{1}\" -Organization \"{2}\"", EscapePowerShellSingleQuoted(certificatePath), EscapePowerShellDoubleQuoted(appId), EscapePowerShellDoubleQuoted(OrganizationExtension.GetTenant(adminName))));
            pipe.Commands.AddScript(script.ToString());
            script = new StringBuilder(string.Format("Get-Mailbox -Identity '{0}' | Select-Object 'WindowsEmailAddress', 'PrimarySmtpAddress', 'UserPrincipalName'", EscapePowerShellSingleQuoted(identity)));
            pipe.Commands.AddScript(script.ToString());
            return pipe;
        }

        private static Command CreateGetAllMailboxCommandForMaiboxAddress(string Identity)
        {
            Command getallmailboxcmd = new Command("Get-Mailbox");
            getallmailboxcmd.Parameters.Add("-Identity", Identity);
            return getallmailboxcmd;
        }

        private static Command CreateSelectCommandForAddress()
        {
            var arguments = new string[] { "WindowsEmailAddress", "PrimarySmtpAddress", "UserPrincipalName" };
            Command selectCmd = new Command("Select-Object");
            selectCmd.Parameters.Add("Property", arguments);
            return selectCmd;
        }

        /// <summary>
        /// Applies GetMailboxAddressForExchange to each returned row and keeps the last result; no
        /// rows gives string.Empty. A row with all three addresses empty throws
        /// NotSupportedException.
        /// </summary>
        private static string GetMailboxAddress(Pipeline pipe)
        {
            Collection<PSObject> res = pipe.Invoke();
            string primaryAddress = string.Empty, mailboxPrincipleName = string.Empty, smtpAddress = string.Empty, windowsEmailAddress = string.Empty;
            
            foreach (PSObject o in res)
            {
                primaryAddress = string.Empty;
                smtpAddress = string.Empty;
                mailboxPrincipleName = string.Empty;
                foreach (var p in o.Properties)
                {
                    if (p.Name == "WindowsEmailAddress")
                    {
                        windowsEmailAddress = p.Value.ToString().ToLower();
                    }
                    else if (p.Name == "PrimarySmtpAddress")
                    {
                        smtpAddress = p.Value.ToString().ToLower();
                    }
                    else if (p.Name == "UserPrincipalName")
                        mailboxPrincipleName = p.Value.ToString().ToLower();
                }
                primaryAddress = GetMailboxAddressForExchange(windowsEmailAddress,mailboxPrincipleName, smtpAddress);
            }

            return primaryAddress;
        }

        /// <summary>
        /// Resolves a restore target to an address. For public folders it lists the public folder
        /// mailboxes and returns the address of the one whose Id, its ExchangeGuid, equals
        /// identity, or string.Empty when none does. Otherwise Get-Mailbox looks up that identity
        /// and the usual address selection applies.
        /// </summary>
        public static string ValidateRestoreMailboxForExchange(string identity, string adminName, string adminPassword, IEwsServiceAdapter<IJobProgress> ewsAdpater,bool publicFolder)
        {
            ValidateUserNameAndPassword(adminName, adminPassword, ewsAdpater);

            Runspace runspace = null;
            string result = string.Empty;

            Pipeline pipe = null;
            List<Mailbox> allMailboxes = null;
            Pipeline pipeGetMailboxPublic = null;
            bool runspaceOpened = false;

            try
            {
                runspace = OpenRunspaceWithRetry(adminName, adminPassword);
                runspaceOpened = true;
                if (publicFolder)
                {
                    LogFactory.LogInstance.WriteDebug("Getting public mailbox start");

                    // isOutofMax false with a null selection: AddFilterToCommand adds nothing, so
                    // all public folder mailboxes are listed.
                    pipeGetMailboxPublic = CreateGetAllMailboxPipeLineForExchange(runspace, false, null, true, false);
                    allMailboxes = GetMailboxesResultForExchange(pipeGetMailboxPublic, true, adminName);

                    foreach (Mailbox item in allMailboxes)
                    {
                        // Returning from inside the try still runs the finally cleanup.
                        if (item.Id == identity)
                            return item.MailAddress;
                    }
                }
                else
                {
                    LogFactory.LogInstance.WriteDebug("Getting mailbox start");

                    pipe = CreateGetIdentityMailboxAddress(runspace, identity);
                    result = GetMailboxAddress(pipe);

                }
            }
            finally
            {
                //We need to close the runspace as Com+ based instance doesn't call explicit dispose. auto dispose is also not happenning fast
                if (runspaceOpened)
                    runspace.Close();

                if (pipe != null)
                    pipe.Dispose();
                if (pipeGetMailboxPublic != null)
                    pipeGetMailboxPublic.Dispose();
                if (runspace != null)
                    runspace.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Certificate form of ValidateRestoreMailboxForExchange. The .pfx written before the try
        /// drives the public folder path, which falls back to the thumbprint connection when
        /// writing failed. The mailbox path deletes that file, writes a fresh one, uses it and
        /// deletes it again. finally deletes whatever file the current path names.
        /// </summary>
        public static string ValidateRestoreMailboxForExchange(string identity, string adminName, string authenticationMethod,
            string appId, string certificateData, string certificatePassword,string thumbprint, IEwsServiceAdapter<IJobProgress> ewsAdapter, bool publicFolder)
        {
            ValidateUserNameAndPassword(adminName, authenticationMethod, appId, certificateData, certificatePassword, thumbprint, ewsAdapter);

            Runspace runspace = null;
            string result = string.Empty;

            Pipeline pipe = null;
            List<Mailbox> allMailboxes = null;
            Pipeline pipeGetMailboxPublic = null;
            bool runspaceOpened = false;
            string certificateFilePath = CreateFileForStoringCertificate(certificateData, certificatePassword);
            try
            {
                runspace = RunspaceFactory.CreateRunspace();
                runspace.Open();
                runspaceOpened = true;
                if (publicFolder)
                {
                    LogFactory.LogInstance.WriteDebug("Getting public mailbox start");
                    if (certificateFilePath != string.Empty)
                    {
                        pipeGetMailboxPublic = CreateGetAllMailboxPipeLineForExchange(runspace, adminName, appId, certificateFilePath, certificatePassword, false, null, true, false);
                    }
                    else
                    {
                        pipeGetMailboxPublic = CreateGetAllMailboxPipeLineForExchange(runspace, adminName, appId, thumbprint, false, null, true, false);
                    }
                    allMailboxes = GetMailboxesResultForExchange(pipeGetMailboxPublic, true, adminName);
                    foreach (Mailbox item in allMailboxes)
                    {
                        if (item.Id == identity)
                            return item.MailAddress;
                    }
                }
                else
                {
                    LogFactory.LogInstance.WriteDebug("Getting mailbox start");
                    // The first file is removed before a second one is written, so at most one
                    // copy exists at a time.
                    if (certificateFilePath != string.Empty && Pellara.Office365.Exchange.Util.IOEx.FileExist(certificateFilePath, false))
                    {
                        Pellara.Office365.Exchange.Util.IOEx.FileDelete(certificateFilePath, false);
                    }
                    certificateFilePath = CreateFileForStoringCertificate(certificateData, certificatePassword);
                    pipe = CreateGetIdentityMailboxAddress(runspace, identity, adminName, appId, certificateFilePath, certificatePassword);
                    result = GetMailboxAddress(pipe);
                    if (certificateFilePath != string.Empty)
                    {
                        if (Pellara.Office365.Exchange.Util.IOEx.FileExist(certificateFilePath, false))
                        {
                            Pellara.Office365.Exchange.Util.IOEx.FileDelete(certificateFilePath, false);
                        }
                    }
                }
            }
            finally
            {
                //We need to close the runspace as Com+ based instance doesn't call explicit dispose. auto dispose is also not happenning fast
                if (runspaceOpened)
                    runspace.Close();

                if (pipe != null)
                    pipe.Dispose();
                if (pipeGetMailboxPublic != null)
                    pipeGetMailboxPublic.Dispose();
                if (runspace != null)
                    runspace.Dispose();
                if (certificateFilePath != string.Empty)
                {
                    if (Pellara.Office365.Exchange.Util.IOEx.FileExist(certificateFilePath, false))
                    {
                        Pellara.Office365.Exchange.Util.IOEx.FileDelete(certificateFilePath, false);
                    }
                }
            }

            return result;
        }
        /// <summary>
        /// Builds the same Get-User and Select-Object pipeline as
        /// CreateGetAllUserPipeLineForSharePoint.
        /// </summary>
        private static Pipeline CreateGetAllUserFromGroupPipeLineForSharePoint(Runspace runspace, List<string> groupId)
        {
            Pipeline pipe = runspace.CreatePipeline();
            AddSecurityTypeCommand(pipe);
            Command getAllUserCmd = CreateGetAllUserCommandForSharePoint();
            pipe.Commands.Add(getAllUserCmd);

            Command selectcmd = CreateSelectUserCommandForSharePoint();
            pipe.Commands.Add(selectcmd);

            return pipe;
        }

        /// <summary>
        /// Fields read by GetUserResultForSharePointForGroup.
        /// </summary>
        private static Command CreateSelectUserCommandForSharePointGroup()
        {
            var arguments = new string[] { "Guid", "RecipientTypeDetails", "PrimarySmtpAddress", "IsValid", "Name", "DisplayName" };
            Command selectCmd = new Command("Select-Object");
            selectCmd.Parameters.Add("Property", arguments);
            return selectCmd;
        }

        /// <summary>
        /// Get-UnifiedGroupLinks lists the members of the group given by identity, piped into the
        /// group field selection.
        /// </summary>
        private static Pipeline CreateGetAllUserPipeLineForGroupSharePoint(Runspace runspace,string identity)
        {
            Pipeline pipe = runspace.CreatePipeline();
            AddSecurityTypeCommand(pipe);

            Command getGroupLinksCmd = new Command("Get-UnifiedGroupLinks");
            getGroupLinksCmd.Parameters.Add("-Identity ", identity);
            getGroupLinksCmd.Parameters.Add("-LinkType ", "members");
            pipe.Commands.Add(getGroupLinksCmd);

            Command selectcmd = CreateSelectUserCommandForSharePointGroup();
            pipe.Commands.Add(selectcmd);

            return pipe;
        }

        /// <summary>
        /// Converts group member rows into Mailbox objects addressed by PrimarySmtpAddress, keeping
        /// rows whose IsValid is true or unparseable. Any exception, from Invoke or from a null
        /// value, is logged and ends reading. Rows already converted are returned when it happens
        /// mid-loop, and an empty list when Invoke itself fails.
        /// </summary>
        private static List<Mailbox> GetUserResultForSharePointForGroup(Pipeline pipe, string adminName)
        {
            List<Mailbox> mailboxList = new List<Mailbox>();
            try
            {
                Collection<PSObject> res = pipe.Invoke();
                mailboxList = new List<Mailbox>(res.Count);
                string displayName = string.Empty, primaryAddress = string.Empty, name = string.Empty, guid = string.Empty,
                         mailboxType = string.Empty, smtpAddress = string.Empty;
                bool isValid = true;


                foreach (PSObject o in res)
                {
                    displayName = string.Empty;
                    primaryAddress = string.Empty;
                    name = string.Empty;
                    guid = string.Empty;
                    mailboxType = string.Empty;
                    smtpAddress = string.Empty;
                    isValid = true;
                    foreach (var p in o.Properties)
                    {
                        if (p.Name == "DisplayName")
                            displayName = p.Value.ToString();
                        else if (p.Name == "PrimarySmtpAddress")
                        {
                            smtpAddress = p.Value.ToString().ToLower();
                        }
                        else if (p.Name == "Guid")
                            guid = p.Value.ToString();
                        else if (p.Name == "Name")
                            name = p.Value.ToString();
                        else if (p.Name == "RecipientTypeDetails")
                            mailboxType = p.Value.ToString();
                        else if (p.Name == "IsValid")
                        {
                            string value = p.Value.ToString();
                            // TryParse leaves isValid false on unparseable text, so it is reset to
                            // true: such rows count as valid.
                            if (!bool.TryParse(value, out isValid))
                            {
                                isValid = true;
                            }
                        }
                    }

                    if (isValid)
                        mailboxList.Add(new Mailbox(displayName, smtpAddress) { Name = name, Id = guid, MailboxType = mailboxType });
                    else
                    {
                        LogFactory.LogInstance.WriteInfo(string.Format("User {0}[{1}] is disabled.", displayName, primaryAddress));
                    }
                }
            }
            catch(Exception ex)
            {
                LogFactory.LogInstance.WriteInfo(string.Format("Failed to invoke pipe for GetUserResultForSharePointForGroup {0} {1}", ex.Message, ex.StackTrace));
            }
            return mailboxList;

        }

        /// <summary>
        /// Collects the members of each group in groupIdList over one remote runspace. A member of
        /// several groups appears once per group. Errors are logged rather than thrown, so the
        /// result may hold only the groups read before a failure; it is sorted by MailAddress.
        /// </summary>
        public static List<Mailbox> GetAllGroupUserForSharePoint(string adminName, string adminPassword, List<string> groupIdList)
        {
            Runspace runspace = null;
            List<Mailbox> mailboxList = new List<Mailbox>();
            Pipeline pipe = null;
            bool runspaceOpened = false;
            try
            {
                runspace = CreateRunspace(adminName, adminPassword);
                runspace.Open();
                runspaceOpened = true;
                List<Mailbox> result = null;
                foreach (var groupId in groupIdList)
                {
                    pipe = CreateGetAllUserPipeLineForGroupSharePoint(runspace, groupId);
                    result = GetUserResultForSharePointForGroup(pipe, adminName);
                    mailboxList.AddRange(result);
                }
            }
            catch(Exception ex)
            {
                LogFactory.LogInstance.WriteInfo(string.Format("Cannot get user for security group with exception {0} {1}", ex.Message, ex.StackTrace));
            }
            finally
            {
                if (runspaceOpened)
                    runspace.Close();
                if (pipe != null)
                    pipe.Dispose();
                if (runspace != null)
                    runspace.Dispose();
            }
            mailboxList.Sort((m1, m2) => { return m1.MailAddress.CompareTo(m2.MailAddress); });
            return mailboxList;
        }

        /// <summary>
        /// Certificate form of GetAllGroupUserForSharePoint. The runspace from
        /// CreateRunSpaceForModernAuthentication is already connected, so each member pipeline runs
        /// Get-UnifiedGroupLinks directly. Errors are logged rather than thrown, as in the password
        /// form.
        /// </summary>
        public static List<Mailbox> GetAllGroupUserForSharePoint(string adminName, string adminPassword,string clientid, string tenantid, 
            string certificatepath, string certificatepassword, string authtype, List<string> groupIdList)
        {

            Runspace runspace = null;
            List<Mailbox> mailboxList = new List<Mailbox>();
            Pipeline pipe = null;
            bool runspaceOpened = false;
            try
            {
                runspace = CreateRunSpaceForModernAuthentication(certificatepath, certificatepassword, clientid, tenantid);
                runspaceOpened = true;
                List<Mailbox> result = null;
                foreach (var groupId in groupIdList)
                {
                    pipe = CreateGetAllUserPipeLineForGroupSharePoint(runspace, groupId);
                    result = GetUserResultForSharePointForGroup(pipe, adminName);
                    mailboxList.AddRange(result);
                }
            }
            catch (Exception ex)
            {
                LogFactory.LogInstance.WriteInfo(string.Format("Cannot get user for security group with exception {0} {1}", ex.Message, ex.StackTrace));
            }
            finally
            {
                if (runspaceOpened)
                    runspace.Close();
                if (pipe != null)
                    pipe.Dispose();
                if (runspace != null)
                    runspace.Dispose();
            }
            mailboxList.Sort((m1, m2) => { return m1.MailAddress.CompareTo(m2.MailAddress); });
            return mailboxList;
        }
    }
}
