using System;
using System.IO;

namespace Pellara.Office365.Exchange.Util
{
    public static class AssemblyPathUtil
    {
        /// <summary>
        /// the folder that holds the Office 365 assemblies (this library).
        /// </summary>
        /// <param name="isEndWithSeparator">true: the folder ends with a directory separator.</param>
        public static string GetOffice365BinFolder(bool isEndWithSeparator)
        {
            string location = typeof(AssemblyPathUtil).Assembly.Location;
            string folder = string.IsNullOrEmpty(location)
                ? AppDomain.CurrentDomain.BaseDirectory
                : Path.GetDirectoryName(location);

            folder = folder.TrimEnd(Path.DirectorySeparatorChar);
            if (isEndWithSeparator)
            {
                folder += Path.DirectorySeparatorChar;
            }
            return folder;
        }
    }
}
