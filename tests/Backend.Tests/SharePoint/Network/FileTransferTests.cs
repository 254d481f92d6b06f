using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.SharePoint.Ex;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Network;
using Pellara.Office365.SharePoint.Network.Utils.File;
using Pellara.Office365.SharePoint.Util;
using Xunit;

namespace Backend.Tests.SharePoint.Network
{
    /// <summary>Files, file versions and attachments downloaded to a local folder and uploaded back with FileUploadAndDownloadService.</summary>
    [Collection("IncrementPid")]
    public class FileTransferTests : SharePointStandIn
    {
        private static readonly Guid TeamWebId = new Guid("5d3a8c1e-2b47-4f9a-8e61-1a2b3c4d5e02");
        private static readonly Guid DocumentsId = new Guid("5d3a8c1e-2b47-4f9a-8e61-1a2b3c4d5e10");

        /// <summary>
        /// One plain type serves for a file version and for an attachment. The attachment sets only
        /// the path, the server URL and the name.
        /// </summary>
        private class Download : IArcFileVersionForDownloading
        {
            public string LocalFilePath { get; set; }
            public string ServerUrl { get; set; }
            public string ServerFileName { get; set; }
            public long Size { get; set; }
            public Guid FileId { get; set; }
            public string ServerFileTitle { get; set; }
            public int ServerVersionId { get; set; }
            public string ServerVersionLable { get; set; }
        }

        private string LocalRoot => Path.Combine(Root, "backup") + Path.DirectorySeparatorChar;

        private string Local(IArcAttachmentForDownloading download) => IOEx.PathCombine(LocalRoot, download.LocalFilePath);

        private Download FileVersion(string serverRelativeUrl, string versionLabel, string serverUrl, int versionId)
        {
            // The name is the part after the last '/'. For example, ".../Plans/budget.txt" gives
            // "budget.txt". A URL with no '/' gives the whole string, since LastIndexOf returns
            // -1.
            string name = serverRelativeUrl.Substring(serverRelativeUrl.LastIndexOf('/') + 1);
            return new Download
            {
                LocalFilePath = FileUploadAndDownloadService.GetFileRelativePath(LocalRoot, serverRelativeUrl, versionLabel, name),
                ServerUrl = serverUrl,
                ServerFileName = name,
                ServerFileTitle = name,
                ServerVersionId = versionId,
                ServerVersionLable = versionLabel,
            };
        }

        [Fact]
        public void AFileItsEarlierVersionAndAnAttachmentAreDownloaded()
        {
            var pool = TeamPool();
            // The latest version uses the file's own URL and version id -1. The earlier one is
            // read from its _vti_history URL with id 512. The version label ends up in the local
            // name, as in budget_2.0.txt.
            var latest = FileVersion("/sites/Team/Shared Documents/Plans/budget.txt", "2.0", "/sites/Team/Shared Documents/Plans/budget.txt", -1);
            var earlier = FileVersion("/sites/Team/Shared Documents/Plans/budget.txt", "1.0", "_vti_history/512/Shared Documents/Plans/budget.txt", 512);
            var attachmentUrl = "/sites/Team/Lists/Tasks/Attachments/1/notes.txt";
            var attachment = new Download
            {
                LocalFilePath = FileUploadAndDownloadService.GetAttachmentRelativePath(LocalRoot, attachmentUrl, "notes.txt"),
                ServerUrl = attachmentUrl,
                ServerFileName = "notes.txt",
            };
            long latestSize = 0, earlierSize = 0, attachmentSize = 0;

            pool.ExcuteQueryForFileDownloadAndUpload(TeamUrl, context =>
            {
                latestSize = FileUploadAndDownloadService.DownloadFile_LatestVersion(context, latest, 2, LocalRoot, DocumentsId, "Documents", TeamWebId);
                earlierSize = FileUploadAndDownloadService.DownloadFile_OneVersion(context, earlier, LocalRoot, "Documents", DocumentsId, TeamWebId, 2);
                attachmentSize = FileUploadAndDownloadService.DownloadFile_Attachment(context, attachment, LocalRoot);
            }, "Download files of [{0}]", TeamUrl);

            Assert.Equal(Path.Combine("sites", "Team", "Shared Documents", "Plans", "budget_2.0.txt"), latest.LocalFilePath);
            Assert.Equal("Budget 2024\nApproved: 12500\n", File.ReadAllText(Local(latest)));
            Assert.Equal("Budget 2024\nDraft: 10000\n", File.ReadAllText(Local(earlier)));
            Assert.Equal("Kickoff notes: scope agreed, budget to be approved.\n", File.ReadAllText(Local(attachment)));
            // The size each call returns must equal the bytes it wrote.
            Assert.Equal(new FileInfo(Local(latest)).Length, latestSize);
            Assert.Equal(new FileInfo(Local(earlier)).Length, earlierSize);
            Assert.Equal(new FileInfo(Local(attachment)).Length, attachmentSize);
        }

