using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace Pellara.Office365.Exchange.Util
{
    /// <summary>
    /// The file and directory operations on System.IO.
    /// isConvertDir asks for the long path form (\\?\) on Windows; paths need no such form here.
    /// A '\' in a path is read as a directory separator (see IOEx.ToLocalPath).
    /// </summary>
    public class IOHelper : IIOFromC
    {
        private static string P(string path)
        {
            return IOEx.ToLocalPath(path);
        }

        #region directory

        public virtual bool DirectoryExist(string dir, bool isConvertDir = false)
        {
            return Directory.Exists(P(dir));
        }

        public virtual string CreateDirectory(string dir, bool isConvertDir = false)
        {
            Directory.CreateDirectory(P(dir));
            return dir;
        }

        public virtual string CreateDirectoryIfNotExist(string dir, bool isConvertDir = false)
        {
            if (!DirectoryExist(dir, isConvertDir))
            {
                CreateDirectory(dir, isConvertDir);
            }
            return dir;
        }

        /// <summary>
        /// deletes the folder with all it holds; a folder that is not there is left alone.
        /// </summary>
        public virtual void DirectoryDelete(string dir, bool isConvertDir = false)
        {
            string path = P(dir);
            if (!Directory.Exists(path))
            {
                return;
            }
            Directory.Delete(path, true);
        }

        public virtual void DirectoryMove(string sourceDirName, string destDirName, bool isConvertDir = false)
        {
            Directory.Move(P(sourceDirName), P(destDirName));
        }

        /// <summary>
        /// the folder that holds dir (a trailing separator of dir is not counted); null for a root.
        /// </summary>
        public virtual string GetParentDirectory(string dir, bool isConvertDir = false)
        {
            string path = P(dir);
            string trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (trimmed.Length == 0 || trimmed.EndsWith(Path.VolumeSeparatorChar.ToString()))
            {
                // a root like "/" or "C:\"
                return null;
            }
            return Path.GetDirectoryName(trimmed);
        }

        public virtual IEnumerable<string> FindDirectories(string rootPath, bool isRecurse = false, bool isConvertDir = false)
        {
            return Directory.GetDirectories(P(rootPath), "*", Option(isRecurse)).ToList();
        }

        public virtual DateTime GetDirectoryLastModifyTime(string dir, bool isConvertDir = false)
        {
            return Directory.GetLastWriteTime(P(dir));
        }

        /// <summary>
        /// copies the folder (and its sub folders when isRecurse) into desFolder, empty folders too.
        /// </summary>
        public virtual void CopyDirectory(string sourceFolder, string desFolder, bool isRecurse = false, bool overWrite = false, bool isConvertDir = false, bool copyFileByNativeCopy = false)
        {
            CopyFolder(P(sourceFolder), P(desFolder), isRecurse, overWrite);
        }

        /// <summary>
        /// copies the files of a folder (and of its sub folders when isRecurse) into desFolder.
        /// </summary>
        /// <returns>the total size copied.</returns>
        public virtual long CopyFileOfFolder(string sourceFolder, string desFolder, bool isRecurse = false,
            bool overWrite = false, bool isConvertDir = false, bool copyFileByNativeCopy = false)
        {
            return CopyFolder(P(sourceFolder), P(desFolder), isRecurse, overWrite);
        }

        private long CopyFolder(string sourceFolder, string desFolder, bool isRecurse, bool overWrite)
        {
            long total = 0;
            Directory.CreateDirectory(desFolder);
            foreach (string file in Directory.GetFiles(sourceFolder))
            {
                long size = FileCopy(file, Path.Combine(desFolder, Path.GetFileName(file)), overWrite);
                if (size > 0)
                {
                    total += size;
                }
            }

            if (isRecurse)
            {
                foreach (string dir in Directory.GetDirectories(sourceFolder))
                {
                    total += CopyFolder(dir, Path.Combine(desFolder, Path.GetFileName(dir)), true, overWrite);
                }
            }
            return total;
        }

        /// <summary>
        /// moves the files of sourceFolder (not its sub folders) into desFolder, replacing files of the same name.
        /// </summary>
        public virtual void MoveChildFileOfDir(string sourceFolder, string desFolder, bool isConvertDir = false)
        {
            string des = P(desFolder);
            Directory.CreateDirectory(des);
            foreach (string file in Directory.GetFiles(P(sourceFolder)))
            {
                FileMove(file, Path.Combine(des, Path.GetFileName(file)), true);
            }
        }

        #endregion

        #region find files

        public virtual bool FindFile(string dirPath, string fileName, bool isRecurse = false, bool isConvertDir = false)
        {
            string path = P(dirPath);
            if (!Directory.Exists(path))
            {
                return false;
            }
            return Directory.GetFiles(path, "*", Option(isRecurse))
                .Any(m => string.Equals(Path.GetFileName(m), fileName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// the files whose name matches regexStr (case is ignored, as file names are on Windows).
        /// </summary>
        public virtual IEnumerable<string> FindFiles(string dirPath, string regexStr, bool isRecurse = false, bool isConvertDir = false)
        {
            Regex regex = new Regex(regexStr, RegexOptions.IgnoreCase);
            return Directory.GetFiles(P(dirPath), "*", Option(isRecurse))
                .Where(m => regex.IsMatch(Path.GetFileName(m)))
                .ToList();
        }

        public virtual IEnumerable<string> FindFiles(string dirPath, bool isRecurse = false, bool isConvertDir = false)
        {
            return Directory.GetFiles(P(dirPath), "*", Option(isRecurse)).ToList();
        }

        public virtual IEnumerable<DirInfo> FindFilesWithSize(string dirPath, bool isRecurse = false, bool isConvertDir = false)
        {
            return new DirectoryInfo(P(dirPath)).GetFiles("*", Option(isRecurse))
                .Select(m => new DirInfo(m.FullName, false) { FileSize = m.Length })
                .ToList();
        }

        private static SearchOption Option(bool isRecurse)
        {
            return isRecurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        }

        #endregion

        #region file

        public virtual bool FileExist(string filePath, bool isConvertDir = false)
        {
            return File.Exists(P(filePath));
        }

        public virtual string GetFileName(string file)
        {
            return Path.GetFileName(P(file));
        }

        /// <summary>
        /// deletes the file, read-only or not; a file that is not there is left alone.
        /// </summary>
        public virtual void FileDelete(string path, bool isConvertDir = false)
        {
            string file = P(path);
            if (!File.Exists(file))
            {
                return;
            }
            File.SetAttributes(file, FileAttributes.Normal);
            File.Delete(file);
        }

        /// <returns>the size copied; -1 when desFilePath is there and overWrite is false.</returns>
        public virtual long FileCopy(string sourceFilePath, string desFilePath, bool overWrite = false, bool isConvertDir = false, bool copyFileByNativeCopy = false)
        {
            string source = P(sourceFilePath);
            string des = P(desFilePath);
            if (!overWrite && File.Exists(des))
            {
                return -1;
            }
            File.Copy(source, des, overWrite);
            return new FileInfo(des).Length;
        }

        /// <returns>true when the file was moved; false when the source is not there,
        /// or desFilePath is there and overwrite is false.</returns>
        public virtual bool FileMove(string sourceFilePath, string desFilePath, bool overwrite, bool isConvertDir = false)
        {
            string source = P(sourceFilePath);
            string des = P(desFilePath);
            if (!File.Exists(source))
            {
                return false;
            }
            if (File.Exists(des))
            {
                if (!overwrite)
                {
                    return false;
                }
                FileDelete(des);
            }
            File.Move(source, des);
            return true;
        }

        public virtual DateTime GetFileCreateTime(string filePath, bool isConvertDir = false)
        {
            return File.GetCreationTime(P(filePath));
        }

        /// <summary>
        /// Creates or overwrites a file in the specified path.
        /// </summary>
        public virtual void CreateFile(string filePath, bool isConvertDir = false)
        {
            using (File.Create(P(filePath)))
            {
            }
        }

        #endregion

        #region stream and handle

        /// <summary>
        /// opens the file and gives its handle; the handle stays open until SafeHandleDisposal.
        /// </summary>
        /// <param name="isWriteThrough">writes go to the disk, not to a cache</param>
        public virtual SafeFileHandle CreateFileHandle(string filePath,
            bool isWriteThrough, IOExFileMode fileMode, bool read, bool isConvertDir = false)
        {
            FileStream stream = OpenFileStream(filePath, isWriteThrough, fileMode, read);
            SafeFileHandle handle = stream.SafeFileHandle;
            // the handle outlives this stream object: it must not be closed by the stream's finalizer.
            GC.SuppressFinalize(stream);
            return handle;
        }

        /// <summary>
        /// the streams of the handles CreateFileStream gave out: SafeHandleDisposal of such a handle closes its stream.
        /// </summary>
        private static readonly ConditionalWeakTable<SafeFileHandle, FileStream> StreamOfHandle = new ConditionalWeakTable<SafeFileHandle, FileStream>();

        /// <summary>
        /// opens a file stream. fileHandle is the stream's file handle, but the stream owns the file: disposing the stream
        /// closes it, and disposing fileHandle after that does nothing (the callers do both; Mono throws
        /// ObjectDisposedException when a handle is released twice). SafeHandleDisposal(fileHandle) closes the stream.
        /// </summary>
        /// <param name="read">true: read the file, false: write it.</param>
        public virtual FileStream CreateFileStream(string filePath, bool isWriteThrough,
            out SafeFileHandle fileHandle, IOExFileMode fileMode, bool read, bool isConvertDir = false)
        {
            FileStream stream = OpenFileStream(filePath, isWriteThrough, fileMode, read);
            fileHandle = new SafeFileHandle(stream.SafeFileHandle.DangerousGetHandle(), false);
            StreamOfHandle.Add(fileHandle, stream);
            return stream;
        }

        private static FileStream OpenFileStream(string filePath, bool isWriteThrough, IOExFileMode fileMode, bool read)
        {
            // IOExFileMode has the values of System.IO.FileMode.
            FileMode mode = (FileMode)(int)fileMode;
            FileAccess access = read ? FileAccess.Read : FileAccess.Write;
            FileShare share = read ? FileShare.ReadWrite : FileShare.Read;
            FileOptions options = isWriteThrough ? FileOptions.WriteThrough : FileOptions.None;
            return new FileStream(P(filePath), mode, access, share, 4096, options);
        }

        /// <returns>The number of bytes written to the file.</returns>
        public virtual int WriteFile(SafeFileHandle fileHandle, byte[] buffer, int offset, int length)
        {
            FileStream stream = new FileStream(fileHandle, FileAccess.Write, 1);
            stream.Write(buffer, offset, length);
            stream.Flush();
            // the handle belongs to the caller: the stream's finalizer must not close it.
            GC.SuppressFinalize(stream);
            return length;
        }

        public virtual void SafeHandleDisposal(SafeFileHandle fileHandle)
        {
            FileStream stream;
            if (fileHandle != null && StreamOfHandle.TryGetValue(fileHandle, out stream))
            {
                StreamOfHandle.Remove(fileHandle);
                stream.Dispose();
            }
            if (fileHandle != null && !fileHandle.IsClosed)
            {
                fileHandle.Dispose();
            }
        }

        public virtual void StreamDisposal(FileStream stream)
        {
            if (stream != null)
            {
                stream.Dispose();
            }
        }

        /// <returns>The total number of bytes read into the buffer: less than length only at the end of the stream.</returns>
        public virtual int ReadDataFromStream(Stream stream, byte[] buffer, int offset, int length)
        {
            int total = 0;
            while (total < length)
            {
                int read = stream.Read(buffer, offset + total, length - total);
                if (read <= 0)
                {
                    break;
                }
                total += read;
            }
            return total;
        }

        /// <summary>
        /// Read bytes data from stream, from its position to its end.
        /// </summary>
        public virtual byte[] ReadBytes(Stream stream)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        public virtual void WriteDataToStream(Stream stream, byte[] buffer, int offset, int length)
        {
            stream.Write(buffer, offset, length);
        }

        #endregion
    }
}
