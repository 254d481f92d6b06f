/*
 * Formats a byte count as a readable size in Bytes, KB, MB or GB, using 1024-based units.
 */
using System;

namespace Pellara.Office365.SharePoint.Network.Utils.File
{
    public class ConvertByte
    {
        /// <summary>
        /// 字节单位转换
        /// </summary>
        /// <param name="int64Byte"></param>
        /// <returns>返回字符串</returns>
        public static string Convert(long int64Byte)
        {
            string backstring = null;
            // Integer division picks the largest unit reaching 1. For example, 1536 gives
            // 1536/1024 = 1, then 0 at the MB step, so it prints "1.5 KB" with one decimal.
            // Anything of 1024 GB or more still prints in GB.
            if (int64Byte / 1024 == 0)
            {
                backstring = int64Byte.ToString() + " Bytes";
            }
            else if (int64Byte / 1024 / 1024 == 0)
            {
                backstring = string.Format("{0:n1} KB", int64Byte / 1024f);
            }
            else if (int64Byte / 1024 / 1024 / 1024 == 0)
            {
                backstring = string.Format("{0:n1} MB", int64Byte / 1024f / 1024f);
            }
            else
            {
                backstring = string.Format("{0:n1} GB", int64Byte / 1024f / 1024f / 1024f);
            }
            return backstring;
        }
    }
}
