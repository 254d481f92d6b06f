/*
 * Maps SharePoint server-relative URLs to local paths under a root folder, and moves file content
 * between SharePoint and that local disk. The path helpers turn forward slashes into backslashes,
 * insert a version label before the extension, and strip a root prefix to produce relative paths.
 * UploadFile_3 sends a local file in a single request, or as a chunked
 * StartUpload/ContinueUpload/FinishUpload session that shares one Guid. It adds a bearer token
 * header when the shared context pool is set to certificate authentication. Each download has a
 * primary method that reads through a WebClient from a REST URL, and an _ex/Ex fallback it calls
 * on failure; before throwing, the primary deletes the partial file, probes the disk with a test
 * write, and wraps the error in SharePointDownloadFileVersionException. Every copy runs as
 * CopyToAsync under a time limit that scales with the expected size and watches the shared
 * cancellation token.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.SharePoint.Client;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.Util;
using Pellara.Office365.Log;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.SharePoint.Util;
using Microsoft.Win32.SafeHandles;
using Pellara.Office365.SharePoint.Ex;
using Pellara.Office365.Exchange.Util.Setting;
using System.Collections.Generic;

namespace Pellara.Office365.SharePoint.Network.Utils.File
{
    public partial class FileUploadAndDownloadService
    {

        /// <summary>
        /// Bytes in one mebibyte (1024 × 1024). It converts the upload chunk size from MB to bytes
        /// and scales the download wait time by file size.
        /// </summary>
        private const int mb = 1048576;

        /// <summary>
        /// Writes a short marker string to a new file, opened in IOExFileMode.CreateNew mode, to
        /// check that the volume under the root folder still accepts writes. The three primary
        /// download methods call it only after a download has already failed, and they log its
        /// exception instead of letting it escape.
        /// </summary>
        public static void WriteTestFileToTheDisk(string fileName)
        {
            // Declared outside the try so that the finally block can release the native handle
            // whenever CreateFileStream has set it, even if writing throws.
            SafeFileHandle handle = null;
            try
            {
                using (FileStream fs = IOEx.CreateFileStream(fileName, true, out handle, IOExFileMode.CreateNew, false, false))
                {
                    using (BinaryWriter writer = new BinaryWriter(fs))
                    {
                        // BinaryWriter.Write(string) writes a length prefix followed by the UTF-8
                        // bytes, so the file holds slightly more than the text itself.
                        writer.Write("Testing by writing some data to check if the Mounted volume is still accessible or not");
                    }
                }
            }
            finally
            {
                if (handle != null)
                {
                    // The handle is released through IOEx rather than by calling Dispose directly,
                    // after both using blocks have already closed the writer and the stream.
                    IOEx.SafeHandleDisposal(handle);
                }
            }
        }

        /// <summary>
        /// Convert the server relative URL to relative local file path
        /// 1. Replace all the slashes with backslashes
        /// 2. Trim the '\\'
        /// </summary>
        /// <param name="fileServerRelativeUrl"></param>
        /// <returns></returns>
        private static string GetFileRelativePath(string fileServerRelativeUrl)
        {
            // Trim removes backslashes from both ends. For example, "/sites/hr/Docs/a.txt" becomes
            // "sites\hr\Docs\a.txt", which can then be appended to a root folder.
            return fileServerRelativeUrl.Replace('/', '\\').Trim(new char[] { '\\' });
        }

        /// <summary>
        /// Returns the local folder that will hold a file. The root and the converted URL are
        /// joined with no separator, so rootFolder must end with a backslash. For example,
        /// "D:\Temp\" plus "/sites/hr/Docs/a.txt" gives "D:\Temp\sites\hr\Docs\a.txt", which is
        /// then passed to IOEx.GetParentDirectory to get its folder.
        /// </summary>
        public static string GetFileParentFolderAbsolutionPath(string rootFolder, string fileServerRelativeUrl)
        {
            string filePath = GetFileRelativePath(fileServerRelativeUrl);

            // Plain concatenation: no separator is inserted, and no duplicate separator is
            // removed.
            string strAbsoluteFile = string.Format("{0}{1}", rootFolder, filePath);

            strAbsoluteFile = IOEx.GetParentDirectory(strAbsoluteFile);
            return strAbsoluteFile;
        }

        /// <summary>
        /// Inserts the version label between the base name and the extension. "Report.docx" with
        /// "2.0" gives "Report_2.0.docx"; "README" with no extension gives "README_2.0"; and
        /// "a.tar.gz" gives "a.tar_2.0.gz", because only the last extension is split off.
        /// </summary>
        public static string GetFileAbsolutionPath(string parentFolder, string versionLable, string fileName)
        {
            string fn = Path.GetFileNameWithoutExtension(fileName);
            string ext = Path.GetExtension(fileName);
            return IOEx.PathCombine(parentFolder, string.Format("{0}_{1}{2}", fn, versionLable, ext));
        }

        /// <summary>
        /// To combine the absolutly local file path
        /// 1. get the parent folder from the 'rootfolder' and server URL
        /// 2. combine it with the file name carrying the version label
        /// </summary>
        /// <param name="rootFolder"></param>
        /// <param name="attServerRelativeUrl"></param>
        /// <returns></returns>
        public static string GetFileAbsolutionPath(string rootFolder, string attServerRelativeUrl, string versionLable, string fileName)
        {
            // Composes the two steps: it finds the folder from the URL, then builds the labelled
            // file name inside that folder.
            string parentFolder = GetFileParentFolderAbsolutionPath(rootFolder, attServerRelativeUrl);

            return GetFileAbsolutionPath(parentFolder, versionLable, fileName);
        }

        #region GetFolderAbsolutionPath
        /// <summary>
        /// Unlike the file helpers, this keeps the whole converted URL as the folder path with no
        /// parent step. rootFolder must still end with a backslash, because the two strings are
        /// simply concatenated.
        /// </summary>
        public static string GetFolderAbsolutionPath(string rootFolder, string folderServerRelativeUrl)
        {
            return rootFolder + GetFileRelativePath(folderServerRelativeUrl);
        }
        #endregion

        #region GetDocumentRelativePath
        /// <summary>
        /// Passes the fixed root "D:\Temp\" to the four-argument overload. That overload removes a
        /// root prefix again, so the caller only needs the URL, the label and the file name.
        /// </summary>
        public static string GetFileRelativePath(string fileServerRelativeUrl, string versionLable, string fileName)
        {
            return GetFileRelativePath(@"D:\Temp\", fileServerRelativeUrl, versionLable, fileName);
        }

        /// <summary>
        /// We need to get the relative local file path to build the hardlink by following steps.
        /// 1. To get the absolute file path
        /// 2. To count the lenght of rootFolder
        /// 3. Subtraction the length of rootFolder from the absolute file path
        /// 4. trim the '\\' from the start
        /// </summary>
        /// <param name="rootFolder"></param>
        /// <returns></returns>
        public static string GetFileRelativePath(string rootFolder, string fileServerRelativeUrl, string versionLable, string fileName)
        {
            // Builds the same absolute path that GetFileAbsolutionPath would produce for this
            // root, URL, label and name.
            string parentStrFullPath = GetFileParentFolderAbsolutionPath(rootFolder, fileServerRelativeUrl);
            string strFullPath = GetFileAbsolutionPath(parentStrFullPath, versionLable, fileName);

            // The number of characters cut off is the length of the root after
            // NativeExtend.ConvertDirectoryPath, not of rootFolder itself. The result is correct
            // only when that converted form is as long as the root prefix that strFullPath starts
            // with.
            string rootReal = NativeExtend.ConvertDirectoryPath(rootFolder, true);
            // For example, with a converted root of 8 characters,
            // "D:\Temp\sites\hr\Docs\a_2.0.txt" becomes "sites\hr\Docs\a_2.0.txt". TrimStart also
            // drops a backslash left behind when the converted root has no trailing separator.
            return strFullPath.Substring(rootReal.Length).TrimStart(new char[] { '\\' });
        }
        #endregion

        /// <summary>
        /// Attachments keep their own file name with no version label. Only the parent folder is
        /// taken from the item URL.
        /// </summary>
        public static string GetAttachmentAbsolutionPath(string rootFolder, string attServerRelativeUrl, string attachmentFileName)
        {
            string parentFolder = GetFileParentFolderAbsolutionPath(rootFolder, attServerRelativeUrl);

            return GetAttachmentAbsolutionPath(parentFolder, attachmentFileName);
        }

        public static string GetAttachmentAbsolutionPath(string parentFolder, string attachmentFileName)
        {
            return IOEx.PathCombine(parentFolder, attachmentFileName);
        }

        #region GetAttachmentRelativePath
        /// <summary>
        /// Works like the four-argument GetFileRelativePath but for attachments: it builds the
        /// absolute attachment path, then removes the converted root by length and trims any
        /// leading backslashes.
        /// </summary>
        public static string GetAttachmentRelativePath(string rootFolder, string serverRelativeUrl, string attachmentFile)
        {
            string parentStrFullPath = GetFileParentFolderAbsolutionPath(rootFolder, serverRelativeUrl);
            string equestAttachmentAbsolutionPath = GetAttachmentAbsolutionPath(parentStrFullPath, attachmentFile);

            string rootReal = NativeExtend.ConvertDirectoryPath(rootFolder, true);
            return equestAttachmentAbsolutionPath.Substring(rootReal.Length).TrimStart(new char[] { '\\' });
        }

        /// <summary>
        /// Uses the same fixed "D:\Temp\" root as the file variant. The root is only a prefix that
        /// the three-argument overload removes again.
        /// </summary>
        public static string GetAttachmentRelativePath(string serverRelativeUrl, string attachmentFileName)
        {
            return GetAttachmentRelativePath(@"D:\Temp\", serverRelativeUrl, attachmentFileName);
        }

        #endregion
        #region method
        /// <summary>
        /// Upload filw by stream
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="parentList"></param>
        /// <param name="strFileServerRelativeUrl"></param>
        /// <param name="parentFolder"></param>
        /// <param name="localFileAndVersion"></param>
        /// <param name="fileChunkSizeInMB"></param>
        /// <returns></returns>
        public static Microsoft.SharePoint.Client.File UploadFile_3(ClientContext ctx, List parentList, string strFileServerRelativeUrl, Folder parentFolder, LocalFileInfo localFileAndVersion, int fileChunkSizeInMB = 10)
        {
            // The local source file. It is opened for reading below, and its length decides
            // between a single request and a chunked session.
            string strFilePath = localFileAndVersion.LocalFilePath;

            // A single Guid identifies the whole chunked session. StartUpload, every
            // ContinueUpload and FinishUpload must all receive this same value.
            Guid uploadId = Guid.NewGuid();
            Microsoft.SharePoint.Client.File uploadFile = null;
            string strRelativeFileName = string.Empty;
            if (null != parentFolder)
            {
                // Removes the parent folder URL from the target URL, then keeps only the file name
                // part. Without a parent folder, the full target URL is used as the input.
                strRelativeFileName = strFileServerRelativeUrl.Replace(parentFolder.ServerRelativeUrl, string.Empty);
            }
            else
            {
                strRelativeFileName = strFileServerRelativeUrl;
            }
            strRelativeFileName = IOEx.GetFileName(strRelativeFileName);

            // With the default of 10, this gives 10 × 1048576 = 10485760 bytes. The product is an
            // int, so it fits only for chunk sizes up to 2047 MB.
            int fileChunkSizeInBytes = fileChunkSizeInMB * mb;

            SafeFileHandle handle = null;

            try
            {
                // The handle from CreateFileStream is released in the outer finally. The
                // FileStream must stay open until the ExecuteQuery that sends its content, which
                // is why all requests run inside this using block.
                using (FileStream fsSource = IOEx.CreateFileStream(strFilePath, false, out handle, IOExFileMode.Open, true, false))
                {
                    long lngLast = fsSource.Length;
                    LogFactory.LogInstance.WriteInfo(string.Format("UploadFile_3, localfile:{0}, filesize:{1}", strFilePath, lngLast));
                    // Use BinaryReader to read file stream into byte array.
                    if (lngLast <= fileChunkSizeInBytes)
                    {
                        // Files no larger than one chunk, including empty files, go up in a single
                        // AddUsingPath request that streams fsSource. Overwrite is true, so an
                        // existing file at that URL is replaced.
                        FileCollectionAddParameters fileInfo = new FileCollectionAddParameters();
                        fileInfo.Overwrite = true;
                        if (null != parentFolder)
                        {
                            // If parentFolder is null, the file is added to the list's root folder
                            // instead.
                            uploadFile = parentFolder.Files.AddUsingPath(ResourcePath.FromDecodedUrl(strFileServerRelativeUrl), fileInfo, fsSource);
                        }
                        else
                        {
                            uploadFile = parentList.RootFolder.Files.AddUsingPath(ResourcePath.FromDecodedUrl(strFileServerRelativeUrl), fileInfo, fsSource);
                        }
                        // When the thread's context pool is set to certificate authentication, a
                        // fresh token is fetched. A handler then writes it as a Bearer
                        // Authorization header on each request ctx sends afterwards. A null or
                        // empty token adds no handler.
                        if (SharePointContextPoolForThread.GetInstance().Authtype == "ClientCertificate")
                        {
                            SharePointContextPoolForThread scForThread = SharePointContextPoolForThread.GetInstance();
                            string accesstoken = scForThread.GetAccessTokenEx(scForThread.Certificatepath, scForThread.Certificatepassword, scForThread.Clientid, scForThread.Tenantid, ctx.Url);
                            if (null != accesstoken && accesstoken.Length > 0)
                            {
                                ctx.ExecutingWebRequest += (object sender, WebRequestEventArgs ex) =>
                                {
                                    ex.WebRequestExecutor.RequestHeaders["Authorization"] = "Bearer " + accesstoken;
                                };
                            }
                        }
                        // Loading the file and running ExecuteQuery sends the queued add and the
                        // load in one round trip, so the returned object has its properties filled
                        // in.
                        ctx.Load(uploadFile);
                        ctx.ExecuteQuery();

                        return uploadFile;
                    }
                    else
                    {
                        ClientResult<long> bytesUploaded = null; //This is the metadata and file stream which is uploaded and we're getting back a Transaction or file id that we use in our further upload
                        using (BinaryReader br = new BinaryReader(fsSource))
                        {
                            // One chunk-sized buffer is reused for every read. lastBuffer receives
                            // an exact-length copy of the final read, so the tail is sent without
                            // stale bytes from an earlier chunk.
                            byte[] buffer = new byte[fileChunkSizeInBytes];
                            byte[] lastBuffer = null;
                            long fileoffset = 0;
                            long totalBytesRead = 0; //This is our total file size counter which we initialize to zero
                            int bytesRead;
                            bool first = true;
                            bool forlastone = false;
                            // The loop reads one chunk per pass and ends when Read returns 0.
                            // Completing the file returns from inside the loop, and cancellation
                            // breaks out early.
                            while ((bytesRead = br.Read(buffer, 0, buffer.Length)) > 0)// Read data into buffer
                            {
                                // Cancellation is checked before each chunk is processed. Breaking
                                // here leaves a partly uploaded file, which the code after the
                                // loop deletes.
                                if (ExceptionHandlerFactory.Instance.GetCanceledFlag())
                                {
                                    break;
                                }
                                totalBytesRead = totalBytesRead + bytesRead; //We've read one more chunk, let's add that to our counter
                                // The last chunk is found when the running total equals the length
                                // taken when the file was opened. A 25 MB file with 10 MB chunks
                                // reads 10, 10 and 5 MB; on the third read the 5 MB tail is copied
                                // into lastBuffer and sent with FinishUpload. This branch only
                                // runs for files larger than one chunk, so the first read can
                                // never be the last one.
                                if (totalBytesRead == lngLast)
                                {
                                    forlastone = true;
                                    lastBuffer = new byte[bytesRead];
                                    Array.Copy(buffer, 0, lastBuffer, 0, bytesRead);
                                }
                                // First chunk: an empty file is created at the target URL, then
                                // StartUpload opens the session with this chunk's bytes.
                                if (first) //If it's the first segement i.e the file is big and we're going to chunk it in bits, then see below
                                {
                                    // An empty stream, so AddUsingPath creates a zero-length
                                    // placeholder that the session then fills in.
                                    using (MemoryStream contents = new MemoryStream())
                                    {
                                        FileCollectionAddParameters fileInfo = new FileCollectionAddParameters();
                                        fileInfo.Overwrite = true;
                                        if (null != parentFolder)
                                        {
                                            uploadFile = parentFolder.Files.AddUsingPath(ResourcePath.FromDecodedUrl(strFileServerRelativeUrl), fileInfo, contents);
                                        }
                                        else
                                        {
                                            uploadFile = parentList.RootFolder.Files.AddUsingPath(ResourcePath.FromDecodedUrl(strFileServerRelativeUrl), fileInfo, contents);
                                        }

                                        // The stream covers the whole buffer. The first read of a
                                        // file larger than one chunk is expected to fill it
                                        // completely.
                                        using (MemoryStream memoryStreamSend = new MemoryStream(buffer))
                                        {
                                            // StartUpload is only queued at this point.
                                            // AddUsingPath and StartUpload go to the server
                                            // together at the next ExecuteQuery, and only then
                                            // does bytesUploaded.Value hold the offset the server
                                            // accepted.
                                            bytesUploaded = uploadFile.StartUpload(uploadId, memoryStreamSend);
                                            if (SharePointContextPoolForThread.GetInstance().Authtype == "ClientCertificate")
                                            {
                                                SharePointContextPoolForThread scForThread = SharePointContextPoolForThread.GetInstance();
                                                string accesstoken = scForThread.GetAccessTokenEx(scForThread.Certificatepath, scForThread.Certificatepassword, scForThread.Clientid, scForThread.Tenantid, ctx.Url);
                                                if (null != accesstoken && accesstoken.Length > 0)
                                                {
                                                    ctx.ExecutingWebRequest += (object sender, WebRequestEventArgs ex) =>
                                                    {
                                                        ex.WebRequestExecutor.RequestHeaders["Authorization"] = "Bearer " + accesstoken;
                                                    };
                                                }
                                            }
                                            ctx.ExecuteQuery();
                                            // Fragment sent, now let's keep a counter of how much bytes we've sent, else our file upload will fail

                                            fileoffset = bytesUploaded.Value;
                                        }
                                        first = false;
                                    }
                                }
                                else // This is the continuation of our file upload
                                {
                                    // The certificate token is fetched again before each later
                                    // chunk, so every chunk request carries a header.
                                    if (SharePointContextPoolForThread.GetInstance().Authtype == "ClientCertificate")
                                    {
                                        SharePointContextPoolForThread scForThread = SharePointContextPoolForThread.GetInstance();
                                        string accesstoken = scForThread.GetAccessTokenEx(scForThread.Certificatepath, scForThread.Certificatepassword, scForThread.Clientid, scForThread.Tenantid, ctx.Url);
                                        if (null != accesstoken && accesstoken.Length > 0)
                                        {
                                            ctx.ExecutingWebRequest += (object sender, WebRequestEventArgs ex) =>
                                            {
                                                ex.WebRequestExecutor.RequestHeaders["Authorization"] = "Bearer " + accesstoken;
                                            };
                                        }
                                    }
                                    // The file is looked up again by its server-relative URL for
                                    // every chunk instead of reusing the object from the first
                                    // chunk.
                                    uploadFile = ctx.Web.GetFileByServerRelativeUrl(strFileServerRelativeUrl);
                                    if (forlastone)
                                    {
                                        using (MemoryStream memoryStreamSend = new MemoryStream(lastBuffer))
                                        {
                                            // FinishUpload takes the offset of the bytes already
                                            // accepted, plus the final bytes, and commits the
                                            // file. The offset must be the value returned by the
                                            // previous StartUpload or ContinueUpload call.
                                            uploadFile = uploadFile.FinishUpload(uploadId, fileoffset, memoryStreamSend);
                                            ctx.ExecuteQuery();
                                            // The file is fetched and loaded again after the
                                            // commit, so the returned object reflects the finished
                                            // file.
                                            uploadFile = ctx.Web.GetFileByServerRelativeUrl(strFileServerRelativeUrl);
                                            ctx.Load(uploadFile);
                                            ctx.ExecuteQuery();
                                            return uploadFile;
                                        }

                                    }
                                    else
                                    {
                                        using (MemoryStream memoryStreamSend = new MemoryStream(buffer))
                                        {
                                            // Each ContinueUpload returns the new total offset.
                                            // That value must be passed to the next ContinueUpload
                                            // or FinishUpload call.
                                            bytesUploaded = uploadFile.ContinueUpload(uploadId, fileoffset, memoryStreamSend);
                                            ctx.ExecuteQuery();

                                            // Fragment sent, now let's keep a counter of how much bytes we've sent, else our file upload will fail
                                            fileoffset = bytesUploaded.Value;

                                        }
                                    }
                                }

                            }
                            // This is reached only when the loop exits without FinishUpload. If
                            // cancellation was requested and the last chunk was never sent, the
                            // partly uploaded file is deleted from the server.
                            if (ExceptionHandlerFactory.Instance.GetCanceledFlag() & forlastone == false)
                            {
                                // uploadFile is still null if cancellation came before the first
                                // chunk, so there is nothing to delete in that case.
                                if (null != uploadFile)
                                {
                                    if (SharePointContextPoolForThread.GetInstance().Authtype == "ClientCertificate")
                                    {
                                        SharePointContextPoolForThread scForThread = SharePointContextPoolForThread.GetInstance();
                                        string accesstoken = scForThread.GetAccessTokenEx(scForThread.Certificatepath, scForThread.Certificatepassword, scForThread.Clientid, scForThread.Tenantid, ctx.Url);
                                        if (null != accesstoken && accesstoken.Length > 0)
                                        {
                                            ctx.ExecutingWebRequest += (object sender, WebRequestEventArgs ex) =>
                                            {
                                                ex.WebRequestExecutor.RequestHeaders["Authorization"] = "Bearer " + accesstoken;
                                            };
                                        }
                                    }
                                    uploadFile = ctx.Web.GetFileByServerRelativeUrl(strFileServerRelativeUrl);
                                    uploadFile.DeleteObject();
                                    ctx.ExecuteQuery();
                                }
                                ExceptionHandlerFactory.Instance.IsCanceled();
                            }
                        }

                    }
                }
            }
            finally
            {
                if (handle != null)
                {
                    // The native handle is released even when a request throws, after the using
                    // blocks have closed the reader and the stream.
                    handle.Dispose();
                }
            }
            // Returned only when the chunked loop ends without committing the file: after a
            // cancellation, or if reading stopped before the total reached the length taken at
            // open.
            return null;
        }

        /// <summary>
        /// Fallback download of one file version. DownloadFile_OneVersion calls it when its own
        /// REST request fails. With certificate authentication it finds the version through the
        /// client object model; otherwise it reads the version URL with a WebClient.
        /// </summary>
        public static long DownloadFile_OneVersionEx(Microsoft.SharePoint.Client.ClientContext cxt, IArcFileVersionForDownloading fileDownloading, string strRootFolder
            , string parentListTitle, Guid parentListId, Guid parentWebId, int listItemId)
        {
            // The local target is the root plus the item's stored relative path. Its folder is
            // created first, because the stream is opened in CreateNew mode.
            string strDownloadTo = IOEx.PathCombine(strRootFolder, fileDownloading.LocalFilePath);
            string strDic = IOEx.GetParentDirectory(strDownloadTo);
            IOEx.CreateDirectoryIfNotExist(strDic);
            long size = 0;
            // Context URL plus the raw server URL. The WebClient branch reads from this address,
            // and it is reported in the wrapped exception.
            string webUrl = string.Format("{0}/{1}", cxt.Url, fileDownloading.ServerUrl);
            string fileRef = fileDownloading.ServerUrl;
            // Escaping % has to come first, or the %-sequences added for # would be escaped again.
            // For example, "a#b%" becomes "a%23b%25" in this order, but "a%2523b%25" if # were
            // escaped first. Single quotes are doubled, which is how a quote is written inside a
            // quoted literal.
            fileRef = fileRef.Replace("%", "%25");
            fileRef = fileRef.Replace("#", "%23");
            fileRef = fileRef.Replace("'", "''");
            try
            {
                string downloadTarget = strDownloadTo;
                SafeFileHandle handle = null;
                try
                {
                    // The pool is looked up by the context's URL, and its Authtype decides which
                    // of the two download routes is used.
                    SharePointContextPool pool = SharePointContextPool.GetInstance(new UriEx(cxt.Url));
                    if (pool.Authtype == "ClientCertificate")
                    {
                        LogFactory.LogInstance.WriteInfo(string.Format("DownloadFile_OneVersion, Starting createFileStreamForBackup. webUrl: {0}, cxt.Url: {1}, fileRef: {2}", webUrl, cxt.Url, fileRef));
                        // The web's server-relative URL is needed to rebuild the file path below.
                        cxt.Load(cxt.Web, w => w.ServerRelativeUrl);
                        cxt.ExecuteQuery();
                        // Drops the first two segments split on "/". "sites/hr/Docs/a.txt" becomes
                        // "Docs/a.txt", while a leading slash shifts the split so that
                        // "/sites/hr/Docs/a.txt" becomes "hr/Docs/a.txt".
                        string fileRef2 = string.Join("/", fileRef.Split('/').Skip(2));
                        // Joins the web URL and the remainder with exactly one slash. A web at
                        // "/sites/hr" and "Docs/a.txt" give "/sites/hr/Docs/a.txt".
                        var file = cxt.Web.GetFileByServerRelativeUrl(cxt.Web.ServerRelativeUrl
                            + (cxt.Web.ServerRelativeUrl.EndsWith("/") ? "" : "/") + fileRef2);
                        var versions = file.Versions;
                        cxt.Load(file);
                        cxt.Load(versions);
                        cxt.ExecuteQuery();

                        // The wanted version is found by comparing each version's Url with the
                        // unescaped ServerUrl. If none matches, a FileNotFoundException is thrown,
                        // which the outer catch wraps.
                        var reqVersion = versions.FirstOrDefault(f => f.Url == fileDownloading.ServerUrl);

                        if (null != reqVersion)
                        {
                            // OpenBinaryStream is only queued at this point. resStream.Value
                            // becomes available after the following ExecuteQuery.
                            var resStream = reqVersion.OpenBinaryStream();
                            cxt.ExecuteQuery();
                            Stream stream = resStream.Value;

                            using (FileStream dest = IOEx.CreateFileStream(downloadTarget, false, out handle, IOExFileMode.CreateNew))
                            {
                                size = DownloadFileByStream(dest, stream, fileDownloading.Size, downloadTarget);
                            }
                            // The server stream is closed after the local file stream has been
                            // disposed.
                            stream.Close();
                            LogFactory.LogInstance.WriteInfo(string.Format("DownloadFile_OneVersion, Completed createFileStreamForBackup: fileRef: {0}", fileRef));
                        }
                        else
                        {
                            throw new FileNotFoundException(string.Format("The file has no version {0}", fileDownloading.ServerUrl), downloadTarget);
                        }
                    }
                    else
                    {
                        // Without certificate authentication, the pool's WebClient for this
                        // context reads webUrl directly.
                        using (WebClient client = SharePointContextPool.NewWebClient(cxt))
                        {
                            using (Stream stream = client.OpenRead(webUrl))
                            {
                                using (FileStream dest = IOEx.CreateFileStream(downloadTarget, false, out handle, IOExFileMode.CreateNew))
                                {
                                    size = DownloadFileByStream(dest, stream, fileDownloading.Size, downloadTarget);
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Any failure removes the partly written local file and is rethrown unchanged.
                    // The outer catch then wraps it.
                    IOEx.FileDelete(downloadTarget, false);
                    ExceptionHandlerFactory.Instance.IsTerminateTask();
                    throw;
                }
                return size;
            }
            catch (Exception ex)
            {
                // Every failure, including a missing version, ends up as a
                // SharePointDownloadFileVersionException that carries the item, list, web, version
                // and URL.
                ExceptionHandlerFactory.Instance.IsCanceled();
                ExceptionHandlerFactory.Instance.IsTerminateTask();
                throw new SharePointDownloadFileVersionException(fileDownloading.FileId,
                    fileDownloading.ServerFileTitle,
                    fileDownloading.ServerVersionId,
                    listItemId,
                    parentListId,
                    parentWebId,
                    webUrl,
                    ex);
            }
        }


        /// <summary>
        /// Primary download of one file version through the REST versions endpoint, using the
        /// ServerVersionId. If that fails, it tries DownloadFile_OneVersionEx and returns that
        /// result; it throws only when both routes fail.
        /// </summary>
        public static long DownloadFile_OneVersion(Microsoft.SharePoint.Client.ClientContext cxt, IArcFileVersionForDownloading fileDownloading, string strRootFolder
            , string parentListTitle, Guid parentListId, Guid parentWebId, int listItemId)
        {
            string strDownloadTo = IOEx.PathCombine(strRootFolder, fileDownloading.LocalFilePath);
            string strDic = IOEx.GetParentDirectory(strDownloadTo);
            IOEx.CreateDirectoryIfNotExist(strDic);
            long size = 0;
            string fileRef = fileDownloading.ServerUrl;
            fileRef = fileRef.Replace("%", "%25");
            fileRef = fileRef.Replace("#", "%23");
            fileRef = fileRef.Replace("'", "''");

            // Starts empty so that the outer catch can still report a URL if loading the web fails
            // before the address is built.
            string webUrl = "";
            try
            {
                cxt.Load(cxt.Web, w => w.ServerRelativeUrl);
                cxt.ExecuteQuery();
                string fileRef2 = string.Join("/", fileRef.Split('/').Skip(2));
                // With the web at "/sites/hr", fileRef2 "Docs/a.txt" and version 512, this builds
                // cxt.Url +
                // "/_api/web/GetFileByServerRelativePath(decodedurl='/sites/hr/Docs/a.txt')/versions(512)/$value".
                webUrl = string.Format(
                    "{0}/_api/web/GetFileByServerRelativePath(decodedurl='{1}')/versions({2})/$value",
                    cxt.Url,
                    cxt.Web.ServerRelativeUrl
                    + (cxt.Web.ServerRelativeUrl.EndsWith("/") ? "" : "/") + fileRef2,
                    fileDownloading.ServerVersionId
                    );
                {
                    string downloadTarget = strDownloadTo;

                    SafeFileHandle handle = null;
                    try
                    {
                        // The client comes from the context pool, so it is expected to carry this
                        // context's authentication.
                        using (WebClient client = SharePointContextPool.NewWebClient(cxt))
                        {
                            LogFactory.LogInstance.WriteInfo(string.Format("DownloadFile_OneVersion Started, webUrl: {0}, cxt.Url: {1}, fileRef: {2}", webUrl, cxt.Url, fileRef));
                            using (Stream stream = client.OpenRead(webUrl))
                            {
                                using (FileStream dest = IOEx.CreateFileStream(downloadTarget, false, out handle, IOExFileMode.CreateNew))
                                {
                                    size = DownloadFileByStream(dest, stream, fileDownloading.Size, downloadTarget);
                                }
                            }
                            LogFactory.LogInstance.WriteInfo(string.Format("DownloadFile_OneVersion Finished, webUrl={0}", webUrl));
                        }
                    }
                    catch (Exception ex)
                    {
                        // After a failure, the partial file is deleted so that the fallback can
                        // create the same path again in CreateNew mode. If the fallback succeeds,
                        // its size is returned. If it fails, its exception is only logged and the
                        // original error continues below.
                        IOEx.FileDelete(strDownloadTo, false);
                        try
                        {
                            return DownloadFile_OneVersionEx(cxt, fileDownloading, strRootFolder, parentListTitle, parentListId, parentWebId, listItemId);
                        }
                        catch (Exception exLocal)
                        {
                            LogFactory.LogInstance.WriteException("DownloadFile_OneVersionEx", LogLevel.Error, exLocal.Message, exLocal, true);
                        }
                        // Probe write of TestWrite.log under the root, to record in the log
                        // whether the disk is still writable. A failure here is logged and does
                        // not replace the download error.
                        try
                        {
                            string strTestWriteFile = IOEx.PathCombine(strRootFolder, "TestWrite.log");
                            WriteTestFileToTheDisk(strTestWriteFile);
                        }
                        catch (Exception exTestWrite)
                        {
                            LogFactory.LogInstance.WriteException("TestWriteFailed", LogLevel.Error, exTestWrite.Message, exTestWrite, true);
                        }
                        // Deleted again in case the fallback left a partial file behind.
                        IOEx.FileDelete(strDownloadTo, false);

                        ExceptionHandlerFactory.Instance.IsTerminateTask();
                        // Rethrows the primary exception, not the fallback's. The outer catch then
                        // logs and wraps it.
                        throw;
                    }
                    return size;
                }

            }
            catch (Exception ex)
            {

                // Logs the innermost message, then wraps the exception with the version id and the
                // REST URL, which is still empty if the failure came before the URL was built.
                LogFactory.LogInstance.WriteError(string.Format("DownloadFile_OneVersion Exception Error={0}", ex.GetBaseException().Message));
                ExceptionHandlerFactory.Instance.IsCanceled();
                ExceptionHandlerFactory.Instance.IsTerminateTask();
                throw new SharePointDownloadFileVersionException(fileDownloading.FileId,
                    fileDownloading.ServerFileTitle,
                    fileDownloading.ServerVersionId,
                    listItemId,
                    parentListId,
                    parentWebId,
                    webUrl,
                    ex);
            }
        }

        /// <summary>
        /// Copies the content of a FileInformation into a new local file under a time limit, and
        /// returns the number of bytes written. On any failure, including a timeout or
        /// cancellation, the local file is deleted and the exception is rethrown.
        /// </summary>
        public static long DownloadFileByStream(string strLocalFile, FileInformation fileInfo, long size)
        {
            SafeFileHandle handle = null;
            try
            {
                using (FileStream fs = IOEx.CreateFileStream(strLocalFile, false, out handle, IOExFileMode.CreateNew))
                {
                    var stream = fileInfo.Stream;
                    int waitTime = GetWaitTimeInSecond(size);
                    // The copy uses the configured buffer size and the shared cancellation token.
                    // A cancelled token makes Wait throw an AggregateException, which the catch
                    // block handles.
                    Task task = stream.CopyToAsync(fs, CloudConfig.Instance.SharePointDownloadFileBufferSize, ExceptionHandlerFactory.Instance.GetCancelToken());
                    // Wait returns false when the limit in milliseconds passes before the copy
                    // finishes, and that becomes a TimeoutException.
                    if (!task.Wait(waitTime * 1000))
                    {
                        throw new TimeoutException(string.Format("Download file [{0}]byte [{1}] time out. the allotted time is [{2}] seconds.", size, strLocalFile, waitTime));
                    }
                    // The length of the local file is returned as the downloaded size, not the
                    // expected size.
                    return fs.Length;
                }
            }
            catch (Exception ex)
            {
                IOEx.FileDelete(strLocalFile, false);
                ExceptionHandlerFactory.Instance.IsTerminateTask();
                throw;
            }
            finally
            {
                if (handle != null)
                {
                    handle.Close();
                    handle.Dispose();
                }
            }


        }

        /// <summary>
        /// The limit is the expected size in MB times the configured seconds per MB, truncated to
        /// an int and then clamped. With 2 seconds per MB, a 50 MB file (52428800 bytes) gets 100
        /// seconds. A 1 KB file gives 0 and is raised to the configured minimum.
        /// </summary>
        private static int GetWaitTimeInSecond(long size)
        {
            int waitTime = (int)(size * CloudConfig.Instance.SharePointDownloadAndUploadFileSecondInSizeMB / mb);
            if (waitTime < CloudConfig.Instance.SharePointDownloadAndUploadFileTimeSecondAtLeast)
            {
                return CloudConfig.Instance.SharePointDownloadAndUploadFileTimeSecondAtLeast;
            }
            else if (waitTime > CloudConfig.Instance.SharePointDownloadAndUploadFileTimeOut)
            {
                // Above the configured timeout, the result is one second more than that timeout.
                return CloudConfig.Instance.SharePointDownloadAndUploadFileTimeOut + 1;
            }
            return waitTime;
        }

        /// <summary>
        /// Copies between streams that the caller owns and disposes. Unlike the path overload, this
        /// does not delete anything on failure, so each caller's catch removes the partial file.
        /// </summary>
        public static long DownloadFileByStream(FileStream streamTo, Stream streamFrom, long size, string localFilePath)
        {
            int waitTime = GetWaitTimeInSecond(size);
            Task task = streamFrom.CopyToAsync(streamTo, CloudConfig.Instance.SharePointDownloadFileBufferSize, ExceptionHandlerFactory.Instance.GetCancelToken());
            // On timeout, a TimeoutException with the expected size, path and limit is thrown. The
            // caller's using block then closes the destination stream.
            if (!task.Wait(waitTime * 1000))
            {
                throw new TimeoutException(string.Format("Download file [{0}]byte [{1}] time out. the allotted time is [{2}] seconds.", size, localFilePath, waitTime));
            }
            return streamTo.Length;
        }

        /// <summary>
        /// Fallback download of a file's current content. DownloadFile_LatestVersion calls it when
        /// its REST request fails. With certificate authentication it opens the file stream through
        /// the client object model; otherwise it uses File.OpenBinaryDirect on the escaped URL.
        /// </summary>
        public static long DownloadFile_LatestVersion_ex(Microsoft.SharePoint.Client.ClientContext cxt, IArcFileVersionForDownloading fileDownloading, int listItemId
            , string strRootFolder
            , Guid parentListId
            , string parentListTitle
            , Guid parentWebId
            )
        {
            string strDownloadTo = IOEx.PathCombine(strRootFolder, fileDownloading.LocalFilePath);
            string strDic = IOEx.GetParentDirectory(strDownloadTo);
            IOEx.CreateDirectoryIfNotExist(strDic);

            string serverProcessedURL = fileDownloading.ServerUrl;
            serverProcessedURL = serverProcessedURL.Replace("%", "%25");
            serverProcessedURL = serverProcessedURL.Replace("#", "%23");
            serverProcessedURL = serverProcessedURL.Replace("'", "''");
            long size = 0;

            try
            {
                string downloadTarget = strDownloadTo;
                SharePointContextPool pool = SharePointContextPool.GetInstance(new UriEx(cxt.Url));
                if (pool.Authtype == "ClientCertificate")
                {
                    // Any operations already queued on the context are sent first, so they are not
                    // carried into this download's own batches.
                    if (cxt.HasPendingRequest)
                    {
                        cxt.ExecuteQuery();
                    }

                    var file = cxt.Web.GetFileByServerRelativeUrl(serverProcessedURL);
                    cxt.Load(file);
                    cxt.ExecuteQuery();
                    // The binary stream is only queued until the next ExecuteQuery, after which
                    // resStream.Value can be read.
                    var resStream = file.OpenBinaryStream();
                    cxt.ExecuteQuery();
                    Stream stream = resStream.Value;

                    SafeFileHandle handle;
                    using (FileStream dest = IOEx.CreateFileStream(downloadTarget, false, out handle, IOExFileMode.CreateNew))
                    {
                        size = DownloadFileByStream(dest, stream, fileDownloading.Size, downloadTarget);
                    }
                    stream.Close();
                }
                else
                {
                    if (cxt.HasPendingRequest)
                    {
                        cxt.ExecuteQuery();
                    }


                    // FileInformation is disposed after the copy. The path overload of
                    // DownloadFileByStream deletes the local file itself if the copy fails.
                    using (Microsoft.SharePoint.Client.FileInformation fileInformation = Microsoft.SharePoint.Client.File.OpenBinaryDirect(cxt, serverProcessedURL))
                    {
                        size = DownloadFileByStream(downloadTarget, fileInformation, fileDownloading.Size);
                    }
                }

                return size;
            }
            catch (Exception ex)
            {
                // The wrapped exception uses -1 as the version id, together with the escaped URL.
                ExceptionHandlerFactory.Instance.IsCanceled();
                ExceptionHandlerFactory.Instance.IsTerminateTask();
                throw new SharePointDownloadFileVersionException(
                    fileDownloading.FileId,
                    fileDownloading.ServerFileTitle,
                    -1,
                    listItemId,
                    parentListId,
                    parentWebId,
                    serverProcessedURL,
                    ex);
            }
        }

        /// <summary>
        /// Primary download of a file's current content through the REST $value endpoint. If it
        /// fails, it tries DownloadFile_LatestVersion_ex and returns that result; it throws only
        /// when both routes fail.
        /// </summary>
        public static long DownloadFile_LatestVersion(Microsoft.SharePoint.Client.ClientContext cxt, IArcFileVersionForDownloading fileDownloading, int listItemId
            , string strRootFolder
            , Guid parentListId
            , string parentListTitle
            , Guid parentWebId
            )
        {
            string strDownloadTo = IOEx.PathCombine(strRootFolder, fileDownloading.LocalFilePath);
            string strDic = IOEx.GetParentDirectory(strDownloadTo);
            IOEx.CreateDirectoryIfNotExist(strDic);

            string serverProcessedURL = fileDownloading.ServerUrl;
            serverProcessedURL = serverProcessedURL.Replace("%", "%25");
            serverProcessedURL = serverProcessedURL.Replace("#", "%23");
            serverProcessedURL = serverProcessedURL.Replace("'", "''");
            // A name such as "/sites/hr/Docs/O'Neil.txt" becomes
            // decodedurl='/sites/hr/Docs/O''Neil.txt' inside the quoted REST parameter.
            string fileRef = cxt.Url + "/_api/web/GetFileByServerRelativePath(decodedurl='" + serverProcessedURL + "')/$value";

            long size = 0;
            try
            {
                string downloadTarget = strDownloadTo;
                using (WebClient client = SharePointContextPool.NewWebClient(cxt))
                {
                    LogFactory.LogInstance.WriteInfo(string.Format("DownloadFile_LatestVersion Started webUrl={0}", fileRef));
                    using (Stream stream = client.OpenRead(fileRef))
                    {
                        SafeFileHandle handle;
                        using (FileStream dest = IOEx.CreateFileStream(downloadTarget, false, out handle, IOExFileMode.CreateNew))
                        {
                            size = DownloadFileByStream(dest, stream, fileDownloading.Size, downloadTarget);
                        }
                    }
                    LogFactory.LogInstance.WriteInfo(string.Format("DownloadFile_LatestVersion Finished webUrl={0}", fileRef));
                }
                return size;
            }
            catch (Exception ex)
            {
                // The partial file is removed before the fallback, because the fallback opens the
                // same path in CreateNew mode.
                if (IOEx.FileExist(strDownloadTo, false))
                {
                    IOEx.FileDelete(strDownloadTo, false);
                }
                try
                {
                    // If the fallback succeeds, its size is the result. If it fails, its error is
                    // only logged, and the primary error is the one that gets wrapped.
                    return DownloadFile_LatestVersion_ex(cxt, fileDownloading, listItemId, strRootFolder, parentListId, parentListTitle, parentWebId);
                }
                catch (Exception exLocal)
                {
                    LogFactory.LogInstance.WriteException("DownloadFile_LatestVersion_ex", LogLevel.Error, exLocal.Message, exLocal, true);
                }

                // Cleans up anything the failed fallback may have left at the target path.
                if (IOEx.FileExist(strDownloadTo, false))
                {
                    IOEx.FileDelete(strDownloadTo, false);
                }
                try
                {
                    // Probe write to check whether the root volume still accepts writes. Its
                    // outcome only affects the log.
                    string strTestWriteFile = IOEx.PathCombine(strRootFolder, "TestWrite.log");
                    WriteTestFileToTheDisk(strTestWriteFile);
                }
                catch (Exception exTestWrite)
                {
                    LogFactory.LogInstance.WriteException("TestWriteFailed", LogLevel.Error, exTestWrite.Message, exTestWrite, true);
                }


                LogFactory.LogInstance.WriteError(string.Format("DownloadFile_LatestVersion Exception Error={0}", ex.GetBaseException().Message));
                ExceptionHandlerFactory.Instance.IsCanceled();

                ExceptionHandlerFactory.Instance.IsTerminateTask();
                // Wraps the primary exception with -1 as the version id and the escaped server
                // URL.
                throw new SharePointDownloadFileVersionException(
                    fileDownloading.FileId,
                    fileDownloading.ServerFileTitle,
                    -1,
                    listItemId,
                    parentListId,
                    parentWebId,
                    serverProcessedURL,
                    ex);
            }
        }




        /// <summary>
        /// Fallback download of a list item attachment, with the same two routes as
        /// DownloadFile_LatestVersion_ex. Only the attachment's server file name is known here, so
        /// the wrapped exception uses Guid.Empty and -1 for the item, list and web ids.
        /// </summary>
        public static long DownloadFile_Attachment_ex(Microsoft.SharePoint.Client.ClientContext cxt, IArcAttachmentForDownloading attachmentForDownloading
            , string strRootFolder)
        {
            string strDownloadTo = IOEx.PathCombine(strRootFolder, attachmentForDownloading.LocalFilePath);
            string strDic = IOEx.GetParentDirectory(strDownloadTo);
            IOEx.CreateDirectoryIfNotExist(strDic);

            string serverProcessedURL = attachmentForDownloading.ServerUrl;
            serverProcessedURL = serverProcessedURL.Replace("%", "%25");
            serverProcessedURL = serverProcessedURL.Replace("#", "%23");
            serverProcessedURL = serverProcessedURL.Replace("'", "''");
            long size = 0;

            try
            {
                SharePointContextPool pool = SharePointContextPool.GetInstance(new UriEx(cxt.Url));
                if (pool.Authtype == "ClientCertificate")
                {
                    // Any operations already queued on the context are sent before this
                    // attachment's own requests.
                    if (cxt.HasPendingRequest)
                    {
                        cxt.ExecuteQuery();
                    }
                    var file = cxt.Web.GetFileByServerRelativeUrl(serverProcessedURL);
                    cxt.Load(file);
                    cxt.ExecuteQuery();
                    // OpenBinaryStream is only queued at this point; resStream.Value is filled by
                    // the next ExecuteQuery.
                    var resStream = file.OpenBinaryStream();
                    cxt.ExecuteQuery();
                    Stream stream = resStream.Value;

                    SafeFileHandle handle;
                    using (FileStream dest = IOEx.CreateFileStream(strDownloadTo, false, out handle, IOExFileMode.CreateNew))
                    {
                        size = DownloadFileByStream(dest, stream, attachmentForDownloading.Size, strDownloadTo);
                    }
                    stream.Close();
                }
                else
                {
                    if (cxt.HasPendingRequest)
                    {
                        cxt.ExecuteQuery();
                    }


                    // The escaped URL is opened as a direct binary download, and FileInformation
                    // is disposed after the copy.
                    using (Microsoft.SharePoint.Client.FileInformation fileInformation = Microsoft.SharePoint.Client.File.OpenBinaryDirect(cxt, serverProcessedURL))
                    {
                        string downloadTarget = strDownloadTo;
                        // On this route, any existing local file is removed first, because the
                        // copy creates the file in CreateNew mode.
                        if (IOEx.FileExist(downloadTarget, false))
                            IOEx.FileDelete(downloadTarget, false);

                        size = DownloadFileByStream(downloadTarget, fileInformation, attachmentForDownloading.Size);
                    }
                }
                return size;
            }
            catch (Exception ex)
            {
                // Every failure on either route is wrapped with the escaped URL and the
                // attachment's server file name.
                throw new SharePointDownloadFileVersionException(
                    Guid.Empty,
                    attachmentForDownloading.ServerFileName,
                    -1,
                    -1,
                    Guid.Empty,
                    Guid.Empty,
                    serverProcessedURL,
                    ex);
            }

        }
        /// <summary>
        /// Primary download of an attachment through the REST $value endpoint, with the timed copy
        /// written inline. If the copy fails, it tries DownloadFile_Attachment_ex and returns that
        /// result; otherwise the original error is wrapped.
        /// </summary>
        public static long DownloadFile_Attachment(Microsoft.SharePoint.Client.ClientContext cxt, IArcAttachmentForDownloading attachmentForDownloading
            , string strRootFolder)
        {
            string strDownloadTo = IOEx.PathCombine(strRootFolder, attachmentForDownloading.LocalFilePath);
            string strDic = IOEx.GetParentDirectory(strDownloadTo);
            IOEx.CreateDirectoryIfNotExist(strDic);

            string serverProcessedURL = attachmentForDownloading.ServerUrl;
            serverProcessedURL = serverProcessedURL.Replace("%", "%25");
            serverProcessedURL = serverProcessedURL.Replace("#", "%23");
            serverProcessedURL = serverProcessedURL.Replace("'", "''");
            long size = 0;
            try
            {
                // Any operations already queued on the context are sent before the attachment
                // request.
                if (cxt.HasPendingRequest)
                {
                    cxt.ExecuteQuery();
                }

                // Built the same way as the current-version REST URL, from the escaped attachment
                // path.
                string fileRef = cxt.Url + "/_api/web/GetFileByServerRelativePath(decodedurl='" + serverProcessedURL + "')/$value";
                LogFactory.LogInstance.WriteInfo(string.Format("DownloadFile_Attachment webUrl={0}", fileRef));
                using (WebClient client = SharePointContextPool.NewWebClient(cxt))
                {
                    using (Stream stream = client.OpenRead(fileRef))
                    {
                        string downloadTarget = strDownloadTo;
                        SafeFileHandle handle = null;
                        try
                        {
                            using (FileStream dest = IOEx.CreateFileStream(downloadTarget, false, out handle, IOExFileMode.CreateNew))
                            {
                                // The same size-based limit and cancellation token as
                                // DownloadFileByStream are used for the attachment's expected
                                // size.
                                int waitTime = GetWaitTimeInSecond(attachmentForDownloading.Size);
                                Task task = stream.CopyToAsync(dest, CloudConfig.Instance.SharePointDownloadFileBufferSize, ExceptionHandlerFactory.Instance.GetCancelToken());
                                if (!task.Wait(waitTime * 1000))
                                {
                                    throw new TimeoutException(string.Format("Download file [{0}]byte [{1}] time out. the allotted time is [{2}] seconds.", attachmentForDownloading.Size, downloadTarget, waitTime));
                                }
                                // The length of the local file is returned as the downloaded size.
                                return dest.Length;
                            }
                        }
                        catch (Exception ex1)
                        {
                            // A failed copy, whether from timeout, cancellation or I/O, deletes
                            // the partial file before the fallback reuses the same path.
                            IOEx.FileDelete(downloadTarget, false);
                            try
                            {
                                // If the fallback succeeds, its size is returned. Its own error is
                                // only logged, and the original ex1 continues below.
                                return DownloadFile_Attachment_ex(cxt, attachmentForDownloading, strRootFolder);
                            }
                            catch (Exception exLocal)
                            {
                                LogFactory.LogInstance.WriteException("DownloadFile_Attachment_ex", LogLevel.Error, exLocal.Message, exLocal, true);
                            }

                            try
                            {
                                // Probe write of TestWrite.log under the root. It only logs
                                // whether the disk is still writable.
                                string strTestWriteFile = IOEx.PathCombine(strRootFolder, "TestWrite.log");
                                WriteTestFileToTheDisk(strTestWriteFile);
                            }
                            catch (Exception exTestWrite)
                            {
                                LogFactory.LogInstance.WriteException("TestWriteFailed", LogLevel.Error, exTestWrite.Message, exTestWrite, true);
                            }
                            IOEx.FileDelete(downloadTarget, false);
                            ExceptionHandlerFactory.Instance.IsTerminateTask();
                            // Rethrows ex1 after the cleanup, and the outer catch wraps it.
                            throw;

                        }
                        finally
                        {
                            // The native handle is closed here in every case, including after the
                            // fallback has returned.
                            if (handle != null)
                            {
                                handle.Close();
                                handle.Dispose();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from anywhere in the method, including the rethrown ex1, are wrapped with
                // the attachment's name and the escaped URL.
                throw new SharePointDownloadFileVersionException(
                    Guid.Empty,
                    attachmentForDownloading.ServerFileName,
                    -1,
                    -1,
                    Guid.Empty,
                    Guid.Empty,
                    serverProcessedURL,
                    ex);
            }
        }
        #endregion
    }
}
