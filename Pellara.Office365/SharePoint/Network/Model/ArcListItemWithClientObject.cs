using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Network.Utils;
using Microsoft.SharePoint.Client;
using System;

namespace Pellara.Office365.SharePoint.Network.Model
{
    /// <summary>
    /// A list item loaded from the server. FieldValues (its field values as ValuesOfField JSON), RelativeUrl (FileRef)
    /// and RelativeDirUrl (FileDirRef) are set by DataConvertToArc.
    /// </summary>
    internal class ArcListItemWithClientObject : ClientObjectBase<ListItem>, IArcListItemEx, IClientObject
    {
        private readonly ListItem _listItem = null;

        public ArcListItemWithClientObject(ListItem clientObject) : base(clientObject)
        {
            _listItem = clientObject;
        }

        public int Id
        {
            get { return _listItem.Id; }
        }

        public Guid ParentListId
        {
            get { return _listItem.ParentList.Id; }
        }

        public string Client_Title
        {
            get
            {
                object title;
                return _listItem.FieldValues.TryGetValue("Title", out title) && title != null ? title.ToString() : null;
            }
        }

        public bool HasAttachments
        {
            get
            {
                object attachments;
                return _listItem.FieldValues.TryGetValue("Attachments", out attachments) && attachments is bool && (bool)attachments;
            }
        }

        public bool HasFile
        {
            get { return _listItem.FileSystemObjectType == FileSystemObjectType.File && _listItem.File.IsClientObjectValid(); }
        }

        public int FileSystemType
        {
            get { return (int)_listItem.FileSystemObjectType; }
        }

        public Guid FileId
        {
            get { return HasFile ? _listItem.File.UniqueId : Guid.Empty; }
        }

        public string FieldValues
        {
            get; set;
        }

        public string RelativeUrl
        {
            get; set;
        }

        public string RelativeDirUrl
        {
            get; set;
        }
    }
}
