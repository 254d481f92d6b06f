using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32.SafeHandles;
using Pellara.Office365.Exchange.Ex;

namespace Pellara.Office365.Exchange.Util
{
    /// <summary>
    /// The file and directory operations of the whole product, through one IIOFromC instance.
    /// A failed operation checks whether the volume of the job folder (see SetMountVolPath) is still there.
    /// The paths the callers build are written with '\'; where '/' is the directory separator,
    /// a '\' in a path given here is read as a directory separator too.
    /// </summary>
    public static class IOEx
    {
        internal static readonly IIOFromC Helper = new IOHelperWithException();

        /// <summary>
        /// the existing folder that stands for the volume of the current job folder.
        /// </summary>
        private static volatile string _mountVolPath;

        #region path

        /// <summary>
        /// turns the separators of a path into the ones of this machine.
        /// </summary>
        internal static string ToLocalPath(string path)
        {
            if (string.IsNullOrEmpty(path) || Path.DirectorySeparatorChar == '\\')
            {
                return path;
            }
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }

        public static string PathCombine(string path1, string path2)
        {
            return Path.Combine(ToLocalPath(path1), ToLocalPath(path2));
        }

        /// <summary>
        /// remembers the folder of the job (backup destination, session or data folder) given by the caller,
        /// so that a later IO error can tell whether its volume has gone. The path itself is kept as it is.
        /// </summary>
        public static void SetMountVolPath(ref string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            // the nearest folder of the path that exists now: the job may create the rest later.
            string folder = ToLocalPath(path);
            try
            {
                folder = Path.GetFullPath(folder);
                while (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                {
                    folder = Path.GetDirectoryName(folder);
                }
            }
            catch (Exception)
            {
                folder = null;
            }
            _mountVolPath = folder;
        }

        /// <summary>
        /// called with the exception of a failed IO operation: when the volume of the job folder is gone,
        /// throws an Office365ExistException that stops the job; else returns and the caller rethrows ex.
        /// </summary>
        public static void CheckMountVolPath(Exception ex)
        {
            string mountVolPath = _mountVolPath;
            if (ex == null || string.IsNullOrEmpty(mountVolPath))
            {
                return;
            }

            if (!Directory.Exists(mountVolPath))
            {
                throw new Office365ExistException(ex, ExistReason.VolumeDismount);
            }
        }

        #endregion

        #region directory

        public static bool DirectoryExist(string dir, bool isConvertDir = false)
        {
            return Helper.DirectoryExist(dir, isConvertDir);
        }

        public static string CreateDirectory(string dir, bool isConvertDir = false)
        {
            return Helper.CreateDirectory(dir, isConvertDir);
        }

        public static string CreateDirectoryIfNotExist(string dir, bool isConvertDir = false)
        {
            return Helper.CreateDirectoryIfNotExist(dir, isConvertDir);
        }

        public static void DirectoryDelete(string dir, bool isConvertDir = false)
        {
            Helper.DirectoryDelete(dir, isConvertDir);
        }

        public static void DirectoryMove(string sourceDirName, string destDirName, bool isConvertDir = false)
        {
            Helper.DirectoryMove(sourceDirName, destDirName, isConvertDir);
        }

        public static string GetParentDirectory(string dir, bool isConvertDir = false)
        {
            return Helper.GetParentDirectory(dir, isConvertDir);
        }

        /// <summary>
        /// the full paths of the sub folders.
        /// </summary>
        public static List<string> FindDirectories(string rootPath, bool isRecurse = false, bool isConvertDir = false)
        {
            return Helper.FindDirectories(rootPath, isRecurse, isConvertDir).ToList();
        }

        /// <summary>
        /// the full paths of the files whose name matches regexStr.
        /// </summary>
        public static IEnumerable<string> FindFiles(string dirPath, string regexStr, bool isRecurse = false, bool isConvertDir = false)
        {
            return Helper.FindFiles(dirPath, regexStr, isRecurse, isConvertDir);
        }

        #endregion

        #region file

        public static bool FileExist(string filePath, bool isConvertDir = false)
        {
            return Helper.FileExist(filePath, isConvertDir);
        }

        public static string GetFileName(string file)
        {
            return Helper.GetFileName(file);
        }

        public static void FileDelete(string path, bool isConvertDir = false)
        {
            Helper.FileDelete(path, isConvertDir);
        }

        /// <returns>the size copied, -1 when the file was not copied.</returns>
        public static long FileCopy(string sourceFilePath, string desFilePath, bool overWrite = false, bool isConvertDir = false, bool copyFileByNativeCopy = false)
        {
            return Helper.FileCopy(sourceFilePath, desFilePath, overWrite, isConvertDir, copyFileByNativeCopy);
        }

        /// <returns>true when the file was moved.</returns>
        public static bool FileMove(string sourceFilePath, string desFilePath, bool overwrite, bool isConvertDir = false)
        {
            return Helper.FileMove(sourceFilePath, desFilePath, overwrite, isConvertDir);
        }

        /// <summary>
        /// Creates or overwrites a file in the specified path.
        /// </summary>
        public static void CreateFile(string filePath, bool isConvertDir = false)
        {
            Helper.CreateFile(filePath, isConvertDir);
        }

        /// <summary>
        /// opens a file stream; fileHandle is the handle of the stream, to be released by SafeHandleDisposal.
        /// </summary>
        /// <param name="read">true: read the file, false: write it.</param>
        public static FileStream CreateFileStream(string filePath, bool isWriteThrough, out SafeFileHandle fileHandle,
            IOExFileMode fileMode = IOExFileMode.Create, bool read = false, bool isConvertDir = false)
        {
            return Helper.CreateFileStream(filePath, isWriteThrough, out fileHandle, fileMode, read, isConvertDir);
        }

        public static void SafeHandleDisposal(SafeFileHandle fileHandle)
        {
            Helper.SafeHandleDisposal(fileHandle);
        }

        #endregion
    }
}
