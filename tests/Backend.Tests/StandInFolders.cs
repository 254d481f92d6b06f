using System;
using System.IO;

namespace Backend.Tests
{
    /// <summary>The checkout the tests run from, and copies of its stand-in folders.</summary>
    internal static class StandInFolders
    {
        /// <summary>The folder above the tests that holds stubs/standin.</summary>
        public static string RepoFolder()
        {
            // Walks upward from the test binaries to the first folder holding
            // stubs/standin/tenant.json. It throws once the filesystem root is passed.
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                if (File.Exists(Path.Combine(dir.FullName, "stubs", "standin", "tenant.json"))) return dir.FullName;
            }
            throw new DirectoryNotFoundException("stubs/standin not found above " + AppDomain.CurrentDomain.BaseDirectory);
        }

        public static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            // File.Copy without overwrite throws if a file already exists, so the target is
            // expected to be new or empty.
            foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from)) CopyFolder(dir, Path.Combine(to, Path.GetFileName(dir)));
        }
    }
}
