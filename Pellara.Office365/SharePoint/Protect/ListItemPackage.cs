/*
 * Bundles one list item's records, its file, folder, data, file versions and attachments, into
 * public fields with no logic.
 */
using Pellara.Office365.SharePoint.DbModel;
using System.Collections.Generic;

namespace Pellara.Office365.SharePoint.Protect {
    public class ListItemPackage {

        public ArcListItem ListItem;
        public ArcFile ListItemFile;
        public ArcListItemFolder listItemFolder;
        public ArcListItemData ListItemData;
        /// <summary>
        /// These sequences have no initializer, so they stay null until assigned and callers must
        /// check before enumerating.
        /// </summary>
        public IEnumerable<ArcFileVersion> ListItemFileVersions;
        public IEnumerable<ArcAttachment> ListItemAttachments;
    }
}
