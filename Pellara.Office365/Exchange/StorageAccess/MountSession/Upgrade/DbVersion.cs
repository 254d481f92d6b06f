/*
 * Keeps a registry of known database versions with the upgrade step tied to each, and reads and
 * writes the version file that records which version a session's databases are at. InitDbVersion
 * must run first: it fills the static fields and AllVersions, which GetDbVersionFromFile,
 * GetNeedUpgradeVersions and GetNewestVersion all read. Subclasses override Clone, Up and the
 * checks. Each upgrade run works on clones: it sets their CatalogFolder, calls Up, collects
 * changed files through AddToCopyFileHash and then disposes them.
 */
using Pellara.Office365.Exchange.Ex;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Log;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;

namespace Pellara.Office365.Exchange.StorageAccess.MountSession.Upgrade
{
    /// <summary>
    /// Base Up returns false and IsNeedUpgrade returns true, so a version overriding neither counts
    /// as needing an upgrade but never reports a change.
    /// </summary>
    public class DbVersion : IDisposable
    {
        /// <summary>
        /// Version0 is 6.5 with no build or revision, which compares lower than every 6.5.x.y, so
        /// it is the floor GetNewestVersion starts from and the value a missing version file maps
        /// to.
        /// </summary>
        public static DbVersion Version0 = null;

        public static DbVersion Version6_5_4175_339 = null;

        public static DbVersion Version6_5_4175_668 = null;

        public static DbVersion Version7_0_4455_258 = null;

        public static DbVersion Version7_0_4455_302 = null;

        public static DbVersion Version7_0_4455_389 = null;

        /// <summary>
        /// GetDbVersionFromFile looks a parsed version up here, so a file naming a version not in
        /// this map throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<Version, DbVersion> AllVersions = null;
        /// <summary>
        /// Built from AllVersions on the first GetNeedUpgradeVersions call and kept afterwards,
        /// sorted by ascending DatabaseVersion.
        /// </summary>
        public static List<DbVersion> SortedVersions = null;

        /// <summary>
        /// Both names begin with a backslash so the substring tests match whole file names:
        /// \CatalogEx.sqlite does not contain \Catalog.sqlite.
        /// </summary>
        protected const string CatalogFileName = "\\Catalog.sqlite";

        protected const string PublicFileName = "\\CatalogEx.sqlite";

        /// <summary>
        /// Each call creates new instances and a new AllVersions, but SortedVersions is not
        /// rebuilt.
        /// </summary>
        public static void InitDbVersion()
        {
            Version0 = new DbVersion(new Version(6, 5), "the first version for office 365 database");
            Version6_5_4175_339 = new DbVersion6_5_4175_339();
            Version6_5_4175_668 = new DbVersion6_5_4175_668();
            Version7_0_4455_258 = new DbVersion7_0_4455_258();
            Version7_0_4455_302 = new DbVersion7_0_4455_302();
            Version7_0_4455_389 = new DbVersion7_0_4455_389();

            AllVersions = new Dictionary<Version, DbVersion>()
            {
                {Version0.DatabaseVersion, Version0},
                {Version6_5_4175_339.DatabaseVersion, Version6_5_4175_339},
                {Version6_5_4175_668.DatabaseVersion, Version6_5_4175_668},
                {Version7_0_4455_258.DatabaseVersion, Version7_0_4455_258},
                {Version7_0_4455_302.DatabaseVersion, Version7_0_4455_302},
                {Version7_0_4455_389.DatabaseVersion, Version7_0_4455_389}
            };
        }

        /// <summary>
        /// Returns clones of every registered version strictly newer than currentVersion, oldest
        /// first. Example: for 6.5.4175.668 the result is 7.0.4455.258, 7.0.4455.302 and
        /// 7.0.4455.389; for Version0 it is all five later versions, and Version0 itself is never
        /// cloned.
        /// </summary>
        public static List<DbVersion> GetNeedUpgradeVersions(DbVersion currentVersion)
        {
            if (SortedVersions == null)
            {
                // The null test is repeated inside the delegate given to LockWhile so concurrent
                // first calls build the list once.
                using (AllVersions.LockWhile(() => {
                    if (SortedVersions == null)
                    {
                        SortedVersions = new List<DbVersion>();
                        SortedVersions.AddRange(AllVersions.Values);

                        SortedVersions.Sort((m1, m2)=> {
                            return m1.DatabaseVersion.CompareTo(m2.DatabaseVersion);
                        });
                    }
                }))
                {}
            }

            List<DbVersion> result = new List<DbVersion>();
            foreach (var item in SortedVersions)
            {
                if (!(currentVersion.DatabaseVersion >= item.DatabaseVersion))
                {
                    // Clones keep per-run state such as CatalogFolder, CopyFiles and disposal
                    // apart from the shared registry objects.
                    result.Add(item.Clone());
                }
            }
            return result;
        }

        /// <summary>
        /// Every registered version other than Version0 must override this, since
        /// GetNeedUpgradeVersions clones them.
        /// </summary>
        public virtual DbVersion Clone()
        {
            throw new System.NotSupportedException("Please implement the function");
        }

