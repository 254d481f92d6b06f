using NutanixFilesServer;
using NutanixPlugin;
using NutanixPlugin.helpers;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Backend.Tests.Nutanix
{
    // The jobs of the Nutanix Files plug-in (018), through NutanixAPIExport and NutanixManager,
    // against the stand-in Nutanix Files server started on a free loopback port for each test.
    public class NutanixJobsTests : IDisposable
    {
        private const string Projects = "2420217e-d1ff-40e2-a6bb-b94435d66d83";
        private const string Scratch = "7c1f4a52-93e0-4d6b-8a8e-0b5f2d9c3e11";
        private readonly string dataFile = Path.GetTempFileName();
        private readonly FilesServer server;
        private readonly int port;

        public NutanixJobsTests()
        {
            // Each entry is keyed by its inode, so a later snapshot can be matched to these three
            // files by inode rather than by path.
            WriteFiles(FileEntry("/plans/budget.xlsx", 101, 100, "2024-03-01T09:00:00Z"),
                FileEntry("/plans/roadmap.docx", 102, 200, "2024-03-01T09:00:00Z"),
                FileEntry("/readme.txt", 103, 50, "2024-03-01T09:00:00Z"));
            // Port 0 lets the system pick a free loopback port; the listener is stopped at once so
            // that FilesServer can bind the same port next.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new FilesServer(dataFile, port);
            server.Start();
        }

        public void Dispose()
        {
            server.Stop();
            File.Delete(dataFile);
        }

        private static string FileEntry(string path, int inode, int size, string modified)
        {
            // The doubled braces are literal braces in string.Format; FileEntry("/readme.txt",
            // 103, 50, t) gives {"path":"/readme.txt","inode":103,"size":50,"modified":"t"}.
            return string.Format("{{\"path\":\"{0}\",\"inode\":{1},\"size\":{2},\"modified\":\"{3}\"}}", path, inode, size, modified);
        }

        private void WriteFiles(params string[] files)
        {
            // Rewrites the whole data file. It holds one user; "projects" (SMB, with changed-file
            // tracking) and "scratch" (NFS, no capabilities, always empty). Calling it again
            // replaces the file list of "projects" for any snapshot taken afterwards.
            File.WriteAllText(dataFile, "{\"users\":[{\"name\":\"admin\",\"password\":\"secret\"}],\"mount_targets\":["
                + "{\"uuid\":\"" + Projects + "\",\"name\":\"projects\",\"protocols\":[\"SMB\"],\"capabilities\":[\"CHANGED_FILE_TRACKING\"],\"files\":[" + string.Join(",", files) + "]},"
                + "{\"uuid\":\"" + Scratch + "\",\"name\":\"scratch\",\"protocols\":[\"NFS\"],\"capabilities\":[],\"files\":[]}]}");
        }

        private NutanixAPIExport Connect(string password = "secret")
        {
            NutanixAPIExport export = new NutanixAPIExport();
            export.Connect("127.0.0.1", "admin", password, "http", port.ToString());
            return export;
        }

        [Fact]
        public void Connect_GoodPassword_IsConnected()
        {
            NutanixAPIExport export = Connect();
            Assert.True(export.isConnectionSuccessful());
            Assert.Equal(0, export.err.errorID);
        }

        [Fact]
        public void Connect_WrongPassword_IsRefusedWithTheServersError()
        {
            NutanixAPIExport export = Connect("wrong");
            Assert.False(export.isConnectionSuccessful());
            Assert.Equal(401, export.err.errorID);
        }

        [Fact]
        public void PartnerServer_CreateAddClientDelete()
        {
            NutanixAPIExport export = Connect();
            // An empty id asks for a new partner server. An existing id is returned unchanged.
            // Once that server is deleted, the same id yields a new, different one.
            string psId = export.checkAndCreatePartnerServer("");
            Assert.False(string.IsNullOrEmpty(psId));
            Assert.Equal(psId, export.checkAndCreatePartnerServer(psId));
            Assert.True(export.addClientToPartnerServer("10.1.2.3", psId));
            Assert.True(export.deletePartnerServerByID(psId));
            Assert.NotEqual(psId, export.checkAndCreatePartnerServer(psId));
            Assert.Equal(0, export.err.errorID);
        }

        [Fact]
        public void PartnerServer_Missing_AddClientFailsWith404()
        {
            NutanixAPIExport export = Connect();
            Assert.False(export.addClientToPartnerServer("10.1.2.3", "no-such-server"));
            Assert.Equal(404, export.err.errorID);
        }

        [Fact]
        public void MountTarget_CanBeBackedUpAndDetailsByName()
        {
            NutanixManager manager = new NutanixManager();
            manager.InitContext();
            Assert.True(manager.connectAFS("127.0.0.1", "admin", "secret", "http", port.ToString()));
            // Only "projects" lists CHANGED_FILE_TRACKING, so "scratch" must be refused.
            Assert.True(manager.checkIfMountTragetCanBeBackedUp(Projects));
            Assert.False(manager.checkIfMountTragetCanBeBackedUp(Scratch));
            CMountTargetDet det = manager.GetMountTargetDetailsByName("projects");
            Assert.Equal(Projects, det.TargetUUID);
            Assert.Equal(new[] { "SMB" }, det.ProtocolList);
            Assert.True(det.canBackup);
        }

        [Fact]
        public void MountTarget_UnknownName_FailsWith404()
        {
            NutanixAPIExport export = Connect();
            Assert.Null(export.GetMountTargetDetailsByName("no-such-share"));
            Assert.Equal(404, export.err.errorID);
            // A successful call resets err to 0 after the earlier 404.
            Assert.NotNull(export.GetMountTargetDetailsByName("projects"));
            Assert.Equal(0, export.err.errorID);
        }

        [Fact]
        public void Snapshot_CreateCheckDelete()
        {
            NutanixAPIExport export = Connect();
            ICSnapshotInfo snap = export.createMountTargetSanpshot(Projects);
            Assert.Equal("COMPLETE", snap.state);
            Assert.True(export.IsTargetSnapshotExist(snap.snapUUID));
            Assert.True(export.deleteMountTargetSnapshot(snap.snapUUID));
            Assert.False(export.IsTargetSnapshotExist(snap.snapUUID));
            Assert.Equal(0, export.err.errorID);
        }

        [Fact]
        public void ChangedFiles_BetweenTwoSnapshots_ArePagedByToken()
        {
            NutanixAPIExport export = Connect();
            string baseSnap = export.createMountTargetSanpshot(Projects).snapUUID;
            // Against the base snapshot: inode 101 grows from 100 to 150 bytes (modify), 102 keeps
            // its inode under a new path (rename), 104 is new (create) and 103 is gone (delete).
            WriteFiles(FileEntry("/plans/budget.xlsx", 101, 150, "2024-03-05T11:00:00Z"),
                FileEntry("/plans/roadmap-2024.docx", 102, 200, "2024-03-01T09:00:00Z"),
                FileEntry("/plans/notes.txt", 104, 7, "2024-03-05T12:00:00Z"));
            string currentSnap = export.createMountTargetSanpshot(Projects).snapUUID;

            // The current snapshot comes first and the base second.
            string diff = export.GenerateChangedFileList(currentSnap, baseSnap);
            // An empty token asks for the first page; with a page size of "3", the four changes
            // arrive as pages of 3 and 1.
            ICCFTInfo first = export.GetNextChangedFilesList(diff, "", "3");
            ICCFTInfo second = export.GetNextChangedFilesList(diff, first.nextPageToken, "3");

            Assert.Equal(new[] { 3, 1 }, new[] { first.fileObjs.Length, second.fileObjs.Length });
            Assert.False(first.isLastPage);
            Assert.True(second.isLastPage);
            string[] changes = first.fileObjs.Concat(second.fileObjs)
                .Select(f => f.operationType + " " + f.path + (f.oldPath == null ? "" : " < " + f.oldPath)).ToArray();
            Assert.Equal(new[] { "MODIFY /plans/budget.xlsx", "CREATE /plans/notes.txt",
                "RENAME /plans/roadmap-2024.docx < /plans/roadmap.docx", "DELETE /readme.txt" }, changes);
            // A modified file reports its new time, not the base one.
            Assert.Equal("2024-03-05T11:00:00Z", first.fileObjs[0].modificationTimeStamp);
            Assert.Equal(0, export.err.errorID);
        }

        [Fact]
        public void ChangedFiles_UnknownPageToken_FailsWith400()
        {
            NutanixAPIExport export = Connect();
            string snap = export.createMountTargetSanpshot(Projects).snapUUID;
            // Both sides are the same snapshot, so the 400 can come only from the unknown page
            // token.
            string diff = export.GenerateChangedFileList(snap, snap);
            Assert.Null(export.GetNextChangedFilesList(diff, "no-such-token", "10"));
            Assert.Equal(400, export.err.errorID);
        }
    }
}
