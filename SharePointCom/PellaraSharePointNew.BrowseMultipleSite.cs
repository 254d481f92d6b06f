/*
 * Lists SharePoint Online site collections for a backup browser and for auto-protection, and
 * expands one site collection into its sub sites and visible lists. Each Begin and AutoProtect
 * method resolves the tenant admin URL, fetches regular sites, personal sites or both according to
 * siteType, and fills an ISharePointObjectCollection. The MFA variants authenticate with a client
 * id, a certificate and a bearer token instead of a password. The Begin methods reset shared
 * static objects and the context and bind progress to the calling thread, BrowseChildrenForBackup
 * then drills into a chosen site, and EndBrowseForBackup disposes the shared _context. The two _RB
 * helpers derive parent web or list info from an object's stored path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Threading;
using Pellara.Office365.Exchange;
using Pellara.Office365.Exchange.Progress;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Network;
using Pellara.Office365.SharePoint.Util;
using Pellara.Office365.Util;
using Microsoft.Online.SharePoint.TenantAdministration;
using Microsoft.SharePoint.Client;
using Microsoft.Win32.SafeHandles;

namespace SharePointCom
{
	internal partial class PellaraSharePointNew : IPellaraSharePointBase, ISharePoint, ISPEventSink
	{
		#region ISharePoint Members

		/// <summary>
		/// Password-based tenant listing. Errors after the connection probe are only logged, so the
		/// caller gets 0 with whatever objects were added before the failure, possibly none.
		/// </summary>
		public int BeginBrowseForBackupMultipleSite(string userName, string password, out ISharePointObjectCollection siteCollectionObj, string siteType)
		{
			// Resets shared static state and the context before a new browse session, then ties
			// progress reporting to the calling thread's managed id.
			ThreadData.LogFileNameSuffix = "SP365_BackupBrowser";
			InitDisposeStaticObject.DisposeObject();
			InitContext();
			LoadQueryExpression.InitProperties();
			ProgressManager.InitProgressManager(new Action<ProgressParam>(ProgressAction), Thread.CurrentThread.ManagedThreadId);

            // Assigned before the try so the out parameter is set on every return path, including
            // the early AnalysisException return.
            siteCollectionObj = new SharePointObjectCollection();
            try
			{
                string sharePointAdminUrl = GetSharePointAdminUrl(userName, password);
                // SharePointOnlineCredentials needs a SecureString, so the plain password is
                // copied into one char by char. A null password throws here and lands in the outer
                // catch.
                var securePassword = new SecureString();
                for (int i = 0; i < password.Length; i++)
                {
                    securePassword.AppendChar(password[i]);
                }
                // Connection probe: loading the admin root web checks the URL and credentials
                // before any listing. A failure returns the code from AnalysisException instead of
                // 0. The context is disposed at the end of the using, and the site queries below
                // receive the credentials directly.
                using (var clientContext = new ClientContext(sharePointAdminUrl))
                {
                    Web web = clientContext.Web;
                    clientContext.Credentials = new SharePointOnlineCredentials(userName, securePassword);

                    try
                    {
                        clientContext.Load(web);
                        clientContext.ExecuteQuery();
                    }
                    catch (Exception ex)
                    {
                        return AnalysisException(ex, sharePointAdminUrl, userName);
                    }
                }

                Dictionary<SiteProperties, string> spSite = new Dictionary<SiteProperties, string>();
                Dictionary<SiteProperties, string> spTeamSite = new Dictionary<SiteProperties, string>();
				Dictionary<SiteProperties, string> spPersonalSite = new Dictionary<SiteProperties, string>();
				// The upper-cased siteType is compared with the enum member's name. Null or
				// whitespace selects the regular SharePoint sites. A value matching none of the
				// three branches leaves spSite empty, so the collection stays empty.
				if (String.IsNullOrWhiteSpace(siteType) || siteType.ToUpper() == SPSiteType.SharePoint.ToString())
				{
					LogFactory.LogInstance.WriteDebug(string.Format("Searching SharePoint Sites from {0}", sharePointAdminUrl));
					spSite = GetAllSharePointSite(sharePointAdminUrl, userName, securePassword);
				}
				else if (siteType.ToUpper() == SPSiteType.PersonalSite.ToString())
				{
					LogFactory.LogInstance.WriteDebug(string.Format("Searching Personal Sites from {0}", sharePointAdminUrl));
					spSite = GetAllSharePointPersonalSite(sharePointAdminUrl, userName, securePassword);
				}
				else if (siteType.ToUpper().ToString() == SPSiteType.SharePointTeamSite.ToString())
				{
					spTeamSite = GetAllSharePointSite(sharePointAdminUrl, userName, securePassword);
					spPersonalSite = GetAllSharePointPersonalSite(sharePointAdminUrl, userName, securePassword);
					// Union removes only pairs equal in both key and value. ToDictionary throws
					// ArgumentException if two remaining pairs share a key, which the outer catch
					// logs.
					spSite = spTeamSite.Union(spPersonalSite).ToDictionary(d => d.Key, d => d.Value);
				}

				// This listing is sorted by site Title, while the MFA and AutoProtect listings
				// sort by Url.
				foreach (KeyValuePair<SiteProperties, string> item in spSite.OrderBy(x => x.Key.Title))
				{
                    string siteUrl = item.Key.Url.ToString();
                    SharePointObject spObject = new SharePointObject
                    {
                        Url = siteUrl,
                        SiteUrlType = siteType,
                        Title = item.Key.Title
                    };

                    siteCollectionObj.AddItem(spObject);
				}
			}
			catch (Exception ex)
			{
				LogFactory.LogInstance.WriteError(string.Format("Exception occurred!!!! Message:{0} StackTrace:{1}", ex.Message, ex.StackTrace));
			}
			return 0;
		}

		/// <summary>
		/// Certificate-based variant that runs the admin lookup, token request and listing while
		/// impersonating the Windows account muser in mdomain. It returns 0 unless the connection
		/// probe fails.
		/// </summary>
		public int BeginBrowseForBackupMultipleSiteMFA(string userName, string clientId, string certificateData, string certificatePassword, out ISharePointObjectCollection sitecollectionobj, string siteType, string muser, string mpassword, string mdomain)
		{
			ThreadData.LogFileNameSuffix = "SP365_MFA_BackupBrowser";
			InitDisposeStaticObject.DisposeObject();
			InitContext();
			LoadQueryExpression.InitProperties();

			ProgressManager.InitProgressManager(new Action<ProgressParam>(ProgressAction), Thread.CurrentThread.ManagedThreadId);
			sitecollectionobj = new SharePointObjectCollection();
			// Declared outside the try so both cleanup paths below can delete the temporary .pfx
			// file.
			string certficatePath = "";
			try
			{
				// A failure to create the temp folder is only logged. If the folder is missing,
				// the write below throws and the outer catch handles it.
				try
				{
					IOEx.CreateDirectory(CloudConfig.Instance.TempFolder, false);
				}
				catch (Exception createEx)
				{
					LogFactory.LogInstance.WriteDebug(string.Format("CreateDirectory failed for {0}, Exception :{1}", CloudConfig.Instance.TempFolder, createEx.Message.ToString()));
				}

				// A GUID file name keeps concurrent calls from overwriting each other's
				// certificate. The base64 payload is decoded to raw .pfx bytes, and invalid base64
				// throws FormatException into the outer catch.
				certficatePath = Path.Combine(CloudConfig.Instance.TempFolder, Guid.NewGuid().ToString() + ".pfx");
				System.IO.File.WriteAllBytes(certficatePath, System.Convert.FromBase64String(certificateData));
				// LoggedOn is only written to the log, and execution goes on to impersonation
				// whether or not the logon succeeded.
				bool LoggedOn = LogonUser(muser, mdomain, mpassword, 2, 0, out SafeAccessTokenHandle safeAccessTokenHandle);
				using (safeAccessTokenHandle)
				{
					LogFactory.LogInstance.WriteDebug($"Did LogonUser Succeed? " + (LoggedOn ? "Yes" : "No"));
					LogFactory.LogInstance.WriteDebug($"Value of Windows NT token: " + safeAccessTokenHandle);
					LogFactory.LogInstance.WriteDebug("Before impersonation: " + WindowsIdentity.GetCurrent().Name);
					// Use the token handle returned by LogonUser. 
					using (WindowsIdentity newId = new WindowsIdentity(safeAccessTokenHandle.DangerousGetHandle()))
					{
						// Impersonate the connected user 
						using (newId.Impersonate())
						{
                            try
							{
                                // The certificate is passed by file path here, which is why the
                                // .pfx was written to disk first.
                                string sharePointAdminUrl = GetSharePointAdminUrlWithCertPath(userName, string.Empty, clientId, certficatePath, certificatePassword);
                                string sharePointTenant = sharePointAdminUrl.Replace("-admin", "").Replace("https://", "").Replace("sharepoint.com", "onmicrosoft.com");
                                // One token is fetched and reused for the probe and for every site
                                // query in this call.
                                var token = SharePointContextPool.GetAccessToken(certficatePath, certificatePassword, clientId, sharePointTenant, sharePointAdminUrl);

                                using (var clientContext = new ClientContext(sharePointAdminUrl))
                                {
                                    clientContext.Tag = new object();//Tag to log
                                    clientContext.FormDigestHandlingEnabled = false;
                                    // The handler stamps the bearer token on each request this
                                    // context sends, in place of credentials.
                                    clientContext.ExecutingWebRequest +=
                                    delegate (object sender, WebRequestEventArgs e)
                                    {
                                        e.WebRequestExecutor.RequestHeaders["Authorization"] =
                                            "Bearer " + token;
                                    };
                                    Web web = clientContext.Web;

                                    try
                                    {
                                        clientContext.Load(web);
                                        clientContext.ExecuteQuery();
                                    }
                                    catch (Exception ex)
                                    {
                                        // This early return still passes through the finally
                                        // below, so the certificate file is removed.
                                        return AnalysisException(ex, sharePointAdminUrl, userName);
                                    }
                                }

                                Dictionary<SiteProperties, string> spSite = new Dictionary<SiteProperties, string>();
                                Dictionary<SiteProperties, string> spTeamSite = new Dictionary<SiteProperties, string>();
                                Dictionary<SiteProperties, string> spPersonalSite = new Dictionary<SiteProperties, string>();
                                if (String.IsNullOrWhiteSpace(siteType) || siteType.ToUpper() == SPSiteType.SharePoint.ToString())
                                {
                                    LogFactory.LogInstance.WriteDebug(string.Format("Searching SharePoint Sites from {0}", sharePointAdminUrl));
                                    spSite = GetAllSharePointSiteMFA(sharePointAdminUrl, token);
                                }
                                else if (siteType.ToUpper() == SPSiteType.PersonalSite.ToString())
                                {
                                    LogFactory.LogInstance.WriteDebug(string.Format("Searching Personal Sites from {0}", sharePointAdminUrl));
                                    spSite = GetAllSharePointPersonalSiteMFA(sharePointAdminUrl, token);
                                }
                                else if (siteType.ToUpper().ToString() == SPSiteType.SharePointTeamSite.ToString())
                                {
                                    spTeamSite = GetAllSharePointSiteMFA(sharePointAdminUrl, token);
                                    spPersonalSite = GetAllSharePointPersonalSiteMFA(sharePointAdminUrl, token);
                                    spSite = spTeamSite.Union(spPersonalSite).ToDictionary(d => d.Key, d => d.Value);
                                }

                                // Sorted by Url, unlike the password variant, which sorts by
                                // Title.
                                foreach (KeyValuePair<SiteProperties, string> item in spSite.OrderBy(x => x.Key.Url))
                                {
                                    string siteUrl = item.Key.Url.ToString();
                                    SharePointObject spObject = new SharePointObject
                                    {
                                        Url = siteUrl,
                                        SiteUrlType = siteType,
                                        Title = item.Key.Title
                                    };
                                    sitecollectionobj.AddItem(spObject);
                                }
                            }
                            catch (Exception ex)
                            {
                                LogFactory.LogInstance.WriteError(string.Format("Exception occurred!!!! Message:{0} StackTrace:{1}", ex.Message, ex.StackTrace));
                            }
                            finally
							{
                                // Runs on success, on the early return and on logged exceptions,
                                // so the .pfx normally does not outlive the call. A delete failure
                                // is logged, not rethrown.
                                try
                                {
                                    // Remove certificate file
                                    if (System.IO.File.Exists(certficatePath))
                                        System.IO.File.Delete(certficatePath);
                                }
                                catch (Exception ex)
                                {
                                    LogFactory.LogInstance.WriteError(string.Format("Failed to delete the file Message:{0} StackTrace:{1}", ex.Message, ex.StackTrace));
                                }
                            }
                        }
					}
				}
			}
			catch (Exception)
			{
				// Reached only for failures outside the inner try, such as a bad temp path, bad
				// base64 or a failed impersonation. The collection is then left empty.
				try
				{
					// Remove certificate file
					if (System.IO.File.Exists(certficatePath))
						System.IO.File.Delete(certficatePath);
				}
				catch (Exception deleteEx)
				{
					LogFactory.LogInstance.WriteError(string.Format("Failed to delete the file Message:{0} StackTrace:{1}", deleteEx.Message, deleteEx.StackTrace));
				}
			}
			return 0;
		}

		/// <summary>
		/// Used by the SharePoint backup browser.
		/// For a site collection path, lists its sub sites and its supported, visible lists.
		/// </summary>
		public int BrowseChildrenForBackup(string spObjectPath, out ISharePointObjectCollection allChildren)
		{
			// Rebinds progress and query properties but, unlike the Begin methods, does not reset
			// the context or static objects, so it relies on an earlier Begin call.
			LogFactory.LogInstance.WriteInfo(string.Format("BrowseChildrenForBackup begin, spObjectPath:[{0}]", spObjectPath));
			ProgressManager.InitProgressManager(new Action<ProgressParam>(ProgressAction), Thread.CurrentThread.ManagedThreadId);
			LoadQueryExpression.InitProperties();
            allChildren = new SharePointObjectCollection();

			// spObjectPath is a serialized UrlAndGuid. Only the SiteCollection type is expanded,
			// and any other type returns 0 with an empty collection.
			var urlAndGuid = UrlAndGuid.Deserialize(spObjectPath);
			Guid id = urlAndGuid.Guid;
			try
			{
				if (urlAndGuid.Type == SPItemType.SiteCollection)
				{
					Web root = null;
					// root is assigned inside the callback, and the Webs and Lists loops below
					// read it after ExecuteQuery returns, so the pool must run the query before
					// returning. The Include keeps the list load to the five fields used below.
					SharePointContextPool.GetInstance(urlAndGuid.RootUrl).ExecuteQuery(urlAndGuid.CurrentUrl, context =>
					{
						root = context.Web;
						context.Load(root, r => r.Title, r => r.Webs, r => r.Url, r => r.ServerRelativeUrl, r => r.Lists.Include(l => l.RootFolder, l => l.BaseTemplate, l => l.Hidden, l => l.Id, l => l.Title));
                    }, "Load web [{0}] for tree", urlAndGuid.CurrentUrl);

					foreach (Web web in root.Webs)
					{
						SharePointObject item = new SharePointObject();
						// Sub sites are tagged as SiteCollection with their own Id and Url, so
						// browsing into one takes this same branch again.
						item.SetUrl(new UrlAndGuid(SPItemType.SiteCollection, urlAndGuid.RootUrl, web.Id, web.Url));
						item.Title = web.Title;
						item.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.SubSite);
						allChildren.AddItem(item);
					}

					foreach (List list in root.Lists)
					{
						// Hidden lists and lists whose base template fails IsSupport are not
						// offered for backup.
						if (!list.BaseTemplate.IsSupport() || list.Hidden)
						{
							continue;
						}
						SharePointObject item = new SharePointObject();
						// A list's path is its RootFolder.Name, not a full URL, and it keeps the
						// parent RootUrl.
						item.SetUrl(new UrlAndGuid(SPItemType.List, urlAndGuid.RootUrl, list.Id, list.RootFolder.Name));
						item.Title = list.Title;
						// Document-based templates display as document libraries, and every other
						// supported list displays as a folder.
						if (list.BaseTemplate.IsDocument())
						{
							item.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.DocLib);
						}
						else
						{
							item.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.Folder);
						}
						allChildren.AddItem(item);
					}
				}

				LogISharePointObjectCollection(allChildren);
				LogFactory.LogInstance.WriteInfo(string.Format("BrowseChildrenForBackup end, spObjectPath:{0}", spObjectPath));
				return 0;
			}
			catch (Exception ex)
			{
				// The error code from AnalysisException replaces 0. allChildren may already hold
				// items added before the failure.
				return AnalysisException(ex, urlAndGuid.CurrentUrl);
			}
		}

		/// <summary>
		/// Auto-protect listing with a password. There is no try/catch, so any exception reaches
		/// the caller, and only sites that pass the exclusion check are returned.
		/// </summary>
		public int AutoProtectBrowseForBackupMultipleSite(string userName, string password, string siteType, out ISharePointObjectCollection siteCollectionObj, ISharePointObjectCollection excludedItems)
		{
			InitContext();
			LoadQueryExpression.InitProperties();

			// Display Tenants Sites as per siteType
			ProgressManager.InitProgressManager(new Action<ProgressParam>(ProgressAction), Thread.CurrentThread.ManagedThreadId);
			siteCollectionObj = new SharePointObjectCollection();
			string[] arr = userName.Split(new char[] { '@' }, 2);
			string sharePointAdminUrl = GetSharePointAdminUrl(userName, password);
			var securePassword = new SecureString();
			// Same SecureString copy as the Begin method. A null password throws
			// NullReferenceException to the caller.
			for (int i = 0; i < password.Length; i++)
			{
				securePassword.AppendChar(password[i]);
			}
			Dictionary<SiteProperties, string> spSite = new Dictionary<SiteProperties, string>();
			Dictionary<SiteProperties, string> spTeamSite = new Dictionary<SiteProperties, string>();
			Dictionary<SiteProperties, string> spPersonalSite = new Dictionary<SiteProperties, string>();
			if (String.IsNullOrWhiteSpace(siteType) || siteType.ToUpper() == SPSiteType.SharePoint.ToString())
			{
				LogFactory.LogInstance.WriteDebug(string.Format("Auto Discovering SharePoint Sites from {0}", sharePointAdminUrl));
				spSite = GetAllSharePointSite(sharePointAdminUrl, userName, securePassword);
			}
			else if (siteType.ToUpper() == SPSiteType.PersonalSite.ToString())
			{
				LogFactory.LogInstance.WriteDebug(string.Format("Auto Discovering Personal Sites from {0}", sharePointAdminUrl));
				spSite = GetAllSharePointPersonalSite(sharePointAdminUrl, userName, securePassword);
			}
			else if (siteType.ToUpper().ToString() == SPSiteType.SharePointTeamSite.ToString())
			{
				spTeamSite = GetAllSharePointSite(sharePointAdminUrl, userName, securePassword);
				spPersonalSite = GetAllSharePointPersonalSite(sharePointAdminUrl, userName, securePassword);
				spSite = spTeamSite.Union(spPersonalSite).ToDictionary(d => d.Key, d => d.Value);
			}
			SharePointObjectCollection siteCollectionList = new SharePointObjectCollection();
			foreach (KeyValuePair<SiteProperties, string> item in spSite.OrderBy(x => x.Key.Url))
			{
				string siteUrl = item.Key.Url.ToString();
				// A result of 0 from IsSitExcluded means the site is kept, and any other value
				// drops it.
				int exclude = IsSitExcluded(siteUrl, excludedItems);
				if (exclude == 0)
				{
					// Only Url is set, and Title and SiteUrlType stay unset, unlike the browser
					// listings.
					SharePointObject spObject = new SharePointObject { Url = siteUrl };
					siteCollectionList.AddItem(spObject);
				}
			}
			siteCollectionObj = siteCollectionList;
			return 0;
		}

		/// <summary>
		/// Certificate-based auto-protect listing without impersonation. Exceptions propagate to
		/// the caller after the finally deletes the certificate.
		/// </summary>
		public int AutoProtectBrowseForBackupMultipleSiteMFA(string userName, string clientId, string certificateData, string certificatePassword, string siteType, out ISharePointObjectCollection siteCollectionObj, ISharePointObjectCollection excludedItems)
		{
			InitContext();
			LoadQueryExpression.InitProperties();
			ProgressManager.InitProgressManager(new Action<ProgressParam>(ProgressAction), Thread.CurrentThread.ManagedThreadId);
			siteCollectionObj = new SharePointObjectCollection();

			// This overload receives the base64 certificateData itself, while the token request
			// below uses the file path written afterwards.
			string sharePointAdminUrl = GetSharePointAdminUrl(userName, string.Empty, clientId, certificateData, certificatePassword);
			string sharePointTenant = sharePointAdminUrl.Replace("-admin", "").Replace("https://", "").Replace("sharepoint.com", "onmicrosoft.com");

			// The .pfx is written to the process's current directory, not the configured temp
			// folder used by BeginBrowseForBackupMultipleSiteMFA.
			var certficatePath = Path.Combine(Directory.GetCurrentDirectory(), Guid.NewGuid().ToString() + ".pfx");
			try
			{
				System.IO.File.WriteAllBytes(certficatePath, System.Convert.FromBase64String(certificateData));
				var token = SharePointContextPool.GetAccessToken(certficatePath, certificatePassword, clientId, sharePointTenant, sharePointAdminUrl);

				// Display Tenants Sites as per siteType
				Dictionary<SiteProperties, string> spSite = new Dictionary<SiteProperties, string>();
				Dictionary<SiteProperties, string> spTeamSite = new Dictionary<SiteProperties, string>();
				Dictionary<SiteProperties, string> spPersonalSite = new Dictionary<SiteProperties, string>();

				if (String.IsNullOrWhiteSpace(siteType) || siteType.ToUpper() == SPSiteType.SharePoint.ToString())
				{
					LogFactory.LogInstance.WriteDebug(string.Format("Auto Discovering SharePoint Sites from {0}", sharePointAdminUrl));
					spSite = GetAllSharePointSiteMFA(sharePointAdminUrl, token);
				}
				else if (siteType.ToUpper() == SPSiteType.PersonalSite.ToString())
				{
					LogFactory.LogInstance.WriteDebug(string.Format("Auto Discovering Personal Sites from {0}", sharePointAdminUrl));
					spSite = GetAllSharePointPersonalSiteMFA(sharePointAdminUrl, token);
				}
				else if (siteType.ToUpper().ToString() == SPSiteType.SharePointTeamSite.ToString())
				{
					spTeamSite = GetAllSharePointSiteMFA(sharePointAdminUrl, token);
					spPersonalSite = GetAllSharePointPersonalSiteMFA(sharePointAdminUrl, token);
					spSite = spTeamSite.Union(spPersonalSite).ToDictionary(d => d.Key, d => d.Value);
				}

				SharePointObjectCollection siteCollectionList = new SharePointObjectCollection();
				foreach (KeyValuePair<SiteProperties, string> item in spSite.OrderBy(x => x.Key.Url))
				{
					string siteUrl = item.Key.Url.ToString();
					// Same exclusion rule as the password variant: only a 0 result keeps the site.
					int exclude = IsSitExcluded(siteUrl, excludedItems);
					if (exclude == 0)
					{
						SharePointObject spObject = new SharePointObject { Url = siteUrl };
						siteCollectionList.AddItem(spObject);
					}
				}

				// Assigned only after a full listing, so an exception leaves the empty collection
				// created at the top.
				siteCollectionObj = siteCollectionList;
			}
			finally
			{
				// A delete failure is logged and does not mask an exception already propagating
				// from the try.
				try
				{
					// Remove certificate file
					if (System.IO.File.Exists(certficatePath))
						System.IO.File.Delete(certficatePath);
				}
				catch (Exception deleteEx)
				{
					LogFactory.LogInstance.WriteError(string.Format("Failed to delete the file Message:{0} StackTrace:{1}", deleteEx.Message, deleteEx.StackTrace));
				}
			}
			return 0;
		}
		/// <summary>
		/// Closes a browse session. _context must be non-null here, since it is disposed without a
		/// check before the shared static objects are released.
		/// </summary>
		public int EndBrowseForBackup(string rootSiteUrl)
		{
			LogFactory.LogInstance.WriteInfo(string.Format("EndBrowseForBackup, rootSiteUrl:{0}", rootSiteUrl));

			_context.Dispose();
			_context = null;
			InitDisposeStaticObject.DisposeObject();
			return 0;
		}

		#endregion

		#region Helper Methods

		/// <summary>
		/// Get the parent webId through table [SPObjectCollection].
		/// </summary>
		/// <param name="parentObject"></param>
		/// <returns></returns>
		public TypeAndPID GetWebPId_RB(SharePointObject parentObject)
		{
			// Combines the object's ancestor path with its own path and lets GetParentWebInfo
			// select the parent web entry.
			List<TypeAndPID> parentPath = parentObject.GetParentSiteUrl_RB();
			TypeAndPID curPath = parentObject.GetUrl_RB();
			return TypeAndPID.GetParentWebInfo(parentPath, curPath);
		}

		/// <summary>
		/// Get the parent listId through table [SPObjectCollection].
		/// </summary>
		/// <param name="parentObject"></param>
		/// <returns></returns>
		public TypeAndPID GetListPID_RB(SharePointObject parentObject)
		{
			// Same inputs as GetWebPId_RB, but GetParentListInfo selects the parent list entry
			// instead of the web.
			List<TypeAndPID> parentPath = parentObject.GetParentSiteUrl_RB();
			TypeAndPID curPath = parentObject.GetUrl_RB();
			return TypeAndPID.GetParentListInfo(parentPath, curPath);
		}

		#endregion
	}
}
