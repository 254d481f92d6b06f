using System;
using System.Collections.Generic;
using Pellara.Office365.Util;
using Microsoft.SharePoint.Client;

namespace Pellara.Office365.SharePoint.Protect.Restore
{
    /// <summary>
    /// List 在线会话接口
    /// </summary>
    public interface IListServiceNetWorkForRestore
    {
        /// <summary>
        /// Title of the list this session works on; set together with ParentWebUrl.
        /// </summary>
        string ListTitle { get; set; }
        /// <summary>
        /// Url of the web that holds the list, as a UriEx.
        /// </summary>
        UriEx ParentWebUrl { get; set; }

        /// <summary>
        /// 添加域到List的FieldLink
        /// </summary>
        /// <param name="newList">The new list.</param>
        /// <param name="restoreContentType">Type of the restore content.</param>
        /// <param name="fieldInServer">The field in server.</param>
        /// <returns></returns>
        FieldLink AddFieldToContentTypeFieldLink(List newList, ContentType restoreContentType, Field fieldInServer);

        /// <summary>
        /// 添加域到List
        /// </summary>
        /// <param name="newList">The new list.</param>
        /// <param name="schemaXml">The schema XML.</param>
        /// <returns></returns>
        Field AddFieldToListWithXml(List newList, string schemaXml);

        /// <summary>
        /// 添加域到ContentType的FieldLink
        /// </summary>
        /// <param name="newList">The new list.</param>
        /// <param name="schemaXml">The schema XML.</param>
        /// <returns></returns>
        Field AddFieldToListWithXmlForFieldLinkOfContentType(List newList, string schemaXml);

        /// <summary>
        /// 添加子文件夹
        /// </summary>
        /// <param name="parentFolder">The parent folder.</param>
        /// <param name="serverRelativeUrl">The server relative URL.</param>
        /// <param name="newList">The new list.</param>
        /// <returns></returns>
        Folder AddSubFolder(Folder parentFolder, string serverRelativeUrl, List newList);

        /// <summary>
        /// 添加已经存在的上下文
        /// </summary>
        /// <param name="newList">The new list.</param>
        /// <param name="addingAvailableContentType">Type of the adding available content.</param>
        /// <returns></returns>
        ContentType AddListExistingContentType(List newList, ContentType addingAvailableContentType);

        /// <summary>
        /// 添加列表视图
        /// </summary>
        /// <param name="newList">The new list.</param>
        /// <param name="viewCreateInformation">The view create information.</param>
        /// <returns></returns>
        View AddView(List newList, ViewCreationInformation viewCreateInformation);

        /// <summary>
        /// 创建List
        /// </summary>
        /// <param name="parentWeb">The parent web.</param>
        /// <param name="createInformation">The create information.</param>
        /// <returns></returns>
        List CreateList(Web parentWeb, ListCreationInformation createInformation);

        /// <summary>
        /// 删除内容类型
        /// </summary>
        /// <param name="newList">The new list.</param>
        /// <param name="deleteContentTypeOfListInSeraver">The delete content type of list in seraver.</param>
        void DeleteContentType(List newList, ContentType deleteContentTypeOfListInSeraver);

        /// <summary>
        /// 删除列表的域
        /// </summary>
        /// <param name="deleteFieldInServer">The delete field in server.</param>
        void DeleteField(Field deleteFieldInServer);

        /// <summary>
        /// 删除列表视图
        /// </summary>
        /// <param name="newList">The new list.</param>
        /// <param name="viewInServer">The view in server.</param>
        void DeleteView(List newList, View viewInServer);

        /// <summary>
        /// 加载列表
        /// </summary>
        /// <param name="newList">The new list.</param>
        /// <returns></returns>
        List LoadList(List newList);

        /// <summary>
        /// 加载列表的所有条目
        /// </summary>
        /// <param name="newList">The new list.</param>
        /// <returns></returns>
        IEnumerable<ListItem> LoadListItems(List newList);

        /// <summary>
        /// 删除上下文的域的连接
        /// </summary>
        /// <param name="newList">The new list.</param>
        /// <param name="restoreContentType">Type of the restore content.</param>
        /// <param name="removeFieldIds">The remove field ids.</param>
        void RemoveFieldLinksOfContentType(List newList, ContentType restoreContentType, List<Guid> removeFieldIds);

