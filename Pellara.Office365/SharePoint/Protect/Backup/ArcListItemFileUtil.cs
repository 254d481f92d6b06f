/*
 * Maps SharePoint server-relative URLs of list item files, file versions, attachments and folders
 * to paths under a local backup root. A URL becomes a backslash path and is appended to the root
 * by plain concatenation. For files it is cut back to its parent folder, and a versioned file name
 * or an attachment name is combined into that folder. The relative-path methods build the full
 * path, normalise it and the root with NativeExtend.ConvertDirectoryPath, and strip the root
 * prefix. The overloads without a root use a fixed drive path, which matters only as a prefix that
 * is removed again.
 */
using System.IO;
using Pellara.Office365.Exchange;
using Pellara.Office365.Exchange.Util;

namespace Pellara.Office365.SharePoint.Protect.Backup
{
	public class ArcListItemFileUtil
	{
		public static string GetFileRelativePath(string fileServerRelativeUrl)
		{
			// Swaps slashes for backslashes and trims backslashes at both ends only, e.g.
			// "/sites/a/Docs/x.docx" becomes "sites\a\Docs\x.docx".
			return fileServerRelativeUrl.Replace('/', '\\').Trim(new char[] { '\\' });
		}

		public static string GetFileParentFolderAbsolutionPath(string rootFolder, string fileServerRelativeUrl)
		{
			var webFolder = GetFileRelativePath(fileServerRelativeUrl);
			// No separator is inserted, so rootFolder must already end in a backslash: "C:\Bak\"
			// plus "sites\a\x.docx" gives "C:\Bak\sites\a\x.docx", while "C:\Bak" would give
			// "C:\Baksites\a\x.docx".
			var fileFolder = string.Format("{0}{1}", rootFolder, webFolder);
			fileFolder = IOEx.GetParentDirectory(fileFolder, false);

			return fileFolder;
		}

		public static string GetFileAbsolutionPath(string parentFolder, string versionLable, string fileName)
		{
			var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
			var fileNameExtension = Path.GetExtension(fileName);
			// Puts the version label before the extension: "report.docx" with label "2.0" gives
			// "report_2.0.docx", and a name without an extension just gets the "_2.0" suffix.
			return IOEx.PathCombine(parentFolder, string.Format("{0}_{1}{2}", fileNameWithoutExtension, versionLable, fileNameExtension));
		}

		public static string GetFileAbsolutionPath(string rootFolder, string attServerRelativeUrl, string versionLable, string fileName)
		{
			var parentFolder = GetFileParentFolderAbsolutionPath(rootFolder, attServerRelativeUrl);
			return GetFileAbsolutionPath(parentFolder, versionLable, fileName);
		}

		public static string GetFolderAbsolutionPath(string rootFolder, string folderServerRelativeUrl)
		{
			// Unlike the file methods, the folder path is kept whole rather than cut back to its
			// parent.
			return string.Format("{0}{1}", rootFolder, GetFileRelativePath(folderServerRelativeUrl));
		}
		
		
		public static string GetFileRelativePath(string fileServerRelativeUrl, string versionLable, string fileName)
		{
			return GetFileRelativePath("D:\\Temp\\", fileServerRelativeUrl, versionLable, fileName);
		}

		public static string GetFileRelativePath(string rootFolder, string fileServerRelativeUrl, string versionLable, string fileName)
		{
			var parentFolder = GetFileParentFolderAbsolutionPath(rootFolder, fileServerRelativeUrl);
			var absloutePath = GetFileAbsolutionPath(parentFolder, versionLable, fileName);

			absloutePath = NativeExtend.ConvertDirectoryPath(absloutePath, true);
			var parentFolderDir = NativeExtend.ConvertDirectoryPath(rootFolder, true);
			// Assumes the normalised full path starts with the normalised root; the cut uses only
			// the root's length and then drops any leading backslash left over.
			return absloutePath.Substring(parentFolderDir.Length).TrimStart(new char[] { '\\' });
		}

		public static string GetAttachmentAbsolutionPath(string rootFolder, string attServerRelativeUrl, string attachmentFileName)
		{
			var parentFolder = GetFileParentFolderAbsolutionPath(rootFolder, attServerRelativeUrl);
			return GetAttachmentAbsolutionPath(parentFolder, attachmentFileName);
		}

		public static string GetAttachmentAbsolutionPath(string parentFolder, string attachmentFileName)
		{
			return IOEx.PathCombine(parentFolder, attachmentFileName);
		}

		public static string GetAttachmentRelativePath(string rootFolder, string serverRelativeUrl,string attachmentFile)
		{
			var parentFolder = GetFileParentFolderAbsolutionPath(rootFolder, serverRelativeUrl);
			var absloutePath = GetAttachmentAbsolutionPath(parentFolder, attachmentFile);

			absloutePath = NativeExtend.ConvertDirectoryPath(absloutePath, true);
			var parentFolderDir = NativeExtend.ConvertDirectoryPath(rootFolder, true);
			return absloutePath.Substring(parentFolderDir.Length).TrimStart(new char[] { '\\' });

		}

		public static string GetAttachmentRelativePath(string serverRelativeUrl, string attachmentFileName)
		{
			return GetAttachmentRelativePath("D:\\Temp\\", serverRelativeUrl, attachmentFileName);
		}
		
	}
}
