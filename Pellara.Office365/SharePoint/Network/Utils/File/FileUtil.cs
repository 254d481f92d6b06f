/*
 * Manages temporary download files and opens files through the Win32 CreateFile call.
 * InsertDownloadFile maps a final path to a fresh temp file in a folder under the system temp
 * directory. The caller writes to that temp file and then calls DownloadFinished, which copies it
 * onto the final path, reports the size and deletes it. Two mirrored dictionaries, guarded by one
 * lock, hold the mapping in both directions. JobFinished removes the whole temp folder, and the
 * next request for a temp path creates a new one.
 */
using Pellara.Office365.Log;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Pellara.Office365.SharePoint.Network.Utils.File
{
	public class FileUtil
	{
		private static object _singleThreadLock = new object();
		private static object _obj = new object();
		private static string _tempFolderRoot = null;
		//Dictionary to store download file path or temp download file path
		private static object _obj_for_dictionary = new object();
		/// <summary>
		/// Each entry in this map has its inverse in the other dictionary, and both dictionaries
		/// change only together under _obj_for_dictionary.
		/// </summary>
		private static Dictionary<string, string> dictionary_finalfilepath_tempfilepath = new Dictionary<string, string>();
		private static Dictionary<string, string> dictionary_tempfilepath_finalfilepath = new Dictionary<string, string>();

		/// <summary>
		/// Opening files through CreateFile lets the path first pass through
		/// NativeUtil.ConvertDirectoryPath. It also returns a SafeFileHandle, which callers receive
		/// and dispose themselves.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		private static extern SafeFileHandle CreateFile(
			[MarshalAs(UnmanagedType.LPTStr)] string filename,
			[MarshalAs(UnmanagedType.U4)] FileAccess access,
			[MarshalAs(UnmanagedType.U4)] FileShare share,
			IntPtr securityAttributes,
			[MarshalAs(UnmanagedType.U4)] FileMode creationDisposition,
			[MarshalAs(UnmanagedType.U4)] int flagsAndAttributes,
			IntPtr templateFile);

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern bool GetFileSizeEx(IntPtr hFile, out long lpFileSize);
		/// <summary>
		/// Insert a final downloadFilePath,backup needs to download file and restore file to it.
		/// System will interact with your temp file by your final path,
		/// when finish the operation, call DownloadFinished to Convert temp file to your defined path
		/// </summary>
		/// <param name="downloadFilePath"></param>
		/// <returns>temp file path on disk</returns>
		public static string InsertDownloadFile(string downloadFilePath)
		{
			string finalFilePath = downloadFilePath;
			string tempfilePath = null;
			lock (_obj_for_dictionary)
			{
				// A final path that is already mapped is reset. Both mappings are dropped and the
				// old final and temp files are deleted, with any deletion error swallowed, so a
				// repeated insert starts from scratch.
				if (dictionary_finalfilepath_tempfilepath.TryGetValue(finalFilePath, out tempfilePath))
				{

					try
					{

						dictionary_finalfilepath_tempfilepath.Remove(finalFilePath);
						dictionary_tempfilepath_finalfilepath.Remove(tempfilePath);
						if (Pellara.Office365.Native.NativeUtil.Instance.IsFileExist(finalFilePath))
						{
							System.IO.File.Delete(finalFilePath);
						}
						if (System.IO.File.Exists(tempfilePath))
						{
							System.IO.File.Delete(tempfilePath);
						}
					}
					catch (Exception)
					{

					}
				}
				//No any file can map to current path,so we generate a new temp file and record in dictionary
				tempfilePath = Path.Combine(TempFolderRoot, GetTempFileName());
				dictionary_finalfilepath_tempfilepath.Add(finalFilePath, tempfilePath);
				dictionary_tempfilepath_finalfilepath.Add(tempfilePath, finalFilePath);
			}

			return tempfilePath;

		}
		/// <summary>
		/// Call this when download is finish. System will convert temp file to downloadFilePath. check InsertDownloadFile perform.
		/// </summary>
		/// <param name="tempFilePath"></param>
		public static void DownloadFinished(string tempFilePath, out long lFileSize)
		{
			// The whole copy runs under the dictionary lock, so inserts and other finishes wait
			// until it completes.
			lock (_obj_for_dictionary)
			{
				
				lFileSize = 0;
				string finalFilePath;
				// An unknown temp path leaves lFileSize at 0 and touches no file.
				if (dictionary_tempfilepath_finalfilepath.TryGetValue(tempFilePath, out finalFilePath))
				{
					SafeFileHandle destHandle = null;
					try
					{
						dictionary_tempfilepath_finalfilepath.Remove(tempFilePath);
						dictionary_finalfilepath_tempfilepath.Remove(finalFilePath);
						if (System.IO.File.Exists(tempFilePath))
						{
							using (FileStream oInSource = System.IO.File.OpenRead(tempFilePath))
							{

								using (var fsDest = CreateFileStream(finalFilePath, false, out destHandle))
								{
									// CreateFileStream opens with OpenOrCreate, so the length is
									// cut to 0 to drop any older, longer content before the copy.
									// lFileSize is the final file's length after the copy.
									fsDest.SetLength(0);
									oInSource.CopyTo(fsDest);
									lFileSize = fsDest.Length;
								}
							}
						}

					}
					catch (Exception)
					{
						throw;
					}
					finally
					{
						// The temp file is deleted even if the copy failed, and the mapping was
						// already removed, so that download cannot be finished again.
						if (destHandle != null)
						{
							destHandle.Dispose();
						}
						if (System.IO.File.Exists(tempFilePath))
						{
							System.IO.File.Delete(tempFilePath);
						}
					}
				}
			}
		}
		/// <summary>
		/// Delete the temp folder.
		/// </summary>
		public static void JobFinished()
		{
			// If the recursive delete throws, the error is swallowed and _tempFolderRoot keeps its
			// value, so later temp files go to the same folder.
			try
			{
				Directory.Delete(TempFolderRoot, true);
				lock (_obj) { _tempFolderRoot = null; }
			}
			catch (Exception)
			{

			}
		}
		private static string TempFolderRoot
		{
			get
			{
				// This is double-checked initialisation. The outer check skips the lock once a
				// folder exists, and the inner check stops two threads that both saw null from
				// creating two folders.
				if (string.IsNullOrEmpty(_tempFolderRoot))
				{
					lock (_obj)
					{
						if (string.IsNullOrEmpty(_tempFolderRoot))
						{
							string path = Path.GetTempPath();
							// The GUID suffix gives each initialisation its own folder named SP_
							// followed by the GUID.
							string tempfolderName = "SP_" + Guid.NewGuid().ToString();
							path = Path.Combine(path, tempfolderName);
							if (!DirectoryUtil.Exists(path))
							{
								DirectoryUtil.CreateDirectory(path);
							}
							_tempFolderRoot = path;
						}
					}
				}
				return _tempFolderRoot;
			}
		}
		private static string GetTempFileName()
		{
			return Guid.NewGuid().ToString();
		}


        public static bool IsFileExist(string fileName)
        {
            return Pellara.Office365.Native.NativeUtil.Instance.IsFileExist(fileName);
        }
        public static bool Copy(string sourceFileName, string destFileName)
        {
            bool result = false;
            System.IO.FileStream sourceStream = null;
            System.IO.FileStream destStream = null;
            SafeFileHandle sourceHandle = null;
            SafeFileHandle destHandle = null;
            try
            {
                // Any failure in opening or copying is logged at Fatal level and reported as false
                // instead of thrown. The finally block disposes whatever was opened, including
                // objects already closed above.
                sourceStream = FileUtil.OpenReadStream(sourceFileName, out sourceHandle);
                destStream = FileUtil.CreateFileStream(destFileName, false, out destHandle);
                // Truncation matters because the destination is opened with OpenOrCreate. Without
                // it, a shorter source would leave the tail of the old file in place.
                destStream.SetLength(0);
                sourceStream.CopyTo(destStream);
                destStream.Close();
                destHandle.Close();
                sourceStream.Close();
                sourceHandle.Close();
                result = true;
            }
            catch (Exception e)
            {
                LogFactory.LogInstance.WriteException(LogLevel.Fatal, e.Message, e, true);
                result = false;
            }
            finally
            {
                if (sourceStream != null)
                {
                    sourceStream.Dispose();
                }
                if (destStream != null)
                {
                    destStream.Dispose();
                }
                if (sourceHandle != null)
                {
                    sourceHandle.Dispose();
                }
                if (destHandle != null)
                {
                    destHandle.Dispose();
                }
            }
            return result;
        }
		/// <summary>
		/// Returns null, with fileHandle also null, when opening fails for any reason. Otherwise
		/// the caller owns both the stream and the handle.
		/// </summary>
		public static FileStream OpenRead(string filePath, out SafeFileHandle fileHandle)
		{
			FileStream fileStream = null;
			fileHandle = null;
			try
			{
				fileStream = FileUtil.OpenReadStream(filePath, out fileHandle);
			}
			catch (Exception)
			{
			}
			return fileStream;
		}
		private static FileStream OpenReadStream(string filePath, out SafeFileHandle fileHandle)
		{
			const int FILE_ATTRIBUTE_NORMAL = 0x00000080;
			filePath = Pellara.Office365.Native.NativeUtil.Instance.ConvertDirectoryPath(filePath, true);
			// FileShare.ReadWrite lets other handles keep reading and writing the file while it is
			// open. An invalid handle is turned into the matching exception from the last Win32
			// error.
			SafeFileHandle handle = CreateFile(filePath, FileAccess.Read, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
			if (handle.IsInvalid)
			{
				Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
			}
			fileHandle = handle;
			return new FileStream(handle, FileAccess.Read);
		}
        public static void DeleteFile(string lpFileName)
        {
			Pellara.Office365.Native.NativeUtil.Instance.Delete(lpFileName);
        }
		public static FileStream CreateFileStream(string filePath, bool isWriteThrough, out SafeFileHandle fileHandle)
		{
			SafeFileHandle handle = null;
			FileStream stream = null;
			try
			{
				const int FILE_ATTRIBUTE_NORMAL = 0x00000080;
				// The unchecked cast keeps the 0x80000000 bit pattern in a signed int.
				const int FILE_FLAG_WRITE_THROUGH = unchecked((int)0x80000000);
				int flags = FILE_ATTRIBUTE_NORMAL;
				if (isWriteThrough)
				{
					flags |= FILE_FLAG_WRITE_THROUGH;
				}
				filePath = Pellara.Office365.Native.NativeUtil.Instance.ConvertDirectoryPath(filePath, true);
				// OpenOrCreate keeps existing content, so callers that rewrite a file set its
				// length to 0 themselves.
				SafeFileHandle fileHandlet = CreateFile(filePath, FileAccess.ReadWrite, FileShare.ReadWrite, IntPtr.Zero, FileMode.OpenOrCreate, flags, IntPtr.Zero);
				
				if (fileHandlet.IsInvalid)
				{
					Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
				}
				handle = fileHandlet;
			}
			catch (DirectoryNotFoundException ex)
			{
				// Only DirectoryNotFoundException is logged here; other exceptions propagate to
				// the caller.
				LogFactory.LogInstance.WriteException(LogLevel.Fatal, ex.Message, ex, true);
			}

			stream = new FileStream(handle, FileAccess.ReadWrite);
			fileHandle = handle;
			return stream;
		}

		public static void WriteAllText(string path, string contents)
		{
			SafeFileHandle destHandle = null;
			FileStream stream = null;
			try
			{
				// The StreamWriter uses its default UTF-8 encoding without a byte order mark.
				// Disposing it flushes and closes stream, so the later Dispose calls close it
				// again.
				stream = FileUtil.CreateFileStream(path, false, out destHandle);
				if (stream != null)
				{
					stream.SetLength(0);
					StreamWriter sw = new StreamWriter(stream);
					sw.Write(contents);
					sw.Dispose();
				}
			}
			catch (Exception)
			{
				throw;
			}
			finally
			{
				if (destHandle != null)
				{
					destHandle.Dispose();
				}
				if (stream != null)
				{
					stream.Dispose();
				}
			}
		}
	}
}
