using System.IO;
using Xunit;

namespace Backend.Tests.Programs
{
    public class CopyBinariesTests
    {
        private static readonly string CopyBinaries = ProgramRunner.Beside("CopyBinaries.exe");

        /// <summary>Exchange.GRT with two Pellara projects and another, beside SharePointGRT/SharePointCom.</summary>
        private static string NewRootWithTwoProjects()
        {
            string grt = ProgramRunner.NewTempFolder();
            Directory.CreateDirectory(Path.Combine(grt, "SharePointGRT", "SharePointCom", "bin", "Debug"));
            File.WriteAllText(Path.Combine(grt, "SharePointGRT", "SharePointCom", "bin", "Debug", "SharePointCom.dll"), "s");
            string root = Path.Combine(grt, "Exchange.GRT");
            Directory.CreateDirectory(Path.Combine(root, "Pellara.A", "bin", "Debug"));
            Directory.CreateDirectory(Path.Combine(root, "Pellara.B", "bin", "Debug", "sub"));
            Directory.CreateDirectory(Path.Combine(root, "Other", "bin", "Debug"));
            File.WriteAllText(Path.Combine(root, "Pellara.A", "bin", "Debug", "a.dll"), "a");
            File.WriteAllText(Path.Combine(root, "Pellara.A", "bin", "Debug", "a.pdb"), "a");
            File.WriteAllText(Path.Combine(root, "Pellara.B", "bin", "Debug", "sub", "b.dll"), "b");
            File.WriteAllText(Path.Combine(root, "Other", "bin", "Debug", "o.dll"), "o");
            return root;
        }

        [Fact]
        public void CopiesDebugOutputOfPellaraProjectsIntoDllsWithoutPdb()
        {
            string root = NewRootWithTwoProjects();
            // no pdb, Debug, then the closing key
            ProgramRunner.Run(CopyBinaries, "\"" + root + "\"", out string output, keys: "01x");

            // Three files: SharePointCom.dll, a.dll and sub/b.dll. The subfolder below bin/Debug
            // is kept in Dlls.
            Assert.Contains("Copy successfully, file count [3].", output);
            Assert.True(File.Exists(Path.Combine(root, "Dlls", "SharePointCom.dll")));
            Assert.True(File.Exists(Path.Combine(root, "Dlls", "a.dll")));
            Assert.True(File.Exists(Path.Combine(root, "Dlls", "sub", "b.dll")));
            Assert.False(File.Exists(Path.Combine(root, "Dlls", "a.pdb")));
            Assert.False(File.Exists(Path.Combine(root, "Dlls", "o.dll")));
        }

        [Fact]
        public void ARunAfterARebuildReplacesTheOldCopies()
        {
            string root = NewRootWithTwoProjects();
            ProgramRunner.Run(CopyBinaries, "\"" + root + "\"", out _, keys: "01x");
            string built = Path.Combine(root, "Pellara.A", "bin", "Debug", "a.dll");
            File.WriteAllText(built, "a2");
            // This moves the rebuilt file a minute later, so it counts as newer than the first
            // copy even if both writes fall on the same timestamp.
            File.SetLastWriteTimeUtc(built, File.GetLastWriteTimeUtc(built).AddMinutes(1));
            ProgramRunner.Run(CopyBinaries, "\"" + root + "\"", out _, keys: "01x");

            Assert.Equal("a2", File.ReadAllText(Path.Combine(root, "Dlls", "a.dll")));
        }

        [Fact]
        public void StopsWithoutCopyingWhenTheChosenConfigurationIsNotBuilt()
        {
            string root = NewRootWithTwoProjects();
            // with pdb, Release (not built), do not skip
            ProgramRunner.Run(CopyBinaries, "\"" + root + "\"", out string output, keys: "100");

            Assert.Contains("Please compile Release first.", output);
            // Nothing is copied, and not even the Dlls folder is created.
            Assert.False(Directory.Exists(Path.Combine(root, "Dlls")));
        }

        [Fact]
        public void SaysSoWhenTheRootHoldsNoPellaraProject()
        {
            // This is an empty folder, so the search finds no prefixed project at all.
            string root = ProgramRunner.NewTempFolder();
            ProgramRunner.Run(CopyBinaries, "\"" + root + "\"", out string output, keys: "11x");

            Assert.Contains("no dirs.", output);
        }
    }
}
