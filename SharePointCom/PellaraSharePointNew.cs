/*
 * Opens browse sessions against a SharePoint Online site for backup, restore, and
 * certificate-based backup under an impersonated Windows account. Each browse returns an int
 * status and an out SharePointObject for the root web. Each browse call first clears static state
 * with InitDisposeStaticObject.DisposeObject and then rebuilds it in a fixed order: the shared
 * context, the load properties, the progress manager, and then a SharePointContextPool entry keyed
 * by the root URL. Failures are turned into the fixed negative codes by AnalysisException. Helpers
 * resolve a process owner through WMI, register a PFX certificate in the current user's store, and
 * resolve the Azure AD domain, translating PowerShell and authentication errors into messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.SharePoint.Client;
using Pellara.Office365.SharePoint;
using Pellara.Office365.SharePoint.Model;
using System.Runtime.InteropServices;
using Pellara.Office365.Exchange.Progress;
using System.IO;
using Pellara.Office365.SharePoint.Util;
using System.Collections;
using Pellara.Office365.SharePoint.Network;
using Pellara_Office365_SharePoint_ProtectOld = Pellara.Office365.SharePoint.Protect;
using Microsoft.Win32.SafeHandles;
using Pellara.Office365.Exchange;
using Pellara.Office365.SharePoint.Protect;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Exchange.Util.Setting;
using System.Security.Cryptography.X509Certificates;
using Pellara.Office365.Exchange.Data;
using Pellara.Office365.Exchange.EwsApi.Impl.Common;
using Pellara.Office365.Exchange.EwsApi.Interface;
using SharePointCom;
using Pellara.Office365.SharePoint.Protect.Utils;
using Pellara.Office365.SharePoint.Protect.Backup;
using Pellara.Office365.Log;
using Pellara.Office365.Exchange.Resource;
using Pellara.Office365.Util;
using System.Reflection.Emit;
using System.Security.Cryptography;

namespace SharePointCom
{
    #region PellaraSharePointNew Class
    internal partial class PellaraSharePointNew : IPellaraSharePointBase, ISharePoint, ISPEventSink
    {
        /// <summary>
        /// Status codes returned by the browse methods, where 0 means success; AnalysisException
        /// maps exceptions onto these values.
        /// </summary>
        public const int CommonError = -1;
        public const int InvalidUserPsw = -2147422207;
        public const int AccessDenied = -2147422206;
        public const int UserPswExpired = -2147422205;
        public const int InvalidAddress = -2147422204;
        public const int SiteNotPresent = -2147422203;
        public const int SiteNotFound = -2147422202;
        public int g_indexCount;

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", CharSet = CharSet.Auto)]
        public static extern Boolean CloseHandle(IntPtr handle);
        /// <summary>
        /// SetLastError is on, so a false return leaves a Win32 error code readable through
        /// Marshal.GetLastWin32Error; the token comes back wrapped in a SafeAccessTokenHandle that
        /// closes it when disposed.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "LogonUser", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool LogonUser(String Username, String Domain, String Password, int LogonType, int LogonProvider, out SafeAccessTokenHandle Token);

        public Pellara.Office365.SharePoint.Protect.Backup.SitesInfo NewSitesInfo = new Pellara.Office365.SharePoint.Protect.Backup.SitesInfo();
        public List<string> UnavailableSites = new List<string>();
        /// <summary>
        /// Shared by every instance and every thread; InitContext creates it, and the action it
        /// registers sets it back to null whenever InitDisposeStaticObject.DisposeObject runs.
        /// </summary>
        private static Pellara.Office365.Exchange.Util.IContext _context;

        private Dictionary<string, SharePointObject> g_lstSiteColl = new Dictionary<string, SharePointObject>();

        private SPEventSink EventSink = new SPEventSink();

        /// <summary>
        /// Double-checked locking: the outer null test skips the lock once the context exists, and
        /// the inner test stops a second thread that waited on _lockForContext from building it
        /// again. The temp folder root and the dispose action are set up only on the call that
        /// actually creates the context.
        /// </summary>
        private static void InitContext()
        {
            if (_context == null)
            {
                lock (_lockForContext)
                {
                    if (_context == null)
                    {
                        _context = Pellara.Office365.Exchange.Util.ContextProtectUtil.Protect();
                        TempFolderObj.SetRootTempFolderName(AppType.SharePoint);
                        // Because each browse method calls DisposeObject before InitContext, this
                        // reset makes every browse call start with a freshly protected context.
                        InitDisposeStaticObject.RegisterDisposeObjectAction(()=>_context = null);
                    }
                }
            }
        }

        /// <summary>
        /// Resets the cursor first so the walk starts at the first element, then calls GetNext
        /// exactly GetCount times; each object produces one info log line.
        /// </summary>
        private void LogISharePointObjectCollection(ISharePointObjectCollection iSharePointObjectCollection)
        {
            iSharePointObjectCollection.ResetPosition();
            int count = iSharePointObjectCollection.GetCount();
            for (int i = 0; i < count; i++)
            {
                SharePointObject sharePointObject = iSharePointObjectCollection.GetNext();
                string message = string.Format("ParentSiteUrl:{0},Url:{1},Title:{2},Type:{3}", sharePointObject.ParentSiteUrl, sharePointObject.Url, sharePointObject.Title, sharePointObject.Type);
                Pellara.Office365.Log.LogFactory.LogInstance.WriteInfo(message);
            }
        }

        /// <summary>
        /// The first matching test wins, so order matters: the ExceptionHandler classifiers run
        /// before the plain text matches on ex.Message. Worked case: a message containing "The
        /// remote server returned an error: (404) Not Found" fails the four classifier tests and
        /// the path text, and returns SiteNotFound. Anything unmatched is logged with message and
        /// stack and returns CommonError.
        /// </summary>
        private int AnalysisException(Exception ex, string rootSiteUrl, string userName)
        {
            if (Pellara.Office365.SharePoint.Protect.Utils.ExceptionHandler.IsInvalidUsernameOrPassword(ex))
            {
                Pellara.Office365.Log.LogFactory.LogInstance.WriteInfo(string.Format("BeginBrowseForBackup return user or psw wrong {2}. SiteUrl: {0}. UserName: {1}", rootSiteUrl, userName, InvalidUserPsw));
                return InvalidUserPsw;
            }
            else if (Pellara.Office365.SharePoint.Protect.Utils.ExceptionHandler.IsLogonPasswordExpired(ex))
            {
                Pellara.Office365.Log.LogFactory.LogInstance.WriteInfo(string.Format("BeginBrowseForBackup return credential expired error {2}. SiteUrl: {0}. UserName: {1}", rootSiteUrl, userName, UserPswExpired));
                return UserPswExpired;
            }
            else if (Pellara.Office365.SharePoint.Protect.Utils.ExceptionHandler.IsInvalidAddress(ex))
            {
                Pellara.Office365.Log.LogFactory.LogInstance.WriteInfo(string.Format("BeginBrowseForBackup return invalid address {2}. SiteUrl: {0}. UserName: {1}", rootSiteUrl, userName, InvalidAddress));
                return InvalidAddress;
            }
            else if (Pellara.Office365.SharePoint.Protect.Utils.ExceptionHandler.IsAccessDenied(ex))
            {
                Pellara.Office365.Log.LogFactory.LogInstance.WriteInfo(string.Format("BeginBrowseForBackup return access error {2}. SiteUrl: {0}. UserName: {1}", rootSiteUrl, userName, AccessDenied));
                return AccessDenied;
            }
            else if (ex.Message.Contains("The system cannot find the path specified"))
            {
                Pellara.Office365.Log.LogFactory.LogInstance.WriteInfo(string.Format("BeginBrowseForBackup return access error {2}. SiteUrl: {0}. UserName: {1}", rootSiteUrl, userName, SiteNotPresent));
                return SiteNotPresent;
            }
            else if (ex.Message.Contains("The remote server returned an error: (404) Not Found"))
            {
                Pellara.Office365.Log.LogFactory.LogInstance.WriteInfo(string.Format("BeginBrowseForBackup return site not found error {2}. SiteUrl: {0}. UserName: {1}", rootSiteUrl, userName, SiteNotPresent));
                return SiteNotFound;
            }
            else if (ex.Message.Contains("401"))
            {
                Pellara.Office365.Log.LogFactory.LogInstance.WriteInfo(string.Format("BeginBrowseForBackup return unauhorized access  {2}. SiteUrl: {0}. UserName: {1}", rootSiteUrl, userName, SiteNotPresent));
                return SiteNotFound;
            }
             else
            {
                Pellara.Office365.Log.LogFactory.LogInstance.WriteInfo(string.Format("BeginBrowseForBackup return other error {2}. SiteUrl: {0}. UserName: {1}. Details: {3}. Stack:{4}.", rootSiteUrl, userName, CommonError, ex.Message, ex.StackTrace));
                return CommonError;
            }
        }

        #region IPellaraSharePointBase Members

        /// <summary>
        /// Returns 0 and fills rootObject with the root web's URL, id and title. On a query failure
        /// it returns a code from AnalysisException, and rootObject is left as the empty object
        /// created before the query.
        /// </summary>
        public int BeginBrowseForBackup(string rootSiteUrl, string userName, string password, out SharePointObject rootObject)
        {
            // Set per thread before any logging, so this call's log lines are written with the
            // backup-browser suffix.
            ThreadData.LogFileNameSuffix = "SP365_BackupBrowser";

            //com obj can be call by iroute or mmc, one call use same thread id, so we need dispose whole memory data after a call done
            InitDisposeStaticObject.DisposeObject();
            // Must follow DisposeObject: the disposal has just set _context to null, and
            // InitContext rebuilds it before the load properties and the progress manager for this
            // thread are recreated.
            InitContext();
            //create for load
            LoadQueryExpression.InitProperties();
            //recreate progress manager
            ProgressManager.InitProgressManager(ProgressAction, Thread.CurrentThread.ManagedThreadId);
            try
            {
                // rootSiteUrl may carry a serialized TypeAndPID. If it deserializes, its RootUrl
                // replaces the argument. If it doesn't, the exception is only logged and the
                // string is used as a plain URL.
                TypeAndPID tap = TypeAndPID.Deserialize_One(rootSiteUrl);
                LogFactory.LogInstance.WriteInfo(string.Format("Try deserialize rootSiteUrl success, so the rootSiteUrl should be {0}", tap.RootUrl));
                rootSiteUrl = tap.RootUrl;
            }
            catch (Exception ex)
            {
                LogFactory.LogInstance.WriteInfo(string.Format("Try deserialize rootSiteUrl failed, it should not TypeAndPID type {0}", rootSiteUrl));
            }
            
            // Creates the pool entry under the normalized URL. GetInstance below must be called
            // with that same URL, so the pool has to be created first.
            SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, password);
            rootObject = new SharePointObject();
            Microsoft.SharePoint.Client.Web root = null;
            try
            {
                LogFactory.LogInstance.WriteInfo(string.Format("BeginBrowseForBackup begin, SiteUrl: {0}. UserName: {1}", rootSiteUrl, userName));
                // The lambda runs inside the pool's query wrapper and stores context.Web in root,
                // so root is only read after ExecuteQuery returns without throwing.
                SharePointContextPool.GetInstance(rootSiteUrl).ExecuteQuery(rootSiteUrl, context =>
                {
                    context.Load(context.Web);
                    context.ExecuteQuery();
                    root = context.Web;
                }, "Load web [{0}] for tree", rootSiteUrl);
            }
            catch (Exception ex)
            {
                LogFactory.LogInstance.WriteInfo(string.Format("BeginBrowseForBackup exception with error code: {0}.", ex.HResult));
                return AnalysisException(ex, rootSiteUrl, userName);
            }
            LogFactory.LogInstance.WriteInfo(string.Format("BeginBrowseForBackup complete, SiteUrl: {0}. UserName: {1}", rootSiteUrl, userName));

            // Combines the requested URL with the web's own Id and Url. The empty Guid list marks
            // the root as having no parent sites.
            rootObject.SetUrl(new UrlAndGuid(SPItemType.Unknown, rootSiteUrl, root.Id, root.Url));
            rootObject.SetParentSiteUrl(new List<Guid>(0));
            rootObject.Title = root.Title;
            rootObject.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.RootSite);
            string message = string.Format("BeginBrowseForBackup end, ParentSiteUrl:{0},Url:{1},Title:{2},Type:{3}", rootObject.ParentSiteUrl, rootObject.Url, rootObject.Title, rootObject.Type);
            Pellara.Office365.Log.LogFactory.LogInstance.WriteInfo(message); 
            return 0;
        }

        /// <summary>
        /// Same sequence as BeginBrowseForBackup, but the query goes through ExecuteQueryRestore
        /// and some failures are reported as success.
        /// </summary>
        public int BeginBrowseForRestore(string rootSiteUrl, string userName, string password, out SharePointObject rootObject)
        {
            ThreadData.LogFileNameSuffix = "SP365_RestoreBrowser";

            //com obj can be call by iroute or mmc, one call use same thread id, so we need dispose whole memory data after a call done
            InitDisposeStaticObject.DisposeObject();
            InitContext();
            //create for load
            LoadQueryExpression.InitProperties();
            //recreate progress manager
            ProgressManager.InitProgressManager(ProgressAction, Thread.CurrentThread.ManagedThreadId);
            try
            {
                TypeAndPID tap = TypeAndPID.Deserialize_One(rootSiteUrl);
                LogFactory.LogInstance.WriteInfo(string.Format("Try deserialize rootSiteUrl success, so the rootSiteUrl should be {0}", tap.RootUrl));
                rootSiteUrl = tap.RootUrl;
            }
            catch (Exception ex)
            {
                LogFactory.LogInstance.WriteInfo(string.Format("Try deserialize rootSiteUrl failed, it should not TypeAndPID type {0}", rootSiteUrl));
            }
            SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, password);
            rootObject = new SharePointObject();
            Microsoft.SharePoint.Client.Web root = null;
            try
            {
                LogFactory.LogInstance.WriteInfo(string.Format("BeginBrowseForRestore begin, SiteUrl: {0}. UserName: {1}", rootSiteUrl, userName));
                SharePointContextPool.GetInstance(rootSiteUrl).ExecuteQueryRestore(rootSiteUrl, context =>
                {
                    context.Load(context.Web);
                    context.ExecuteQuery();
                    root = context.Web;
                });
            }
            catch (Exception ex)
            {
                // Worked case: a 404 message makes AnalysisException return SiteNotFound, so this
                // method returns 0 with an empty rootObject. Credential, expiry, address and
                // CommonError results are still returned as codes.
                LogFactory.LogInstance.WriteInfo(string.Format("BeginBrowseForRestore exception with error code: {0}.", ex.HResult));
                int errorCode = AnalysisException(ex, rootSiteUrl, userName);
                if (errorCode == AccessDenied
                    || errorCode == SiteNotPresent 
                    || errorCode == SiteNotFound
                   )
                    return 0;
                else
                    return errorCode;
            }
            LogFactory.LogInstance.WriteInfo(string.Format("BeginBrowseForRestore complete, SiteUrl: {0}. UserName: {1}", rootSiteUrl, userName));

            rootObject.SetUrl(new UrlAndGuid(SPItemType.Unknown, rootSiteUrl, root.Id, root.Url));
            rootObject.SetParentSiteUrl(new List<Guid>(0));
            rootObject.Title = root.Title;
            rootObject.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.RootSite);
            string message = string.Format("BeginBrowseForRestore end, ParentSiteUrl:{0},Url:{1},Title:{2},Type:{3}", rootObject.ParentSiteUrl, rootObject.Url, rootObject.Title, rootObject.Type);
            Pellara.Office365.Log.LogFactory.LogInstance.WriteInfo(message);
            return 0;
        }

        public string GetProcessOwner(int processId)
        {
            string query = "Select * From Win32_Process Where ProcessID = " + processId;
            System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(query);
            System.Management.ManagementObjectCollection processList = searcher.Get();

            foreach (System.Management.ManagementObject obj in processList)
            {
                string[] argList = new string[] { string.Empty, string.Empty };
                int returnVal = System.Convert.ToInt32(obj.InvokeMethod("GetOwner", argList));
                if (returnVal == 0)
                {
                    return argList[1] + "\\" + argList[0];
                }
            }

            return "NO OWNER";
        }

        /// <summary>
        /// Logs on the given machine account and impersonates it. While impersonating, it writes
        /// the base64 PFX to a temporary file and opens a client-certificate pool for rootSiteUrl,
        /// then loads the root web as BeginBrowseForBackup does. It returns CommonError with a null
        /// rootObject if logon fails, or an AnalysisException code if the query fails.
        /// </summary>
        public int BeginBrowseForBackupMFA(string rootSiteUrl, string userName, string clientId, string certificateData, string certificatePassword, out SharePointObject rootObject, string machineUserName, string machinePassword, string machineDomain)
        {
            SafeAccessTokenHandle safeAccessTokenHandle;
            // The return value decides the outcome. The handle is disposed by the using block on
            // every path, including the early CommonError return.
            bool returnValue = LogonUser(machineUserName, machineDomain, machinePassword, 2, 0, out safeAccessTokenHandle);
            using (safeAccessTokenHandle)
            {
                Console.WriteLine("Did LogonUser Succeed? " + (returnValue ? "Yes" : "No"));
                Console.WriteLine("Value of Windows NT token: " + safeAccessTokenHandle?.ToString());
                if (!returnValue)
                {
                    rootObject = null;
                    return CommonError;
                }

                // Check the identity.  
                Console.WriteLine("Before impersonation: " + System.Security.Principal.WindowsIdentity.GetCurrent().Name);

                // Everything inside the Impersonate scope runs as the machine account, including
                // writing the certificate file and the network calls. Disposing the impersonation
                // context reverts the thread to its previous identity.
                using (System.Security.Principal.WindowsIdentity newId = new System.Security.Principal.WindowsIdentity(safeAccessTokenHandle.DangerousGetHandle()))
                {
                    // Impersonate the user.
                    using (newId.Impersonate())
                    {
                        ThreadData.LogFileNameSuffix = "SP365_MFA_BackupBrowser";

                        //com obj can be call by iroute or mmc, one call use same thread id, so we need dispose whole memory data after a call done
                        InitDisposeStaticObject.DisposeObject();
                        // A new GUID name keeps concurrent calls from overwriting each other's
                        // certificate file. If certificateData is not valid base64,
                        // FromBase64String throws before any file exists, and the exception leaves
                        // the method.
                        string tempCertificatePath = Path.Combine(Directory.GetCurrentDirectory(), Guid.NewGuid().ToString() + ".pfx");
                        System.IO.File.WriteAllBytes(tempCertificatePath, System.Convert.FromBase64String(certificateData));
                        try
                        {
                        InitContext();
                        //create for load
                        LoadQueryExpression.InitProperties();
                        //recreate progress manager
                        ProgressManager.InitProgressManager(ProgressAction, Thread.CurrentThread.ManagedThreadId);
                        try
                        {
                            TypeAndPID tap = TypeAndPID.Deserialize_One(rootSiteUrl);
                            LogFactory.LogInstance.WriteInfo(string.Format("Try deserialize rootSiteUrl success, so the rootSiteUrl should be {0}", tap.RootUrl));
                            rootSiteUrl = tap.RootUrl;
                        }
                        catch (Exception ex)
                        {
                            LogFactory.LogInstance.WriteInfo(string.Format("Try deserialize rootSiteUrl failed, it should not TypeAndPID type {0}", rootSiteUrl));
                        }
                        
                        string[] userArray = userName.Split(new char[] { '@' }, 2);
                        string tenant = userArray[1].ToString();
                        string authenticationType = "ClientCertificate";
                        // The pool authenticates with the client id, the tenant and the temporary
                        // PFX path rather than a password, so the file has to exist until this
                        // call and the query below have finished.
                        SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, clientId, tenant, tempCertificatePath, certificatePassword, authenticationType);
                        rootObject = new SharePointObject();
                        Microsoft.SharePoint.Client.Web root = null;
                        try
                        {
                            LogFactory.LogInstance.WriteInfo(string.Format("BeginBrowseForBackupMFA begin, SiteUrl: {0}. UserName: {1}", rootSiteUrl, userName));
                            SharePointContextPool.GetInstance(rootSiteUrl).ExecuteQuery(rootSiteUrl, context =>
                            {
                                context.Load(context.Web);
                                context.ExecuteQuery();
                                root = context.Web;
                            }, "Load web [{0}] for tree", rootSiteUrl);
                        }
                        catch (Exception ex)
                        {   
                            // On a query failure the file is deleted here, before the error code
                            // is returned; the outer finally checks File.Exists, so deleting it
                            // again does nothing.
                            if (System.IO.File.Exists(tempCertificatePath)) System.IO.File.Delete(tempCertificatePath);
                            LogFactory.LogInstance.WriteInfo(string.Format("BeginBrowseForBackupMFA exception with error code: {0}.", ex.HResult));
                            return AnalysisException(ex, rootSiteUrl, userName);
                        }
                        LogFactory.LogInstance.WriteInfo(string.Format("BeginBrowseForBackupMFA complete, SiteUrl: {0}. UserName: {1}", rootSiteUrl, userName));

                        // A failure while filling rootObject is only logged, so the method still
                        // goes on to return 0.
                        try
                        {
                            rootObject.SetUrl(new UrlAndGuid(SPItemType.Unknown, rootSiteUrl, root.Id, root.Url));
                            rootObject.SetParentSiteUrl(new List<Guid>(0));
                            rootObject.Title = root.Title;
                            rootObject.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.RootSite);
                            if (System.IO.File.Exists(tempCertificatePath)) System.IO.File.Delete(tempCertificatePath);
                        }
                        catch (Exception ex)
                        {
                            LogFactory.LogInstance.WriteInfo(string.Format("Error: {0}", ex.Message));
                        }
                        }
                        finally
                        {
                            if (System.IO.File.Exists(tempCertificatePath)) System.IO.File.Delete(tempCertificatePath);
                        }
                    }
                }
            }
            // Runs after the impersonation has been reverted, so this final log line and the 0
            // result come from the caller's identity.
            string message = string.Format("BeginBrowseForBackupMFA end, ParentSiteUrl:{0},Url:{1},Title:{2},Type:{3}", rootObject.ParentSiteUrl, rootObject.Url, rootObject.Title, rootObject.Type);
            Pellara.Office365.Log.LogFactory.LogInstance.WriteInfo(message);
            return 0;
            
        }

        /// <summary>
        /// The UserKeySet and PersistKeySet flags keep the private key in the current user's key
        /// store, so it stays available after this object is gone. Expiry is checked against local
        /// time before anything is stored. The certificate is added to the CurrentUser My store
        /// only when no stored certificate has the same thumbprint, compared case-insensitively, so
        /// repeated calls add it once.
        /// </summary>
        private static void CheckAndRegisterCertificate(string certificateData, string certificatePassword, out string thumbprint)
        {
            var cert = new X509Certificate2(System.Convert.FromBase64String(certificateData), certificatePassword, X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet);
            thumbprint = cert.Thumbprint;
            if (cert.NotAfter < DateTime.Now)
            {
                throw new Exception(Message.Certificate_Expired);
            }
            var subject = cert.Subject.Replace("CN=", "");
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            var found = false;
            foreach (var c in store.Certificates)
            {
                if (c.Thumbprint.ToLower() == cert.Thumbprint.ToLower())
                {
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                store.Add(cert);
            }
            store.Close();
        }



        /// <summary>
        /// With a certificate path, it sets the tenant name from the certificate file, opens
        /// AzureGroupExtension as the app and reads the domain through Graph. With a blank path, it
        /// opens with username and password instead. The result stays "" unless a lookup succeeds.
        /// </summary>
        private string GetSharePointAdminUrlWithCertPath(string username, string password, string appId, string certificatePath, string certificatePassword)
        {
            var sharepointAdmin = "";
            // Takes the part after the first '@' as the on-premises domain used in the error text
            // matches below. A username with no '@' throws here, before the try.
            var onDomain = username.Split(new char[] { '@' }, 2)[1];
            try
            {
                if (!string.IsNullOrWhiteSpace(certificatePath))
                {
                    CloudConfig.Instance.TenantName = EwsServiceExtension.GetTenantNameFromCertificateFilePath(username, appId, certificatePath, certificatePassword);
                    AzureGroupExtension.Open(username, appId, certificatePath, certificatePassword);
                    sharepointAdmin = AzureGroupExtension.GetAzureAdDomainWithGraph();
                }
                else
                {
                    AzureGroupExtension.Open(username, password);
                    sharepointAdmin = AzureGroupExtension.GetAzureAdDomain();
                }
            }
            catch (System.Management.Automation.CmdletInvocationException ex)
            {
                if (ex.Message.Contains("Authorization_RequestDenied"))
                {
                    throw new Exception(string.Format(Message.AzureAd_Authorization_RequestDenied, appId));

                }
                // GetBaseException returns the innermost exception, where the OAuth error text
                // such as unauthorized_client or invalid_request appears together with the app id
                // or tenant it names.
                var baseException = ex.GetBaseException();
                if (baseException != null
                    && baseException.Message.Contains("unauthorized_client")
                    && baseException.Message.Contains(string.Format("Application with identifier '{0}' was not found in the directory '{1}'", appId, onDomain)))
                {
                    throw new Exception(string.Format(Message.AzureAd_Unauthorized_Client, appId, onDomain));

                }
                if (baseException != null
                    && baseException.Message.Contains("invalid_request")
                    && baseException.Message.Contains(string.Format("Tenant '{0}' not found.", onDomain)))
                {
                    throw new Exception(string.Format(Message.AzureAd_Tenant_Not_Found, username, onDomain));

                }
                if (
                    ex.Message.StartsWith("One or more errors occurred.") 
                    && ex.InnerException != null 
                    && ex.InnerException!= null 
                    && ex.InnerException.InnerException.Message.StartsWith("AADSTS700027: Client assertion contains an invalid signature.")
                    )
                {
                    throw new Exception(string.Format(Message.AzureAd_Invalid_Client_Assertion, appId));
                }

                if (
                    ex.Message.Contains("The term 'Connect-AzureAD' is not recognized as the name of a cmdlet") 
                    )
                {
                    throw new Exception(Message.AzureAd_Module_Not_Installed);

                }
                // Exact match only; a message that merely starts with this text and failed the
                // signature test above reaches the rethrow instead.
                if (ex.Message == "One or more errors occurred.")
                {
                    throw new Exception(Message.Office365_Prerequisites_Not_Found);
                }
                throw ex;
            }
            catch(Exception ex)
            {
                LogFactory.LogInstance.WriteLog(LogLevel.Error, string.Format("Unable to process the API permission assignment. More detail: {0}", ex.Message));
                if (ex.Message == "One or more errors occurred.")
                {
                    throw new Exception(Message.Office365_Prerequisites_Not_Found);
                }
                if (ex.Message.Contains("The term 'Connect-AzureAD' is not recognized as the name of a cmdlet"))
                {
                    throw new Exception(Message.AzureAd_Module_Not_Installed);
                }
                throw new Exception(ex.Message);
            }
            finally
            {
                // Clears the tenant name on every path, so it is set only while the lookup runs.
                CloudConfig.Instance.TenantName = string.Empty;
            }
            return sharepointAdmin;
        }

        /// <summary>
        /// Same lookup and error translation as GetSharePointAdminUrlWithCertPath, but it takes the
        /// certificate as base64 data. The certificate route is used only when both the data and
        /// the password are non-blank; otherwise it signs in with username and password.
        /// </summary>
        private string GetSharePointAdminUrl(string username, string password, string appId, string certificateData, string certificatePassword)
        {
            var sharepointAdmin = "";
            var certificatePath = string.Empty;
            var onDomain = username.Split(new char[] { '@' }, 2)[1];
            try
            {
                if (!string.IsNullOrWhiteSpace(certificateData) && !string.IsNullOrWhiteSpace(certificatePassword))
                {
                    CloudConfig.Instance.TenantName = EwsServiceExtension.GetTenantName(username, appId, certificateData, certificatePassword);
                    // Writes the certificate to a file because AzureGroupExtension.Open takes a
                    // file path. The path stays empty until this succeeds, and the finally block
                    // uses that to decide whether a file needs deleting.
                    certificatePath = EwsServiceExtension.CreateFileForStoringCertificate(certificateData, certificatePassword);
                    AzureGroupExtension.Open(username, appId, certificatePath, certificatePassword);
                    sharepointAdmin = AzureGroupExtension.GetAzureAdDomainWithGraph();
                }
                else
                {
                    AzureGroupExtension.Open(username, password);
                    sharepointAdmin = AzureGroupExtension.GetAzureAdDomain();
                }
            }
            catch (System.Management.Automation.CmdletInvocationException ex)
            {
                if (ex.Message.Contains("Authorization_RequestDenied"))
                {
                    throw new Exception(string.Format(Message.AzureAd_Authorization_RequestDenied, appId));

                }
                var baseException = ex.GetBaseException();
                if (baseException != null
                    && baseException.Message.Contains("unauthorized_client")
                    && baseException.Message.Contains(string.Format("Application with identifier '{0}' was not found in the directory '{1}'", appId, onDomain)))
                {
                    throw new Exception(string.Format(Message.AzureAd_Unauthorized_Client, appId, onDomain));

                }
                if (baseException != null
                    && baseException.Message.Contains("invalid_request")
                    && baseException.Message.Contains(string.Format("Tenant '{0}' not found.", onDomain)))
                {
                    throw new Exception(string.Format(Message.AzureAd_Tenant_Not_Found, username, onDomain));

                }
                if (
                    ex.Message.StartsWith("One or more errors occurred.")
                    && ex.InnerException != null
                    && ex.InnerException != null
                    && ex.InnerException.InnerException.Message.StartsWith("AADSTS700027: Client assertion contains an invalid signature.")
                    )
                {
                    throw new Exception(string.Format(Message.AzureAd_Invalid_Client_Assertion, appId));
                }
                if (
                    ex.Message.Contains("The term 'Connect-AzureAD' is not recognized as the name of a cmdlet")
                    )
                {
                    throw new Exception(Message.AzureAd_Module_Not_Installed);

                }
                if (ex.Message == "One or more errors occurred.")
                {
                    throw new Exception(Message.Office365_Prerequisites_Not_Found);
                }
                throw ex;
            }
            catch (Exception ex)
            {
                LogFactory.LogInstance.WriteLog(LogLevel.Error, string.Format("Unable to process the API permission assignment. More detail: {0}", ex.Message));
                if (ex.Message == "One or more errors occurred.")
                {
                    throw new Exception(Message.Office365_Prerequisites_Not_Found);
                }
                if (ex.Message.Contains("The term 'Connect-AzureAD' is not recognized as the name of a cmdlet"))
                {
                    throw new Exception(Message.AzureAd_Module_Not_Installed);
                }
                throw new Exception(ex.Message);
            }
            finally
            {
                // Runs on success and on every translated throw. The file is deleted only when a
                // path was created and the file still exists.
                CloudConfig.Instance.TenantName = string.Empty;
                if (certificatePath != String.Empty)
                {
                    if (IOEx.FileExist(certificatePath, false))
                    {
                        LogFactory.LogInstance.WriteDebug("Deleted the certificate file", certificatePath);
                        IOEx.FileDelete(certificatePath, false);
                    }
                }
            }
            return sharepointAdmin;
        }

        #endregion
    }
    #endregion
}
