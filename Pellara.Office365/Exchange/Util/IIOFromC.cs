/*
 * An internal contract for file-system work: checking, listing, copying, moving and deleting files
 * and directories, reading streams, and opening raw handles or streams. Nearly every member that
 * takes a path has an isConvertDir flag that defaults to false, so callers opt in per call. The
 * notes on CreateFile describe turning a local path into the \\?\ form. Handles and streams are
 * returned to the caller, and StreamDisposal and SafeHandleDisposal are the members given for
 * releasing them.
 */
using System.Collections.Generic;
using System.IO;

namespace Pellara.Office365.Exchange.Util
{
    internal interface IIOFromC
    {
        bool DirectoryExist(string dir, bool isConvertDir = false);
        string CreateDirectory(string dir, bool isConvertDir = false);
        string CreateDirectoryIfNotExist(string dir, bool isConvertDir = false);
        void DirectoryDelete(string dir, bool isConvertDir = false);
        bool FindFile(string dirPath, string fileName, bool isRecurse = false, bool isConvertDir = false);
        /// <summary>
        /// Both overloads put optional bools after the path, so FindFiles(dir, true) binds to the
        /// overload below, while a string second argument binds here as regexStr.
        /// </summary>
        IEnumerable<string> FindFiles(string dirPath, string regexStr, bool isRecurse = false, bool isConvertDir = false);
        IEnumerable<string> FindFiles(string dirPath, bool isRecurse = false, bool isConvertDir = false);
        IEnumerable<DirInfo> FindFilesWithSize(string dirPath, bool isRecurse = false, bool isConvertDir = false);
        IEnumerable<string> FindDirectories(string rootPath, bool isRecurse = false, bool isConvertDir = false);
        void DirectoryMove(string sourceDirName, string destDirName, bool isConvertDir = false);
        string GetParentDirectory(string dir, bool isConvertDir = false);
        long FileCopy(string sourceFilePath, string desFilePath, bool overWrite = false, bool isConvertDir = false, bool copyFileByNativeCopy = false);
        void CopyDirectory(string sourceFolder, string desFolder, bool isRecurse = false, bool overWrite = false, bool isConvertDir = false, bool copyFileByNativeCopy = false);
        /// <param name="sourceFolder"></param>
        /// <param name="desFolder"></param>
        /// <param name="isRecurse"></param>
        /// <param name="overWrite"></param>
        /// <param name="isConvertDir"></param>
        /// <param name="copyFileByNativeCopy">
        /// when use native copy like PInvoke copyfile.
        /// performance is same as fast copy.
        /// </param>
        /// <returns> return copy is filesize</returns>
        long CopyFileOfFolder(string sourceFolder, string desFolder, bool isRecurse = false,
                                bool overWrite = false, bool isConvertDir = false, bool copyFileByNativeCopy = false);
        void MoveChildFileOfDir(string sourceFolder, string desFolder, bool isConvertDir = false);

        bool FileExist(string filePath, bool isConvertDir = false);
        string GetFileName(string file);
        void FileDelete(string path, bool isConvertDir = false);
        int ReadDataFromStream(Stream stream, byte[] buffer, int offset, int length);
        byte[] ReadBytes(Stream stream);
        void StreamDisposal(FileStream stream);
        void SafeHandleDisposal(Microsoft.Win32.SafeHandles.SafeFileHandle fileHandle);
        System.DateTime GetFileCreateTime(string filePath, bool isConvertDir = false);
        System.DateTime GetDirectoryLastModifyTime(string dir, bool isConvertDir = false);
        /// <summary>
        /// Returns a raw handle rather than a stream. The read flag and isWriteThrough are separate
        /// switches from the IOExFileMode value.
        /// </summary>
        Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileHandle(string filePath,
                                bool isWriteThrough,
                                IOExFileMode fileMode,
                                bool read,
                                bool isConvertDir = false);

        int WriteFile(Microsoft.Win32.SafeHandles.SafeFileHandle fileHandle, byte[] buffer, int offset, int length);

        /// <summary>
        /// Returns a FileStream and also hands back a SafeFileHandle through out, so the caller
        /// holds two disposable objects.
        /// </summary>
        FileStream CreateFileStream(string filePath,
                                            bool isWriteThrough,
                                        out Microsoft.Win32.SafeHandles.SafeFileHandle fileHandle,
                                            IOExFileMode fileMode,
                                            bool read,
                                            bool isConvertDir = false);
        bool FileMove(string sourceFilePath, string desFilePath, bool overwrite,bool isConvertDir = false);

        /// <summary>
        /// it will change C:\AA\B.txt. it will change to UNC like string path:\\?\C:\AA\B.txt
        /// but it not will change to network path.
        /// 
        /// It is used in network or unc path.
        /// </summary>
        void CreateFile(string filePath, bool isConvertDir = false);
    }

    /// <summary>
    /// The numbers 1 to 6 match System.IO.FileMode's CreateNew, Create, Open, OpenOrCreate,
    /// Truncate and Append, so a cast between the two keeps the meaning.
    /// </summary>
    public enum IOExFileMode
    {
        CreateNew = 1,
        Create = 2,
        Open = 3,
        OpenOrCreate = 4,
        Truncate = 5,
        Append = 6,
        /// <summary>
        /// CreateNew_Write carries Create's value 2, not CreateNew's 1, and the two aliases below
        /// are both Open (3). No member encodes read or write access; that comes from the separate
        /// read flag.
        /// </summary>
        CreateNew_Write = Create,
        Open_for_Read = Open,
        OpenExisting_ReadOnly = Open,
    }
}
