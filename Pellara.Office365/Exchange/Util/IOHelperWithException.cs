using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32.SafeHandles;
using Pellara.Office365.Exchange.Ex;

namespace Pellara.Office365.Exchange.Util {
	/// <summary>
	/// Wraps every IOHelper operation so an Office365ExistException passes through unchanged and
	/// any other failure goes through IOEx.CheckMountVolPath before it propagates. Results and out
	/// values are returned as the base produces them. Callers holding an IOHelper reference get the
	/// default argument values declared there, not the ones repeated here.
	/// </summary>
	internal class IOHelperWithException : IOHelper {
		#region private, reduce code

		/// <summary>
		/// Office365ExistException must be caught before Exception so it skips the mount-volume
		/// check. Plain throw keeps the original stack trace; if CheckMountVolPath itself throws,
		/// that exception replaces the original.
		/// </summary>
		private void TryAction(Action action) {
			try {
				action.Invoke();
			} catch(Office365ExistException) {
				throw;
			} catch(Exception ex) {
				IOEx.CheckMountVolPath(ex);
				throw;
			}
		}

		/// <summary>
		/// Same rule as TryAction, for operations that return a value; nothing is returned when the
		/// function throws.
		/// </summary>
		private T TryFunction<T>(Func<T> function) {
			try {
				return function.Invoke();
			} catch(Office365ExistException) {
				throw;
			} catch(Exception ex) {
				IOEx.CheckMountVolPath(ex);
				throw;
			}
		}

		#endregion

		#region IO Operator

		/// <summary>
		/// 复制文件夹
		/// </summary>
		/// <param name="sourceFolder">
		/// 用来源文件夹路径
		/// </param>
		/// <param name="desFolder">
		/// 复制的目标路径
		/// </param>
		/// <param name="isRecurse">
		/// 是否复制子文件夹
		/// </param>
		/// <param name="overWrite">
		/// 是否覆盖原来的文件
		/// </param>
		public override void CopyDirectory(string sourceFolder, string desFolder, bool isRecurse = false, bool overWrite = false, bool isConvertDir = false, bool copyFileByNativeCopy = false) {
			this.TryAction(() => {
				base.CopyDirectory(sourceFolder, desFolder, isRecurse, overWrite, isConvertDir,copyFileByNativeCopy);
			});
		}

		/// <summary>
		/// 复制一个文件夹下的所有的文件到新的文件夹
		/// </summary>
		/// <param name="isConvertDir">如果是目录，则转换</param>
		/// <returns>返回实际复制的总大小</returns>
		public override long CopyFileOfFolder(string sourceFolder, string desFolder, bool isRecurse = false, bool overWrite = false,
			bool isConvertDir = false, bool copyFileByNativeCopy = false) {
			// The Action passed to TryAction cannot return a value, so the total goes into this
			// captured local. It is only read after the call completes without an exception.
			long totalCopySize = 0;
			this.TryAction(() => {
				totalCopySize = base.CopyFileOfFolder(sourceFolder, desFolder, isRecurse, overWrite, isConvertDir,copyFileByNativeCopy);
			});
			return totalCopySize;
		}

		/// <summary>
		/// 移动一个文件夹下的所有的文件到新的文件夹
		/// </summary>
		/// <param name="isConvertDir">如果是目录，则转换</param>
		public override void MoveChildFileOfDir(string sourceFolder, string desFolder, bool isConvertDir = false) {
			this.TryAction(() => {
				base.MoveChildFileOfDir(sourceFolder, desFolder, isConvertDir);
			});
		}

		/// <summary>
		/// create directory
		/// </summary>
		/// <param name="isConvertDir">如果是目录，则转换</param>
		public override string CreateDirectory(string dir, bool isConvertDir = false) {
			return this.TryFunction<string>(() => {
				return base.CreateDirectory(dir, isConvertDir);
			});
		}

		/// <summary>
		/// 如果dir 不存在 则新建dir
		/// </summary>
		/// <param name="isConvertDir">如果是目录，则转换</param>
		public override string CreateDirectoryIfNotExist(string dir, bool isConvertDir = false) {
			return this.TryFunction<string>(() => {
				return base.CreateDirectoryIfNotExist(dir, isConvertDir);
			});
		}

		/// <summary>
		/// Creates or overwrites a file in the specified path.
		/// </summary>
		/// <param name="filePath">The path and name of the file.</param>
		/// <param name="isConvertDir">如果是目录，则转换</param>
		public override void CreateFile(string filePath, bool isConvertDir = false) {
			this.TryAction(() => {
				base.CreateFile(filePath, isConvertDir);
			});
		}

