/*
 * Copies a SharePoint list item's file details and version history out of CSOM objects into plain
 * properties for download code. The constructor reads item.File and its Versions, so those must
 * already be loaded in the client context. Each version becomes a ListItemFileVersion, and
 * GetFileCount counts the main file plus those versions.
 */
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pellara.Office365.SharePoint.Network.Utils.File
{
    /// <summary>
    /// sharepoint document that includes main file and versions
    /// </summary>
    public class ListItemForDownloading
    {

        /// <summary>
        /// Not filled by the constructor; stays null until a caller assigns it.
        /// </summary>
        public string LocalPath { get; set; }

        public string FileServerRelativeUrl { get; set; }

        public string FileUIVersionLabel { get; set; }

        public string FileName { get; set; }

        public Guid FileUniqueId { get; set; }

        public string FileTitle { get; set; }

        public int ListItemId { get; set; }

        public long FileLength { get; set; }

        public string ListItemDisplayName { get; set; }

        public List<ListItemFileVersion> FileVersions { get; set; }

        public ListItemForDownloading(ListItem item)
        {
            this.FileServerRelativeUrl = item.File.ServerRelativeUrl;
            this.FileUIVersionLabel = item.File.UIVersionLabel;
            this.FileName = item.File.Name;
            this.ListItemDisplayName = item.DisplayName;
            this.ListItemId = item.Id;
            this.FileUniqueId = item.File.UniqueId;
            this.FileTitle = item.File.Title;
            this.FileLength = item.File.Length;

            // A null Versions collection becomes an empty list, so GetFileCount and callers never
            // see a null FileVersions.
            if (item.File.Versions != null)
            {
                this.FileVersions = new List<ListItemFileVersion>(item.File.Versions.Count);
                foreach (FileVersion version in item.File.Versions)
                {
                    this.FileVersions.Add(new ListItemFileVersion(version));
                }
            }
            else
                this.FileVersions = new List<ListItemFileVersion>();
        }

        public int GetFileCount()
        {
            // The main file plus one per version, e.g. 3 versions give 4 files.
            return 1 + FileVersions.Count;
        }
    }

    /// <summary>
    /// Plain copy of one FileVersion's label, ID, check-in comment, length and URL.
    /// </summary>
    public class ListItemFileVersion
    {
        public string VersionLabel;

        public int VersionId;

        public string VersionCheckInComment;

        public long VersionLength;

        public string VersionUrl;

        public ListItemFileVersion(FileVersion version)
        {
            this.VersionLabel = version.VersionLabel;
            this.VersionId = version.ID;
            this.VersionCheckInComment = version.CheckInComment;
            this.VersionLength = version.Length;
            this.VersionUrl = version.Url;
        }
    }
}
