/*
 * Reads a web's change log page by page through the pooled client context, passing every change to
 * IncrementChangeUtil. MergeSiteChange afterwards merges the collected changes and logs a summary,
 * and QuerySiteChange returns the token to resume from.
 */
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.Network;
using Pellara.Office365.SharePoint.Util.Tree;
using Pellara.Office365.Util;
using Microsoft.SharePoint.Client;
using System.Text;

namespace Pellara.Office365.SharePoint.Protect
{
    public class NetworkService
    {
        /// <summary>
        /// Merges first so the log shows merged results. View changes are merged but not written to
        /// the log.
        /// </summary>
        internal void MergeSiteChange()
        {
            IncrementChangeUtil.MergeChanges();

            StringBuilder sb = new StringBuilder();
            WebChanges.Instance.ToStringForLog(sb);
            ListChanges.Instance.ToStringForLog(sb);
            ItemChanges.Instance.ToStringForLog(sb);
            LogFactory.LogInstance.WriteInfo("Changes stastics", "After merged, the information: \r\n{0}", sb.ToString());
        }

        internal string QuerySiteChange(UriEx rootUrl, UriEx url, string lastChangeToken, SharePointTreeWithSelect selectedTree)
        {
            // Starts from the stored token and advances it after every non-empty page. If no
            // change is found, the input token comes back unchanged.
            string changeStart = lastChangeToken;
            int changeCount = 0;
            bool isContinue = true;

            // The loop ends only when the callback sees an empty page and sets isContinue to
            // false.
            while (isContinue)
            {
                SharePointContextPool.GetInstance(rootUrl).ExecuteQuery(url,
                              (context) =>
                              {
                                  // The two true arguments ask for all change object types and all
                                  // change types; filtering happens afterwards by type and
                                  // selection.
                                  ChangeQuery cq = new ChangeQuery(true, true);
                                  cq.ChangeTokenStart = new ChangeToken { StringValue = changeStart };

                                  ChangeCollection cc = context.Web.GetChanges(cq);
                                  context.Load(cc);
                                  context.ExecuteQuery();

                                  changeCount += cc.Count;
                                  if (cc.Count == 0)
                                      isContinue = false;
                                  else
                                  {
                                      AddChangeInformation(cc, selectedTree);
                                      // The last change's token becomes the next start, so the
                                      // next request returns only newer changes.
                                      changeStart = cc[cc.Count - 1].ChangeToken.StringValue;
                                  }
                              }
                              , "Get web {0} changes."
                              , url
                    );
            }

            return changeStart;
        }

        private void AddChangeInformation(ChangeCollection changeCollection, SharePointTreeWithSelect selectedTree)
        {
            foreach (Change change in changeCollection)
            {
                IncrementChangeUtil.DoForChange(change, selectedTree);
            }
        }
    }
}
