using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Network.Utils;
using Microsoft.SharePoint.Client;
using System;

namespace Pellara.Office365.SharePoint.Network.Model
{
    internal class ArcFolderWithClientObject : ClientObjectBase<Folder>, IArcFolder
    {
        private readonly Folder _folder = null;

        public ArcFolderWithClientObject(Folder clientObject) : base(clientObject)
        {
            _folder = clientObject;
        }

        public long PID
        {
            get; set;
        }

        public string Name
        {
            get { return _folder.Name; }
        }

        public Guid UniqueId
        {
            get { return _folder.UniqueId; }
        }

        /// <summary>
        /// The id of the folder's list item; 0 for a folder that is no list item (the root folder of a list).
        /// </summary>
        public int ListItemId
        {
            get { return _folder.ListItemAllFields.IsClientObjectValid() ? _folder.ListItemAllFields.Id : 0; }
        }
    }
}
