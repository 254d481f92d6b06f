/*
 * Copies properties of loaded SharePoint client objects (webs, lists, fields, content types,
 * views, folders, files, groups, users, role definitions and list items) into the Arc database
 * model records, building one new record per source object. Collection methods loop over the
 * single-object converters and keep input order. Link rows such as web fields or web content types
 * take their PID from Arc records the caller passes in a dictionary. Most converters read
 * CloudConfig.Instance.SharePointLocalServer on each call and, when it is true, skip certain
 * client properties and store false, zero, empty or Guid.Empty instead. List items are packaged
 * with their attachments, file, versions, folder and JSON field data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pellara.Office365.SharePoint.Network.Model;
using Pellara.Office365.SharePoint.Network.Utils.File;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;
using Pellara.Office365.SharePoint.DbModel;
namespace Pellara.Office365.SharePoint.Protect
{
    #region using pellara namespace
    using IArcFolderCollection = System.Collections.Generic.IEnumerable<Pellara.Office365.SharePoint.DbModel.ArcFolder>;
    using IArcFieldCollection = System.Collections.Generic.IEnumerable<Pellara.Office365.SharePoint.DbModel.ArcField>;
    using IArcWebContentTypeCollection = System.Collections.Generic.IEnumerable<Pellara.Office365.SharePoint.DbModel.ArcWebContentTypeCollection>;
    using IArcContentTypeCollection = System.Collections.Generic.IEnumerable<Pellara.Office365.SharePoint.DbModel.ArcContentType>;
    using IArcWebWebAvailableContentTypeCollection = System.Collections.Generic.IEnumerable<Pellara.Office365.SharePoint.DbModel.ArcWebAvailableContentTypeCollection>;
    using IArcWebFieldsCollection = System.Collections.Generic.IEnumerable<Pellara.Office365.SharePoint.DbModel.ArcWebFieldsCollection>;
    using IArcWebAvailableFieldCollection = System.Collections.Generic.IEnumerable<Pellara.Office365.SharePoint.DbModel.ArcWebAvailableFieldCollection>;
    using IArcWebRoleDefinitionCollection = System.Collections.Generic.IEnumerable<Pellara.Office365.SharePoint.DbModel.ArcWebRoleDefinition>;
    using IArcGroupCollection = System.Collections.Generic.IEnumerable<Pellara.Office365.SharePoint.DbModel.ArcGroup>;
    using IArcWebCollection = System.Collections.Generic.IEnumerable<Pellara.Office365.SharePoint.DbModel.ArcWeb>;
    using IArcListCollection = System.Collections.Generic.IEnumerable<Pellara.Office365.SharePoint.DbModel.ArcList>;
    using IArcUserCollection = System.Collections.Generic.IEnumerable<Pellara.Office365.SharePoint.DbModel.ArcUser>;
    using IArcListContentTypeCollection = System.Collections.Generic.IEnumerable<Pellara.Office365.SharePoint.DbModel.ArcListContentTypeCollection>;
    using IArcContentTypeFieldLinkCollection = System.Collections.Generic.IEnumerable<Pellara.Office365.SharePoint.DbModel.ArcContentTypeFieldLinkCollection>;
    using IArcViewCollection = System.Collections.Generic.IEnumerable<Pellara.Office365.SharePoint.DbModel.ArcView>;
    using ClientFolder = Microsoft.SharePoint.Client.Folder;
    using ClientField = Microsoft.SharePoint.Client.Field;
    using ClientFile = Microsoft.SharePoint.Client.File;
    using ClientWeb = Microsoft.SharePoint.Client.Web;
    using ClientContentType = Microsoft.SharePoint.Client.ContentType;
    using ClientRoleDefinition = Microsoft.SharePoint.Client.RoleDefinition;
    using ClientRoleDefinitionCollection = Microsoft.SharePoint.Client.RoleDefinitionCollection;
    using ClientGroup = Microsoft.SharePoint.Client.Group;
    using ClientUser = Microsoft.SharePoint.Client.User;
    using ClientList = Microsoft.SharePoint.Client.List;
    using ClientFieldLinkCollection = Microsoft.SharePoint.Client.FieldLinkCollection;
    using ClientFieldLink = Microsoft.SharePoint.Client.FieldLink;
    using ClientView = Microsoft.SharePoint.Client.View;
    using Pellara.Office365.Exchange.Util.Setting;
    using Pellara.Office365.SharePoint.Network.Utils;
    using Pellara.Office365.SharePoint.Db.DbModel.Site;using Pellara.Office365.Log;
    using SiteProperties = Microsoft.Online.SharePoint.TenantAdministration.SiteProperties;
    #endregion
    /// <summary>
    /// Implements IDataConvertToDb without any fields of its own, so each method builds its records
    /// only from its arguments and the CloudConfig flag read during the call.
    /// </summary>
    public class DataConvertToDb : IDataConvertToDb
    {
        #region Convert ClientObject To DbModel
        /// <summary>
        /// Builds the change-token row for a web by pairing the client web's current change token
        /// string with the Id and PID of the IArcWeb that was passed in.
        /// </summary>
        public ArcWebChangeToken ConvertToWebChangeToken(Pellara.Office365.SharePoint.Model.IArcWeb web)
        {
            // web must be a ClientObjectBase<ClientWeb>. For any other IArcWeb the as-cast yields
            // null and the next line throws NullReferenceException, and CurrentChangeToken must
            // already be loaded on the client web.
            var webClientObject = web as Pellara.Office365.SharePoint.Network.Model.ClientObjectBase<ClientWeb>;
            var clientWeb = webClientObject.ClientObject;

            var webChangeToken = new ArcWebChangeToken()
            {
                StringValue = clientWeb.CurrentChangeToken.StringValue,
                WebId = web.Id,
                WebPId = web.PID
            };
            return webChangeToken;
        }

        /// <summary>
        /// Converts each client field through ConvertToArcField in input order. fields.Count() only
        /// sizes the list, and it enumerates the sequence an extra time when the input is not a
        /// collection.
        /// </summary>
        internal IEnumerable<ArcField> ConvertToArcFields(IEnumerable<ClientField> fields)
        {
            var result = new List<ArcField>(fields.Count());
            foreach (var field in fields)
            {
                result.Add(ConvertToArcField(field));
            }
            return result;
        }

        /// <summary>
        /// Builds the ordered web-to-field link rows. Every field id must be a key in dicFields,
        /// otherwise the indexer throws KeyNotFoundException, and the matching ArcField supplies
        /// FieldPId.
        /// </summary>
        internal IEnumerable<ArcWebFieldsCollection> ConvertToArcWebFields(ArcWeb web, IEnumerable<ClientField> fields, Dictionary<Guid, ArcField> dicFields)
        {
            var result = new List<ArcWebFieldsCollection>(fields.Count());

            // Duplicate ids are dropped after their first appearance, and i advances only for kept
            // fields, so OrderN runs without gaps. For example, ids A, B, A, C give the rows A=0,
            // B=1, C=2.
            var processedFieldIds = new HashSet<Guid>();
            var i = 0;
            foreach (var field in fields)
            {
                if (!processedFieldIds.Contains(field.Id))
                {
                    var arcField = dicFields[field.Id];
                    var clientItem = new ArcWebFieldsCollection
                    {
                        FieldId = field.Id,
                        FieldPId = arcField.PID,
                        OrderN = i++,
                        WebId = web.Id,
                        WebPId = web.PID
                    };
                    result.Add(clientItem);
                    processedFieldIds.Add(field.Id);
                }
            }
            processedFieldIds = null;
            return result;
        }

        /// <summary>
        /// Uses the same first-occurrence deduplication as ConvertToArcWebFields, but the rows
        /// carry no OrderN. For ids A, B, A the result is two rows, A then B, and an id missing
        /// from dicFields throws KeyNotFoundException.
        /// </summary>
        internal IEnumerable<ArcWebAvailableFieldCollection> ConvertToArcWebAvailableFields(ArcWeb web, IEnumerable<ClientField> fields, Dictionary<Guid, ArcField> dicFields)
        {
            var result = new List<ArcWebAvailableFieldCollection>(fields.Count());
            var processedFieldIds = new HashSet<Guid>();
            foreach (var field in fields)
            {
                if (!processedFieldIds.Contains(field.Id))
                {
                    var arcField = dicFields[field.Id];
                    var clientItem = new ArcWebAvailableFieldCollection
                    {
                        FieldId = field.Id,
                        FieldPId = arcField.PID,
                        WebId = web.Id,
                        WebPId = web.PID
                    };
                    result.Add(clientItem);
                    processedFieldIds.Add(field.Id);
                }
            }
            return result;
        }

        /// <summary>
        /// Converts each client content type through ConvertToArcContentType, keeping input order.
        /// </summary>
        internal IEnumerable<ArcContentType> ConvertToArcContentTypes(IEnumerable<ClientContentType> contentTypes)
        {
            var result = new List<ArcContentType>(contentTypes.Count());
            foreach (var contentType in contentTypes)
            {
                result.Add(ConvertToArcContentType(contentType));
            }
            return result;
        }

        #region Convert to site

        /// <summary>
        /// Copies the site collection's id and URL together with the string form of its current
        /// change token, which must have been loaded on the client Site.
        /// </summary>
        internal ArcSiteInfo ConvertToArcSite(Microsoft.SharePoint.Client.Site site)
        {
            var item = new ArcSiteInfo
            {
                ChangeToken = site.CurrentChangeToken.StringValue,
                Id = site.Id,
                Title = site.Url,
                Url = site.Url
            };
            return item;
        }

        /// <summary>
        /// Wraps a group object id and a display name in an ArcO365GroupInfo, storing both strings
        /// exactly as given, null included.
        /// </summary>
        internal ArcO365GroupInfo ConvertToArcGroupInfo(string Id, string GroupName)
        {
            var item = new ArcO365GroupInfo
            {
                ObjectId = Id,
                DisplayName = GroupName
            };
            return item;
        }

        /// <summary>
        /// Copies tenant-level site properties into ArcSiteProperties, including the storage and
        /// user-code quota levels, compatibility level, owner and template.
        /// </summary>
        internal ArcSiteProperties ConvertToArcSiteProperties(SiteProperties siteProps)
        {
            var item = new ArcSiteProperties()
            {
                Title = siteProps.Title,
                Url = siteProps.Url,
                CompatibilityLevel = siteProps.CompatibilityLevel,
                Owner = siteProps.Owner,
                StorageMaximumLevel = siteProps.StorageMaximumLevel,
                StorageWarningLevel = siteProps.StorageWarningLevel,
                UserCodeMaximumLevel = siteProps.UserCodeMaximumLevel,
                UserCodeWarningLevel = siteProps.UserCodeWarningLevel,
                Template=siteProps.Template
            };
            return item;
        }
        #endregion

        /// <summary>
        /// Converts each client web through ConvertToArcWeb, keeping input order.
        /// </summary>
        public IEnumerable<ArcWeb> ConvertToArcWebs(IEnumerable<ClientWeb> web)
        {
            var result = new List<ArcWeb>(web.Count());
            foreach (var item in web)
            {
                result.Add(ConvertToArcWeb(item));
            }
            return result;
        }

        /// <summary>
        /// Maps one client web into an ArcWeb. Properties read without a guard, such as
        /// CurrentUser, Navigation, SiteUserInfoList, RootFolder and CurrentChangeToken, must have
        /// been loaded in the client context, because CSOM throws when an unloaded property is
        /// read. The associated groups and ParentWeb are checked first and may stay unset.
        /// </summary>
        public ArcWeb ConvertToArcWeb(ClientWeb web)
        {
            // When this flag is true, the && guards below short-circuit and the ternaries take
            // their fallback branch. The web properties behind them are then not read, and false,
            // Guid.Empty, DateTime.MinValue or an empty string is stored instead.
            var isOndemand = CloudConfig.Instance.SharePointLocalServer;
            var dbItem = new ArcWeb
            {
                HasUniqueRoleAssignments = web.HasUniqueRoleAssignments,
                SupportedUILanguageIds = CollectionUtil.Enum_ToStr(web.SupportedUILanguageIds, ";"),
                AlternateCssUrl = web.AlternateCssUrl,
                DocumentLibraryCalloutOfficeWebAppPreviewersDisabled = web.DocumentLibraryCalloutOfficeWebAppPreviewersDisabled,
                EnableMinimalDownload = web.EnableMinimalDownload,
                Id = web.Id,
                IsMultilingual = web.IsMultilingual,
                Language = web.Language,
                LastItemModifiedDate = web.LastItemModifiedDate,
                LastItemUserModifiedDate = isOndemand ? DateTime.MinValue : web.LastItemModifiedDate,
                MasterUrl = web.MasterUrl,
                DisableFlows = (!isOndemand) && web.DisableFlows,//Not available on onDemand
                DisableAppViews = (!isOndemand) && web.DisableAppViews,//Not available on onDemand
                DesignPackageId = isOndemand ? Guid.Empty : web.DesignPackageId,
                DesignerDownloadUrlForCurrentUser = web.DesignerDownloadUrlForCurrentUser,
                CommentsOnSitePagesDisabled = (!isOndemand) && web.CommentsOnSitePagesDisabled,//Not available on onDemand
                Configuration = web.Configuration,
                ContainsConfidentialInfo = web.ContainsConfidentialInfo,
                Created = web.Created,
                CurrentUserId = web.CurrentUser.Id,
                CustomMasterUrl = web.CustomMasterUrl,
                Description = web.Description,
                MembersCanShare = web.MembersCanShare,
                NavigationUseShared = web.Navigation.UseShared,
                NoCrawl = (!isOndemand) && web.NoCrawl, //Not available on onDemand
                NotificationsInOneDriveForBusinessEnabled = (!isOndemand) && web.NotificationsInOneDriveForBusinessEnabled,//Not available on onDemand
                SyndicationEnabled = web.SyndicationEnabled,
                TenantTagPolicyEnabled = (!isOndemand) && web.TenantTagPolicyEnabled,//Not available on onDemand
                ThemedCssFolderUrl = isOndemand ? string.Empty : web.ThemedCssFolderUrl,
                ThirdPartyMdmEnabled = web.ThirdPartyMdmEnabled,
                SiteUserInfoListId = web.SiteUserInfoList.Id,
                Title = web.Title,
                TreeViewEnabled = web.TreeViewEnabled,
                UIVersion = web.UIVersion,
                UIVersionConfigurationEnabled = web.UIVersionConfigurationEnabled,
                Url = web.Url,
                ChangeToken = web.CurrentChangeToken.StringValue,
                WebTemplate = web.WebTemplate,
                SiteLogoUrl = web.SiteLogoUrl,
                SiteLogoDescription = isOndemand ? string.Empty : web.SiteLogoDescription,
                NotificationsInSharePointEnabled = (!isOndemand) && web.NotificationsInSharePointEnabled,//Not available on onDemand
                OverwriteTranslationsOnChange = web.OverwriteTranslationsOnChange,
                DecodedResourcePath = isOndemand ? string.Empty : web.ResourcePath.DecodedUrl,
                PreviewFeaturesEnabled = (!isOndemand) && web.PreviewFeaturesEnabled,//Not available on onDemand
                QuickLaunchEnabled = web.QuickLaunchEnabled,
                RecycleBinEnabled = web.RecycleBinEnabled,
                RequestAccessEmail = web.RequestAccessEmail,
                RootFolderId = web.RootFolder.UniqueId,
                SaveSiteAsTemplateEnabled = web.SaveSiteAsTemplateEnabled,
                DecodedServerRelativePath = isOndemand ? string.Empty : web.ServerRelativePath.DecodedUrl,
                ServerRelativeUrl = web.ServerRelativeUrl,
                ShowUrlStructureForCurrentUser = web.ShowUrlStructureForCurrentUser,
                AppInstanceId = web.AppInstanceId,                
            
                AllowCreateDeclarativeWorkflowForCurrentUser = web.AllowCreateDeclarativeWorkflowForCurrentUser,
                AllowDesignerForCurrentUser = web.AllowDesignerForCurrentUser,
                AllowAutomaticASPXPageIndexing = ((!isOndemand) && web.AllowAutomaticASPXPageIndexing),//Not available on onDemand
                AllowRevertFromTemplateForCurrentUser = web.AllowRevertFromTemplateForCurrentUser,
                AllowRssFeeds = web.AllowRssFeeds,
                AllowSaveDeclarativeWorkflowAsTemplateForCurrentUser = web.AllowSaveDeclarativeWorkflowAsTemplateForCurrentUser,
                AllowSavePublishDeclarativeWorkflowForCurrentUser = web.AllowSavePublishDeclarativeWorkflowForCurrentUser,
                AllowMasterPageEditingForCurrentUser = web.AllowMasterPageEditingForCurrentUser,
                HorizontalQuickLaunch = ((!isOndemand) && web.HorizontalQuickLaunch),//Not available on onDemand
                
            };

            #region cant get AssociatedMemberGroup/AssociatedOwnerGroup etc because the ServerObjectIsNull is true
            // Each associated group Id is read only when IsPropertyValid passes, and even then
            // inside TrySetAction. A group that reports a null server object, or that throws on
            // access, leaves its Id field at the ArcWeb default.
            if (IsPropertyValid(web.AssociatedMemberGroup))
                TrySetAction(() =>
                {
                    dbItem.AssociatedMemberGroupId = web.AssociatedMemberGroup.Id;
                });
            if (IsPropertyValid(web.AssociatedOwnerGroup))
                TrySetAction(() =>
                 {
                     dbItem.AssociatedOwnerGroupId = web.AssociatedOwnerGroup.Id;
                 });
            if (IsPropertyValid(web.AssociatedVisitorGroup))
                TrySetAction(() =>
                 {
                     dbItem.AssociatedVisitorGroupId = web.AssociatedVisitorGroup.Id;
                 });
            // ParentWebId is set only when the IsClientObjectValid check passes, and otherwise
            // keeps the ArcWeb default.
            if (web.ParentWeb.IsClientObjectValid())
                dbItem.ParentWebId = web.ParentWeb.Id;
            #endregion
            return dbItem;
        }

        /// <summary>
        /// Runs the action and discards any exception it throws, so a failing property read leaves
        /// its target unchanged and the conversion carries on. Nothing is logged.
        /// </summary>
        private void TrySetAction(Action action)
        {
            try
            {
                action();
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Converts each role definition through ConvertToArcWebRoleDefinition and tags every row
        /// with the Id and PID of the given ArcWeb.
        /// </summary>
        internal IEnumerable<ArcWebRoleDefinition> ConvertToArcWebRoleDefinitions(ArcWeb clientObject, IEnumerable<ClientRoleDefinition> roleDefinitions)
        {
            var result = new List<ArcWebRoleDefinition>(roleDefinitions.Count());
            foreach (var roleDefinition in roleDefinitions)
            {
                result.Add(ConvertToArcWebRoleDefinition(clientObject, roleDefinition));
            }
            return result;
        }

        /// <summary>
        /// Converts each site group through ConvertToArcGroup, keeping input order.
        /// </summary>
        internal IEnumerable<ArcGroup> ConvertToArcGroups(IEnumerable<ClientGroup> siteGroups)
        {
            var result = new List<ArcGroup>(siteGroups.Count());
            foreach (var siteGroup in siteGroups)
            {
                result.Add(ConvertToArcGroup(siteGroup));
            }
            return result;
        }

        /// <summary>
        /// Returns false for null and true when ServerObjectIsNull has no value yet. Otherwise it
        /// returns the negation of ServerObjectIsNull, so the only non-null object rejected is one
        /// the server has confirmed as null.
        /// </summary>
        private bool IsPropertyValid(ClientObject obj)
        {
            if (obj == null)
                return false;
            else if (!obj.ServerObjectIsNull.HasValue)
                return true;
            else if (obj.ServerObjectIsNull.HasValue)
                return !obj.ServerObjectIsNull.Value;
            return false;
        }

        /// <summary>
        /// Converts each site user through ConvertToArcUser, keeping input order.
        /// </summary>
        internal IEnumerable<ArcUser> ConvertToArcUsers(IEnumerable<ClientUser> siteUsers)
        {
            var result = new List<ArcUser>(siteUsers.Count());
            foreach (var siteUser in siteUsers)
            {
                result.Add(ConvertToArcUser(siteUser));
            }
            return result;
        }

        /// <summary>
        /// Converts each folder through ConvertToArcFolder, keeping input order.
        /// </summary>
        internal IEnumerable<ArcFolder> ConvertToArcFolders(IEnumerable<ClientFolder> folders)
        {
            var result = new List<ArcFolder>(folders.Count());
            foreach (var folder in folders)
            {
                result.Add(ConvertToArcFolder(folder));
            }
            return result;
        }

        #region Convert List

        /// <summary>
        /// Maps one client list into an ArcList. RootFolder with its ContentTypeOrder, ParentWeb,
        /// DefaultView, CurrentChangeToken and the other unguarded properties must be loaded. The
        /// flag read here gates the same kind of properties as in ConvertToArcWeb.
        /// </summary>
        public ArcList ConvertToArcList(ClientList list)
        {
            var isOnDemand = CloudConfig.Instance.SharePointLocalServer;

            // ContentTypeOrder is stored as the content type id strings joined by ";", so ids X
            // and Y become "X;Y" and an empty order becomes an empty string. DefaultViewId falls
            // back to Guid.Empty when DefaultView fails IsClientObjectValid.
            var dbItem = new ArcList
            {
                ContentTypeOrder = string.Join(";", list.RootFolder.ContentTypeOrder.Select(m => m.StringValue)),
                HasUniqueRoleAssignments = list.HasUniqueRoleAssignments,
                DefaultViewUrl = list.DefaultViewUrl,
                IrmReject = list.IrmReject,
                IrmExpire = list.IrmExpire,
                IrmEnabled = list.IrmEnabled,
                ImageUrl = list.ImageUrl,
                DecodedImagePath = isOnDemand ? string.Empty : list.ImagePath.DecodedUrl,
                Id = list.Id,
                Hidden = list.Hidden,
                HasExternalDataSource = list.HasExternalDataSource,
                ForceCheckout = list.ForceCheckout,
                FileSavePostProcessingEnabled = list.FileSavePostProcessingEnabled,
                ExemptFromBlockDownloadOfNonViewableFiles = ((!isOnDemand) && list.ExemptFromBlockDownloadOfNonViewableFiles),//Not available on onDemand
                EntityTypeName = list.EntityTypeName,
                EnableVersioning = list.EnableVersioning,
                EnableModeration = list.EnableModeration,
                EnableMinorVersions = list.EnableMinorVersions,
                EnableFolderCreation = list.EnableFolderCreation,
                EnableAttachments = list.EnableAttachments,
                EnableAssignToEmail = ((!isOnDemand) && list.EnableAssignToEmail),//Not available on onDemand
                DraftVersionVisibility = (int)list.DraftVersionVisibility,
                DocumentTemplateUrl = list.DocumentTemplateUrl,
                Direction = list.Direction,
                IsApplicationList = list.IsApplicationList,
                IsCatalog = list.IsCatalog,
                IsPrivate = list.IsPrivate,
                IsSiteAssetsLibrary = list.IsSiteAssetsLibrary,
                ValidationMessage = list.ValidationMessage,
                ValidationFormula = list.ValidationFormula,
                Title = list.Title,
                TemplateFeatureId = list.TemplateFeatureId,
                ServerTemplateCanCreateFolders = list.ServerTemplateCanCreateFolders,
                SchemaXml = list.SchemaXml,
                RootFolderId = list.RootFolder.UniqueId,
                RootFolderServerRelativeUrl = list.RootFolder.ServerRelativeUrl,
                RootFolderName = list.RootFolder.Name,
                ReadSecurity = isOnDemand ? 0 : list.ReadSecurity, //Not available on onDemand
                ParserDisabled = list.ParserDisabled,
                PageRenderType = isOnDemand ? 0 : (int)list.PageRenderType,//Not available on onDemand
                OnQuickLaunch = list.OnQuickLaunch,
                NoCrawl = list.NoCrawl,
                MultipleDataList = list.MultipleDataList,
                MajorWithMinorVersionsLimit = list.MajorWithMinorVersionsLimit,
                MajorVersionLimit = list.MajorVersionLimit,
                ListItemEntityTypeFullName = list.ListItemEntityTypeFullName,
                ListExperienceOptions = isOnDemand ? 0 : (int)list.ListExperienceOptions,//Not available on onDemand
                LastItemUserModifiedDate = isOnDemand ? DateTime.MinValue : list.LastItemUserModifiedDate,//Not available on onDemand
                LastItemModifiedDate = list.LastItemModifiedDate,
                LastItemDeletedDate = list.LastItemDeletedDate,
                ItemCount = list.ItemCount,
                IsSystemList = ((!isOnDemand) && list.IsSystemList),//Not available on onDemand
                ParentWebId = list.ParentWeb.Id,
                Description = list.Description,
                WriteSecurity = isOnDemand ? 0 : list.WriteSecurity,//Not available on onDemand
                DecodedDefaultViewPath = isOnDemand ? string.Empty : list.DefaultViewPath.DecodedUrl,
                AllowContentTypes = list.AllowContentTypes,
                AllowDeletion = ((!isOnDemand) && list.AllowDeletion),//Not available on onDemand
                BaseTemplate = list.BaseTemplate,
                BrowserFileHandling = (int)list.BrowserFileHandling,
                ContentTypesEnabled = list.ContentTypesEnabled,
                CrawlNonDefaultViews = list.CrawlNonDefaultViews,
                BaseType = (int)list.BaseType,
                DefaultContentApprovalWorkflowId = list.DefaultContentApprovalWorkflowId,
                DefaultDisplayFormUrl = list.DefaultDisplayFormUrl,
                DefaultViewId = list.DefaultView.IsClientObjectValid() ? list.DefaultView.Id : Guid.Empty,
                DefaultEditFormUrl = list.DefaultEditFormUrl,
                DefaultItemOpenUseListSetting = ((!isOnDemand) && list.DefaultItemOpenUseListSetting),//Not available on onDemand
                DefaultNewFormUrl = list.DefaultNewFormUrl,
                Created = list.Created,
                CurrentChangeToken = list.CurrentChangeToken.StringValue
            };
            // DataSource is serialized with ConvertDataSourceToStr only when the list has one;
            // otherwise the ArcList keeps its default DataSource.
            if (list.DataSource != null)
            {
                dbItem.DataSource = list.DataSource.Properties.ConvertDataSourceToStr();
            }
            return dbItem;
        }
        /// <summary>
        /// Builds one available-content-type row per ArcContentType in sequence order, with OrderN
        /// counting from 0. Duplicates are not removed. Each ContentTypeId must be a key of
        /// dicAllContentTypes, whose entry supplies ContentTypePId, and a missing key throws
        /// KeyNotFoundException.
        /// </summary>
        internal IEnumerable<ArcWebAvailableContentTypeCollection> ConvertToArcAvailableContentType(ArcWeb clientObject, Dictionary<string, ArcContentType> dicAllContentTypes, IEnumerable<ArcContentType> availableContentTypesInDb)
        {
            int index = 0;
            var result = new List<ArcWebAvailableContentTypeCollection>(availableContentTypesInDb.Count());
            foreach (var item in availableContentTypesInDb)
            {
                var clientItem = new ArcWebAvailableContentTypeCollection
                {
                    ContentTypeId = item.ContentTypeId,
                    ContentTypePId = dicAllContentTypes[item.ContentTypeId].PID,
                    OrderN = index++,
                    WebId = clientObject.Id,
                    WebPId = clientObject.PID
                };
                result.Add(clientItem);
            }
            return result;
        }

        /// <summary>
        /// Performs the same mapping as ConvertToArcAvailableContentType but produces web content
        /// type rows. OrderN follows the sequence from 0, duplicates are kept, and ContentTypePId
        /// comes from dicAllContentTypes.
        /// </summary>
        internal IEnumerable<ArcWebContentTypeCollection> ConvertToArcWebContentTypes(ArcWeb clientObject, Dictionary<string, ArcContentType> dicAllContentTypes, IEnumerable<ArcContentType> contentTypesInDb)
        {
            int index = 0;
            var result = new List<ArcWebContentTypeCollection>(contentTypesInDb.Count());
            foreach (var item in contentTypesInDb)
            {
                var clientItem = new ArcWebContentTypeCollection
                {
                    ContentTypeId = item.ContentTypeId,
                    ContentTypePId = dicAllContentTypes[item.ContentTypeId].PID,
                    OrderN = index++,
                    WebId = clientObject.Id,
                    WebPId = clientObject.PID
                };
                result.Add(clientItem);
            }
            return result;
        }

        /// <summary>
        /// fieldLinks.Count is the CSOM collection count, so the collection must be loaded. Each
        /// link is converted with its position: the post-increment passes 0 to the first link, 1 to
        /// the second, and so on.
        /// </summary>
        internal IEnumerable<ArcContentTypeFieldLinkCollection> ConvertToArcContentTypeFieldLinks(ArcContentType contentTypeInDb, ClientFieldLinkCollection fieldLinks)
        {
            var result = new List<ArcContentTypeFieldLinkCollection>(fieldLinks.Count);
            int index = 0;
            foreach (var fieldLink in fieldLinks)
            {
                result.Add(ConvertToContentTypeFieldLink(contentTypeInDb, fieldLink, index++));
            }
            return result;
        }

        /// <summary>
        /// Builds a content-type field-link row keyed by the parent content type's ContentTypeId
        /// and PID. OrderN is the index the caller passes in.
        /// </summary>
        internal ArcContentTypeFieldLinkCollection ConvertToContentTypeFieldLink(ArcContentType contentTypeInDb, ClientFieldLink fieldLink, int index)
        {
            var isOnDemand = CloudConfig.Instance.SharePointLocalServer;

            var result = new ArcContentTypeFieldLinkCollection()
            {
                ContentTypeId = contentTypeInDb.ContentTypeId,
                ContentTypePId = contentTypeInDb.PID,
                Hidden = fieldLink.Hidden,
                Id = fieldLink.Id,
                Name = fieldLink.Name,
                OrderN = index,
                Required = fieldLink.Required
            };

            // DisplayName, ShowInDisplayForm and ReadOnly are read only when the flag is false,
            // the same gate ConvertToArcFieldLink uses; otherwise they keep the record defaults.
            if (!isOnDemand)
            {
                result.DisplayName = fieldLink.DisplayName;
                result.ShowInDisplayForm = fieldLink.ShowInDisplayForm;
                result.ReadOnly = fieldLink.ReadOnly;
            }
            return result;
        }

        /// <summary>
        /// Converts each client list through ConvertToArcList, keeping input order.
        /// </summary>
        internal IEnumerable<ArcList> ConvertToArcLists(IEnumerable<ClientList> listClientObjects)
        {
            var result = new List<ArcList>(listClientObjects.Count());
            foreach (var clientList in listClientObjects)
            {
                result.Add(ConvertToArcList(clientList));
            }
            return result;
        }

        /// <summary>
        /// Maps a field link without any parent content type data. ConvertToContentTypeFieldLink,
        /// by contrast, adds the content type keys and an order.
        /// </summary>
        public ArcFieldLink ConvertToArcFieldLink(ClientFieldLink fieldLink)
        {
            var isOnDemand = CloudConfig.Instance.SharePointLocalServer;
            var dbItem = new ArcFieldLink()
            {
                Hidden = fieldLink.Hidden,
                Id = fieldLink.Id,
                Name = fieldLink.Name,
                Required = fieldLink.Required,
            };

            //For onDemand mode, the below property can NOT be accessed otherwise an exception occur
            if (!isOnDemand) {
                dbItem.DisplayName = fieldLink.DisplayName;
                dbItem.ReadOnly = fieldLink.ReadOnly;
                dbItem.ShowInDisplayForm = fieldLink.ShowInDisplayForm;
            }

            return dbItem;
        }

        /// <summary>
        /// Converts each view through ConvertToArcView, keeping input order.
        /// </summary>
        internal IEnumerable<ArcView> ConvertToArcViews(IEnumerable<ClientView> views)
        {
            var result = new List<ArcView>(views.Count());
            foreach (var view in views)
            {
                result.Add(ConvertToArcView(view));
            }
            return result;
        }
        #region ConvertToArcField

        /// <summary>
        /// Maps one client field into an ArcField. With the flag true, none of the following are
        /// read: NoCrawl and PinnedToFiltersPane become false, ShowInFiltersPane becomes 0,
        /// ClientSideComponentId becomes Guid.Empty, and the formatter, default formula and
        /// component properties become empty strings.
        /// </summary>
        public ArcField ConvertToArcField(ClientField field)
        {
            var isOnDemand = CloudConfig.Instance.SharePointLocalServer;
            var dbItem = new ArcField()
            {
                Indexed = field.Indexed,
                InternalName = field.InternalName,
                JSLink = field.JSLink,
                NoCrawl = (!isOnDemand) && field.NoCrawl,//Not available on onDemand
                PinnedToFiltersPane = ((!isOnDemand) && field.PinnedToFiltersPane),//Not available on onDemand
                ReadOnlyField = field.ReadOnlyField,
                Required = field.Required,
                SchemaXml = field.SchemaXml,
                Id = field.Id,
                Scope = field.Scope,
                ShowInFiltersPane = isOnDemand ? 0 : (int)field.ShowInFiltersPane,//Not available on onDemand
                Sortable = field.Sortable,
                StaticName = field.StaticName,
                Title = field.Title,
                FieldTypeKind = (int)field.FieldTypeKind,
                TypeAsString = field.TypeAsString,
                TypeDisplayName = field.TypeDisplayName,
                TypeShortDescription = field.TypeShortDescription,
                Sealed = field.Sealed,
                Hidden = field.Hidden,
                Group = field.Group,
                FromBaseType = field.FromBaseType,
                AutoIndexed = field.AutoIndexed,
                CanBeDeleted = field.CanBeDeleted,
                ValidationFormula = field.ValidationFormula,
                ClientSideComponentProperties = isOnDemand ? string.Empty : field.ClientSideComponentProperties,
                CustomFormatter = isOnDemand ? string.Empty : field.CustomFormatter,//Not available on onDemand
                DefaultFormula = isOnDemand ? string.Empty : field.DefaultFormula,//Not available on onDemand
                ClientSideComponentId = isOnDemand ? Guid.Empty : field.ClientSideComponentId,
                Description = field.Description,
                Direction = field.Direction,
                EnforceUniqueValues = field.EnforceUniqueValues,
                EntityPropertyName = field.EntityPropertyName,
                Filterable = field.Filterable,
                DefaultValue = field.DefaultValue,//20171106-Move to the end.
                ValidationMessage = field.ValidationMessage,
            };

            // SchemaXmlWithResourceTokens is copied only when non-empty, so null or "" leaves the
            // ArcField default in place.
            if (!string.IsNullOrEmpty(field.SchemaXmlWithResourceTokens))
                dbItem.SchemaXmlWithResourceTokens = field.SchemaXmlWithResourceTokens;
            return dbItem;
        }

        /// <summary>
        /// Maps a folder into an ArcFolder. ParentFolderId is Guid.Empty when ParentFolder is null,
        /// and DecodedServerRelativePath is empty when the flag is true.
        /// </summary>
        public ArcFolder ConvertToArcFolder(ClientFolder folder)
        {
            var isOnDemand = CloudConfig.Instance.SharePointLocalServer;
            var dbItem = new ArcFolder()
            {
                TimeLastModified = folder.TimeLastModified,
                TimeCreated = folder.TimeCreated,
                ServerRelativeUrl = folder.ServerRelativeUrl,
                DecodedServerRelativePath = isOnDemand ? string.Empty : folder.ServerRelativePath.DecodedUrl,
                ProgID = folder.ProgID,
                ParentFolderId = folder.ParentFolder == null ? Guid.Empty : folder.ParentFolder.UniqueId,
                Name = folder.Name,
                ItemCount = folder.ItemCount,
                UniqueId = folder.UniqueId,
                Exists = folder.Exists,
                IsWOPIEnabled = folder.IsWOPIEnabled,
                WelcomePage = folder.WelcomePage
            };
            return dbItem;
        }
        /// <summary>
        /// Performs the same mapping as ConvertToArcFolder plus the owning ListItemId. Here,
        /// however, ParentFolder.UniqueId is read directly, so ParentFolder must be non-null and
        /// loaded.
        /// </summary>
        public ArcListItemFolder ConvertToArcListItemFolder(ClientFolder folder, int listItemId)
        {
            var isOnDemand = CloudConfig.Instance.SharePointLocalServer;
            var dbItem = new ArcListItemFolder()
            {
                ListItemId = listItemId,
                TimeLastModified = folder.TimeLastModified,
                TimeCreated = folder.TimeCreated,
                ServerRelativeUrl = folder.ServerRelativeUrl,
                DecodedServerRelativePath = isOnDemand ? string.Empty : folder.ServerRelativePath.DecodedUrl,
                ProgID = folder.ProgID,
                ParentFolderId = folder.ParentFolder.UniqueId,
                Name = folder.Name,
                ItemCount = folder.ItemCount,
                UniqueId = folder.UniqueId,
                Exists = folder.Exists,
                IsWOPIEnabled = folder.IsWOPIEnabled,
                WelcomePage = folder.WelcomePage
            };
            return dbItem;
        }
        /// <summary>
        /// Copies a site group's membership settings, current-user permissions and identity into an
        /// ArcGroup, storing PrincipalType as its integer value.
        /// </summary>
        public ArcGroup ConvertToArcGroup(ClientGroup group)
        {
            var item = new ArcGroup()
            {
                AllowMembersEditMembership = group.AllowMembersEditMembership,
                AllowRequestToJoinLeave = group.AllowRequestToJoinLeave,
                AutoAcceptRequestToJoinLeave = group.AutoAcceptRequestToJoinLeave,
                CanCurrentUserEditMembership = group.CanCurrentUserEditMembership,
                CanCurrentUserManageGroup = group.CanCurrentUserManageGroup,
                CanCurrentUserViewMembership = group.CanCurrentUserViewMembership,
                Description = group.Description,
                OnlyAllowMembersViewMembership = group.OnlyAllowMembersViewMembership,
                OwnerTitle = group.OwnerTitle,
                RequestToJoinLeaveEmailSetting = group.RequestToJoinLeaveEmailSetting,
                Id = group.Id,
                IsHiddenInUI = group.IsHiddenInUI,
                LoginName = group.LoginName,
                Title = group.Title,
                PrincipalType = (int)group.PrincipalType
            };
            return item;
        }

        /// <summary>
        /// Maps a file into an ArcFile tagged with the owning list item id. Enum properties such as
        /// Level, CustomizedPageStatus, CheckOutType and PageRenderType are stored as integers, and
        /// PageRenderType is 0 when the flag is true.
        /// </summary>
        internal ArcFile ConvertToArcFile(ClientFile file, int listItemId)
        {
            var isOnDemand = CloudConfig.Instance.SharePointLocalServer;
            var dbItem = new ArcFile()
            {
                ListItemId = listItemId,
                LinkingUrl = file.LinkingUrl,
                Level = (int)file.Level,
                Length = file.Length,
                IrmEnabled = file.IrmEnabled,
                Exists = file.Exists,
                ETag = file.ETag,
                CustomizedPageStatus = (int)file.CustomizedPageStatus,
                ContentTag = file.ContentTag,
                MajorVersion = file.MajorVersion,
                MinorVersion = file.MinorVersion,
                Name = file.Name,
                PageRenderType = isOnDemand ? 0 : (int)file.PageRenderType,//Not available on onDemand
                TimeCreated = file.TimeCreated,
                TimeLastModified = file.TimeLastModified,
                Title = file.Title,
                UIVersion = file.UIVersion,
                UIVersionLabel = file.UIVersionLabel,
                UniqueId = file.UniqueId,
                CheckOutType = (int)file.CheckOutType,
                CheckInComment = file.CheckInComment,
                ServerRelativeUrl = file.ServerRelativeUrl
            };
            // The decoded server-relative path and SiteId are read only when the flag is false;
            // otherwise they stay at the ArcFile defaults.
            if (!isOnDemand)
            {
                dbItem.DecodedServerRelativePath = file.ServerRelativePath.DecodedUrl;
                dbItem.SiteId = file.SiteId;
            }
            return dbItem;
        }
        /// <summary>
        /// Builds a version row from an ArcFile that has already been converted, so FileId is that
        /// record's UniqueId and no client File is needed.
        /// </summary>
        internal ArcFileVersion ConvertToArcFileVersion(ArcFile file, FileVersion fileVersion, int listItemId)
        {
            var dbItem = new ArcFileVersion()
            {
                ListItemId = listItemId,
                FileId = file.UniqueId,
                CheckInComment = fileVersion.CheckInComment,
                Created = fileVersion.Created,
                ID = fileVersion.ID,
                IsCurrentVersion = fileVersion.IsCurrentVersion,
                Length = fileVersion.Length,
                Url = fileVersion.Url,
                VersionLabel = fileVersion.VersionLabel
            };

            // DiskRelativePath is produced by FileUploadAndDownloadService.GetFileRelativePath
            // from the file's server-relative URL, the version label and the file name.
            dbItem.DiskRelativePath = FileUploadAndDownloadService.GetFileRelativePath(file.ServerRelativeUrl,
                fileVersion.VersionLabel, file.Name);
            // If reading CreatedBy.Id throws, a warning naming the file URL and version label is
            // logged, and the row is still returned with CreatedById at its default.
            try
            {
                dbItem.CreatedById = fileVersion.CreatedBy.Id;
            }
            catch (Exception ex)
            {
                LogFactory.LogInstance.WriteWarning(string.Format("cant set file [{0}] version [{1}]'s create by. {2}",
                    file.ServerRelativeUrl, fileVersion.VersionLabel, ex.Message));
            }
            return dbItem;
        }
        #endregion
        /// <summary>
        /// Maps a role definition into a row bound to the given web's Id and PID. The definition's
        /// Order becomes RoleOrder, and RoleTypeKind is stored as an integer.
        /// </summary>
        public ArcWebRoleDefinition ConvertToArcWebRoleDefinition(ArcWeb web, ClientRoleDefinition roleDefinition)
        {
            var item = new ArcWebRoleDefinition()
            {
                Description = roleDefinition.Description,
                Hidden = roleDefinition.Hidden,
                Id = roleDefinition.Id,
                WebId = web.Id,
                WebPId = web.PID,
                Name = roleDefinition.Name,
                RoleOrder = roleDefinition.Order,
                RoleTypeKind = (int)roleDefinition.RoleTypeKind
            };
            return item;
        }

        /// <summary>
        /// Copies a user's identity, email, site-admin flag and share-by-email guest flag into an
        /// ArcUser, storing PrincipalType as an integer.
        /// </summary>
        public ArcUser ConvertToArcUser(ClientUser user)
        {
            var dbItem = new ArcUser()
            {
                Email = user.Email,
                IsShareByEmailGuestUser = user.IsShareByEmailGuestUser,
                IsSiteAdmin = user.IsSiteAdmin,
                Id = user.Id,
                IsHiddenInUI = user.IsHiddenInUI,
                LoginName = user.LoginName,
                Title = user.Title,
                PrincipalType = (int)user.PrincipalType,
            };
            return dbItem;
        }

        /// <summary>
        /// Maps a content type into an ArcContentType. Parent and Id are dereferenced, so Parent
        /// must be loaded, and both ContentTypeId and ParentContentTypeId are stored as the id's
        /// StringValue.
        /// </summary>
        public ArcContentType ConvertToArcContentType(ClientContentType contentType)
        {
            var dbContentType = new ArcContentType()
            {
                ParentContentTypeId = contentType.Parent.Id.StringValue,
                Sealed = contentType.Sealed,
                Scope = contentType.Scope,
                SchemaXmlWithResourceTokens = contentType.SchemaXmlWithResourceTokens,
                SchemaXml = contentType.SchemaXml,
                ReadOnly = contentType.ReadOnly,
                NewFormUrl = contentType.NewFormUrl,
                NewFormTemplateName = contentType.NewFormTemplateName,
                Name = contentType.Name,
                MobileNewFormUrl = contentType.MobileNewFormUrl,
                MobileEditFormUrl = contentType.MobileEditFormUrl,
                MobileDisplayFormUrl = contentType.MobileDisplayFormUrl,
                JSLink = contentType.JSLink,
                StringId = contentType.StringId,
                ContentTypeId = contentType.Id.StringValue,
                Group = contentType.Group,
                EditFormUrl = contentType.EditFormUrl,
                EditFormTemplateName = contentType.EditFormTemplateName,
                DocumentTemplateUrl = contentType.DocumentTemplateUrl,
                DocumentTemplate = contentType.DocumentTemplate,
                DisplayFormUrl = contentType.DisplayFormUrl,
                DisplayFormTemplateName = contentType.DisplayFormTemplateName,
                Description = contentType.Description,
                Hidden = contentType.Hidden
            };

            return dbContentType;
        }

        /// <summary>
        /// Converts each list item twice, into an ArcListItem and an ArcListItemData, adding both
        /// at the same position. The returned list and listItemDatas therefore line up index by
        /// index.
        /// </summary>
        internal IEnumerable<ArcListItem> ConvertToArcListItems(IEnumerable<Microsoft.SharePoint.Client.ListItem> listClientObjects, Dictionary<string, ClientField> dicListField, out IEnumerable<ArcListItemData> listItemDatas)
        {
            var items = new List<ArcListItem>(listClientObjects.Count());
            var itemDatas = new List<ArcListItemData>(listClientObjects.Count());
            foreach (var item in listClientObjects)
            {
                items.Add(ConvertToArcListItem(item));
                itemDatas.Add(ConvertToListItemData(item, dicListField));
            }
            listItemDatas = itemDatas;
            return items;
        }

        /// <summary>
        /// Pairs the item's Id with its field values, which GetFieldValues serializes against the
        /// list's field dictionary.
        /// </summary>
        private ArcListItemData ConvertToListItemData(ListItem listItemData, Dictionary<string, ClientField> dicListField)
        {
            var fieldValues = GetFieldValues(listItemData.FieldValues, dicListField);
            var dbItem = new ArcListItemData
            {
                FieldValues = fieldValues,
                ListItemId = listItemData.Id
            };
            return dbItem;
        }


        /// <summary>
        /// Serializes an item's field values into one JSON array. Each key is looked up in
        /// parentListFields, the field's FieldTypeKind selects a parser from
        /// ValueParser.GetInstance, and results that are null or report IsNull are dropped. Keys
        /// without a field are logged as warnings and skipped: for keys Title, FileRef and X with
        /// only the first two known, X is logged and at most two entries are written. An empty
        /// input gives "[]".
        /// </summary>
        private string GetFieldValues(Dictionary<string, object> listValues, Dictionary<string, ClientField> parentListFields)
        {
            var lstValuesOfField = new List<ValuesOfField>(listValues.Count);
            foreach (var pair in listValues)
            {
                if (parentListFields.ContainsKey(pair.Key))
                {
                    var field = parentListFields[pair.Key];
                    var valueParser = ValueParser.GetInstance(field.FieldTypeKind);
                    var value = valueParser.SerializeValue(pair.Key, pair.Value, field);
                    if (value != null && !value.IsNull)
                        lstValuesOfField.Add(value);
                }
                else
                {
                   Pellara.Office365.Log.LogFactory.LogInstance.WriteWarning(string.Format("00628227 - Trying to access the key from the parent list fields, key:  {0} ", 
                        (pair.Key != null ? pair.Key : "null")));
                }
            }
            return Newtonsoft.Json.JsonConvert.SerializeObject(lstValuesOfField);
        }



        /// <summary>
        /// Convert the SharePoint ListItem client object to ARC ListItem
        /// </summary>
        /// <param name="listItem">SharePoint ListItem client object</param>
        /// <returns>ARC ListItem</returns>
        public ArcListItem ConvertToArcListItem(ListItem listItem)
        {
            // With the flag true, the comment settings, embed URI and embed URL are stored as
            // false, 0 or empty without being read, and ContentTypeId is left unset.
            var isOnDemand = CloudConfig.Instance.SharePointLocalServer;
            // FileId and FolderId fall back to Guid.Empty when File or Folder fails the
            // IsClientObjectValid check.
            var dbItem = new ArcListItem
            {
                CommentsDisabled = (!isOnDemand) && listItem.CommentsDisabled,//Not available on OnDemand
                CommentsDisabledScope = isOnDemand ? 0 : (int)listItem.CommentsDisabledScope,//Not available on OnDemand
                DisplayName = listItem.DisplayName,
                FileId = (listItem.File.IsClientObjectValid() ? listItem.File.UniqueId : Guid.Empty),
                FileSystemObjectType = (int)listItem.FileSystemObjectType,
                FolderId = (listItem.Folder.IsClientObjectValid() ? listItem.Folder.UniqueId : Guid.Empty),
                Id = listItem.Id,
                ServerRedirectedEmbedUri = isOnDemand ? string.Empty : listItem.ServerRedirectedEmbedUri,//Not available on OnDemand
                ServerRedirectedEmbedUrl = isOnDemand ? string.Empty : listItem.ServerRedirectedEmbedUrl,//Not available on OnDemand
                Client_Title = listItem.Client_Title,
                HasUniqueRoleAssignments = listItem.HasUniqueRoleAssignments
            };
            //following properties are not available on OnDemand
            if (!isOnDemand)
            {
                // ContentTypeId is set, through Id.ToString(), only when the flag is false and
                // ContentType passes IsClientObjectValid.
                if (listItem.ContentType.IsClientObjectValid())
                    dbItem.ContentTypeId = listItem.ContentType.Id.ToString();
            }



            // FieldValues must contain both FileRef and FileDirRef. A missing key throws
            // KeyNotFoundException, and a null value throws NullReferenceException when ToString
            // is called.
            dbItem.FileServerRelativeUrl = listItem.FieldValues["FileRef"].ToString();//more reliable, that's why no using listItem.File.ServerRelativeUrl
            dbItem.DirUrl= listItem.FieldValues["FileDirRef"].ToString();
            // FileName is the text after the last "/", so "/sites/a/Docs/report.docx" gives
            // "report.docx". With no "/", LastIndexOf returns -1, the start becomes 0 and the
            // whole URL is kept. A trailing "/" gives an empty name.
            dbItem.FileName = dbItem.FileServerRelativeUrl.Substring(dbItem.FileServerRelativeUrl.LastIndexOf("/") + 1);
            return dbItem;
        }

        /// <summary>
        /// Maps a view into an ArcView. ViewFields must be loaded, because its SchemaXml and Count
        /// are read unconditionally. With the flag true, PageRenderType is 0, TabularView is false
        /// and DecodedServerRelativePath is empty.
        /// </summary>
        public ArcView ConvertToArcView(ClientView view)
        {
            var isOnDemand = CloudConfig.Instance.SharePointLocalServer;
            var item = new ArcView()
            {
                OrderedView = view.OrderedView,
                Paged = view.Paged,
                PageRenderType = isOnDemand ? 0 : (int)view.PageRenderType,
                PersonalView = view.PersonalView,
                ViewProjectedFields = view.ViewProjectedFields,
                ViewQuery = view.ViewQuery,
                ReadOnlyView = view.ReadOnlyView,
                RequiresClientIntegration = view.RequiresClientIntegration,
                RowLimit = view.RowLimit,
                ModerationType = view.ModerationType,
                Scope = (int)view.Scope,
                ServerRelativeUrl = view.ServerRelativeUrl,
                StyleId = view.StyleId,
                TabularView = ((!isOnDemand) && view.TabularView),
                Threaded = view.Threaded,
                Title = view.Title,
                Toolbar = view.Toolbar,
                ToolbarTemplateName = view.ToolbarTemplateName,
                ViewType = view.ViewType,
                ViewData = view.ViewData,
                DecodedServerRelativePath = isOnDemand ? string.Empty : view.ServerRelativePath.DecodedUrl,
                ViewFieldsSchemaXml = view.ViewFields.SchemaXml,

                MobileView = view.MobileView,
                Method = view.Method,
                Aggregations = view.Aggregations,
                AggregationsStatus = view.AggregationsStatus,
                BaseViewId = view.BaseViewId,
                ContentTypeId = view.ContentTypeId.ToString(),
                DefaultView = view.DefaultView,
                MobileDefaultView = view.MobileDefaultView,
                EditorModified = view.EditorModified,
                Formats = view.Formats,
                DefaultViewForContentType = view.DefaultViewForContentType,
                HtmlSchemaXml = view.HtmlSchemaXml,
                Id = view.Id,
                ImageUrl = view.ImageUrl,
                IncludeRootFolder = view.IncludeRootFolder,
                ViewJoins = view.ViewJoins,
                JSLink = view.JSLink,
                ListViewXml = view.ListViewXml,
                Hidden = view.Hidden
            };

            #region Convert complex type to string
            // The ViewFields string is built only for a non-empty collection. A view with no
            // fields keeps the ArcView default for ViewFields, while ViewFieldsSchemaXml is still
            // stored.
            if (view.ViewFields.Count > 0)
            {
                item.ViewFields = view.ViewFields.GetViewFieldsStr();
            }
            #endregion
            return item;
        }

        #endregion Convert List

        #endregion Convert ClientObject To DbModel

        /// <summary>
        /// Convert List Item to [ARC ListItem] and [ARC File]
        /// </summary>
        internal ListItemPackage ConvertListItemToPackage(Microsoft.SharePoint.Client.ListItem listItem, Dictionary<string, ClientField> dicListField)
        {
            // Builds the package in a fixed order: attachments, then the file with its versions,
            // then the folder, then the list item and its field data. Parts whose check fails are
            // simply not assigned on the package.
            var packageItem = new ListItemPackage();
            // HasAttachment is evaluated once, and the result is reused both to build the
            // attachment rows and to set ListItem.HasAttachments at the end.
            var hasAttachment = HasAttachment(listItem);

            if (hasAttachment)
            {
                var listAttachments = new List<ArcAttachment>(listItem.AttachmentFiles.Count);
                // Attachments get OrderN 0, 1, 2 and so on, in the order AttachmentFiles yields
                // them, and each is tagged with the list item's Id.
                int order = 0;
                foreach (var attachment in listItem.AttachmentFiles)
                {
                    var arcAttachment = this.ConvertToArcAttachment(attachment, listItem.Id, order++);
                    listAttachments.Add(arcAttachment);
                }
                packageItem.ListItemAttachments = listAttachments;
            }

            // File rows are built only for file items with a valid File. Versions are added only
            // when File.Versions, which must be loaded, holds at least one entry, so a file
            // without history gets its ArcFile but no version list.
            if (HasFile(listItem))
            {
                var file = this.ConvertToArcFile(listItem.File, listItem.Id);
                if (listItem.File.Versions.Count > 0)
                {
                    var fileVersions = new List<ArcFileVersion>(listItem.File.Versions.Count);
                    foreach (var fileVersion in listItem.File.Versions)
                    {
                        // Each version is built from the converted ArcFile rather than the client
                        // File, so FileId and DiskRelativePath follow that record's UniqueId, URL
                        // and name.
                        fileVersions.Add(ConvertToArcFileVersion(file, fileVersion, listItem.Id));
                    }
                    packageItem.ListItemFileVersions = fileVersions;
                }
                packageItem.ListItemFile = file;
            }
            // A folder row is built only for folder items whose Folder is valid. That path reads
            // ParentFolder directly, so the parent must be loaded for folder items.
            if (HasFolder(listItem))
            {
                var folder = ConvertToArcListItemFolder(listItem.Folder, listItem.Id);
                packageItem.listItemFolder = folder;
            }
            // ListItem must be assigned before the next line, which dereferences
            // packageItem.ListItem to overwrite HasAttachments with the value computed above.
            packageItem.ListItem = this.ConvertToArcListItem(listItem);
            packageItem.ListItem.HasAttachments = hasAttachment;
            // The field data is converted from the same list item and dictionary, so it carries
            // the same ListItemId as ListItem.
            packageItem.ListItemData = ConvertToListItemData(listItem, dicListField);
            return packageItem;
        }

        /// <summary>
        /// Converts each list item into its own package, in input order, with one field dictionary
        /// shared by all items.
        /// </summary>
        public IEnumerable<ListItemPackage> ConvertListItemsToPackage(IEnumerable<Microsoft.SharePoint.Client.ListItem> listItemClientObjects, Dictionary<string, ClientField> dicListField)
        {
            var result = new List<ListItemPackage>(listItemClientObjects.Count());
            foreach (var item in listItemClientObjects)
            {
                result.Add(ConvertListItemToPackage(item, dicListField));
            }
            return result;
        }
        /// <summary>
        /// Maps an attachment with its owning list item id and its position. The decoded file-name
        /// and server-relative paths are read only when the flag is false, and otherwise keep the
        /// ArcAttachment defaults.
        /// </summary>
        internal ArcAttachment ConvertToArcAttachment(Attachment attachment, int listItemId, int order)
        {
            var dbAttachment = new ArcAttachment
            {
                FileName = attachment.FileName,
                OrderN = order,
                ListItemId = listItemId,
                ServerRelativeUrl = attachment.ServerRelativeUrl
            };

            if (!CloudConfig.Instance.SharePointLocalServer)
            {
                dbAttachment.FileNameAsPathDecodeUrl = attachment.FileNameAsPath.DecodedUrl;
                dbAttachment.ServerRelativePathDecodeUrl = attachment.ServerRelativePath.DecodedUrl;
            }

            return dbAttachment;
        }
        #region Helper Method

        /// <summary>
        /// Returns true only for items whose FileSystemObjectType is File and whose File passes
        /// IsClientObjectValid. Because &amp;&amp; short-circuits, folder items never touch File.
        /// </summary>
        private static bool HasFile(Microsoft.SharePoint.Client.ListItem listItem)
        {
            return (listItem.FileSystemObjectType == FileSystemObjectType.File) && listItem.File.IsClientObjectValid();
        }

        /// <summary>
        /// Returns true only for items whose FileSystemObjectType is Folder and whose Folder passes
        /// IsClientObjectValid. File items never touch Folder.
        /// </summary>
        private static bool HasFolder(Microsoft.SharePoint.Client.ListItem listItem)
        {
            return (listItem.FileSystemObjectType == FileSystemObjectType.Folder) && listItem.Folder.IsClientObjectValid();
        }

        /// <summary>
        /// Each part short-circuits: AreItemsAvailable is consulted only for a valid collection,
        /// and Count only once its items are available. An item whose attachments were not loaded
        /// therefore reports false instead of reading an unloaded collection.
        /// </summary>
        private static bool HasAttachment(Microsoft.SharePoint.Client.ListItem listItem)
        {
            return listItem.AttachmentFiles.IsClientObjectValid() && listItem.AttachmentFiles.AreItemsAvailable && listItem.AttachmentFiles.Count > 0;
        }
        #endregion Helper Method
    }
}
