using System.Collections.Generic;
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.Model;

namespace Pellara.Office365.SharePoint.Protect.Utils
{
    /// <summary>
    /// The catalog keeps no list templates (a restore reads them from the web it restores to): the tree backup
    /// writes the templates of a web to the log only.
    /// </summary>
    internal static class DataCacheListTemplateExtension
    {
        /// <summary>
        /// An empty sequence logs nothing. The cache argument is not read; it only lets callers
        /// write this as an extension call.
        /// </summary>
        public static void AddWebListTempates(this IDataCache cache, IEnumerable<IArcListTemplate> listTemplates, IArcWeb web)
        {
            foreach (var template in listTemplates)
                LogFactory.LogInstance.WriteProg(string.Format("list template [{0}] [{1}] of web [{2}]", template.Name, template.Id, web.Url));
        }
    }
}
