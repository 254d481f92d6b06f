/*
 * Picks the backup engine from CloudConfig.Instance.SharePointMultiThread and passes the same six
 * arguments through: BackupAsync when the setting is on, BackupForChangeWithProgress otherwise.
 */
using System.Net;
using Pellara.Office365.Exchange.Util.Setting;

namespace Pellara.Office365.SharePoint.Protect.Backup
{
    public class BackupFactory
	{
		public static BackupForChange GetInstance(
			string rootFolder, 
			string userName, 
			string password, 
			string rootUrl, 
			bool isFull, 
            string tempCatalogPath)
		{
		    if (CloudConfig.Instance.SharePointMultiThread)
		    {
                // These connection settings are process-wide and stay raised after this call; the
                // idle time is in milliseconds.
                System.Net.ServicePointManager.DefaultConnectionLimit = 100;
                System.Net.ServicePointManager.MaxServicePointIdleTime = 500;
                return new BackupAsync(rootFolder, userName, password, rootUrl, isFull, tempCatalogPath);
		    }
		    else
		    {
                return new BackupForChangeWithProgress(rootFolder, userName, password, rootUrl, isFull, tempCatalogPath);
            }
		}
	}
}
