/*
 * Builds and holds CSOM retrieval expressions: arrays of Expression<Func<T, object>> lambdas, each
 * naming one property or property path to load. They cover webs, lists, fields, field links,
 * folders, views, list items, groups, users, role definitions, role assignments and content types.
 * Some arrays are static readonly fields filled when the type loads. The others are properties
 * with private setters that stay null until InitProperties runs its Init methods once under a
 * lock, reading one local-server flag from CloudConfig and appending extra retrievals when it is
 * false. Later *Properties arrays are copied from expression_* arrays built earlier in that
 * sequence, so the call order inside InitProperties matters.
 */
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.SharePoint.Network.Utils;
using Pellara.Office365.SharePoint.Util;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Pellara.Office365.SharePoint.Network
{
    public static partial class LoadQueryExpression
    {
        /// <summary>
        /// Monitor for the double-checked lock in InitProperties; being static, it serialises
        /// initialization across every thread in the process.
        /// </summary>
        private static LockObject _lockObj = new LockObject();

        /// <summary>
        /// Web retrievals fixed at type load, independent of the local-server flag. Its entries
        /// match the base list that InitExpressionWeb starts from, without additions such as
        /// DisableFlows or ResourcePath. Paths like AssociatedMemberGroup.Id load only that member
        /// of the related object, while entries like AllProperties or RoleAssignments request the
        /// related object or collection itself. The field reference is readonly but its slots are
        /// not, so every caller shares this one instance and must treat it as read-only.
        /// </summary>
        public static readonly Expression<Func<Web, object>>[] expression_SubWeb = new Expression<Func<Web, object>>[] {
            w => w.AssociatedMemberGroup,
            w => w.AssociatedOwnerGroup,
            w => w.AssociatedVisitorGroup,
            w => w.SupportedUILanguageIds,
            w => w.RegionalSettings.LocaleId,
            w => w.AllProperties,
            w => w.RoleAssignments,
            w => w.AlternateCssUrl,
            w => w.DocumentLibraryCalloutOfficeWebAppPreviewersDisabled,
            w => w.EnableMinimalDownload,
            w => w.Id,
            w => w.IsMultilingual,
            w => w.Language,
            w => w.LastItemModifiedDate,
            w => w.MasterUrl,
            w => w.DesignerDownloadUrlForCurrentUser,
            w => w.AssociatedMemberGroup.Id,
            w => w.AssociatedOwnerGroup.Id,
            w => w.AssociatedVisitorGroup.Id,
            w => w.Configuration,
            w => w.ContainsConfidentialInfo,
            w => w.Created,
            w => w.CurrentUser.Id,
            w => w.CustomMasterUrl,
            w => w.Description,
            w => w.MembersCanShare,
            w => w.Navigation.UseShared,
            w => w.SyndicationEnabled,
            w => w.ThirdPartyMdmEnabled,
            w => w.SiteUserInfoList.Id,
            w => w.Title,
            w => w.TreeViewEnabled,
            w => w.UIVersion,
            w => w.UIVersionConfigurationEnabled,
            w => w.LastItemModifiedDate,
            w => w.Url,
            w => w.ParentWeb.Id,
            w => w.WebTemplate,
            w => w.SiteLogoUrl,
            w => w.OverwriteTranslationsOnChange,
            w => w.QuickLaunchEnabled,
            w => w.RecycleBinEnabled,
            w => w.RequestAccessEmail,
            w => w.RootFolder.UniqueId,
            w => w.SaveSiteAsTemplateEnabled,
            w => w.ServerRelativeUrl,
            w => w.ShowUrlStructureForCurrentUser,
            w => w.AppInstanceId,
            w => w.AllowCreateDeclarativeWorkflowForCurrentUser,
            w => w.AllowDesignerForCurrentUser,
            w => w.AllowRevertFromTemplateForCurrentUser,
            w => w.AllowRssFeeds,
            w => w.AllowSaveDeclarativeWorkflowAsTemplateForCurrentUser,
            w => w.AllowSavePublishDeclarativeWorkflowForCurrentUser,
            w => w.AllowMasterPageEditingForCurrentUser,
            w => w.CurrentChangeToken,
            w => w.EffectiveBasePermissions,
            w => w.HasUniqueRoleAssignments};

        /// <summary>
        /// Content-type retrievals; Fields brings the content type's field collection along with
        /// the scalar members, while Parent.Id loads only the parent content type's Id rather than
        /// the whole parent. InitContentTypeProperties copies this array.
        /// </summary>
        public static readonly Expression<Func<ContentType, object>>[] expression_ContentType = new Expression<Func<ContentType, object>>[] {
            c => c.Id,
            c => c.Name,
            c => c.Fields,
            c => c.Group,
            c => c.Parent.Id
        };

        /// <summary>
        /// Group retrievals, none of them a collection. As a static initializer it is ready before
        /// any static method of the class runs, so InitGroupProperties, which copies it, has no
        /// ordering dependency on the other Init calls.
        /// </summary>
        public static readonly Expression<Func<Group, object>>[] expression_Group = new Expression<Func<Group, object>>[] {
            g => g.Id,
            g => g.LoginName,
            g => g.Title,
            g => g.AllowMembersEditMembership,
            g => g.AllowRequestToJoinLeave,
            g => g.AutoAcceptRequestToJoinLeave,
            g => g.Description,
            g => g.OnlyAllowMembersViewMembership,
            g => g.OwnerTitle,
            g => g.RequestToJoinLeaveEmailSetting
        };

        /// <summary>
        /// Four role-definition retrievals that InitRoleDefinitionProperties copies into
        /// RoleDefinitionProperties; like the other static readonly arrays, they exist before
        /// InitProperties runs.
        /// </summary>
        public static readonly Expression<Func<RoleDefinition, object>>[] expression_RoleDefinition = new Expression<Func<RoleDefinition, object>>[] {
            r => r.BasePermissions,
            r => r.Description,
            r => r.Id,
            r => r.Name
        };

        /// <summary>
        /// User retrievals; Groups requests the user's group collection, so this set loads a
        /// collection per user in addition to the scalar members. InitUserProperties copies it.
        /// </summary>
        public static readonly Expression<Func<User, object>>[] expression_User = new Expression<Func<User, object>>[] {
            u => u.Id,
            u => u.AadObjectId,
            u => u.Email,
            u => u.Groups,
            u => u.IsShareByEmailGuestUser,
            u => u.IsSiteAdmin
        };

        /// <summary>
        /// Member loads the principal of each assignment, and Include on RoleDefinitionBindings
        /// narrows every bound role definition to its Name, so bindings arrive with names only.
        /// Copied as-is into RoleAssignmentsProperties.
        /// </summary>
        public static readonly Expression<Func<RoleAssignment, object>>[] expression_RoleAssignments = new Expression<Func<RoleAssignment, object>>[] {
            r => r.Member,
            r => r.RoleDefinitionBindings.Include(d => d.Name)
        };

        /// <summary>
        /// Lightweight list-item set: the item's Id, DisplayName and FileSystemObjectType plus
        /// scalar members of its File (name, URL, times, Length, CheckOutType, ListId, UniqueId),
        /// with no version data and no parent list. It is fixed at type load and does not vary by
        /// server kind.
        /// </summary>
        public static readonly Expression<Func<ListItem, object>>[] expression_listItemForFileBaseInfo = new Expression<Func<ListItem, object>>[] {
            i => i.Id,
            i => i.DisplayName,
            i => i.File.Name,
            i => i.File.ServerRelativeUrl,
            i => i.File.TimeCreated,
            i => i.File.TimeLastModified,
            i => i.File.Length,
            i => i.File.CheckOutType,
            i => i.File.ListId,
            i => i.File.UniqueId,
            i => i.FileSystemObjectType
        };

        /// <summary>
        /// Unlike expression_listItemForFile, this set requests the file's ListItemAllFields and
        /// ServerRelativePath and the ParentList object with its Id. It omits Length, CheckOutType,
        /// ListId, UniqueId, DisplayName and FileSystemObjectType.
        /// </summary>
        public static readonly Expression<Func<ListItem, object>>[] expression_listItemForFile_Ex = new Expression<Func<ListItem, object>>[] {
            i=>i.FileDirRef,
            i=>i.File,
            i=>i.File.LinkingUri,
            i=>i.File.Name,
            i=>i.File.ListItemAllFields,
            i=>i.File.ServerRelativePath,
            i=>i.File.ServerRelativeUrl,
            i=>i.File.TimeCreated,
            i=>i.File.TimeLastModified,
            i=>i.File.Versions,
            i=>i.File.VersionEvents,
            i=>i.HasUniqueRoleAssignments,
            i=>i.Id,
            i=>i.CommentsDisabled,
            i=>i.ParentList,
            i=>i.ParentList.Id
        };

        /// <summary>
        /// Every entry of expression_listItemForFileBaseInfo plus FileDirRef, the whole File,
        /// LinkingUri, Versions, VersionEvents, HasUniqueRoleAssignments and CommentsDisabled.
        /// </summary>
        public static readonly Expression<Func<ListItem, object>>[] expression_listItemForFile = new Expression<Func<ListItem, object>>[] {
            i => i.DisplayName,
            i => i.FileDirRef,
            i => i.File,
            i => i.File.LinkingUri,
            i => i.File.Name,
            i => i.File.ServerRelativeUrl,
            i => i.File.TimeCreated,
            i => i.File.TimeLastModified,
            i => i.File.Length,
            i => i.File.CheckOutType,
            i => i.File.ListId,
            i => i.File.UniqueId,
            i => i.File.Versions,
            i => i.File.VersionEvents,
            i => i.HasUniqueRoleAssignments,
            i => i.Id,
            i => i.CommentsDisabled,
            i => i.FileSystemObjectType
        };

        /// <summary>
        /// Builds every lazily assigned retrieval array in one pass, guarded by a double-checked
        /// lock on _lockObj with WebProperties as the marker. Once the marker is non-null no call
        /// rebuilds anything, so a later change to CloudConfig's local-server setting does not
        /// reach these arrays.
        /// </summary>
        public static void InitProperties()
        {
            // Fast path: when WebProperties is already set, callers return without taking the
            // lock.
            if (LoadQueryExpression.WebProperties == null)
                lock (_lockObj)
                {
                    // Re-checked under the lock so a thread that waited while another thread
                    // initialized does not run the whole sequence a second time.
                    if (LoadQueryExpression.WebProperties == null)
                    {
                        // The flag is read once and passed to every Init method, so all arrays
                        // built in one initialization agree on whether the non-local extras are
                        // included.
                        var isSpLocalServer = CloudConfig.Instance.SharePointLocalServer;
                        LoadQueryExpression.InitExpressionWebRestore(isSpLocalServer);
                        LoadQueryExpression.InitExpressFieldLink(isSpLocalServer);
                        LoadQueryExpression.InitExpressionListItem(isSpLocalServer);
                        LoadQueryExpression.InitExpressView(isSpLocalServer);
                        LoadQueryExpression.InitExpressionSubList(isSpLocalServer);
                        LoadQueryExpression.InitExpressField(isSpLocalServer);
                        LoadQueryExpression.InitExpressFieldForRestore(isSpLocalServer);

                        // InitExpressionWebFolder must run before InitExpressionFolder, which
                        // copies expression_Web_Folder with AddRange and would throw
                        // ArgumentNullException on a null source. The later copies also depend on
                        // earlier calls: FieldProperties on expression_Field, FolderProperties on
                        // expression_Folder, ViewProperties on expression_View and
                        // SubListsProperties on expression_SubList.
                        LoadQueryExpression.InitExpressionWebFolder(isSpLocalServer);
                        LoadQueryExpression.InitExpressionFolder(isSpLocalServer);
                        LoadQueryExpression.InitExpressionWeb(isSpLocalServer);
                        LoadQueryExpression.InitExpressionList(isSpLocalServer);
                        LoadQueryExpression.InitExpressionListItemFolder(isSpLocalServer);
                        //properties from excpression
                        LoadQueryExpression.InitContentTypeProperties(isSpLocalServer);
                        LoadQueryExpression.InitFieldProperties(isSpLocalServer);
                        LoadQueryExpression.InitFolderProperties(isSpLocalServer);
                        LoadQueryExpression.InitGroupProperties(isSpLocalServer);
                        LoadQueryExpression.InitListProperties(isSpLocalServer);
                        LoadQueryExpression.InitListPropertiesForTree(isSpLocalServer);
                        // The role-assignment, group, role-definition, user and content-type
                        // copies read static readonly arrays, so their place in this sequence does
                        // not matter.
                        LoadQueryExpression.InitRoleAssignmentsProperties(isSpLocalServer);
                        LoadQueryExpression.InitRoleDefinitionProperties(isSpLocalServer);
                        LoadQueryExpression.InitSubListPropertiesForTree(isSpLocalServer);
                        LoadQueryExpression.InitSubListsProperties(isSpLocalServer);
                        LoadQueryExpression.InitSubWebProperties(isSpLocalServer);
                        LoadQueryExpression.InitSubWebPropertiesForTree(isSpLocalServer);
                        LoadQueryExpression.InitUserProperties(isSpLocalServer);
                        LoadQueryExpression.InitViewProperties(isSpLocalServer);
                        LoadQueryExpression.InitWebPropertiesForTree(isSpLocalServer);

                        LoadQueryExpression.InitWebProperties(isSpLocalServer);
                        LoadQueryExpression.InitWebPropertiesWithoutCollections(isSpLocalServer);
                    }
                }
        }
        public static Expression<Func<Web, object>>[] expression_web_restore { get; private set; }

        public static Expression<Func<Web, object>>[] expression_Web { get; private set; }

        /// <summary>
        /// Builds expression_Web from a 58-entry base list. When isLocalServer is false it appends
        /// 16 more retrievals, giving 74; when it is true the array keeps 58. The list is turned
        /// into an array once at the end, so the property is assigned in a single step.
        /// </summary>
        private static void InitExpressionWeb(bool isLocalServer)
        {
            var exp = new List<Expression<Func<Web, object>>>()
            {
                w => w.AssociatedMemberGroup,
                w => w.AssociatedOwnerGroup,
                w => w.AssociatedVisitorGroup,
                w => w.SupportedUILanguageIds,
                w => w.RegionalSettings.LocaleId,
                w => w.AllProperties,
                w => w.RoleAssignments,
                w => w.AlternateCssUrl,
                w => w.DocumentLibraryCalloutOfficeWebAppPreviewersDisabled,
                w => w.EnableMinimalDownload,
                w => w.Id,
                w => w.IsMultilingual,
                w => w.Language,
                w => w.LastItemModifiedDate,
                w => w.LastItemModifiedDate,
                w => w.MasterUrl,
                w => w.DesignerDownloadUrlForCurrentUser,
                w => w.AssociatedMemberGroup.Id,
                w => w.AssociatedOwnerGroup.Id,
                w => w.AssociatedVisitorGroup.Id,
                w => w.Configuration,
                w => w.ContainsConfidentialInfo,
                w => w.Created,
                w => w.CurrentUser.Id,
                w => w.CustomMasterUrl,
                w => w.Description,
                w => w.MembersCanShare,
                w => w.Navigation.UseShared,
                w => w.SyndicationEnabled,
                w => w.ThirdPartyMdmEnabled,
                w => w.SiteUserInfoList.Id,
                w => w.Title,
                w => w.TreeViewEnabled,
                w => w.UIVersion,
                w => w.UIVersionConfigurationEnabled,
                w => w.Url,
                w => w.ParentWeb.Id,
                w => w.WebTemplate,
                w => w.SiteLogoUrl,
                w => w.OverwriteTranslationsOnChange,
                w => w.QuickLaunchEnabled,
                w => w.RecycleBinEnabled,
                w => w.RequestAccessEmail,
                w => w.RootFolder.UniqueId,
                w => w.SaveSiteAsTemplateEnabled,
                w => w.ServerRelativeUrl,
                w => w.ShowUrlStructureForCurrentUser,
                w => w.AppInstanceId,
                w => w.AllowCreateDeclarativeWorkflowForCurrentUser,
                w => w.AllowDesignerForCurrentUser,
                w => w.AllowRevertFromTemplateForCurrentUser,
                w => w.AllowRssFeeds,
                w => w.AllowSaveDeclarativeWorkflowAsTemplateForCurrentUser,
                w => w.AllowSavePublishDeclarativeWorkflowForCurrentUser,
                w => w.AllowMasterPageEditingForCurrentUser,
                w => w.CurrentChangeToken,
                w => w.EffectiveBasePermissions,
                w => w.HasUniqueRoleAssignments
            };
            // A property placed in the base list is also requested from local servers; properties
            // added inside this block are requested only when isLocalServer is false.
            if (!isLocalServer)
            {
                exp.Add(w => w.DisableFlows);
                exp.Add(w => w.DisableAppViews);
                exp.Add(w => w.DesignPackageId);
                exp.Add(w => w.CommentsOnSitePagesDisabled);
                exp.Add(w => w.NoCrawl);
                exp.Add(w => w.NotificationsInOneDriveForBusinessEnabled);
                exp.Add(w => w.TenantTagPolicyEnabled);
                exp.Add(w => w.ThemedCssFolderUrl);
                exp.Add(w => w.SiteLogoDescription);
                exp.Add(w => w.NotificationsInSharePointEnabled);
                exp.Add(w => w.PreviewFeaturesEnabled);
                exp.Add(w => w.AllowAutomaticASPXPageIndexing);
                exp.Add(w => w.ServerRelativePath);
                exp.Add(w => w.HorizontalQuickLaunch);
                exp.Add(w => w.LastItemUserModifiedDate);
                exp.Add(w => w.ResourcePath);
            }
            expression_Web = exp.ToArray();
        }

        public static Expression<Func<List, object>>[] expression_listWithoutMetadata { get; private set; }

        public static Expression<Func<List, object>>[] expression_List { get; private set; }

        public static Expression<Func<List, object>>[] expression_SubList { get; private set; }

        /// <summary>
        /// Sub-list retrievals: nine entries, plus ParentWebPath when isLocalServer is false,
        /// giving ten. ParentWeb loads the parent web object and ParentWeb.Id its Id.
        /// InitSubListsProperties copies the result, so this must run first.
        /// </summary>
        private static void InitExpressionSubList(bool isLocalServer)
        {
            var exp = new List<Expression<Func<List, object>>>() {
                l => l.Id,
                l => l.Title,
                l => l.DefaultDisplayFormUrl,
            l => l.DefaultEditFormUrl,
             l => l.ParentWeb,
            l => l.ParentWeb.Id,
            l => l.ParentWebUrl,
            l => l.ItemCount,
            l => l.Hidden};
            if (!isLocalServer)
            {
                exp.Add(l => l.ParentWebPath);
            }
            expression_SubList = exp.ToArray();
        }

        public static Expression<Func<Field, object>>[] expression_Field_restore { get; private set; }

        /// <summary>
        /// Nine field retrievals, all also present in InitExpressField's base list, built the same
        /// way whatever the flag.
        /// </summary>
        private static void InitExpressFieldForRestore(bool isLocalServer)
        {
            var exp = new List<Expression<Func<Field, object>>>() {
              f => f.InternalName,
              f => f.ReadOnlyField,
              f => f.Id,
              f => f.StaticName,
              f => f.Title,
              f => f.FieldTypeKind,
              f => f.Hidden,
              f => f.Description,
              f => f.EntityPropertyName
                };
            expression_Field_restore = exp.ToArray();
        }

        public static Expression<Func<Field, object>>[] expression_Field { get; private set; }

        /// <summary>
        /// Field retrievals: 30 base members, including SchemaXml and SchemaXmlWithResourceTokens,
        /// plus seven appended when isLocalServer is false, giving 37. FieldProperties is copied
        /// from the result, so this has to run before InitFieldProperties.
        /// </summary>
        private static void InitExpressField(bool isLocalServer)
        {
            var exp = new List<Expression<Func<Field, object>>>() {
            f => f.Indexed,
            f => f.InternalName,
            f => f.JSLink,
            f => f.ReadOnlyField,
            f => f.Required,
            f => f.SchemaXml,
            f => f.SchemaXmlWithResourceTokens,
            f => f.Id,
            f => f.Scope,
            f => f.Sortable,
            f => f.StaticName,
            f => f.Title,
            f => f.FieldTypeKind,
            f => f.TypeAsString,
            f => f.TypeDisplayName,
            f => f.TypeShortDescription,
            f => f.Sealed,
            f => f.Hidden,
            f => f.Group,
            f => f.FromBaseType,
            f => f.AutoIndexed,
            f => f.CanBeDeleted,
            f => f.ValidationFormula,
            f => f.Description,
            f => f.Direction,
            f => f.EnforceUniqueValues,
            f => f.EntityPropertyName,
            f => f.Filterable,
            f => f.DefaultValue,
            f => f.ValidationMessage
                        };
            if(!isLocalServer)
            {
                exp.Add(f => f.NoCrawl);
                exp.Add(f => f.PinnedToFiltersPane);
                exp.Add(f => f.ShowInFiltersPane);
                exp.Add(f => f.ClientSideComponentProperties);
                exp.Add(f => f.CustomFormatter);
                exp.Add(f => f.DefaultFormula);
                exp.Add(f => f.ClientSideComponentId);
            }
            expression_Field = exp.ToArray();
        }

        public static Expression<Func<FieldLink, object>>[] expression_FieldLink { get; private set; }

        /// <summary>
        /// Hidden, Id, Name and Required always; DisplayName, ReadOnly and ShowInDisplayForm only
        /// when isLocalServer is false. That gives 4 or 7 entries.
        /// </summary>
        private static void InitExpressFieldLink(bool isLocalServer)
        {
            var exp = new List<Expression<Func<FieldLink, object>>>() {
            f => f.Hidden,
            f => f.Id,
            f => f.Name,
            f => f.Required};
            if (!isLocalServer)
            {
                exp.Add(f => f.DisplayName);
                exp.Add(f => f.ReadOnly);
                exp.Add(f => f.ShowInDisplayForm);
            }
            expression_FieldLink = exp.ToArray();
        }

        public static Expression<Func<Folder, object>>[] expression_Folder { get; private set; }

        /// <summary>
        /// Builds on expression_Web_Folder: its 13 or 14 entries plus Folders and
        /// ListItemAllFields, giving 15 on a local server and 16 otherwise. AddRange throws
        /// ArgumentNullException if expression_Web_Folder has not been built, which is why
        /// InitProperties calls InitExpressionWebFolder first.
        /// </summary>
        private static void InitExpressionFolder(bool isLocalServer)
        {
            var exp = new List<Expression<Func<Folder, object>>>();
            exp.AddRange(expression_Web_Folder);
            exp.Add(f => f.Folders);
            exp.Add(f => f.ListItemAllFields);
            expression_Folder = exp.ToArray();
        }

        public static Expression<Func<Folder, object>>[] expression_Web_Folder { get; private set; }

        /// <summary>
        /// Base folder set: 13 entries, including the Properties bag and the parent folder with its
        /// UniqueId, plus ServerRelativePath when isLocalServer is false. It feeds
        /// expression_Folder directly.
        /// </summary>
        private static void InitExpressionWebFolder(bool isLocalServer)
        {
            var exp = new List<Expression<Func<Folder, object>>>() {
            f => f.Properties,
            f => f.ParentFolder,
            f => f.ParentFolder.UniqueId,
            f => f.UniqueId,
            f => f.TimeLastModified,
            f => f.TimeCreated,
            f => f.ServerRelativeUrl,
            f => f.ProgID,
            f => f.Name,
            f => f.ItemCount,
            f => f.Exists,
            f => f.IsWOPIEnabled,
            f => f.WelcomePage};
            if (!isLocalServer)
                exp.Add(f => f.ServerRelativePath);
            expression_Web_Folder = exp.ToArray();
        }

        public static Expression<Func<View, object>>[] expression_View { get; private set; }

        /// <summary>
        /// View retrievals: 38 members covering schema, query, fields, joins and display flags,
        /// plus PageRenderType, ServerRelativePath, TabularView and VisualizationInfo when
        /// isLocalServer is false, giving 42. InitViewProperties copies the result later.
        /// </summary>
        private static void InitExpressView(bool isLocalServer)
        {
            var exp = new List<Expression<Func<View, object>>>() {
                v => v.Aggregations,
                v => v.AggregationsStatus,
                v => v.BaseViewId,
                v => v.ContentTypeId,
                v => v.DefaultView,
                v => v.DefaultViewForContentType,
                v => v.EditorModified,
                v => v.Formats,
                v => v.Hidden,
                v => v.HtmlSchemaXml,
                v => v.Id,
                v => v.ImageUrl,
                v => v.IncludeRootFolder,
                v => v.JSLink,
                v => v.ListViewXml,
                v => v.Method,
                v => v.MobileDefaultView,
                v => v.MobileView,
                v => v.ModerationType,
                v => v.OrderedView,
                v => v.Paged,
                v => v.PersonalView,
                v => v.ReadOnlyView,
                v => v.RequiresClientIntegration,
                v => v.RowLimit,
                v => v.Scope,
                v => v.ServerRelativeUrl,
                v => v.StyleId,
                v => v.Threaded,
                v => v.Title,
                v => v.Toolbar,
                v => v.ToolbarTemplateName,
                v => v.ViewData,
                v => v.ViewFields,
                v => v.ViewJoins,
                v => v.ViewProjectedFields,
                v => v.ViewQuery,
                v => v.ViewType};
            if (!isLocalServer)
            {
                exp.Add(v => v.PageRenderType);
                exp.Add(v => v.ServerRelativePath);
                exp.Add(v => v.TabularView);
                exp.Add(v => v.VisualizationInfo);
            }
            expression_View = exp.ToArray();
        }

        /// <summary>
        /// A null list is treated as having attachments disabled: the call falls through to the
        /// bool overload with false and returns expression_listItemWithoutAttachments. For a
        /// non-null list, the choice rests on the bool returned by parentList.EnableAttachment().
        /// </summary>
        public static Expression<Func<ListItem, object>>[] GetListItemProperties(List parentList)
        {
            if(parentList == null)
            {
                return GetListItemProperties(false);
            }
            return GetListItemProperties(parentList.EnableAttachment());
        }

        /// <summary>
        /// Returns one of two shared arrays by reference, not a copy: true gives
        /// expression_listItem, false gives expression_listItemWithoutAttachments. Both are
        /// auto-properties that are null until assigned, in which case this returns null. Callers
        /// must not write into the result, because every later caller receives the same instance.
        /// </summary>
        public static Expression<Func<ListItem, object>>[] GetListItemProperties(bool enableAttachment)
        {
            if (enableAttachment)
            {
                return expression_listItem;
            }
            return expression_listItemWithoutAttachments;
        }

        public static Expression<Func<Folder, object>>[] expression_listItem_Folder { get; private set; }

        /// <summary>
        /// Folder set for list-item folders: the same entries as expression_Web_Folder except the
        /// Properties bag, so 12, plus ServerRelativePath when isLocalServer is false. It reads no
        /// other array, so its position in InitProperties is free.
        /// </summary>
        private static void InitExpressionListItemFolder(bool isLocalServer)
        {
            var exp = new List<Expression<Func<Folder, object>>>() {
            f=>f.ParentFolder,
            f=>f.ParentFolder.UniqueId,
            f=>f.UniqueId,
            f=>f.TimeLastModified,
            f=>f.TimeCreated,
            f=>f.ServerRelativeUrl,
            f=>f.ProgID,
            f=>f.Name,
            f=>f.ItemCount,
            f=>f.Exists,
            f=>f.IsWOPIEnabled,
            f=>f.WelcomePage
            };
            if (!isLocalServer)
                exp.Add(f => f.ServerRelativePath);
            expression_listItem_Folder = exp.ToArray();
        }

        /// <summary>
        /// Returned by GetListItemProperties when attachments are enabled; only code inside this
        /// class can assign it.
        /// </summary>
        private static Expression<Func<ListItem, object>>[] expression_listItem { get; set; }
        private static Expression<Func<ListItem, object>>[] expression_listItemWithoutAttachments { get; set; }

        public static Expression<Func<Web, object>>[] WebPropertiesWithoutCollections { get; private set; }

        /// <summary>
        /// Makes an element-for-element copy of expression_Web, so the contents are whatever
        /// InitExpressionWeb produced, including entries such as AllProperties and RoleAssignments.
        /// Changing a slot in either array does not affect the other, though both hold the same
        /// expression objects. This must run after InitExpressionWeb, or ToArray throws
        /// ArgumentNullException.
        /// </summary>
        private static void InitWebPropertiesWithoutCollections(bool isLocalServer)
        {
            WebPropertiesWithoutCollections = expression_Web.ToArray();
        }

        /// <summary>
        /// Also serves as the initialization marker in InitProperties; while it is null, every
        /// InitProperties call takes the lock.
        /// </summary>
        public static Expression<Func<Web, object>>[] WebProperties { get; private set; }

        public static Expression<Func<Web, object>>[] SubWebProperties { get; private set; }

        public static Expression<Func<Web, object>>[] ListProperties { get; private set; }

        public static Expression<Func<List, object>>[] SubListsProperties { get; private set; }

        /// <summary>
        /// Copies expression_SubList through a list into a new array, giving SubListsProperties the
        /// same 9 or 10 retrievals in the same order. A caller that overwrites a slot in
        /// SubListsProperties leaves expression_SubList untouched.
        /// </summary>
        private static void InitSubListsProperties(bool isLocalServer)
        {
            var exp = new List<Expression<Func<List, object>>>();
            exp.AddRange(expression_SubList);
            SubListsProperties = exp.ToArray();
        }

        public static Expression<Func<Field, object>>[] FieldProperties { get; private set; }

        /// <summary>
        /// Same copy pattern: FieldProperties receives the 30 or 37 entries of expression_Field, so
        /// InitExpressField must already have run.
        /// </summary>
        private static void InitFieldProperties(bool isLocalServer)
        {
            var exp = new List<Expression<Func<Field, object>>>();
            exp.AddRange(expression_Field);
            FieldProperties = exp.ToArray();
        }

        public static Expression<Func<Folder, object>>[] FolderProperties { get; private set; }

        /// <summary>
        /// FolderProperties receives the 15 or 16 entries of expression_Folder, which itself came
        /// from expression_Web_Folder, so both of those Init calls must come first.
        /// </summary>
        private static void InitFolderProperties(bool isLocalServer)
        {
            var exp = new List<Expression<Func<Folder, object>>>();
            exp.AddRange(expression_Folder);
            FolderProperties = exp.ToArray();
        }

        public static Expression<Func<View, object>>[] ViewProperties { get; private set; }

        /// <summary>
        /// ViewProperties receives the 38 or 42 entries of expression_View as a separate array.
        /// </summary>
        private static void InitViewProperties(bool isLocalServer)
        {
            var exp = new List<Expression<Func<View, object>>>();
            exp.AddRange(expression_View);
            ViewProperties = exp.ToArray();
        }

        public static Expression<Func<Group, object>>[] GroupProperties { get; private set; }

        /// <summary>
        /// Copies the static expression_Group, which exists from type load, so this step has no
        /// ordering dependency.
        /// </summary>
        private static void InitGroupProperties(bool isLocalServer)
        {
            var exp = new List<Expression<Func<Group, object>>>();
            exp.AddRange(expression_Group);
            GroupProperties = exp.ToArray();
        }

        public static Expression<Func<RoleDefinition, object>>[] RoleDefinitionProperties { get; private set; }

        /// <summary>
        /// RoleDefinitionProperties gets its own array holding the four static
        /// expression_RoleDefinition entries.
        /// </summary>
        private static void InitRoleDefinitionProperties(bool isLocalServer)
        {
            var exp = new List<Expression<Func<RoleDefinition, object>>>();
            exp.AddRange(expression_RoleDefinition);
            RoleDefinitionProperties = exp.ToArray();
        }

        public static Expression<Func<User, object>>[] UserProperties { get; private set; }

        /// <summary>
        /// UserProperties gets the six static expression_User entries, including the Groups
        /// collection.
        /// </summary>
        private static void InitUserProperties(bool isLocalServer)
        {
            var exp = new List<Expression<Func<User, object>>>();
            exp.AddRange(expression_User);
            UserProperties = exp.ToArray();
        }

        public static Expression<Func<ContentType, object>>[] ContentTypeProperties { get; private set; }

        /// <summary>
        /// ContentTypeProperties gets the five static expression_ContentType entries.
        /// </summary>
        private static void InitContentTypeProperties(bool isLocalServer)
        {
            var exp = new List<Expression<Func<ContentType, object>>>();
            exp.AddRange(expression_ContentType);
            ContentTypeProperties = exp.ToArray();
        }

        public static Expression<Func<RoleAssignment, object>>[] RoleAssignmentsProperties { get; private set; }

        /// <summary>
        /// Uses ToArray directly instead of a list, with the same effect as the other copies: a new
        /// array holding Member and the Name-only bindings.
        /// </summary>
        private static void InitRoleAssignmentsProperties(bool isLocalServer)
        {
            RoleAssignmentsProperties = expression_RoleAssignments.ToArray();
        }

        #region tree
        public static Expression<Func<Web, object>>[] WebProperties_ForTree { get; private set; }

        /// <summary>
        /// Minimal web set in the tree region: Id, Title, Url, the ParentWeb object and its Id.
        /// That is five entries whatever the flag, far fewer than expression_Web.
        /// </summary>
        private static void InitWebPropertiesForTree(bool isLocalServer)
        {
            WebProperties_ForTree = new Expression<Func<Web, object>>[] { w => w.Id, w => w.Title, w => w.Url, w => w.ParentWeb, w => w.ParentWeb.Id };
        }

        public static Expression<Func<Web, object>>[] ListProperties_ForTree { get; private set; }
        public static Expression<Func<Web, object>>[] SubWebProperties_ForTree { get; private set; }

        public static Expression<Func<List, object>>[] SubListsProperties_ForTree { get; private set; }

        /// <summary>
        /// Minimal list set in the tree region: eight entries, including BaseTemplate,
        /// EnableAttachments and ItemCount. It has ParentWeb.Id but, unlike expression_SubList, not
        /// the ParentWeb object itself.
        /// </summary>
        private static void InitSubListPropertiesForTree(bool isLocalServer)
        {
            SubListsProperties_ForTree = new Expression<Func<List, object>>[] { l => l.Title, l => l.Id,
                l => l.BaseTemplate, l=>l.ParentWeb.Id,l=>l.ParentWebUrl,l=>l.Hidden,l=>l.EnableAttachments,
                l=>l.ItemCount};
        }
        #endregion
    }
}
