using System;
using System.Collections.Generic;
using System.IO;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Log;

namespace Pellara.Office365.Exchange.Data
{
    /// <summary>
    /// the product a temp folder is for; SetRootTempFolderName takes it (or its number).
    /// </summary>
    public enum AppType
    {
        Exchange = 0,
        SharePoint = 1,
    }

    /// <summary>
    /// Temp copies of a catalog (the *.sqlite files of a session folder), so that a job works on a
    /// local, writable copy: for a restore, for a database upgrade (then copied back), and for a backup
    /// (the last catalog is copied in, the new one is copied back to the session).
    /// The folders are made under CloudConfig.Instance.TempFolder (the system temp folder when it is empty),
    /// in a sub folder named by SetRootTempFolderName.
    /// </summary>
    public static class TempFolderObj
    {
        /// <summary>
        /// the files of a catalog: sqlite databases with their journals.
        /// </summary>
        private const string CatalogFilePattern = @"\.sqlite(-journal|-wal|-shm)?$";

        private static string _rootTempFolderName = AppType.Exchange.ToString();

        public static void SetRootTempFolderName(AppType appType)
        {
            _rootTempFolderName = appType.ToString();
        }

        public static void SetRootTempFolderName(int appType)
        {
            _rootTempFolderName = Enum.IsDefined(typeof(AppType), appType) ? ((AppType)appType).ToString() : appType.ToString();
        }

        public static TempFolderForRestoreObj NewRestoreTempFolderObj()
        {
            return new TempFolderForRestoreObj();
        }

        public static TempFolderForUpgradeDatabaseObj NewUpgradeDbTempFolderObj()
        {
            return new TempFolderForUpgradeDatabaseObj();
        }

        /// <summary>
        /// the backup callers keep the temp catalog until the end of the COM call;
        /// it is deleted with the other static objects then (InitDisposeStaticObject.DisposeObject).
        /// </summary>
        public static TempFolderForBackupObj NewBackupTempFolderObj()
        {
            TempFolderForBackupObj result = new TempFolderForBackupObj();
            InitDisposeStaticObject.RegisterDisposeObjectAction(result.DeleteTempFolder);
            return result;
        }

        private static string GetRootTempFolder()
        {
            string tempFolder = CloudConfig.Instance.TempFolder;
            if (string.IsNullOrEmpty(tempFolder))
            {
                tempFolder = Path.GetTempPath();
            }
            return IOEx.PathCombine(tempFolder, _rootTempFolderName);
        }

        public abstract class TempFolderObjBase
        {
            protected readonly string TempFolder;

            protected TempFolderObjBase(string kind)
            {
                TempFolder = IOEx.PathCombine(GetRootTempFolder(), string.Format("{0}_{1}", kind, Guid.NewGuid().ToString("N")));
            }

            /// <summary>
            /// copies the catalog files found directly in catalogFolder into the temp folder.
            /// </summary>
            protected long CopyCatalogFiles(string catalogFolder)
            {
                IOEx.CreateDirectoryIfNotExist(TempFolder);
                long total = 0;
                foreach (string file in IOEx.FindFiles(catalogFolder, CatalogFilePattern, false))
                {
                    long size = IOEx.FileCopy(file, IOEx.PathCombine(TempFolder, IOEx.GetFileName(file)), true);
                    if (size > 0)
                    {
                        total += size;
                    }
                }
                return total;
            }

