/*
 * Gathers the downloadable content of one list item: attachments, file versions and a single
 * latest file, along with a display name and the ChangeReason and time of its change. Callers fill
 * it through the Add and Set methods and then read counts of files, of attachments and their
 * total.
 */
using System;
using System.Collections.Generic;

namespace Pellara.Office365.SharePoint.Model
{
    public interface IArcListFileCollections
    {
        IEnumerable<IArcAttachmentForDownloading> Attachments
        {
            get;
        }
        IEnumerable<IArcFileVersionForDownloading> FileVersions
        {
            get;
        }

        IArcFileVersionForDownloading LatestFile
        {
            get;
        }

        ChangeReason ChangeReason
        {
            get;
        }

        DateTime ChangeTime
        {
            get;
        }

        string ListItemDisplayName
        {
            get;
        }


        int GetFileCount();

        int GetAttachmentCount();

        int GetTotalFileCount();

        void AddAttachment(IArcAttachmentForDownloading arcAttachmentForDownloading);

        void SetLatestFile(IArcFileVersionForDownloading arcFile);

        void AddFileVersion(IArcFileVersionForDownloading arcFileVersion);

        void SetChangeResult(bool isAdd);
    };
}