		/// <summary>
		/// Writes data to an unmanaged file.
		/// </summary>
		/// <param name="fileHandle">A SafeFileHandle to the file.</param>
		/// <param name="buffer">The buffer contains the data to write to the file.</param>
		/// <param name="offset">The byte offset in the buffer at which to begin writing.</param>
		/// <param name="length">要写入的字节数</param>
		/// <returns>The number of bytes written to the file.</returns>
		public override int WriteFile(SafeFileHandle fileHandle, byte[] buffer, int offset, int length) {
			return this.TryFunction<int>(() => {
				return base.WriteFile(fileHandle, buffer, offset, length);
			});
		}

		/// <summary>
		/// 创建一个文件的句柄
		/// </summary>
		/// <param name="isWriteThrough">写操作的时候 直接到物理层，而不经过cache</param>
		/// <param name="isConvertDir">如果是目录，则转换</param>
		public override SafeFileHandle CreateFileHandle(string filePath,
			bool isWriteThrough, IOExFileMode fileMode, bool read, bool isConvertDir = false) {
			return this.TryFunction<SafeFileHandle>(() => {
				return base.CreateFileHandle(filePath, isWriteThrough, fileMode, read, isConvertDir);
			});
		}

		/// <summary>
		/// 创建文件流
		/// </summary>
		/// <param name="read">是否可读</param>
		/// <param name="isConvertDir">如果是目录，则转换</param>
		public override FileStream CreateFileStream(string filePath, bool isWriteThrough,
			out SafeFileHandle fileHandle, IOExFileMode fileMode, bool read, bool isConvertDir = false) {
			// C# forbids using an out parameter inside a lambda, so the handle goes into a
			// captured local and is copied out afterwards. If the base call throws, the copy is
			// never reached and the exception propagates.
			SafeFileHandle tempHandler = null;
			FileStream result = this.TryFunction<FileStream>(() => {
				return base.CreateFileStream(filePath, isWriteThrough, out tempHandler, fileMode, read, isConvertDir);
			});
			fileHandle = tempHandler;
			return result;
		}

		/// <summary>
		/// 删除文件夹
		/// </summary>
		/// <param name="isConvertDir">如果是目录，则转换</param>
		public override void DirectoryDelete(string dir, bool isConvertDir = false) {
			this.TryAction(() => {
				base.DirectoryDelete(dir, isConvertDir);
			});
		}

		/// <summary>
		/// 判断一个文件夹是否存在
		/// </summary>
		/// <param name="isConvertDir">如果是目录，则转换</param>
		public override bool DirectoryExist(string dir, bool isConvertDir = false) {
			return this.TryFunction<bool>(() => {
				return base.DirectoryExist(dir, isConvertDir);
			});
		}

		/// <summary>
		/// 移动文件夹
		/// </summary>
		/// <param name="isConvertDir">如果是目录，则转换</param>
		public override void DirectoryMove(string sourceDirName, string destDirName, bool isConvertDir = false) {
			this.TryAction(() => {
				base.DirectoryMove(sourceDirName, destDirName, isConvertDir);
			});
		}

		/// <summary>
		/// 文件拷贝
		/// </summary>
		/// <param name="isConvertDir">如果是目录，则转换</param>
		/// <returns>返回实际复制的文件大小</returns>
		public override long FileCopy(string sourceFilePath, string desFilePath, bool overWrite = false, bool isConvertDir = false,bool copyFileByNativeCopy = false) {
			return this.TryFunction<long>(() => {
				return base.FileCopy(sourceFilePath, desFilePath, overWrite, isConvertDir, copyFileByNativeCopy);
			});
		}

		/// <summary>
		/// 删除文件
		/// </summary>
		/// <param name="isConvertDir">如果是目录，则转换</param>
		public override void FileDelete(string path, bool isConvertDir = false) {
			this.TryAction(() => {
				base.FileDelete(path, isConvertDir);
			});
		}

		/// <summary>
		/// 判断文件是否存在
		/// </summary>
		/// <param name="isConvertDir">如果是目录，则转换</param>
		public override bool FileExist(string filePath, bool isConvertDir = false) {
			return this.TryFunction<bool>(() => {
				return base.FileExist(filePath, isConvertDir);
			});
		}

		/// <summary>
		/// 查找文件夹下的子文件夹
		/// </summary>
		/// <param name="isConvertDir">如果是目录，则转换</param>
		public override IEnumerable<string> FindDirectories(string rootPath, bool isRecurse = false, bool isConvertDir = false) {
			// Only exceptions raised before the sequence is returned get the check. If the base
			// enumerates lazily, failures during iteration reach the caller without passing
			// through CheckMountVolPath.
			return this.TryFunction<IEnumerable<string>>(() => {
				return base.FindDirectories(rootPath, isRecurse, isConvertDir);
			});
		}

