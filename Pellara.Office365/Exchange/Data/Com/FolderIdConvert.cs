/*
 * Rewrites folder ids on folder, item and mailbox sync objects between an in-memory form and a
 * stored form that starts with the mailbox address, but only for public folder mailboxes. Each
 * DoAction overload supplies a lambda naming the id fields to rewrite and passes it, with the
 * data, to FolderIdConvertTemplate. Its constructor converts the ids at once, and its Dispose
 * converts them back, so a caller wraps a storage or load step in a using block. With isToDb true
 * the constructor adds prefixes and Dispose strips them; with false the roles swap, and
 * needRestore false keeps the converted ids after Dispose.
 */
using Pellara.Office365.Exchange.Data.Increment;
using System;
using System.Collections.Generic;

namespace Pellara.Office365.Exchange.Data.Com
{
    public static class FolderIdConvertForPublicFolder
    {

        #region [Interface]
        /// <summary>
        /// 根据不同数据类型进行不同的处理
        /// </summary>
        public static IDisposable DoAction(IFolderDataSync folderData, bool isToDb, bool needRestore = true)
        {
            // FolderId and ParentFolderId are both rewritten with the folder's own MailboxAddress;
            // a null folder makes the returned object do nothing in either direction.
            return new FolderIdConvertTemplate<IFolderDataSync>((folder, func) =>
            {
                if (folder != null)
                {
                    folder.FolderId = func(folder.FolderId, folder.MailboxAddress);
                    folder.ParentFolderId = func(folder.ParentFolderId, folder.MailboxAddress);
                }
            }, folderData, isToDb, needRestore);
        } 
        /// <summary>
        /// The two folders go into one new list under a single disposable, and the lambda checks
        /// only that list for null, so neither folder may be null.
        /// </summary>
        public static IDisposable DoAction(IFolderDataSync folderData, IFolderDataSync other, bool isToDb, bool needRestore = true)
        {
            Action<List<IFolderDataSync>, Func<string, string, string>> action = (folders, func) =>
            {
                if (folders != null)
                {
                    foreach (var folder in folders)
                    {
                        folder.FolderId = func(folder.FolderId, folder.MailboxAddress);
                        folder.ParentFolderId = func(folder.ParentFolderId, folder.MailboxAddress);
                    }
                }
            };
            return new FolderIdConvertTemplate<List<IFolderDataSync>>(action, new List<IFolderDataSync>() { folderData, other }, isToDb, needRestore);
        }

        /// <summary>
        /// 根据不同数据类型进行不同的处理
        /// </summary>
        public static IDisposable DoAction(IEnumerable<IFolderDataSync> folderDatas, bool isToDb, bool needRestore = true)
        {
            return new FolderIdConvertTemplate<IEnumerable<IFolderDataSync>>((folders, func) =>
            {
                if (folders != null)
                {
                    foreach (var folder in folders)
                    {
                        folder.FolderId = func(folder.FolderId, folder.MailboxAddress);
                        folder.ParentFolderId = func(folder.ParentFolderId, folder.MailboxAddress);
                    }
                }
            }, folderDatas, isToDb, needRestore);
        }
        #endregion
        #region [Interface]
        /// <summary>
        /// 根据不同数据类型进行不同的处理
        /// </summary>
        public static IDisposable DoAction(IList<string> folderIds, string mailboxAddress, bool isToDb, bool needRestore = true)
        {
            // Each entry is replaced in place using the one mailboxAddress argument, so the list
            // must be writable, and the caller sees the changed strings through its own reference.
            Action<IList<string>, Func<string, string, string>> action = (ids, func) =>
            {
                if (ids != null)
                {
                    for (int i = 0; i < ids.Count; i++)
                    {
                        ids[i] = func(ids[i], mailboxAddress);
                    }
                }
            };

            return new FolderIdConvertTemplate<IList<string>>(action, folderIds, isToDb, needRestore);
        }

        /// <summary>
        /// 根据不同数据类型进行不同的处理
        /// </summary>
        public static IDisposable DoAction(IEnumerable<IItemDataSync> items, bool isToDb, bool needRestore = true)
        {
            // Items are converted through ParentFolderId only, using each item's MailboxAddress.
            return new FolderIdConvertTemplate<IEnumerable<IItemDataSync>>((itemArray, func) =>
            {
                if (itemArray != null)
                {
                    foreach (var item in itemArray)
                    { 
                        item.ParentFolderId = func(item.ParentFolderId, item.MailboxAddress);
                    }
                }
            }, items, isToDb, needRestore);
        }