        public static DbVersion GetNewestVersion()
        {
            DbVersion result = Version0;
            foreach (var item in AllVersions.Values)
            {
                if (result.DatabaseVersion < item.DatabaseVersion)
                {
                    result = item;
                }
            }

            return result;
        }

        public Version DatabaseVersion { get; private set; }
        public string VersionDescription { get; private set; }
        /// <summary>
        /// When true, CheckUniqueId only reports a bad id range and skips the correcting update.
        /// </summary>
        internal bool ErrorInCorrect { get; set; }

        private List<string> CopyFiles = new List<string>();

        protected DbVersion(Version versionNumber, string versionDescription)
        {
            DatabaseVersion = versionNumber;
            this.VersionDescription = versionDescription;
            ErrorInCorrect = false;
        }

        protected void AddCopyFiles(string file)
        {
            CopyFiles.Add(file);
        }

        /// <summary>
        /// Merges this step's files into the run-wide set, so a file recorded by several steps is
        /// copied once.
        /// </summary>
        public void AddToCopyFileHash(HashSet<string> files)
        {
            foreach (string item in CopyFiles)
            {
                if (!files.Contains(item))
                {
                    files.Add(item);
                }
            }
        }

        public string CatalogFolder { get; set; }

        /// <summary>
        /// Lists the files in CatalogFolder whose names end in .sqlite, so CatalogFolder must be
        /// set first.
        /// </summary>
        public IEnumerable<string> GetCatalogFiles()
        {
            return IOEx.FindFiles(this.CatalogFolder, "\\.sqlite$", false, false);
        }

        public virtual bool Up()
        {
            return false;
        }

        /// <summary>
        /// Separators are turned into backslashes before the case-sensitive substring test, so
        /// either separator matches.
        /// </summary>
        public bool IsPublicDbFile(string fileFullPath)
        {
            return fileFullPath.Replace(Path.DirectorySeparatorChar, '\\').IndexOf(PublicFileName) >= 0;
        }

        public bool IsOldDbFile(string fileFullPath)
        {
            return fileFullPath.Replace(Path.DirectorySeparatorChar, '\\').IndexOf(CatalogFileName) >= 0;
        }
        /// <summary>
        /// 默认使用SQLiteTransaction，
        /// 需要关闭使用，返回false, 并在代码中实现Transaction
        /// </summary>
        /// <returns></returns>
        public virtual bool EnableTransaction()
        {
            return true;
        }

        public virtual bool Down(ContextForUpgrade context)
        {
            return true;
        }
        /// <summary>
        /// 用于检查是否执行
        /// 这里的数据是原始数据中可能使用的版本
        /// </summary>
        /// <param name="grtFolder"></param>
        /// <returns></returns>
        public virtual bool IsNeedUpgrade(string grtFolder)
        {
            return true;
        }

        /// <summary>
        /// The default check passes with an empty message and changes nothing.
        /// </summary>
        public virtual bool Check(ContextForUpgrade context, bool isCorrect, out string checkedMessage)
        {
            checkedMessage = string.Empty;
            return true;
        }

        /// <summary>
        /// Runs after each step so pooled connections the step opened no longer hold the catalog
        /// files.
        /// </summary>
        public virtual void Dispose()
        {
            // 清空连接池 
            SQLiteConnection.ClearAllPools();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        public static DbVersion GetDbVersionFromFile(string fileName)
        {
            // A null, empty or missing path gives Version0, which makes every step pending.
            if (string.IsNullOrEmpty(fileName) || !IOEx.FileExist(fileName))
            {
                return Version0;
            }

            SafeFileHandle fileHandle = null;
            try
            {
                using (FileStream stream = IOEx.CreateFileStream(fileName, true, out fileHandle, IOExFileMode.Open, true, false))
                {
                    using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
                    {
                        // The file holds two length-prefixed UTF-8 strings as BinaryWriter writes
                        // them: the version text, then the description, which is read past and
                        // ignored.
                        string versionValue = reader.ReadString();
                        reader.ReadString();

                        // Version.Parse throws on malformed text and the lookup throws for an
                        // unregistered version; neither is caught here.
                        Version version = Version.Parse(versionValue);

                        return AllVersions[version];
                    }
                }
            }
            finally
            {
                // The native handle is released even when reading or parsing throws.
                IOEx.SafeHandleDisposal(fileHandle);
            }
        }

        /// <summary>
        /// Writes nothing when the file already names the newest version and otherwise replaces the
        /// file. Example: with no file the read gives 6.5, which differs from 7.0.4455.389, so that
        /// version and its description are written.
        /// </summary>
        public static void WriteNewestDbVersionToFile(string fileName)
        {
            DbVersion version = GetNewestVersion();
            if (GetDbVersionFromFile(fileName).DatabaseVersion == version.DatabaseVersion)
            {
                return;
            }

            SafeFileHandle fileHandle = null;
            try
            {
                using (FileStream stream = IOEx.CreateFileStream(fileName, true, out fileHandle, IOExFileMode.Create, false, false))
                {
                    using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
                    {
                        writer.Write(version.DatabaseVersion.ToString());
                        writer.Write(version.VersionDescription);
                    }
                }

            }
            finally
            {
                IOEx.SafeHandleDisposal(fileHandle);
            }
        }
    }
}
