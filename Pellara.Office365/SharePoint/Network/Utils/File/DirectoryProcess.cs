/*
 * Static helpers that create, test, delete and move directories, with the disk work delegated to
 * NativeUtil. The check-then-act helpers share one lock, so concurrent callers of these helpers do
 * not interleave between the existence check and the action.
 */
using System;
using System.Linq;
using Pellara.Office365.SharePoint.Util;



namespace Pellara.Office365.SharePoint.Network.Utils.File
{
	public class DirectoryUtil
	{
		private static LockObject _lockObj = new LockObject();

		public static void CreateDirectory(string directoryPath)
		{
			// A path that contains a \..\ segment is skipped without creating anything or raising
			// an error.
			if (directoryPath.Contains(@"\..\"))
			{

			}
			else
				Pellara.Office365.Native.NativeUtil.Instance.CreateDirectoryUtil(directoryPath, null);
		}

		public static bool Exists(string directoryPath)
		{
			return Pellara.Office365.Native.NativeUtil.Instance.IsDirectoryExist(directoryPath);
			
		}

		public static void CreateDirectoryIfNotExist(string directoryPath)
		{
			lock (_lockObj)
			{
				if (!Exists(directoryPath))
					CreateDirectory(directoryPath);
			}
		}
		public static string GetDirectoryName(string destFilePath)
		{
			string parent = Pellara.Office365.Native.NativeUtil.Instance.GetParentDirectoryPathUtil(destFilePath);
			return parent;
		}

	
		public static void DeleteDirectoryIfExist(string strParentFolder)
		{
			lock (_lockObj)
			{
				if (Exists(strParentFolder))
				{
					Pellara.Office365.Native.NativeUtil.Instance.DeleteDirectory(strParentFolder);
				}
			}
		}

		public static void MoveDirectory(string oldFolderPath, string newFolderPath)
		{
			lock (_lockObj)
			{
				// A missing source folder raises ArgumentException. The move itself goes through
				// NativeUtil.MoveFileUtil.
				if (!Exists(oldFolderPath))
					throw new ArgumentException(string.Format("Folder {0} not exist, can not move.", oldFolderPath));

				Pellara.Office365.Native.NativeUtil.Instance.MoveFileUtil(oldFolderPath, newFolderPath);
			}
		}
	}
}
