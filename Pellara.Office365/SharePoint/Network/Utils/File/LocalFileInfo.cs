/*
 * Describes a local file with its SharePoint-style version label, modification time and comment.
 * IsMajorVersion decides from the label whether it is a major version.
 */
using Pellara.Office365.Log;
using System;

namespace Pellara.Office365.SharePoint.Network.Utils.File
{
    public class LocalFileInfo
    {
        /// <summary>
        /// 绝对路径
        /// </summary>
        public string LocalFilePath;

        /// <summary>
        /// 如果版本号最后一位为0，则它是主版本，例如可能会发现文档的版本路径为名为 Project1.docx 且具有主版本 (1.0), 
        /// 次版本 (1.1、1.2 和 1.9), 以及第二主版本 (2.0) 和子次版本 (2.1、2.2、2.3 和 2.9)的库;
        /// </summary>
        public string Version;
        public string LocalFileName;

        public DateTime Modified;

        public string VersionComment;

        public bool IsMajorVersion()
        {
            bool ret = false;
            try
            {
                // Parses the text after the last dot: "2.0" ends in 0 and is major, while "1.3" is
                // minor. With no dot, pos is -1 and the whole label is parsed. A non-numeric tail
                // counts as major.
                int pos = Version.LastIndexOf('.');
                string lastNumStr = Version.Substring(pos + 1);
                int lastNum = -1;
                if (int.TryParse(lastNumStr, out lastNum))
                {
                    if (lastNum == 0)
                    {
                        ret = true;
                    }
                    else
                    {
                        ret = false;
                    }
                }
                else
                {
                    ret = true;
                }
            }
            catch (Exception e)
            {
                LogFactory.LogInstance.WriteError("IsMajorCheckIn exception, ex.Message:{0}", e.Message);
                ret = false;
            }
            return ret;
        }
    }
}