		/// <summary>
		/// 查找文件是否存在
		/// </summary>
		/// <param name="isConvertDir">如果是目录，则转换</param>
		public override bool FindFile(string dirPath, string fileName, bool isRecurse = false, bool isConvertDir = false) {
			return this.TryFunction<bool>(() => {
				return base.FindFile(dirPath, fileName, isRecurse, isConvertDir);
			});
		}

		/// <summary>
		/// 查找文件夹下满足正则表达式的文件
		/// </summary>
		/// <param name="isConvertDir">如果是目录，则转换</param>
		public override IEnumerable<string> FindFiles(string dirPath, string regexStr, bool isRecurse = false, bool isConvertDir = false) {
			// As with FindDirectories, only errors thrown before the sequence is returned are
			// routed through the check.
			return this.TryFunction<IEnumerable<string>>(() => {
				return base.FindFiles(dirPath, regexStr, isRecurse, isConvertDir);
			});
		}

		/// <summary>
		/// 查找文件夹下的文件
		/// </summary>
		/// <param name="isConvertDir">如果是目录，则转换</param>
		public override IEnumerable<string> FindFiles(string dirPath, bool isRecurse = false, bool isConvertDir = false) {
			// As with FindDirectories, only errors thrown before the sequence is returned are
			// routed through the check.
			return this.TryFunction<IEnumerable<string>>(() => {
				return base.FindFiles(dirPath, isRecurse, isConvertDir);
			});
		}

		/// <summary>
		/// As with the other Find methods, only errors thrown before the sequence is returned are
		/// routed through the check.
		/// </summary>
		public override IEnumerable<DirInfo> FindFilesWithSize(string dirPath, bool isRecurse = false, bool isConvertDir = false) {
			return this.TryFunction<IEnumerable<DirInfo>>(() => {
				return base.FindFilesWithSize(dirPath, isRecurse, isConvertDir);
			});
		}

		/// <summary>
		/// 获取文件夹的上次修改时间
		/// </summary>
		/// <param name="isConvertDir">如果是目录，则转换</param>
		public override DateTime GetDirectoryLastModifyTime(string dir, bool isConvertDir = false) {
			return this.TryFunction<DateTime>(() => {
				return base.GetDirectoryLastModifyTime(dir, isConvertDir);
			});
		}

		/// <summary>
		/// 获取文件的创建时间
		/// </summary>
		/// <param name="isConvertDir">如果是目录，则转换</param>
		public override DateTime GetFileCreateTime(string filePath, bool isConvertDir = false) {
			return this.TryFunction<DateTime>(() => {
				return base.GetFileCreateTime(filePath, isConvertDir);
			});
		}

		/// <summary>
		/// 获取文件的名称
		/// </summary>
		public override string GetFileName(string file) {
			return this.TryFunction<string>(() => {
				return base.GetFileName(file);
			});
		}

		/// <summary>
		/// 获取文件夹的父目录
		/// </summary>
		/// <param name="isConvertDir">如果是目录，则转换</param>
		public override string GetParentDirectory(string dir, bool isConvertDir = false) {
			return this.TryFunction<string>(() => {
				return base.GetParentDirectory(dir, isConvertDir);
			});
		}

		/// <summary>
		/// Read bytes data from stream.
		/// </summary>
		/// <param name="stream">The source stream</param>
		/// <returns>Returns the bytes.</returns>
		public override byte[] ReadBytes(Stream stream) {
			return this.TryFunction<byte[]>(() => {
				return base.ReadBytes(stream);
			});
		}

		/// <summary>
		/// 从流中读取数据
		/// </summary>
		/// <param name="length">要读取的字节数</param>
		/// <returns>The total number of bytes read into the buffer</returns>
		public override int ReadDataFromStream(Stream stream, byte[] buffer, int offset, int length) {
			return this.TryFunction<int>(() => {
				return base.ReadDataFromStream(stream, buffer, offset, length);
			});
		}

		/// <summary>
		/// 删除SafeFileHandle
		/// </summary>
		public override void SafeHandleDisposal(SafeFileHandle fileHandle) {
			// Failures while releasing a handle go through the same check as any other operation.
			this.TryAction(() => {
				base.SafeHandleDisposal(fileHandle);
			});
		}

		/// <summary>
		/// 释放流
		/// </summary>
		public override void StreamDisposal(FileStream stream) {
			this.TryAction(() => {
				base.StreamDisposal(stream);
			});
		}

		public override void WriteDataToStream(Stream stream, byte[] buffer, int offset, int length) {
			this.TryAction(() => {
				base.WriteDataToStream(stream, buffer, offset, length);
			});
		}
		#endregion
	}
}
