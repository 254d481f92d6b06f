/*
 * Reads SharePoint webs, lists, list items and their metadata through client object model queries
 * for one site collection, for use in a backup. Each query goes through the context pool for the
 * root URL: the method passes a lambda that queues loads and calls ExecuteQuery, the lambda stores
 * its result in a captured variable, and the method returns that variable once the pool call
 * finishes. The collection loaders first return a collection already loaded on a web or list the
 * caller passes in, and only query the server when that collection is not valid. The batch loaders
 * LoadWebs, LoadLists and LoadListItems record each id that fails in a list the caller supplies,
 * copying the change details from the reason dictionary, so one bad id does not stop the batch.
 * List items are fetched either one at a time or by paging through the whole list with CAML
 * position tokens; the paged result is filtered to the changed ids and to items whose parent
 * folder counts as added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Pellara.Office365.SharePoint.DbModel;
using Microsoft.SharePoint.Client;
using Pellara.Office365.SharePoint.Network;
using Pellara.Office365.SharePoint.Network.Utils;
using Microsoft.Online.SharePoint.TenantAdministration;
using System.Net;
using SPList = Microsoft.SharePoint.Client.List;

namespace Pellara.Office365.SharePoint.Protect.Backup.Util
{
    /// <summary>
    /// Holds the root URL and an item converter, and nothing else between calls. Every method asks
    /// the pool keyed by _rootUrl for a context, and passes as the query target either the root URL
    /// or a web URL that the caller supplies.
    /// </summary>
    public class ArcCsomServer
    {
        /// <summary>
        /// Site collection URL. It is the key for SharePointContextPool.GetInstance, the URL
        /// reported in web and site activity log entries, and the source LoadSiteProperties parses
        /// to build the tenant admin URL.
        /// </summary>
        private string _rootUrl;
        /// <summary>
        /// Converts loaded ListItem objects into ListItemPackage instances. The single-item loader
        /// and both paging loaders use it, and they pass the caller's fieldDic through to it.
        /// </summary>
        private DataConvertToDb DataConvertToDb = new DataConvertToDb();
        public ArcCsomServer(string rootUrl)
        {
            _rootUrl = rootUrl;
        }


        #region web

        /// <summary>
        /// Loads the added ids first and then the updated ids, so the returned list keeps that
        /// order. A web that fails to load is left out of the result and added to failedWebs
        /// instead. changeReasonDic must hold every id that fails; otherwise the indexer throws
        /// KeyNotFoundException out of the pool call.
        /// </summary>
        public IEnumerable<Web> LoadWebs(IEnumerable<Guid> addWebs, IEnumerable<Guid> updateWebs, Dictionary<Guid, ChangeWithReason> changeReasonDic, List<ArcWebIncomplete> failedWebs)
        {
            // Count() enumerates each sequence here and the loops enumerate them again. The total
            // only sizes the list and fills the "load webs" log argument.
            int totalLoadCount = addWebs.Count() + updateWebs.Count();
            List<Web> webs = new List<Web>(totalLoadCount);
            // All webs in the batch share one pooled context. LoadWeb runs a nested ExecuteQuery
            // on that context for each id.
            SharePointContextPool.GetInstance(_rootUrl).ExecuteQuery(_rootUrl,
                (context) =>
            {
                foreach (Guid webId in addWebs)
                {
                    // LoadWeb catches its own exceptions and returns null, so null is the only
                    // failure signal in this loop.
                    Web web = LoadWeb(webId, context);
                    if (web == null)
                    {
                        ArcWebIncomplete failedWeb = new ArcWebIncomplete { WebId = webId };
                        // The failed record carries the same change details that caused the web to
                        // be loaded.
                        failedWeb.SetChangeHistory(changeReasonDic[webId].Details);
                        failedWebs.Add(failedWeb);
                    }
                    else
                    {
                        webs.Add(web);
                    }
                }

                // Updated webs are handled exactly like added ones. An id that appears in both
                // sequences is loaded twice and can appear twice in the result.
                foreach (Guid webId in updateWebs)
                {
                    Web web = LoadWeb(webId, context);
                    if (web == null)
                    {
                        ArcWebIncomplete failedWeb = new ArcWebIncomplete { WebId = webId };
                        failedWeb.SetChangeHistory(changeReasonDic[webId].Details);
                        failedWebs.Add(failedWeb);
                    }
                    else
                    {
                        webs.Add(web);
                    }
                }
            }, "load webs [{0}]", totalLoadCount);
            return webs;
        }
        /// <summary>
        /// Opens the web by id from the shared context's site and loads expression_Web on it. Any
        /// exception is logged at critical level. It is also written to the activity log when the
        /// exception handler produces a message. The method then returns null so LoadWebs can
        /// record the id as failed.
        /// </summary>
        private Web LoadWeb(Guid webId, ClientContext context)
        {
            Web result = null;
            try
            {
                SharePointContextPool.ExecuteQuery(context, (c) =>
                {
                    // OpenWebById searches context.Site only, so the id must belong to the site
                    // collection that the pooled context for _rootUrl points at.
                    Web web = c.Site.OpenWebById(webId);
                    c.Load(web, LoadQueryExpression.expression_Web);
                    c.ExecuteQuery();
                    result = web;
                }, "load web {0}", webId);
                return result;
            }
            catch (Exception ex)
            {
                Log.LogFactory.LogInstance.WriteException(Log.LogLevel.Critical, $"Load web [{webId}] failed.", ex);
                // GetActivityLogInfo can return null. In that case only the critical log entry
                // above records the failure.
                SharePoint.Util.MessageInfo message = SharePoint.Util.ExceptionHandlerFactory.Instance.GetActivityLogInfo(ex, _rootUrl, SharePoint.Util.ResouceType.Web, $"");
                if (message != null)
                {
                    SharePoint.Util.ProgressManager.Instance.WriteActivityLog(message);
                }
                return null;
            }
        }
        /// <summary>
        /// Loads the WebProperties set for one web in the root site collection. Unlike LoadWeb, a
        /// failure is reported to the activity log and then rethrown, so the caller sees the
        /// exception. The returned Web is the webWithMetaData whose collections the loaders below
        /// check before they query.
        /// </summary>
        public Web LoadWebMetaData(Guid webId)
        {
            Web web = null;
            try
            {

                SharePointContextPool.GetInstance(_rootUrl).ExecuteQuery(_rootUrl, (context) =>
                {
                    web = context.Site.OpenWebById(webId);
                    context.Load(web, LoadQueryExpression.WebProperties);
                    context.ExecuteQuery();
                }, "Load web [{0}] in the url [{1}]", webId, _rootUrl);
            }
            catch (Exception ex)
            {
                SharePoint.Util.MessageInfo message = SharePoint.Util.ExceptionHandlerFactory.Instance.GetActivityLogInfo(ex, _rootUrl, SharePoint.Util.ResouceType.Web, $"");
                if (message != null)
                {
                    SharePoint.Util.ProgressManager.Instance.WriteActivityLog(message);
                }
                throw;
            }
            return web;
        }
        /// <summary>
        /// If Fields is already loaded on the passed web, it is returned without a server call.
        /// Otherwise the fields are queried from the web at webWithMetaData.Url, so Url must
        /// already be loaded on that object. Pool exceptions are not caught here.
        /// </summary>
        public IEnumerable<Microsoft.SharePoint.Client.Field> LoadWebFields(Web webWithMetaData)
        {

            if (ClientObjectCollectionUtils.IsCollectionValid(webWithMetaData.Fields))
                return webWithMetaData.Fields;
            else
            {
                IEnumerable<Microsoft.SharePoint.Client.Field> result = null;
                SharePointContextPool.GetInstance(_rootUrl).ExecuteQuery(webWithMetaData.Url, (context) =>
                {
                    // LoadQuery fills a separate enumerable and leaves webWithMetaData.Fields
                    // unloaded, so a later call for the same web queries the server again.
                    var fields = context.LoadQuery(context.Web.Fields.Include(LoadQueryExpression.FieldProperties));
                    context.ExecuteQuery();
                    result = fields;
                }, "Load web [{0}] Fields", webWithMetaData.Url);
                return result;
            }
        }
        /// <summary>
        /// Same reuse-or-query pattern for AvailableFields, which also contains fields inherited
        /// from parent webs.
        /// </summary>
        public IEnumerable<Microsoft.SharePoint.Client.Field> LoadWebAvailableFields(Web webWithMetaData)
        {
            if (ClientObjectCollectionUtils.IsCollectionValid(webWithMetaData.AvailableFields))
                return webWithMetaData.AvailableFields;
            else
            {
                IEnumerable<Microsoft.SharePoint.Client.Field> result = null;
                SharePointContextPool.GetInstance(_rootUrl).ExecuteQuery(webWithMetaData.Url, (context) =>
                {
                    var fields = context.LoadQuery(context.Web.AvailableFields.Include(LoadQueryExpression.FieldProperties));
                    context.ExecuteQuery();
                    result = fields;
                }, "Load web [{0}] available Fields", webWithMetaData.Url);
                return result;
            }
        }
        /// <summary>
        /// Same pattern for content types defined directly on the web, each loaded with
        /// ContentTypeProperties.
        /// </summary>
        public IEnumerable<ContentType> LoadWebContentTypes(Web webWithMetaData)
        {
            if (ClientObjectCollectionUtils.IsCollectionValid(webWithMetaData.ContentTypes))
                return webWithMetaData.ContentTypes;
            else
            {
                IEnumerable<Microsoft.SharePoint.Client.ContentType> result = null;
                SharePointContextPool.GetInstance(_rootUrl).ExecuteQuery(webWithMetaData.Url, (context) =>
                {
                    var contentTypes = context.LoadQuery(context.Web.ContentTypes.Include(LoadQueryExpression.ContentTypeProperties));
                    context.ExecuteQuery();
                    result = contentTypes;
                }, "Load web [{0}] ContentTypes", webWithMetaData.Url);
                return result;
            }
        }
        /// <summary>
        /// Same pattern for AvailableContentTypes, which includes content types inherited from
        /// parent webs.
        /// </summary>
        public IEnumerable<ContentType> LoadWebAvailableContentType(Web webWithMetaData)
        {
            if (ClientObjectCollectionUtils.IsCollectionValid(webWithMetaData.AvailableContentTypes))
                return webWithMetaData.AvailableContentTypes;
            else
            {
                IEnumerable<Microsoft.SharePoint.Client.ContentType> result = null;
                SharePointContextPool.GetInstance(_rootUrl).ExecuteQuery(webWithMetaData.Url, (context) =>
                {
                    var contentTypes = context.LoadQuery(context.Web.AvailableContentTypes.Include(LoadQueryExpression.ContentTypeProperties));
                    context.ExecuteQuery();
                    result = contentTypes;
                }, "Load web [{0}] AvailableContentTypes", webWithMetaData.Url);
                return result;
            }
        }
        #endregion

        #region group
        /// <summary>
        /// Loads only Id, Url and CurrentChangeToken of the pool's site. If the failure text
        /// mentions 404, it returns null after a critical log entry, so callers must handle null.
        /// Any other failure goes to the activity log and is rethrown.
        /// </summary>
        public Site LoadSite()
        {
            Site result = null;
            try
            {
                SharePointContextPool.GetInstance(_rootUrl).ExecuteQuery(_rootUrl, (context) =>
                {
                    // Only these three Site properties are requested. Reading any other property
                    // of the returned Site throws because it was never loaded.
                    context.Load(context.Site, s => s.Id, s => s.Url, s => s.CurrentChangeToken);
                    context.ExecuteQuery();
                    result = context.Site;
                }, "Load site [{0}] ", _rootUrl);
            }

            catch (Exception ex)
            {
                // Plain substring test: any message on the exception or its inner exception that
                // contains "404" takes the not-found branch.
                if (ex.Message.Contains("404") || ex.Message.Contains("404") || ex.InnerException?.Message.Contains("404") == true || ex.InnerException?.Message.Contains("404") == true)
                {
                    Log.LogFactory.LogInstance.WriteException(Log.LogLevel.Critical, $" Site doesn't found, site url {_rootUrl}.", ex);
                }
                else
                {
                    SharePoint.Util.MessageInfo message = SharePoint.Util.ExceptionHandlerFactory.Instance.GetActivityLogInfo(ex, _rootUrl, SharePoint.Util.ResouceType.Site, $"");
                    if (message != null)
                    {
                        SharePoint.Util.ProgressManager.Instance.WriteActivityLog(message);
                    }
                    throw;
                }
            }
            return result;
        }

        /// <summary>
        /// Looks up a group's id by name with the pool's credentials. Any exception inside the try,
        /// including certificate loading or file reading, is swallowed, and the method returns
        /// groupId as initialised.
        /// </summary>
        public string LoadGroupInfo(string groupName)
        {
            string groupId = "";
            try
            {
                var pool = SharePointContextPool.GetInstance(_rootUrl);

                // For ClientCertificate auth, the pool's certificate path and password are used.
                // The certificate is registered from its base64 file bytes, the group extension is
                // opened with the user, client id and certificate, and the lookup goes through
                // Graph. Other auth types open the extension with user name and password.
                if (pool.Authtype == "ClientCertificate")
                {
                    string thumbprint = "";
                    // EphemeralKeySet keeps the private key in memory only, and UserKeySet places
                    // it in the user key set. Only the thumbprint is read from this object.
                    System.Security.Cryptography.X509Certificates.X509Certificate2 certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(pool.Certificatepath, pool.Certificatepassword, System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.UserKeySet | System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.EphemeralKeySet);
                    thumbprint = certificate.Thumbprint;

                    // The file is read again as raw bytes and base64-encoded, because the
                    // registration call takes the encoded data plus password, not the
                    // X509Certificate2 instance.
                    string certificateData = Convert.ToBase64String(System.IO.File.ReadAllBytes(pool.Certificatepath));
                    Pellara.Office365.Exchange.EwsApi.Interface.EwsServiceExtension.CheckAndRegisterCertificate(certificateData, pool.Certificatepassword);

                    Pellara.Office365.Exchange.EwsApi.Impl.Common.AzureGroupExtension.Open(pool.UserName, pool.Clientid, pool.Certificatepath, pool.Certificatepassword);
                    groupId = Pellara.Office365.Exchange.EwsApi.Impl.Common.AzureGroupExtension.GetGroupIdByNameWithGraph(groupName);
                }
                else
                {
                    Pellara.Office365.Exchange.EwsApi.Impl.Common.AzureGroupExtension.Open(pool.UserName, pool.Password);
                    groupId = Pellara.Office365.Exchange.EwsApi.Impl.Common.AzureGroupExtension.GetGroupIdByName(groupName);
                }
                // Close runs only when every earlier step succeeded. An exception skips straight
                // to the empty catch.
                Pellara.Office365.Exchange.EwsApi.Impl.Common.AzureGroupExtension.Close();
            }
            catch (Exception)
            {

            }
            return groupId;
        }

        /// <summary>
        /// Reads tenant-level properties of this site collection, such as owner, template and
        /// storage limits. It derives the tenant admin URL, builds an admin context for the pool's
        /// auth type, calls Tenant.GetSitePropertiesByUrl, and sends the selected properties in a
        /// single ExecuteQuery. Failures go to the activity log and are rethrown.
        /// </summary>
        public SiteProperties LoadSiteProperties()
        {
            SiteProperties siteProperties = null;
            ClientContext clientContext = null;
            ClientContext tenantAdminContext = null;
            string tenantUrl = "";
            try
            {
                tenantUrl = _rootUrl.Substring(0, _rootUrl.IndexOf("sharepoint.com") - 1) + ".sharepoint.com";
                tenantUrl = tenantUrl.Replace(".sharepoint.com", "-admin.sharepoint.com").Replace("-my-admin", "-admin");
                var pool = SharePointContextPool.GetInstance(_rootUrl);
                // This pool call runs no query. It only captures the pooled context so the
                // password branch can reuse its Credentials after the call returns.
                pool.ExecuteQuery(_rootUrl, (context) =>
                {
                    clientContext = context;
                }, "Load site Properties [{0}] ", _rootUrl);

                if (pool.Authtype == "ClientCertificate")
                {
                    var tenantid = pool.Tenantid;
                    var clientid = pool.Clientid;
                    var certificatepath = pool.Certificatepath;
                    var certificatepassword = pool.Certificatepassword;
                    // The token is requested for the admin URL, using the pool's tenant id, client
                    // id and certificate.
                    var accessToken = SharePointContextPool.GetAccessToken(certificatepath, certificatepassword, clientid, tenantid, tenantUrl);

                    tenantAdminContext = new ClientContext(tenantUrl);
                    tenantAdminContext.Tag = new object();
                    // Every request from the admin context gets the configured user agent and this
                    // bearer token. The token is fixed when the context is built and is not
                    // renewed in this method.
                    tenantAdminContext.ExecutingWebRequest += (sender, e) =>
                    {
                        e.WebRequestExecutor.WebRequest.UserAgent = Exchange.Util.Setting.CloudConfig.Instance.Office365Config.EwsSetting.UserAgent;
                        e.WebRequestExecutor.RequestHeaders["Authorization"] = "Bearer " + accessToken;
                    };
                }
                else
                {
                    tenantAdminContext = new ClientContext(tenantUrl);
                    // In password mode the admin context borrows the Credentials object of the
                    // captured pooled context.
                    tenantAdminContext.Credentials = clientContext.Credentials;
                }
                var tenant = new Microsoft.Online.SharePoint.TenantAdministration.Tenant(tenantAdminContext);
                // The second argument asks for detailed properties. The returned object stays
                // empty until the ExecuteQuery below.
                siteProperties = tenant.GetSitePropertiesByUrl(_rootUrl, true);
                // These Load calls only queue property requests. The single ExecuteQuery sends all
                // nine together, and any property not listed here stays unloaded.
                tenant.Context.Load(siteProperties, r => r.Title);
                tenant.Context.Load(siteProperties, r => r.Url);
                tenant.Context.Load(siteProperties, r => r.CompatibilityLevel);
                tenant.Context.Load(siteProperties, r => r.Owner);
                tenant.Context.Load(siteProperties, r => r.StorageMaximumLevel);
                tenant.Context.Load(siteProperties, r => r.StorageWarningLevel);
                tenant.Context.Load(siteProperties, r => r.UserCodeMaximumLevel);
                tenant.Context.Load(siteProperties, r => r.UserCodeWarningLevel);
                tenant.Context.Load(siteProperties, r => r.Template);

                tenant.Context.ExecuteQuery();
            }
            catch (Exception ex)
            {
                SharePoint.Util.MessageInfo message = SharePoint.Util.ExceptionHandlerFactory.Instance.GetActivityLogInfo(ex, _rootUrl, SharePoint.Util.ResouceType.Site, $"");
                if (message != null)
                {
                    SharePoint.Util.ProgressManager.Instance.WriteActivityLog(message);
                }
                throw;
            }
            finally
            {
                // The finally block only clears the two local references. It runs on both the
                // success path and the rethrow path.
                if (tenantAdminContext != null)
                {
                    tenantAdminContext = null;
                }
                if (clientContext != null)
                {
                    clientContext = null;
                }
            }

            return siteProperties;
        }
        #endregion

        #region folder
        /// <summary>
        /// Same reuse-or-query pattern for the web's folders, loaded with expression_Web_Folder.
        /// </summary>
        public IEnumerable<Microsoft.SharePoint.Client.Folder> LoadWebFolders(Web webWithMetaData)
        {
            if (ClientObjectCollectionUtils.IsCollectionValid(webWithMetaData.Folders))
                return webWithMetaData.Folders;
            else
            {
                IEnumerable<Microsoft.SharePoint.Client.Folder> result = null;
                SharePointContextPool.GetInstance(_rootUrl).ExecuteQuery(webWithMetaData.Url, (context) =>
                {
                    var folders = context.LoadQuery(context.Web.Folders.Include(LoadQueryExpression.expression_Web_Folder));
                    context.ExecuteQuery();
                    result = folders;
                }, "Load web [{0}] folder", webWithMetaData.Url);
                return result;
            }
        }
        #endregion

        #region user
        /// <summary>
        /// Same pattern for SiteUsers, the users of the whole site collection as seen from this
        /// web, loaded with UserProperties.
        /// </summary>
        public IEnumerable<Microsoft.SharePoint.Client.User> LoadWebUsers(Web webWithMetaData)
        {
            if (ClientObjectCollectionUtils.IsCollectionValid(webWithMetaData.SiteUsers))
                return webWithMetaData.SiteUsers;
            else
            {
                IEnumerable<Microsoft.SharePoint.Client.User> result = null;
                SharePointContextPool.GetInstance(_rootUrl).ExecuteQuery(webWithMetaData.Url, (context) =>
                {
                    var users = context.LoadQuery(context.Web.SiteUsers.Include(LoadQueryExpression.UserProperties));
                    context.ExecuteQuery();
                    result = users;
                }, "Load web [{0}] User", webWithMetaData.Url);
                return result;
            }
        }

        #endregion

        #region group
        /// <summary>
        /// Same pattern for SiteGroups, loaded with GroupProperties.
        /// </summary>
        public IEnumerable<Microsoft.SharePoint.Client.Group> LoadWebGroups(Web webWithMetaData)
        {
            if (ClientObjectCollectionUtils.IsCollectionValid(webWithMetaData.SiteGroups))
                return webWithMetaData.SiteGroups;
            else
            {
                IEnumerable<Microsoft.SharePoint.Client.Group> result = null;
                SharePointContextPool.GetInstance(_rootUrl).ExecuteQuery(webWithMetaData.Url, (context) =>
                {
                    var groups = context.LoadQuery(context.Web.SiteGroups.Include(LoadQueryExpression.GroupProperties));
                    context.ExecuteQuery();
                    result = groups;
                }, "Load web [{0}] Group", webWithMetaData.Url);
                return result;
            }
        }
        #endregion

        #region RoleDefinition
        /// <summary>
        /// Same pattern for the web's role definitions, loaded with RoleDefinitionProperties.
        /// </summary>
        public IEnumerable<Microsoft.SharePoint.Client.RoleDefinition> LoadWebRoleDefinitions(Web webWithMetaData)
        {
            if (ClientObjectCollectionUtils.IsCollectionValid(webWithMetaData.RoleDefinitions))
                return webWithMetaData.RoleDefinitions;
            else
            {
                IEnumerable<Microsoft.SharePoint.Client.RoleDefinition> result = null;
                SharePointContextPool.GetInstance(_rootUrl).ExecuteQuery(webWithMetaData.Url, (context) =>
                {
                    var roleDefinitions = context.LoadQuery(context.Web.RoleDefinitions.Include(LoadQueryExpression.RoleDefinitionProperties));
                    context.ExecuteQuery();
                    result = roleDefinitions;
                }, "Load web [{0}] RoleDefinition", webWithMetaData.Url);
                return result;
            }
        }
        #endregion

        #region RoleAssiginment
        /// <summary>
        /// Always returns an empty list without a query; the web argument is not read.
        /// </summary>
        public IEnumerable<Microsoft.SharePoint.Client.RoleAssignment> LoadWebRoleAssiginment(Web webWithMetaData)
        {
            return new List<Microsoft.SharePoint.Client.RoleAssignment>(0);
        }
        #endregion

        #region  list
        /// <summary>
        /// Loads each list with its own pool query through LoadListWithoutMetaData, added ids
        /// first. A list whose load throws has already been activity-logged there; here it gets an
        /// incomplete record with its change details and is skipped. changeReasonDic must contain
        /// every id that fails.
        /// </summary>
        public IEnumerable<Microsoft.SharePoint.Client.List> LoadLists(string webUrl, IEnumerable<Guid> addedLists, IEnumerable<Guid> updateLists, Dictionary<Guid, ChangeWithReason> changeReasonDic, List<SharePoint.DbModel.ArcListIncomplete> failedListsCurrent)
        {
            // Both sequences are enumerated by Count() and again by AddRange. An id present in
            // both is loaded twice.
            List<Guid> loadLists = new List<Guid>(addedLists.Count() + updateLists.Count());
            int totalAddCount = addedLists.Count();
            int count = 0;
            loadLists.AddRange(addedLists);
            loadLists.AddRange(updateLists);
            List<Microsoft.SharePoint.Client.List> result = new List<Microsoft.SharePoint.Client.List>(loadLists.Count);
            foreach (Guid listId in loadLists)
            {
                try
                {
                    result.Add(LoadListWithoutMetaData(webUrl, listId));
                }
                catch (Exception)
                {
                    ArcListIncomplete failedList = new ArcListIncomplete { ListId = listId };
                    failedList.SetChangeHistory(changeReasonDic[listId].Details);
                    failedListsCurrent.Add(failedList);
                }
                count++;
            }
            return result;
        }
        /// <summary>
        /// Loads the lighter expression_listWithoutMetadata property set for one list of the web at
        /// webUrl. A failure is logged as a ListNode activity carrying the list id and then
        /// rethrown, which is how LoadLists detects it.
        /// </summary>
        public Microsoft.SharePoint.Client.List LoadListWithoutMetaData(string webUrl, Guid listId)
        {
            Microsoft.SharePoint.Client.List result = null;
            try
            {
                SharePointContextPool.GetInstance(_rootUrl).ExecuteQuery(webUrl, (context) =>
                {
                    var list = context.Web.Lists.GetById(listId);
                    context.Load<SPList>(list, LoadQueryExpression.expression_listWithoutMetadata);
                    context.ExecuteQuery();
                    result = list;
                }, "Load web [{0}] list [{1}] without metadata", webUrl, listId);
            }
            catch (Exception ex)
            {
                SharePoint.Util.MessageInfo message = SharePoint.Util.ExceptionHandlerFactory.Instance.GetActivityLogInfo(ex, webUrl, SharePoint.Util.ResouceType.ListNode, $"", listId);
                if (message != null)
                {
                    SharePoint.Util.ProgressManager.Instance.WriteActivityLog(message);
                }
                throw;
            }
            return result;
        }
        /// <summary>
        /// Loads the fuller expression_List set. The result is the listWithMetaData that
        /// LoadListFields, LoadListContentTypes and LoadListViews check for already-loaded
        /// collections. Failures are logged and rethrown.
        /// </summary>
        public Microsoft.SharePoint.Client.List LoadListMetaData(string webUrl, Guid listId)
        {
            Microsoft.SharePoint.Client.List result = null;
            try
            {
                SharePointContextPool.GetInstance(_rootUrl).ExecuteQuery(webUrl, (context) =>
                {
                    var list = context.Web.Lists.GetById(listId);
                    context.Load<SPList>(list, LoadQueryExpression.expression_List);
                    context.ExecuteQuery();
                    result = list;
                }, "Load web [{0}] list [{1}]", webUrl, listId);
            }
            catch (Exception ex)
            {
                SharePoint.Util.MessageInfo message = SharePoint.Util.ExceptionHandlerFactory.Instance.GetActivityLogInfo(ex, webUrl, SharePoint.Util.ResouceType.ListNode, $"", listId);
                if (message != null)
                {
                    SharePoint.Util.ProgressManager.Instance.WriteActivityLog(message);
                }
                throw;
            }
            return result;
        }

        /// <summary>
        /// If the list's Fields collection was not loaded, only the list Id is used: the list is
        /// looked up again by id on the pooled context for webUrl, and its fields are queried with
        /// FieldProperties.
        /// </summary>
        public IEnumerable<Microsoft.SharePoint.Client.Field> LoadListFields(string webUrl, Microsoft.SharePoint.Client.List listWithMetaData)
        {
            if (ClientObjectCollectionUtils.IsCollectionValid(listWithMetaData.Fields))
                return listWithMetaData.Fields;
            else
            {
                IEnumerable<Microsoft.SharePoint.Client.Field> result = null;
                // Only the id is captured by the lambda, so the query never touches the passed
                // list object.
                Guid listId = listWithMetaData.Id;
                SharePointContextPool.GetInstance(_rootUrl).ExecuteQuery(webUrl, (context) =>
                {
                    var list = context.Web.Lists.GetById(listId);
                    var fields = context.LoadQuery(list.Fields.Include(LoadQueryExpression.FieldProperties));
                    context.ExecuteQuery();
                    result = fields;
                }, "Load web [{0}] list [{1}] Fields", webUrl, listWithMetaData.Id);
                return result;
            }
        }
        /// <summary>
        /// Same reuse-or-query pattern for the list's content types, keyed by the list Id.
        /// </summary>
        public IEnumerable<Microsoft.SharePoint.Client.ContentType> LoadListContentTypes(string webUrl, Microsoft.SharePoint.Client.List listWithMetaData)
        {
            if (ClientObjectCollectionUtils.IsCollectionValid(listWithMetaData.ContentTypes))
                return listWithMetaData.ContentTypes;
            else
            {
                IEnumerable<Microsoft.SharePoint.Client.ContentType> result = null;
                Guid listId = listWithMetaData.Id;
                SharePointContextPool.GetInstance(_rootUrl).ExecuteQuery(webUrl, (context) =>
                {
                    var list = context.Web.Lists.GetById(listId);
                    var contentTypes = context.LoadQuery(list.ContentTypes.Include(LoadQueryExpression.ContentTypeProperties));
                    context.ExecuteQuery();
                    result = contentTypes;
                }, "Load web [{0}] list [{1}] ContentTypes", webUrl, listWithMetaData.Id);
                return result;
            }
        }
        /// <summary>
        /// Same pattern for the list's views, loaded with ViewProperties.
        /// </summary>
        public IEnumerable<Microsoft.SharePoint.Client.View> LoadListViews(string webUrl, Microsoft.SharePoint.Client.List listWithMetaData)
        {
            if (ClientObjectCollectionUtils.IsCollectionValid(listWithMetaData.Views))
                return listWithMetaData.Views;
            else
            {
                IEnumerable<Microsoft.SharePoint.Client.View> result = null;
                Guid listId = listWithMetaData.Id;
                SharePointContextPool.GetInstance(_rootUrl).ExecuteQuery(webUrl, (context) =>
                {
                    var list = context.Web.Lists.GetById(listId);
                    var views = context.LoadQuery(list.Views.Include(LoadQueryExpression.ViewProperties));
                    context.ExecuteQuery();
                    result = views;
                }, "Load web [{0}] list [{1}] View", webUrl, listWithMetaData.Id);
                return result;
            }
        }
        /// <summary>
        /// Always returns an empty list without a query; neither argument is read.
        /// </summary>
        public IEnumerable<Microsoft.SharePoint.Client.RoleAssignment> LoadListRoleAssiginments(string webUrl, Microsoft.SharePoint.Client.List listWithMetaData)
        {
            return new List<Microsoft.SharePoint.Client.RoleAssignment>(0);
        }
        #endregion

        #region listitem
        /// <summary>
        /// Chooses between paging through the whole list and loading each changed item separately.
        /// The paged path is taken when containsMoveIn is true, or when the number of changed ids
        /// minus the number of full pages exceeds the configured threshold. If anything on the
        /// paged path throws, the method falls back to per-item loads. Items on the per-item path
        /// that fail are recorded in failedListItemsCurrent.
        /// </summary>
        public IEnumerable<ListItemPackage> LoadListItems(string webUrl, ArcList list, IEnumerable<int> addedListItems, IEnumerable<int> updateListItems, Dictionary<int, ChangeWithReason> changesDic, List<ArcListItemIncomplete> failedListItemsCurrent, bool listEnableAttachment, Dictionary<string, Field> fieldDic, bool containsMoveIn)
        {
            // Integer division gives the number of full pages. For example, ItemCount 5000 with
            // 1000 rows per page gives 5, and ItemCount 999 gives 0. A configured page size of 0
            // throws DivideByZeroException before any try.
            int rowLoadTime = list.ItemCount / Pellara.Office365.Exchange.Util.Setting.CloudConfig.Instance.SharePointLoadListItemCountInCAML;
            int totalLoadItemCount = addedListItems.Count() + updateListItems.Count();
            Dictionary<int, ListItemPackage> loadedItemFiles = new Dictionary<int, ListItemPackage>(totalLoadItemCount);
            Log.LogFactory.LogInstance.WriteInfo($"Contains MoveIn:{containsMoveIn.ToString()}, totalLoadItemCount:{totalLoadItemCount}, totalRequestItemCount:{rowLoadTime}, configItemsCountThreshold:{Exchange.Util.Setting.CloudConfig.Instance.SharePointLoadItemThreshold}.");
            // Example: 30 changed ids, 5 pages and a threshold of 20 give 30 - 5 = 25 > 20, so the
            // list is paged. With 10 changed ids, 10 - 5 = 5, so each item is loaded alone.
            if (containsMoveIn || totalLoadItemCount - rowLoadTime > Exchange.Util.Setting.CloudConfig.Instance.SharePointLoadItemThreshold)
            {
                try
                {
                    // The full scan returns every item in every folder, and only changed ids are
                    // copied into loadedItemFiles. Any exception in this block is swallowed and
                    // control continues to the per-item loops below.
                    IEnumerable<ListItemPackage> loadedItems = LoadAllListItems(webUrl, list.Id, listEnableAttachment, fieldDic);
                    // addedHashset is also extended by ItemParentIsNewButItemIsNotInNewUpdateList,
                    // which lets a child resolve as added once its folder has.
                    HashSet<int> addedHashset = CollectionUtil.Hash_ConvertToHash(addedListItems);
                    HashSet<int> updateHashset = CollectionUtil.Hash_ConvertToHash(updateListItems);
                    foreach (ListItemPackage loadedItem in loadedItems)
                    {
                        // An id in both sets is stored once, under the added check. The dictionary
                        // is keyed by item id.
                        if (addedHashset.Contains(loadedItem.ListItem.Id))
                            loadedItemFiles.Add(loadedItem.ListItem.Id, loadedItem);
                        else if (updateHashset.Contains(loadedItem.ListItem.Id))
                            loadedItemFiles.Add(loadedItem.ListItem.Id, loadedItem);
                    }
                    //if an item is not added or updated,but its parent url is in added or updated list
                    //this is caused by itemA in parent folderA (the list only recorded the itemA) and 
                    //then itemA is moved to folderB (the list will recorded the folderA and folderB),then
                    //itemA is the changed business at this time.
                    //this typically happenends when an item is moved to a new parent folder or dosen't have
                    //the changes.
                    //The folder is not changes,but may create Attachment folder when first attachment is added.
                    //writting in this way is to avoid loop.
                    Dictionary<string, ListItemPackage> folderUrl2FolderItem = new Dictionary<string, ListItemPackage>();
                    // Maps each folder item's server-relative URL to its package, so an item's
                    // DirUrl can be resolved to its parent folder's package.
                    foreach (ListItemPackage item in loadedItems)
                    {
                        if (item.listItemFolder != null)
                        {
                            folderUrl2FolderItem.Add(item.listItemFolder.ServerRelativeUrl, item);
                        }
                    }
                    // Every loaded item is classified. An unchanged item whose folder chain
                    // reaches an added folder is added as well, and items already present return
                    // at once.
                    foreach (ListItemPackage item in loadedItems)
                    {
                        this.ItemParentIsNewButItemIsNotInNewUpdateList(item, loadedItemFiles, addedHashset, folderUrl2FolderItem);
                    }
                    // Returns the dictionary's Values view. Callers should not rely on item order.
                    return loadedItemFiles.Values;
                }
                catch (Exception)
                {

                }
            }

            // Per-item path, also reached when the paged path threw. A null package means
            // LoadListItem reported the item as missing or inaccessible; such an id is neither
            // returned nor recorded as failed.
            foreach (int addedListItemId in addedListItems)
            {
                try
                {
                    ListItemPackage package = LoadListItem(webUrl, list.Id, addedListItemId, listEnableAttachment, fieldDic);
                    if (package != null) loadedItemFiles.Add(package.ListItem.Id, package);
                }
                catch (Exception)
                {
                    // Only a thrown exception marks the item failed. changesDic must contain the
                    // id, or the lookup throws inside this catch.
                    ArcListItemIncomplete failedListItem = new ArcListItemIncomplete { ListItemId = addedListItemId };
                    failedListItem.SetChangeHistory(changesDic[addedListItemId].Details);
                    failedListItemsCurrent.Add(failedListItem);
                }
            }
            // Updated ids follow the same rules as added ids, one pool query each.
            foreach (int updateListItemId in updateListItems)
            {
                try
                {
                    ListItemPackage package = LoadListItem(webUrl, list.Id, updateListItemId, listEnableAttachment, fieldDic);
                    if (package != null) loadedItemFiles.Add(package.ListItem.Id, package);
                }
                catch (Exception)
                {
                    ArcListItemIncomplete failedListItem = new ArcListItemIncomplete { ListItemId = updateListItemId };
                    failedListItem.SetChangeHistory(changesDic[updateListItemId].Details);
                    failedListItemsCurrent.Add(failedListItem);
                }
            }
            return loadedItemFiles.Values;
        }

        /// <summary>
        /// Result of classifying one item: Add or Update when it, or an ancestor, is in the result;
        /// Ignore when its folder chain reaches no loaded folder.
        /// </summary>
        enum updateType { Add, Update, Ignore };
        /// <summary>
        /// Recursive classification. An item already in addedUpdateList returns Add or Update
        /// according to addedList. Otherwise its parent folder is looked up by DirUrl and
        /// classified the same way. Example: folder 3 is added and item 7 is unchanged with DirUrl
        /// equal to folder 3's URL; the folder resolves to Add, so item 7 is added to both
        /// collections. Recursion stops at the first DirUrl with no entry in the map.
        /// </summary>
        private updateType ItemParentIsNewButItemIsNotInNewUpdateList(ListItemPackage item, Dictionary<int, ListItemPackage> addedUpdateList, HashSet<int> addedList, Dictionary<string, ListItemPackage> folderUrl2FolderItem)
        {
            if (addedUpdateList.ContainsKey(item.ListItem.Id))
            {
                if (addedList.Contains(item.ListItem.Id))
                {
                    return updateType.Add;
                }
                else
                {
                    return updateType.Update;
                }
            }
            else
            {
                string dirUrl = item.ListItem.DirUrl;
                ListItemPackage package;
                if (folderUrl2FolderItem.TryGetValue(dirUrl, out package))
                {
                    // Only an Add from the parent puts the item into the result. An Update parent
                    // returns Update but leaves the item out of addedUpdateList.
                    updateType type = ItemParentIsNewButItemIsNotInNewUpdateList(package, addedUpdateList, addedList, folderUrl2FolderItem);
                    if (type == updateType.Add)
                    {
                        // Writing the item into both collections means later calls for its
                        // children hit the first branch instead of walking up again.
                        addedList.Add(item.ListItem.Id);
                        addedUpdateList.Add(item.ListItem.Id, item);
                    }
                    return type;
                }
                else
                {
                    return updateType.Ignore;
                }
            }
        }

        #endregion

        #region loadAndDeal_Web_Node_JsonMetadata

        /// <summary>
        /// Load change token.
        /// </summary>
        /// <param name="webUrl"></param>
        /// <returns></returns>
        public Web LoadWebChangeToken(string webUrl)
        {
            // Loads expression_Web on context.Web of the pooled query for webUrl, the same
            // property set LoadWeb uses. Failures are logged as Web activity and rethrown.
            Web result = null;
            try
            {
                SharePointContextPool.GetInstance(_rootUrl).ExecuteQuery(webUrl, (context) =>
                {
                    var web = context.Web;
                    context.Load(web, LoadQueryExpression.expression_Web);
                    context.ExecuteQuery();
                    result = web;
                }, "Load web [{0}] change token.", webUrl);
            }
            catch (Exception ex)
            {
                SharePoint.Util.MessageInfo message = SharePoint.Util.ExceptionHandlerFactory.Instance.GetActivityLogInfo(ex, webUrl, SharePoint.Util.ResouceType.Web, $"", null);
                if (message != null)
                {
                    SharePoint.Util.ProgressManager.Instance.WriteActivityLog(message);
                }
                throw;
            }
            return result;
        }

        /// <summary>
        /// Load change token.
        /// </summary>
        /// <param name="webUrl"></param>
        /// <returns></returns>
        public Microsoft.SharePoint.Client.List LoadListChangeToken(string webUrl, Guid listId)
        {
            // Uses the same expression_listWithoutMetadata set as LoadListWithoutMetaData for one
            // list of the web at webUrl. Failures are logged with the list id and rethrown.
            Microsoft.SharePoint.Client.List result = null;
            try
            {
                SharePointContextPool.GetInstance(_rootUrl).ExecuteQuery(webUrl, (context) =>
                {
                    var list = context.Web.Lists.GetById(listId);
                    context.Load<SPList>(list, LoadQueryExpression.expression_listWithoutMetadata);
                    context.ExecuteQuery();
                    result = list;
                }, "Load web [{0}] List [{1}]'s change token.", webUrl, listId);
            }
            catch (Exception ex)
            {
                SharePoint.Util.MessageInfo message = SharePoint.Util.ExceptionHandlerFactory.Instance.GetActivityLogInfo(ex, webUrl, SharePoint.Util.ResouceType.ListNode, $"", listId);
                if (message != null)
                {
                    SharePoint.Util.ProgressManager.Instance.WriteActivityLog(message);
                }
                throw;
            }
            return result;
        }

        /// <summary>
        /// Load count.
        /// </summary>
        /// <param name="webUrl"></param>
        /// <param name="listId"></param>
        /// <returns></returns>
        public Microsoft.SharePoint.Client.List LoadList(string webUrl, Guid listId)
        {
            // Loads SubListsProperties_ForTree for one list. Failures are logged as ListNode
            // activity with the list id and rethrown.
            Microsoft.SharePoint.Client.List result = null;
            try
            {
                SharePointContextPool.GetInstance(_rootUrl).ExecuteQuery(webUrl, (context) =>
                {
                    var list = context.Web.Lists.GetById(listId);
                    context.Load<SPList>(list, LoadQueryExpression.SubListsProperties_ForTree);
                    context.ExecuteQuery();
                    result = list;

                }, "Load web [{0}] List [{1}]'s count.", webUrl, listId);
            }
            catch (Exception ex)
            {
                SharePoint.Util.MessageInfo message = SharePoint.Util.ExceptionHandlerFactory.Instance.GetActivityLogInfo(ex, webUrl, SharePoint.Util.ResouceType.ListNode, $"", listId);
                if (message != null)
                {
                    SharePoint.Util.ProgressManager.Instance.WriteActivityLog(message);
                }
                throw;
            }
            return result;
        }
        #endregion


        #region LoadAndDeal_Web_Node_JSONMetadata
        /// <summary>
        /// Runs on a context the caller supplies. When isLoadDefaultProperty is true, a plain Load
        /// for the default properties is queued before the requested retrievals, and both go out in
        /// one ExecuteQuery. For two specific server error codes it logs a warning and returns
        /// null; every other error is rethrown.
        /// </summary>
        public ListItem LoadListItem(ClientContext context, string webUrl, Guid listId, int itemId, bool isLoadDefaultProperty, params Expression<Func<ListItem, object>>[] retrievals)
        {
            try
            {
                SPList list = context.Web.Lists.GetById(listId);
                ListItem item = list.GetItemById(itemId);
                if (isLoadDefaultProperty) context.Load(item);
                context.Load(item, retrievals);
                context.ExecuteQuery();
                return item;
            }
            catch (Exception ex)
            {
                // Only ServerException is inspected. Network or client-side exceptions go straight
                // to the final rethrow.
                if (ex is ServerException)
                {
                    ServerException serverException = ex as ServerException;
                    // This code is logged as the item not being found, and null is returned.
                    if (serverException.ServerErrorCode == -2147024809)
                    {
                        Log.LogFactory.LogInstance.WriteWarning($"Can't find web [{webUrl}] list [{listId}]'s item [{itemId}], errMessage :{ex.Message}.");
                        return null;
                    }
                    else if (serverException.ServerErrorCode == -2147024891)
                    {
                        Log.LogFactory.LogInstance.WriteWarning($"load web [{webUrl}] list [{listId}]'s item [{itemId}] failed with unauthorized access, errMessage :{ex.Message}.");
                        return null;
                    }
                    else
                    {
                        throw;
                    }
                }
                else
                {
                    throw;
                }
            }
        }
        /// <summary>
        /// Wraps the public overload in a pool query for webUrl, requesting default properties plus
        /// item properties with or without attachments according to listEnableAttachment. Returns
        /// null when the item came back null; any other failure propagates to LoadListItems.
        /// </summary>
        private ListItemPackage LoadListItem(string webUrl, Guid listId, int id, bool listEnableAttachment, Dictionary<string, Field> fieldDic)
        {
            ListItemPackage result = null;
            SharePointContextPool.GetInstance(_rootUrl).ExecuteQuery(webUrl, (context) =>
            {
                var item = LoadListItem(context, webUrl, listId, id, true, LoadQueryExpression.GetListItemProperties(listEnableAttachment));
                if (item != null)
                {
                    result = DataConvertToDb.ConvertListItemToPackage(item, fieldDic);
                }
            }, "Load web [{0}] List [{1}]'s item [{2}].", webUrl, listId, id);
            return result;
        }
        /// <summary>
        /// Unlike the overload that takes a list object, this one always queries the server.
        /// </summary>
        public IEnumerable<Field> LoadListFields(string webUrl, Guid listId)
        {
            IEnumerable<Field> result = null;
            SharePointContextPool.GetInstance(_rootUrl).ExecuteQuery(webUrl, (context) =>
            {
                var list = context.Web.Lists.GetById(listId);
                var fields = context.LoadQuery(list.Fields.Include(LoadQueryExpression.FieldProperties));
                context.ExecuteQuery();
                result = fields;
            }, "Load web [{0}] list [{1}] fields", webUrl, listId);
            return result;
        }
        /// <summary>
        /// Load all items from list.
        /// </summary>
        /// <param name="webUrl"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public IEnumerable<ListItemPackage> LoadAllListItems(string webUrl, Guid id, bool enableAttachments, Dictionary<string, Field> fieldDic)
        {
            // Pages through the list with a RecursiveAll CAML view, so items in subfolders are
            // included. Each page runs as a nested ExecuteQuery on one pooled context, and the
            // ListItemCollectionPosition from each page starts the next. The loop ends when the
            // server returns a null position.
            HashSet<int> dealtItems = new HashSet<int>();  //记录处理过的Id,防止重复处理
            List<ListItemPackage> result = new List<ListItemPackage>();
            SharePointContextPool.GetInstance(_rootUrl).ExecuteQuery(webUrl, (context) =>
            {
                var list = context.Web.Lists.GetById(id);
                Microsoft.SharePoint.Client.ListItemCollectionPosition position = null;
                int index = 0;
                // startIndex and endIndex only fill the per-page log message. With 1000 rows per
                // page the pages are logged as 1-1001, 1001-2001, and so on.
                int startIndex = 1;
                int endIndex = startIndex;
                while (true)
                {
                    // The flag is needed because return inside the lambda leaves only the lambda,
                    // not the while loop.
                    bool isBreak = false;
                    startIndex = endIndex;
                    endIndex = startIndex + Exchange.Util.Setting.CloudConfig.Instance.SharePointLoadListItemCountInCAML;
                    SharePointContextPool.ExecuteQuery(context, (c) =>
                    {
                        CamlQuery q = new CamlQuery();
                        q.ViewXml = $@"<View Scope='RecursiveAll'>
                            <RowLimit>{Exchange.Util.Setting.CloudConfig.Instance.SharePointLoadListItemCountInCAML}</RowLimit>
                      </View>";
                        q.ListItemCollectionPosition = position;
                        var items = list.GetItems(q);

                        // The collection itself is loaded so its ListItemCollectionPosition is
                        // available after the query. The LoadQuery result is what gets iterated
                        // and converted.
                        context.Load(items);

                        var it = context.LoadQuery(items.IncludeWithDefaultProperties(LoadQueryExpression.GetListItemProperties(enableAttachments)));
                        context.ExecuteQuery();
                        // Only ids not seen on an earlier page of this call are converted, so an
                        // item the server repeats across pages yields one package.
                        List<ListItem> itemWithoutRepeat = new List<ListItem>(it.Count());
                        foreach (var item in it)
                        {
                            if (!dealtItems.Contains(item.Id))
                            {
                                itemWithoutRepeat.Add(item);
                                dealtItems.Add(item.Id);
                            }
                        }
                        if (itemWithoutRepeat.Count > 0)
                        {
                            IEnumerable<ListItemPackage> packages = this.DataConvertToDb.ConvertListItemsToPackage(itemWithoutRepeat, fieldDic);
                            result.AddRange(packages);
                        }
                        // The position from this page is the start token for the next query; null
                        // marks the last page.
                        position = items.ListItemCollectionPosition;
                        if (position == null)
                        {
                            isBreak = true;
                            return;
                        }
                        else
                        {
                            index = index + Exchange.Util.Setting.CloudConfig.Instance.SharePointLoadListItemCountInCAML;
                            // An optional pause between pages, skipped after the last page because
                            // of the return above.
                            if (Exchange.Util.Setting.CloudConfig.Instance.SharePointListAllItemSleepTimeInMS != 0)
                            {
                                System.Threading.Thread.Sleep(Exchange.Util.Setting.CloudConfig.Instance.SharePointListAllItemSleepTimeInMS);
                            }
                        }
                    }, "Load web [{0}] List [{1}]'s [{2}-{3}] items", webUrl, id, startIndex, endIndex);
                    if (isBreak) break;
                }
            }, "Load web [{0}] List [{1}]'s all Listitems", webUrl, id);
            return result;
        }
        /// <summary>
        /// Load one page of items from list.
        /// </summary>
        /// <param name="webUrl"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public IEnumerable<ListItemPackage> LoadListItemsByIndex(ref ListItemCollectionPosition lposition, string webUrl, Guid id, bool enableAttachments, Dictionary<string, Field> fieldDic, int startIndex, int endIndex)
        {
            // Fetches exactly one page that starts at lposition (null means the first page),
            // returns that page's packages, and writes the next position back through lposition.
            // The position is null after the last page. startIndex and endIndex only fill the log
            // message, and the duplicate set covers this page only.
            HashSet<int> dealtItems = new HashSet<int>();  //记录处理过的Id,防止重复处理
            List<ListItemPackage> result = new List<ListItemPackage>();
            Microsoft.SharePoint.Client.ListItemCollectionPosition position = lposition;
            SharePointContextPool.GetInstance(_rootUrl).ExecuteQuery(webUrl, (context) =>
            {
                var list = context.Web.Lists.GetById(id);
                SharePointContextPool.ExecuteQuery(context, (c) =>
                {
                    CamlQuery q = new CamlQuery();
                    // Same RecursiveAll view and configured row limit as LoadAllListItems, so
                    // consecutive calls that pass lposition back in walk the same pages.
                    q.ViewXml = $@"<View Scope='RecursiveAll'>
                            <RowLimit>{Exchange.Util.Setting.CloudConfig.Instance.SharePointLoadListItemCountInCAML}</RowLimit>
                      </View>";
                    q.ListItemCollectionPosition = position;
                    var items = list.GetItems(q);

                    context.Load(items);

                    var it = context.LoadQuery(items.IncludeWithDefaultProperties(LoadQueryExpression.GetListItemProperties(enableAttachments)));
                    context.ExecuteQuery();
                    List<ListItem> itemWithoutRepeat = new List<ListItem>(it.Count());
                    foreach (var item in it)
                    {
                        if (!dealtItems.Contains(item.Id))
                        {
                            itemWithoutRepeat.Add(item);
                            dealtItems.Add(item.Id);
                        }
                    }
                    if (itemWithoutRepeat.Count > 0)
                    {
                        IEnumerable<ListItemPackage> packages = this.DataConvertToDb.ConvertListItemsToPackage(itemWithoutRepeat, fieldDic);
                        result.AddRange(packages);
                    }
                    position = items.ListItemCollectionPosition;
                    // Unlike LoadAllListItems, the configured pause also runs after the last page.
                    if (Exchange.Util.Setting.CloudConfig.Instance.SharePointListAllItemSleepTimeInMS != 0)
                    {
                        System.Threading.Thread.Sleep(Exchange.Util.Setting.CloudConfig.Instance.SharePointListAllItemSleepTimeInMS);
                    }
                }, "Load web [{0}] List [{1}]'s [{2}-{3}] items", webUrl, id, startIndex, endIndex);
            }, "Load web [{0}] List [{1}]'s all Listitems", webUrl, id);
            if (lposition == null) lposition = new ListItemCollectionPosition();
            // lposition ends as the server's position for the next page, so a caller can loop
            // until it comes back null.
            lposition = position;
            return result;
        }

        #endregion
    }
}
