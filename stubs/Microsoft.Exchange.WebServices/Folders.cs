// Stand-in for the EWS Managed API: what a client does with folders and items of a mailbox (Mailboxes.cs): bind a
// well-known folder or a folder by id, list a folder's child folders (FindFolders, a page at a time), create a folder
// (Save under a parent), bind an item by id, delete it, and create an item from its MIME content (Save in a folder).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum WellKnownFolderName
    {
        MsgFolderRoot,
        PublicFoldersRoot,
    }

    public enum DeleteMode
    {
        HardDelete,
        SoftDelete,
        MoveToDeletedItems,
    }

    public class FolderSchema
    {
        internal FolderSchema()
        {
        }

        internal static readonly PropertyDefinition Id = new PropertyDefinition("Id", typeof(FolderId));

        public static readonly PropertyDefinition DisplayName = new PropertyDefinition("DisplayName", typeof(string));
        public static readonly PropertyDefinition FolderClass = new PropertyDefinition("FolderClass", typeof(string));
    }

    /// <summary>The content of an item in MIME form, with its character set.</summary>
    public sealed class MimeContent
    {
        public MimeContent(string characterSet, byte[] content)
        {
            CharacterSet = characterSet;
            Content = content;
        }

        public string CharacterSet { get; set; }

        public byte[] Content { get; set; }

        public override string ToString()
        {
            return Content == null ? string.Empty : Encoding.GetEncoding(string.IsNullOrEmpty(CharacterSet) ? "utf-8" : CharacterSet).GetString(Content);
        }
    }

    /// <summary>A page of FindFolders: at most PageSize folders from Offset on.</summary>
    public sealed class FolderView
    {
        public FolderView(int pageSize)
        {
            if (pageSize < 1) throw new ArgumentException("The page size must be greater than zero.");
            PageSize = pageSize;
        }

        public int PageSize { get; set; }

        public int Offset { get; set; }
    }

    public sealed class FindFoldersResults : IEnumerable<Folder>
    {
        internal FindFoldersResults(List<Folder> folders, bool moreAvailable, int? nextPageOffset)
        {
            Folders = folders;
            MoreAvailable = moreAvailable;
            NextPageOffset = nextPageOffset;
        }

        public List<Folder> Folders { get; private set; }

        public bool MoreAvailable { get; private set; }

        public int? NextPageOffset { get; private set; }

        public IEnumerator<Folder> GetEnumerator()
        {
            return Folders.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed partial class ExchangeService
    {
        public FindFoldersResults FindFolders(FolderId parentFolderId, FolderView view)
        {
            StandInMailbox mailbox = StandInMailbox.OpenHolding(this, parentFolderId.UniqueId, ServiceError.ErrorFolderNotFound);
            var children = mailbox.Folders.Where(m => m.ParentId == parentFolderId.UniqueId).ToList();
            var page = children.Skip(view.Offset).Take(view.PageSize).Select(m => Folder.FromStandIn(this, m)).ToList();
            bool more = view.Offset + page.Count < children.Count;
            return new FindFoldersResults(page, more, more ? view.Offset + page.Count : (int?)null);
        }
    }
}