        public static IDisposable DoAction(IItemDataSync item, bool isToDb, bool needRestore = true)
        {
            return new FolderIdConvertTemplate<IItemDataSync>((itemInfo, func) =>
            {
                if (itemInfo != null)
                {
                    itemInfo.ParentFolderId = func(itemInfo.ParentFolderId, itemInfo.MailboxAddress);
                }
            }, item, isToDb, needRestore);
        }
        
        /// <summary>
        /// Mailboxes are converted through RootFolderId, keyed on MailAddress instead of a
        /// MailboxAddress property.
        /// </summary>
        public static IDisposable DoAction(IMailboxDataSync mailbox, bool isToDb, bool needRestore = true)
        {
            return new FolderIdConvertTemplate<IMailboxDataSync>((itemInfo, func) =>
            {
                if (itemInfo != null)
                { 
                    itemInfo.RootFolderId = func(itemInfo.RootFolderId, itemInfo.MailAddress);
                }
            }, mailbox, isToDb, needRestore);
        }
        public static IDisposable DoAction(IEnumerable<IMailboxDataSync> mailbox, bool isToDb, bool needRestore = true)
        {
            return new FolderIdConvertTemplate<IEnumerable<IMailboxDataSync>>((itemInfo, func) =>
            {
                if (itemInfo != null)
                {
                    foreach (var item in itemInfo)
                    {
                        item.RootFolderId = func(item.RootFolderId, item.MailAddress);
                    }
                }
            }, mailbox, isToDb, needRestore);
        }
        #endregion

        /// <summary>
        /// Keeps the data and the field-rewriting lambda from construction until Dispose; the
        /// lambda runs once with the forward conversion and, when restoring, once more with the
        /// reverse.
        /// </summary>
        private class FolderIdConvertTemplate<T> : IDisposable
        {
            private Action<T, Func<string, string, string>> ChangeFolderIdAction;
            public void Dispose()
            {
                if (_needRestore)
                {
                    ChangeFolderIdAction(_data, (folderId, mailboxAddress) =>
                    {
                        // The direction here is the opposite of the constructor's, which undoes
                        // its change to the same fields.
                        return _isToDb ? GetFolderIdFromDb(folderId, mailboxAddress) : GetFolderIdToDb(folderId, mailboxAddress);
                    });
                }
            }
            private bool _isToDb;
            private bool _needRestore;
            private T _data;
            public FolderIdConvertTemplate(Action<T, Func<string, string, string>> changeFolderId, T data, bool isToDb, bool needRestore = true)
            {
                ChangeFolderIdAction = changeFolderId;
                _isToDb = isToDb;
                _needRestore = needRestore;
                _data = data;
                // The conversion runs here, so the ids are already changed by the time DoAction
                // returns.
                ChangeFolderIdAction(_data, (folderId, mailboxAddress) =>
                {
                    return !_isToDb ? GetFolderIdFromDb(folderId, mailboxAddress) : GetFolderIdToDb(folderId, mailboxAddress);
                });
            }

            /// <summary>
            /// Strips the mailbox-address prefix. Example: mailbox "mb" and id "mbXYZ" give "XYZ".
            /// An id without that prefix, or any id for a mailbox that is not a public folder
            /// mailbox, comes back unchanged.
            /// </summary>
            private string GetFolderIdFromDb( string folderId,  string mailboxAddress)
            {

                // Null or empty ids pass through untouched, so unset fields stay unset in both
                // directions.
                if (string.IsNullOrEmpty(folderId))
                {
                    return folderId;
                }

                if (PublicFolderUtil.IsPublicFolderMailbox(mailboxAddress) && folderId.IndexOf(mailboxAddress) == 0)
                {
                    // The length taken is the id length minus the address length, which keeps
                    // everything after the prefix.
                    return folderId.Substring(mailboxAddress.Length, folderId.Length - mailboxAddress.Length);
                }
                return folderId;
            }
            /// <summary>
            /// Adds the mailbox-address prefix for public folder mailboxes. Example: with mailbox
            /// "mb", "XYZ" becomes "mbXYZ". Ids of other mailboxes are not changed.
            /// </summary>
            private string GetFolderIdToDb( string folderId,  string mailboxAddress)
            {

                if (string.IsNullOrEmpty(folderId))
                {
                    return folderId;
                }

                if (PublicFolderUtil.IsPublicFolderMailbox(mailboxAddress))
                {
                    // An id that already starts with the address is returned as it is, so a second
                    // conversion does not prefix it twice.
                    if (folderId.IndexOf(mailboxAddress) == 0)
                    {
                        return folderId;
                    }
                    return string.Format("{0}{1}", mailboxAddress, folderId);
                }
                return folderId;
            }
        }
    }
}