        /// <summary>
        /// 设置列表上下文
        /// </summary>
        /// <param name="newList">The new list.</param>
        /// <param name="contentTypeInServer">The content type in server.</param>
        /// <param name="actionUpdateContentTypeSetting">The action update content type setting.</param>
        void UpdateContentType(List newList, ContentType contentTypeInServer,
            Func<ContentType, bool> actionUpdateContentTypeSetting);

        /// <summary>
        /// 设置上下文域连接
        /// </summary>
        /// <param name="contentType">Type of the content.</param>
        /// <param name="fieldLinkInServer">The field link in server.</param>
        /// <param name="setFieldLinkProperty">The set field link property.</param>
        void UpdateFieldLinkOfContentType(ContentType contentType, FieldLink fieldLinkInServer,
            Func<FieldLink, bool> setFieldLinkProperty);

        /// <summary>
        /// 修改列表域
        /// </summary>
        /// <param name="fieldInServer">The field in server.</param>
        /// <param name="funcSetFieldProperties">The FUNC set field properties.</param>
        void UpdateFieldOfList(Microsoft.SharePoint.Client.Field fieldInServer,
            Func<Field, bool> funcSetFieldProperties);

        /// <summary>
        /// 修改列表上下文顺序
        /// </summary>
        /// <param name="newList">The new list.</param>
        /// <param name="contentTypeIdOfListAfterRestore">The content type id of list after restore.</param>
        void UpdateListContentTypeOrder(List newList, List<ContentTypeId> contentTypeIdOfListAfterRestore);


        /// <summary>
        /// 修改列表属性
        /// </summary>
        /// <param name="newList">The new list.</param>
        /// <param name="actionSetListProperties">The action set list properties.</param>
        void UpdateListSetting(List newList, Func<List, bool> actionSetListProperties);

        /// <summary>
        /// 修改列表视图
        /// </summary>
        /// <param name="view">The view.</param>
        /// <param name="actionSetViewProperties">The action set view properties.</param>
        void UpdateView(View view, Func<View, bool> actionSetViewProperties);

        /// <summary>
        /// 添加列表条目
        /// </summary>
        /// <param name="createListItem">The create list item.</param>
        /// <param name="newList">The new list.</param>
        /// <returns></returns>
        ListItem AddListItem(ListItemCreationInformation createListItem, List newList);

        /// <summary>
        /// 修改列表条目
        /// </summary>
        /// <param name="listItem">The list item.</param>
        /// <param name="newList">The new list.</param>
        /// <param name="funcSetListItemProperties">The FUNC set list item properties.</param>
        /// <returns></returns>
        ListItem UpdateListItem(ListItem listItem, List newList, Func<ListItem, bool> funcSetListItemProperties);

        /// <summary>
        /// Finds a list by title. Titles can change, so QueryListById is the stable lookup.
        /// </summary>
        List QueryListByTitle(string title);

        /// <summary>
        /// Takes the original title, which the restored list's title is replaced with.
        /// </summary>
        void ReplacetheOrgTitleofRestoredList(string orgTitle);

        /// <summary>
        /// Reports its outcome as a bool instead of returning the list.
        /// </summary>
        bool DeleteListByTitle(string title);

        /// <summary>
        /// Finds a list by id, which stays the same when the list is renamed.
        /// </summary>
        List QueryListById(Guid id);

        /// <summary>
        /// context and getById are optional; callers that pass only the list get null and false.
        /// </summary>
        void ReloadList(Microsoft.SharePoint.Client.List list, Microsoft.SharePoint.Client.ClientContext context = null,
            bool getById = false);

        /// <summary>
        /// Unlike UpdateView, returns the View so callers can keep using the updated object.
        /// </summary>
        View UpdateViewFields(View view, Func<View, bool> funcSetViewFields);

        /// <summary>
        /// Adds an existing Field object, unlike AddFieldToListWithXml, which builds the field from
        /// schema XML.
        /// </summary>
        Field AddFieldToList(List list, Field availableField);

        /// <summary>
        /// Returns the folder's ListItem, unlike AddSubFolder, which returns the Folder.
        /// </summary>
        ListItem CreateFolder(List list, Folder parentFolder, string addFolderUrl);
    }

    /// <summary>
    /// Choice for handling an item that already exists at the restore target.
    /// </summary>
    public enum RestoreConflictOption
    {
        Append,
        OverWrite,
        Skip
    }

    /// <summary>
    /// Choice of which versions a restore brings back: all, the latest, or the latest major.
    /// </summary>
    public enum RestoreVersionOption
    {
        All,
        Latest,
        LatestMajor
    }
}