        [Fact]
        public void AMissingFileFailsItsDownloadAndLeavesNoLocalFile()
        {
            var pool = TeamPool();
            var missing = FileVersion("/sites/Team/Shared Documents/gone.txt", "1.0", "/sites/Team/Shared Documents/gone.txt", -1);

            SharePointDownloadFileVersionException failed = null;

            // The throw is caught inside the pool's body, so the pool sees no failure. A failed
            // download must leave no partial file behind.
            pool.ExcuteQueryForFileDownloadAndUpload(TeamUrl, context => failed = Assert.Throws<SharePointDownloadFileVersionException>(() =>
                FileUploadAndDownloadService.DownloadFile_LatestVersion(context, missing, 9, LocalRoot, DocumentsId, "Documents", TeamWebId)), "Download [{0}]", missing.ServerUrl);

            Assert.IsType<System.Net.WebException>(failed.InnerException);
            Assert.False(File.Exists(Local(missing)));
        }

        [Fact]
        public void TheBackupsFileServiceDownloadsAnItemsVersionsAndAttachments()
        {
            TeamPool();
            var web = LoadTeamWeb(out var lists);
            var documents = List(lists, "Documents");
            var tasks = List(lists, "Tasks");
            var service = NetworkServiceFactory.NewArcListItemFileServiceForBackup(TeamUrl, LocalRoot);
            // The saves below are queued on this task manager. Wait must come before the asserts,
            // or the files may not be written yet.
            service.TaskManager = TaskManagerFactory.NewDownloadTaskManager(1, 1);
            int failures = 0;

            // Both failure callbacks count into failures, and no download may fail.
            service.SaveListItemAsFile(web, documents, LoadItems(web, documents).Single(m => m.Id == 2), SelectType.DirectSelect, versions => { }, (fileId, versionId) => failures++);
            service.SaveListItemAsAttachment(web, tasks, LoadItems(web, tasks).Single(m => m.Id == 1), SelectType.DirectSelect, () => failures++);
            service.TaskManager.Wait();

            Assert.Equal(0, failures);
            // Both versions of one file sit side by side, told apart by their labels.
            Assert.Equal("Budget 2024\nDraft: 10000\n", File.ReadAllText(Path.Combine(LocalRoot, "sites", "Team", "Shared Documents", "Plans", "budget_1.0.txt")));
            Assert.Equal("Budget 2024\nApproved: 12500\n", File.ReadAllText(Path.Combine(LocalRoot, "sites", "Team", "Shared Documents", "Plans", "budget_2.0.txt")));
            Assert.Equal("Kickoff notes: scope agreed, budget to be approved.\n", File.ReadAllText(Path.Combine(LocalRoot, "sites", "Team", "Lists", "Tasks", "Attachments", "1", "notes.txt")));
        }

        /// <summary>
        /// The two sizes are to cover the one-request upload and the chunked one. 2621440 bytes is
        /// 2.5 MiB.
        /// </summary>
        [Theory]
        [InlineData(1000)]
        [InlineData(2621440)]
        public void ALocalFileIsUploadedBackInOneRequestOrInChunks(int size)
        {
            TeamPool();
            // UploadFile_3 runs through the per-thread pool, which needs its own registration.
            SharePointContextPoolForThread.NewSharePointPool(Admin, AdminPassword);
            string local = Path.Combine(Root, "upload.bin");
            // The bytes cycle over 251 values, for example i=36 gives 252 % 251 = 1. That is no
            // power of two, so a chunk written at the wrong offset changes the bytes compared.
            var content = Enumerable.Range(0, size).Select(i => (byte)(i * 7 % 251)).ToArray();
            File.WriteAllBytes(local, content);
            const string url = "/sites/Team/Shared Documents/Plans/upload.bin";
            byte[] uploaded = null;

            SharePointContextPoolForThread.GetInstance().ExcuteQueryForFileDownloadAndUpload(TeamUrl, context =>
            {
                var list = context.Web.Lists.GetByTitle("Documents");
                var folder = context.Web.GetFolderByServerRelativeUrl("/sites/Team/Shared Documents/Plans");
                context.Load(list);
                context.Load(folder);
                // The list and the folder must be loaded before UploadFile_3 uses them.
                context.ExecuteQuery();

                var file = FileUploadAndDownloadService.UploadFile_3(context, list, url, folder, new LocalFileInfo { LocalFilePath = local, Version = "1.0" }, 1);

                var stream = context.Web.GetFileByServerRelativeUrl(file.ServerRelativeUrl).OpenBinaryStream();
                // The stream's Value is only filled by this ExecuteQuery.
                context.ExecuteQuery();
                using (var memory = new MemoryStream())
                {
                    stream.Value.CopyTo(memory);
                    uploaded = memory.ToArray();
                }
            }, "Upload [{0}]", url);

            Assert.Equal(content, uploaded);
        }

        [Fact]
        public void AFileHandleCanBeReleasedAfterItsStreamAndReleasingItClosesTheStream()
        {
            string path = Path.Combine(Root, "handle.txt");
            SafeFileHandle handle;
            using (var stream = IOEx.CreateFileStream(path, false, out handle, IOExFileMode.CreateNew))
            {
                stream.Write(Encoding.UTF8.GetBytes("written"), 0, 7);
            }
            // Closing and then disposing the same handle after its stream is gone must not throw.
            handle.Close();
            handle.Dispose();

            var open = IOEx.CreateFileStream(path, false, out handle, IOExFileMode.Open, true);
            // Releasing the handle of the stream opened with the extra flag also closes that
            // stream, so CanRead turns false.
            IOEx.SafeHandleDisposal(handle);

            Assert.Equal("written", File.ReadAllText(path));
            Assert.False(open.CanRead);
        }
    }
}
