/*
 * Keeps a process-wide record of which mailboxes hold public folders and which mailbox holds each
 * public folder, so callers can test addresses and folders against it. PublicFolderUtil is a
 * static front end that forwards every call to one lazily created PublicFolderMailboxCollection.
 * The Set methods must run before the lookups, which otherwise see empty maps and return false,
 * null or no ids. The maps only grow until the registered dispose action swaps in a fresh, empty
 * collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using Pellara.Office365.Exchange.Util;
using System.Collections.Concurrent;
using Pellara.Office365.Exchange.Data.Mail;
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Data.Account;

namespace Pellara.Office365.Exchange.Data.Increment
{
    public static class PublicFolderUtil
    {
        public static readonly string PublicFolderDisplayName = "Public Folders";
        public static readonly string PublicFolderType = "Public Folders";
        public static readonly string PublicFolderName = "Public Folders";

        public static string GetPublicFolderAddress(this string mailAddress)
        {
            string domain = mailAddress.GetDomain();
            return string.Format("{0}@{1}", Util.Setting.CloudConfig.Instance.PublicFolderMailboxPrefix, domain).ToLower();
        }

        /// <summary>
        /// Null until the property below first reads it.
        /// </summary>
        private static PublicFolderMailboxCollection _publicMailboxCollectionInternal = null;
        private static object _lock = new object();
        /// <summary>
        /// Double-checked creation: the outer null test skips the lock once the collection exists,
        /// and the inner test stops two threads that both saw null from each creating a collection
        /// and registering a dispose action.
        /// </summary>
        private static PublicFolderMailboxCollection _publicMailboxCollection
        {
            get
            {
                if (_publicMailboxCollectionInternal == null)
                {
                    lock(_lock)
                    {
                        if (_publicMailboxCollectionInternal == null)
                        {
                            _publicMailboxCollectionInternal = new PublicFolderMailboxCollection();
                            // The action puts an empty collection in place rather than setting
                            // null, so earlier mappings are dropped, and this branch and its
                            // registration do not run again.
                            InitDisposeStaticObject.RegisterDisposeObjectAction(() =>
                            {
                                _publicMailboxCollectionInternal = new PublicFolderMailboxCollection();
                            }
                          );
                        }
                    }
                }

                return _publicMailboxCollectionInternal;
            }
        }

        public static bool IsPublicFolderMailbox(string mailboxAddress)
        {
            return _publicMailboxCollection.IsPublicFolderMailbox(mailboxAddress);
        }

        /// <summary>
        /// Adds both mailbox addresses and folder mappings; repeated calls add to what is already
        /// loaded and overwrite mappings for the same path or folder id.
        /// </summary>
        public static void SetPublicFolderMailbox(List<Mailbox> publicFolderMailboxes, List<PublicFolder> publicFolders)
        {
            _publicMailboxCollection.InitPublicFolderMailbox(publicFolderMailboxes,publicFolders);
        }

        public static void SetPublicFolderMailbox(List<Mailbox> publicFolderMailboxes)
        {
            _publicMailboxCollection.InitPublicFolderMailbox(publicFolderMailboxes);
        }

        /// <summary>
        /// Only catalog records whose Type is PublicFolder are added.
        /// </summary>
        public static void SetPublicFolderMailbox(IEnumerable<IMailboxDataSync> publicFolderMailboxInCatalog)
        {
            _publicMailboxCollection.InitPublicFolderMailbox(publicFolderMailboxInCatalog);
        }

        public static bool IsPublicFolderInSpecificMailbox(string location, string mailboxAddress)
        {
            return _publicMailboxCollection.IsFolderInPublicFolderMailbox(location, mailboxAddress);
        }
        /// <summary>
        /// Returns null, not an empty string, when the folder id has no mapping.
        /// </summary>
        public static string GetPublicFolderAssociatedMailbox(string folderId)
        {
            return _publicMailboxCollection.GetPublicFolderAssociatedMailbox(folderId);
        }

        /// <summary>
        /// checks mailbox associated with any folder is present in mapping or not
        /// </summary>
        /// <param name="associatedMailbox">associated Mailbox</param>
        /// <returns>True if associated mailbox present otherwise false</returns>
        public static bool IsPublicFolderAssociatedMailboxPresent(string associatedMailbox)
        {
            return _publicMailboxCollection.IsPublicFolderAssociatedMailboxPresent(associatedMailbox); 
        }
        /// <summary>
        /// return folder id containing associated mailbox
        /// </summary>
        /// <param name="associatedMailbox">enter associated mailbox</param>
        /// <returns>folder ids containing associated mailbox</returns>
        public static IEnumerable<string> EntryIdOfFolderContainingAssociatedMailbox(string associatedMailbox)
        {
            return _publicMailboxCollection.EntryIdOfFolderContainingAssociatedMailbox(associatedMailbox);
        }
    }

    /// <summary>
    /// Every access runs inside a LockWhile call on the address set or the id map; the path map has
    /// none of its own and is read and written only inside the address set's. Keys use the default
    /// case-sensitive string comparison.
    /// </summary>
    public class PublicFolderMailboxCollection
    {
        /// <summary>
        /// Keys are PublicFolder.FolderPath exactly as given, while the lookup joins display names
        /// with backslashes, so only paths stored in that form can match.
        /// </summary>
        Dictionary<string, string> _publicFolderPathToMailbox = new Dictionary<string, string>();
        /// <summary>
        /// Folder id to content mailbox address; several ids may share one mailbox, which is why
        /// the reverse lookups scan the values.
        /// </summary>
        Dictionary<string, string> _publicFolderAssociatedMailbox = new Dictionary<string, string>();
        HashSet<string> _publicMailboxAddress = new HashSet<string>();

        public void InitPublicFolderMailbox(List<Mailbox> publicFolderMailboxes, List<PublicFolder> publicFolders)
        {
            //init pulicfolder map in mailbox level
            using (_publicMailboxAddress.LockWhile(() =>
            {
                foreach (var publicMailbox in publicFolderMailboxes)
                {
                    // Duplicate addresses are skipped, so repeated loads leave one entry for each
                    // address.
                    if (!_publicMailboxAddress.Contains(publicMailbox.MailAddress))
                    {
                        _publicMailboxAddress.Add(publicMailbox.MailAddress);
                    }
                }

                //init pulicfolder map in folder level
                foreach (var folder in publicFolders)
                {
                    // A later folder with the same path replaces the earlier mailbox.
                    _publicFolderPathToMailbox[folder.FolderPath] = folder.ContentMailboxAddress;
                    using (_publicFolderAssociatedMailbox.LockWhile(() =>
                    {
                        // A null FolderId makes the dictionary throw, and a repeated id keeps the
                        // last folder's mailbox; this write uses the same LockWhile as the readers
                        // of this map.
                        _publicFolderAssociatedMailbox[folder.FolderId] = folder.ContentMailboxAddress;
                    }))
                    {
                    }
                }

            }))
            {

            }
        }

        public void InitPublicFolderMailbox(List<Mailbox> publicFolderMailboxes)
        {
            //init pulicfolder map in mailbox level
            using (_publicMailboxAddress.LockWhile(() =>
            {
                foreach (var publicMailbox in publicFolderMailboxes)
                {
                    if (!_publicMailboxAddress.Contains(publicMailbox.MailAddress))
                    {
                        _publicMailboxAddress.Add(publicMailbox.MailAddress);
                    }
                }
            }))
            {

            }
        }

        public bool IsPublicFolderMailbox(string mailboxAddress)
        {
            bool result = false;
            using (_publicMailboxAddress.LockWhile(() =>
            {
                // Exact, case-sensitive match; a null address gives false.
                result = _publicMailboxAddress.Contains(mailboxAddress);
            }))
            {

            }

            return result;
        }

        public bool IsFolderInPublicFolderMailbox(string folderLocation, string mailboxAddress)
        {
            bool result = false;
            using (_publicMailboxAddress.LockWhile(() =>
            {
                // Rebuilds the path from the location's display segments; for example, "Sales" and
                // "Reports" give "Sales\Reports", which must equal a stored FolderPath exactly.
                List<string> paths = FolderPathUtil.GetFolderDisplays(folderLocation);
                string temp = string.Join("\\", paths);
                string mailboxTemp = string.Empty;
                if (_publicFolderPathToMailbox.TryGetValue(temp, out mailboxTemp))
                {
                    // A known path that maps to a different mailbox still gives false.
                    result = mailboxTemp == mailboxAddress;
                    return;
                }

                result = false;
                return;
            }))
            {

            }

            return result;
        }

        internal void InitPublicFolderMailbox(IEnumerable<IMailboxDataSync> publicFolderMailboxInCatalog)
        {
            using (_publicMailboxAddress.LockWhile(() =>
            {
                foreach (IMailboxDataSync mailbox in publicFolderMailboxInCatalog)
                {
                    if (mailbox.Type == Office365MailboxType.PublicFolder && !_publicMailboxAddress.Contains(mailbox.MailAddress))
                        _publicMailboxAddress.Add(mailbox.MailAddress);
                }
            }))
            {
            }
        }

        /// <summary>
        /// returns associated mailbox by searching folderid in folder mapping
        /// </summary>
        /// <param name="folderId">Folder Id</param>
        /// <returns>Associated Mailbox</returns>
        public String GetPublicFolderAssociatedMailbox(string folderId)
        {
            string mailboxAssociated = string.Empty;
            using (_publicFolderAssociatedMailbox.LockWhile(() =>
            {
                // On a miss, TryGetValue writes null into the captured variable, so the empty
                // default never reaches the caller.
                _publicFolderAssociatedMailbox.TryGetValue(folderId, out mailboxAssociated);
            }))
            {

            }
            return mailboxAssociated;
        }

        /// <summary>
        /// checks mailbox associated with any folder is present in mapping or not
        /// </summary>
        /// <param name="mailboxAssociated">associated Mailbox</param>
        /// <returns>True if associated mailbox present otherwise false</returns>
        public bool IsPublicFolderAssociatedMailboxPresent(string mailboxAssociated)
        {
            bool IsMailBoxPresent = false;
            using (_publicFolderAssociatedMailbox.LockWhile(() =>
            {
                // ContainsValue scans every entry, so the cost grows with the number of mapped
                // folders.
                IsMailBoxPresent = _publicFolderAssociatedMailbox.ContainsValue(mailboxAssociated);
            }))
            {
            }
            return IsMailBoxPresent;
        }

        /// <summary>
        /// return folder id containing associated mailbox
        /// </summary>
        /// <param name="mailboxAssociated">enter associated mailbox</param>
        /// <returns>folder ids containing associated mailbox</returns>
        public IEnumerable<string> EntryIdOfFolderContainingAssociatedMailbox(string mailboxAssociated)
        {
            // A new list is filled inside the LockWhile, so later changes to the map don't alter
            // it; it is empty when no folder maps to the mailbox.
            List<string> folderIds = new List<string>();
            using(_publicFolderAssociatedMailbox.LockWhile(() =>
            {
                
                foreach (var data in _publicFolderAssociatedMailbox)
                {
                    if (data.Value == mailboxAssociated)
                        folderIds.Add(data.Key); 
                }
            }))
            {
            }
            return folderIds;
        }
    }

    /// <summary>
    /// Only FolderPath, FolderId and ContentMailboxAddress are read here, to fill the path and id
    /// maps.
    /// </summary>
    public class PublicFolder
    {
        public string Name { get; set; }

        public string Identity { get; set; }

        public string FolderPath { get; set; }

        public string ContentMailbox { get; set; }

        public string ContentMailboxGuid { get; set; }

        public string ContentMailboxAddress { get; set; }

        public string EntryId { get; set; }
        public string FolderId { get; set; }
    }
}