            /// <summary>
            /// copies the temp folder into currentCatalogFolder, or only copyFiles (paths in the temp folder) when given.
            /// </summary>
            /// <returns>the size copied.</returns>
            protected long CopyTempTo(string currentCatalogFolder, bool overWrite, bool isRecurse, List<string> copyFiles)
            {
                if (!IOEx.DirectoryExist(TempFolder))
                {
                    // the job made no catalog
                    return 0;
                }

                IOEx.CreateDirectoryIfNotExist(currentCatalogFolder);
                if (copyFiles == null)
                {
                    return IOEx.Helper.CopyFileOfFolder(TempFolder, currentCatalogFolder, isRecurse, overWrite);
                }

                long total = 0;
                string tempFolder = Path.GetFullPath(TempFolder).TrimEnd(Path.DirectorySeparatorChar);
                foreach (string file in copyFiles)
                {
                    string fullName = Path.GetFullPath(IOEx.PathCombine(TempFolder, file));
                    string relative = fullName.StartsWith(tempFolder + Path.DirectorySeparatorChar)
                        ? fullName.Substring(tempFolder.Length + 1)
                        : Path.GetFileName(fullName);
                    string desFile = IOEx.PathCombine(currentCatalogFolder, relative);
                    IOEx.CreateDirectoryIfNotExist(IOEx.GetParentDirectory(desFile));
                    long size = IOEx.FileCopy(fullName, desFile, overWrite);
                    if (size > 0)
                    {
                        total += size;
                    }
                }
                return total;
            }

            public void DeleteTempFolder()
            {
                try
                {
                    IOEx.DirectoryDelete(TempFolder);
                }
                catch (Exception ex)
                {
                    LogFactory.LogInstance.WriteLog(LogLevel.WARN, string.Format("Deleting the temp folder {0} failed: {1}", TempFolder, ex.Message));
                }
            }
        }

        public class TempFolderForRestoreObj : TempFolderObjBase
        {
            internal TempFolderForRestoreObj() : base("Restore")
            {
            }

            /// <summary>
            /// copies the catalog of the organization (catalogFolder) into a new temp folder.
            /// </summary>
            /// <returns>the temp catalog folder.</returns>
            public string CopyCatalogToTemp(string catalogFolder, string organization)
            {
                long size = CopyCatalogFiles(catalogFolder);
                LogFactory.LogInstance.WriteLog(LogLevel.INFO, string.Format("Copied the catalog {0} of {1} to {2}, size {3}.", catalogFolder, organization, TempFolder, size));
                return TempFolder;
            }
        }

        public class TempFolderForUpgradeDatabaseObj : TempFolderObjBase
        {
            internal TempFolderForUpgradeDatabaseObj() : base("Upgrade")
            {
            }

            /// <returns>the temp catalog folder.</returns>
            public string CopyCatalogToTemp(string catalogFolder)
            {
                CopyCatalogFiles(catalogFolder);
                return TempFolder;
            }

            /// <summary>
            /// copies the upgraded catalog back: all of it, or only copyFiles (the changed files) when given.
            /// </summary>
            /// <returns>the size copied.</returns>
            public long CopyTempToCurrentCatalog(string currentCatalogFolder, bool overWrite = true, bool isRecurse = true, List<string> copyFiles = null)
            {
                return CopyTempTo(currentCatalogFolder, overWrite, isRecurse, copyFiles);
            }
        }

        public class TempFolderForBackupObj : TempFolderObjBase
        {
            internal TempFolderForBackupObj() : base("Backup")
            {
            }

            /// <summary>
            /// the temp folder where the backup keeps its catalog; made when it is not there.
            /// </summary>
            public string GetCurrentCatalogTempFolder()
            {
                return IOEx.CreateDirectoryIfNotExist(TempFolder);
            }

            /// <summary>
            /// an incremental backup goes on from the catalog that the session folder holds: copy it in.
            /// </summary>
            public void CopyLastCatalogToTempFolder(string lastCatalogFolder)
            {
                if (!IOEx.DirectoryExist(lastCatalogFolder))
                {
                    IOEx.CreateDirectoryIfNotExist(TempFolder);
                    return;
                }
                long size = CopyCatalogFiles(lastCatalogFolder);
                LogFactory.LogInstance.WriteLog(LogLevel.INFO, string.Format("Copied the last catalog {0} to {1}, size {2}.", lastCatalogFolder, TempFolder, size));
            }

            /// <summary>
            /// copies the catalog of the backup to the session folder.
            /// </summary>
            /// <returns>the size copied.</returns>
            public long CopyTempToCurrentCatalog(string currentCatalogFolder, bool overWrite, bool isRecurse)
            {
                return CopyTempTo(currentCatalogFolder, overWrite, isRecurse, null);
            }
        }
    }
}
