/*
 * Keeps a static registry of known database schema versions and reads and writes the version
 * recorded in a Version.log file. InitDbVersion builds one instance per version and indexes them
 * by Version. GetNeedUpgradeVersions returns the versions newer than a given one, in ascending
 * order, for the upgrade loop to apply. Subclasses override Up and IsNeedUpgrade to do the real
 * schema work; the base methods do nothing and return true. The log file holds two length-prefixed
 * UTF-8 strings, the version number and its description, written and read with BinaryWriter and
 * BinaryReader.
 */
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Log;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Pellara.Office365.SharePoint.Protect.Upgrade
{
    public class DbVersion : IDisposable
    {
        #region 静态成员

        //所有Version
        public static DbVersion Version0;

               public static DbVersion Version7_0_4455_328;

        public static DbVersion Version8_0;

        /// <summary>
        /// 存放所有的DbVerion列表。
        /// </summary>
        public static Dictionary<Version, DbVersion> AllVersions;

        //排序后的所有Version
        public static List<DbVersion> SortedVersions;

        /// <summary>
        /// 初始化所有的版本号
        /// </summary>
        public static void InitDbVersion()
        {
            // Version0 is the baseline: a missing or empty Version.log maps to it, and
            // GetNewestVersion starts its search from it.
            Version0 = new DbVersion(new Version(7, 0), "the first version for sharepoint database");
            Version7_0_4455_328 = new Version7_0_4455_328();
            Version8_0 = new Version8_0();


            // The collection initializer calls Add, so two versions with the same DatabaseVersion
            // would make InitDbVersion throw.
            AllVersions = new Dictionary<Version, DbVersion>()
            {
                {Version0.DatabaseVersion,Version0 },
                {Version7_0_4455_328.DatabaseVersion,Version7_0_4455_328 },
                {Version8_0.DatabaseVersion,Version8_0 }
            };
        }

        /// <summary>
        /// 获取需要升级的版本列表
        /// </summary>
        /// <param name="currentVersion"></param>
        /// <returns></returns>
        public static List<DbVersion> GetNeedUpgradeVersions(DbVersion currentVersion)
        {
            // The sorted list is built only once, on first use; the second null check inside the
            // lock stops two threads from both building it.
            if (SortedVersions == null)
            {
                lock (AllVersions)
                {
                    if (SortedVersions == null)
                    {
                        SortedVersions = new List<DbVersion>();
                        SortedVersions.AddRange(AllVersions.Values);
                        SortedVersions.Sort((m1, m2) =>
                        {
                            return m1.DatabaseVersion.CompareTo(m2.DatabaseVersion);
                        });
                    }
                }
            }
            List<DbVersion> needUpgradeVersions = new List<DbVersion>();
            foreach (var eachDbVersion in SortedVersions)
            {
                // Only versions strictly greater than the current one are kept. For example, a
                // current version of 7.0 skips Version0, which is also 7.0, and keeps every later
                // version in ascending order.
                if (currentVersion.DatabaseVersion >= eachDbVersion.DatabaseVersion)
                {
                    continue;
                }
                needUpgradeVersions.Add(eachDbVersion);
            }
            return needUpgradeVersions;
        }

        public static DbVersion GetNewestVersion()
        {
            // Scans all registered versions and keeps the largest; Version0 is returned only when
            // nothing is larger.
            var newestVersion = Version0;
            foreach (var knowVersion in AllVersions.Values)
            {
                if (newestVersion.DatabaseVersion < knowVersion.DatabaseVersion) newestVersion = knowVersion;
            }
            return newestVersion;
        }
        #endregion

        /// <summary>
        /// 数据库版本号
        /// </summary>
        public Version DatabaseVersion { get; private set; }
        /// <summary>
        /// 数据库Upgrade修改的说明
        /// </summary>
        public string VersionDescription { get; private set; }
        /// <summary>
        /// store the rootfolder
        /// </summary>
        public string RootDataFolder { get; set; }

        /// <summary>
        /// Initialized to false in the constructor; no shown code reads or changes it.
        /// </summary>
        internal bool ErrorInCorrect { get; set; }


        #region protected 构造函数

        /// <summary>
        /// Protected, so versions are created only by InitDbVersion and by subclasses.
        /// </summary>
        protected DbVersion(Version versionNumber, string versionDescription)
        {
            this.DatabaseVersion = versionNumber;
            this.VersionDescription = versionDescription;
            this.ErrorInCorrect = false;
        }
        /// <summary>
        /// Called by the upgrade loop with an open transaction on one database file. A step that
        /// throws makes that file roll back, while the return value is ignored there.
        /// </summary>
        public virtual bool Up(ContextForUpgrade context)
        {
            return true;
        }
        public virtual bool Down()
        {
            return true;
        }

        /// <summary>
        /// 校验时，需要遍历所有数据库，此函数判断对于特定数据库文件，是否需要Check，
        /// 以便减少无用Check，加快速度。
        /// </summary>
        /// <param name="catalogFile"></param>
        /// <returns></returns>
        public virtual bool IsNeedUpgrade(string catalogFile)
        {
            // The upgrade code calls this with the mount folder path and with each .sqlite file
            // path, so overrides must handle both kinds of argument.
            return true;
        }

        #endregion

        /// <summary>
        /// Please note use one context to do check is not safe trans
        /// </summary>
        /// <param name="isCorrect"></param>
        /// <param name="checkedMessage"></param>
        /// <returns></returns>
        public virtual bool Check(bool isCorrect, out string checkedMessage)
        {
            checkedMessage = string.Empty;
            return true;
        }


        #region 升级版本操作函数

        /// <summary>
        /// 获取数据库文本中的版本
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static DbVersion GetDbVersionFromFile(string fileName)
        {
            // A null, empty or missing file name means no version has been recorded, so it is
            // treated as the baseline.
            if (string.IsNullOrEmpty(fileName) || !IOEx.FileExist(fileName))
                return Version0;

            SafeFileHandle fileHandle = null;
            try
            {
                using (var fs = IOEx.CreateFileStream(fileName, true, out fileHandle, IOExFileMode.OpenExisting_ReadOnly, true))
                {
                    // An empty file is also treated as the baseline instead of letting ReadString
                    // fail at end of stream.
                    if (fs.Length == 0) return Version0;
                    using (BinaryReader reader = new BinaryReader(fs, Encoding.UTF8))
                    {
                        string dbVersion = reader.ReadString();
                        // The description is read only to step past it; the registry's own
                        // instance supplies the returned description.
                        string dbVersionDescription = reader.ReadString();
                        var key = Version.Parse(dbVersion);
                        // A version string that is not registered throws KeyNotFoundException, and
                        // a malformed one makes Version.Parse throw, so this expects InitDbVersion
                        // to have run first.
                        return AllVersions[key];
                    }
                }
            }
            finally
            {
                IOEx.SafeHandleDisposal(fileHandle);
            }
        }

        /// <summary>
        /// Writes one fixed string to a new file as a probe that the volume can still be written
        /// to.
        /// </summary>
        public static void WriteTestFileToTheDisk(string fileName)
        {
            SafeFileHandle fileHandle = null;
            try
            {
                using (var fs = IOEx.CreateFileStream(fileName, true, out fileHandle, IOExFileMode.CreateNew_Write, false))
                {
                    using (BinaryWriter write = new BinaryWriter(fs, Encoding.UTF8))
                    {
                        write.Write(
                            "Testing by writing some data to check if the Mounted volume is still accessible or not");
                    }
                }
            }
            finally
            {
                if (fileHandle != null)
                {
                    IOEx.SafeHandleDisposal(fileHandle);
                }
            }
        }

        /// <summary>
        /// 写入最新的数据库版本
        /// </summary>
        /// <param name="fileName"></param>
        public static void WriteNewestDbVersionToFile(string fileName)
        {
            var newestVersion = GetNewestVersion();

            // Reads the existing file first, so the write is skipped when the file already records
            // the newest version.
            var existedLogVersion = GetDbVersionFromFile(fileName);

            //newestVersion always not null becuase GetDbVersionFromFile will return Version0 if logfile not exist
            if (existedLogVersion.DatabaseVersion == newestVersion.DatabaseVersion)
            {
                return;
            }
            SafeFileHandle fileHandle = null;
            try
            {
                using (var fs = IOEx.CreateFileStream(fileName, true, out fileHandle,
                    IOExFileMode.CreateNew_Write, false))
                {
                    using (BinaryWriter write = new BinaryWriter(fs, Encoding.UTF8))
                    {
                        // Writes the same two-string layout that GetDbVersionFromFile reads back.
                        write.Write(newestVersion.DatabaseVersion.ToString());
                        write.Write(newestVersion.VersionDescription);
                    }
                }
            }
            finally
            {
                if (fileHandle != null)
                {
                    IOEx.SafeHandleDisposal(fileHandle);
                }
            }
        }
        #endregion

        public virtual void Dispose()
        {
        }
    }
}
