using Pellara.Office365.SharePoint.Service;
using Pellara.Office365.Util;

namespace Pellara.Office365.SharePoint.Network
{
    public partial class NetworkServiceFactory
    {
        /// <summary>
        /// Loads from the server a site, its webs with their metadata and their lists (the backup's loads).
        /// </summary>
        public static IArcWebServiceForClientData NewArcWebServiceForBackupClientdata(UriEx rootUrl)
        {
            // Same concrete type as NewArcWebServiceForBackupMetadata. Each call builds a new
            // instance, which the caller sees only through the client-data interface.
            return new DefaultArcWebServiceForBackup(rootUrl);
        }

        /// <summary>
        /// Loads from the server the metadata of a web: fields, folders, content types, users, groups,
        /// role definitions and assignments, list templates.
        /// </summary>
        public static IArcWebServiceForMetaData NewArcWebServiceForBackupMetadata(UriEx rootUrl)
        {
            return new DefaultArcWebServiceForBackup(rootUrl);
        }

        /// <summary>
        /// Loads from the server the items of a list, page by page.
        /// </summary>
        public static IArcListServiceForClientData NewArcListServiceForBackupClientdata(UriEx rootUrl)
        {
            // Same concrete type as NewArcListServiceForBackupMetadata. Each call builds a new
            // instance, exposed only through the client-data interface.
            return new DefaultArcListServiceForBackup(rootUrl);
        }

        /// <summary>
        /// Loads from the server the fields, views, content types and role assignments of a list.
        /// </summary>
        public static IArcListServiceForMetaData NewArcListServiceForBackupMetadata(UriEx rootUrl)
        {
            return new DefaultArcListServiceForBackup(rootUrl);
        }

        /// <summary>
        /// Downloads the files, file versions and attachments of list items into rootFolder, as tasks of its TaskManager.
        /// </summary>
        public static IArcListItemFileServiceForBackup NewArcListItemFileServiceForBackup(UriEx rootUrl, string rootFolder)
        {
            // Each call builds a new instance bound to this rootUrl and rootFolder.
            return new DefaultArcListItemFileServiceForBackup(rootUrl, rootFolder);
        }
    }
}
