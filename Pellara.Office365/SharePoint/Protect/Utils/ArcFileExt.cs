/*
 * Maps SharePoint server-relative URLs to local paths under a root folder by turning slashes into
 * backslashes and appending the result to the root.
 */
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.SharePoint.DbModel;
using System;

namespace Pellara.Office365.SharePoint.Protect.Utils
{
    public static class ArcFileExtension
    {
        /// <summary>
        /// rootFolder is joined without a separator, so it must end with one:
        /// "/sites/a/Docs/x.docx" under "C:\R\" gives "C:\R\sites\a\Docs\x.docx" before
        /// IOEx.GetParentDirectory is applied, and that result is returned in strParentFolder. The
        /// file name comes from the version label and Name, such as "2.0_x.docx", not from the URL.
        /// </summary>
        public static string GetFileLocalPath(this ArcFile file, string fileRelativeUrl, string rootFolder, out string strParentFolder)
        {
            string tempFileFolder = fileRelativeUrl.Replace('/', '\\').Trim(new char[] { '\\' });
            strParentFolder = string.Format("{0}{1}", rootFolder, tempFileFolder);
            strParentFolder = IOEx.GetParentDirectory(strParentFolder, false);
            return IOEx.PathCombine(strParentFolder, string.Format("{0}_{1}", file.UIVersionLabel, file.Name));
        }
        public static string GetFolderLocalPath(string folderRelativeUrl, string rootFolder)
        {
            string tempFileFolder = folderRelativeUrl.Replace('/', '\\').Trim(new char[] { '\\' });
            return string.Format("{0}{1}", rootFolder, tempFileFolder);
        }
        /// <summary>
        /// Returns the text before the last slash, so "/sites/a/Docs/x.docx" gives "/sites/a/Docs".
        /// A string with no slash makes Substring throw ArgumentOutOfRangeException.
        /// </summary>
        public static string GetRelativeName(string url)
        {
            return url.Substring(0, url.LastIndexOf("/"));
        }


    }
}
