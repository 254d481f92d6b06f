/*
 * Classifies list base template numbers as document or supported by set membership, and builds a
 * list's folder path under a backup root.
 */
using Pellara.Office365.Exchange.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using Pellara.Office365.SharePoint.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Pellara.Office365.SharePoint.Util
{
    public static class ListExtension
    {
        /// <summary>
        /// 109 is in both sets; 115, 119 and 700 count as documents but are not supported, while
        /// 100 and 120 are supported but not documents.
        /// </summary>
        public readonly static HashSet<int> DocumentBaseTemplates = new HashSet<int>() { 101, 109, 115, 119, 700 };
        //from
        //http://msdn.microsoft.com/en-us/library/office/microsoft.sharepoint.client.listbasetype.aspx
        public readonly static HashSet<int> SupportListType = new HashSet<int>() { 100, 101, 109, 120 };
        public static string GetListPath(string rootFolder, string webRelativeUrl, string listRootFolderName, int baseTemplate)
        {
            string wwwFolder = IOEx.PathCombine(rootFolder, webRelativeUrl);

            // [ list root folder path ]
            // 1. under Document members Library
            // 2. under Lists members Lists 

            if (baseTemplate.IsDocument())
                // Document Library
            {
                // E.g. template 101 with root R, web W and folder Docs combines R, W and Docs in
                // that order.
                wwwFolder = IOEx.PathCombine(wwwFolder, listRootFolderName);
            }
            else
                // other list
            {
                // Template 100 is not in the document set, so the same inputs combine R, W, Lists
                // and Docs.
                wwwFolder = IOEx.PathCombine(wwwFolder, "Lists");
                wwwFolder = IOEx.PathCombine(wwwFolder, listRootFolderName);
            }
            return wwwFolder;
        }

        public static bool IsDocument(this int listBaseTemplate)
        {
            return DocumentBaseTemplates.Contains(listBaseTemplate);
        }

        public static bool IsSupport(this int listBaseTemplate)
        {
            return SupportListType.Contains(listBaseTemplate);
        }
    }
}
