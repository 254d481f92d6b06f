/*
 * Read-only description of one file to download: its server URL and name, its local target path
 * and its size.
 */
namespace Pellara.Office365.SharePoint.Model
{
    public interface IArcAttachmentForDownloading
    {
        string LocalFilePath
        {
            get;
        }
        string ServerUrl
        {
            get;
        }
        string ServerFileName
        {
            get;
        }
        long Size
        {
            get;
        }
    }
}
