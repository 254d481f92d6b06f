/*
 * Console tool that gathers the compiled output of every "Pellara.*" project folder under a root
 * folder, plus a SharePointCom folder beside that root, into one "Dlls" folder under the root. It
 * first asks two single-key questions: whether to include pdb files, and whether to use Debug or
 * Release output. It then checks each project for that bin subfolder. Finally it mirrors each bin
 * folder's file tree into the destination, copying a file only when it is missing or its
 * last-write time differs, and prints how many files it copied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Pellara.Office365
{
    public class CopyBinaries
    {
        public static void Main(string[] args)
        {
            // The executable's own folder is worked out and printed, but the root path is then
            // replaced by the first argument or the fixed default.
            UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            string path = Uri.UnescapeDataString(uri.Path);
            path = Path.GetDirectoryName(path);
            Console.WriteLine("Directy:{0}", path);
            path = args.Length > 0 ? args[0] : @"D:\05DevGit\UDP\PellaRa\D2D\Native\Exchange.GRT";
            Console.WriteLine("Is copy pdb(0/1):");
            ConsoleKeyInfo pressedKey = Console.ReadKey();
            // Any key other than '0' keeps pdb copying on.
            bool copyPdbFile = true;
            if (pressedKey.KeyChar == '0')
            {
                copyPdbFile = false;
            }

            Console.WriteLine("Copy from Release(0) or Debug(1)  (0/1):");
            pressedKey = Console.ReadKey();
            // Any key other than '0' selects Debug.
            bool isDebug = true;
            if (pressedKey.KeyChar == '0')
            {
                isDebug = false;
            }

            // Only direct children whose names start with "Pellara." are found; with none, the
            // tool waits for a key and exits.
            string[] dirs = Directory.GetDirectories(path, "Pellara.*", SearchOption.TopDirectoryOnly);
            if (dirs.Length == 0)
            {
                Console.WriteLine("no dirs.");
                Console.ReadKey();
                return;
            }

            // This resolves to the root's parent folder, then SharePointGRT\SharePointCom. It is
            // added without an existence check, so the bin check below handles it like any
            // project.
            string sharepointComPath = Path.Combine(path, "..", "SharePointGRT", "SharePointCom");
            List<string> allDirs = new List<string>(dirs.Length + 1);
            allDirs.AddRange(dirs);
            allDirs.Add(sharepointComPath);
            List<string> binDirs = new List<string>();
            foreach (var item in allDirs)
            {
                string binDir = Path.Combine(item, "bin");
                // Pressing '1' skips this project; any other key ends the whole run before
                // anything is copied.
                if (!Directory.Exists(binDir))
                {
                    Console.WriteLine("please compile first! {0}", binDir);
                    Console.WriteLine("Is Skip (0/1):");
                    ConsoleKeyInfo inputKey = Console.ReadKey();
                    if (inputKey.KeyChar == '1')
                    {
                        continue;
                    }
                    return;
                }

                Console.WriteLine(item);
                string subBin = Path.Combine(binDir, isDebug ? "Debug" : "Release");
                if (!Directory.Exists(subBin))
                {
                    Console.WriteLine("Please compile {0} first. {1}", isDebug ? "Debug" : "Release", subBin);
                    Console.WriteLine("Is Skip (0/1):");
                    if (Console.ReadKey().KeyChar == '1')
                    {
                        continue;
                    }

                    return;
                }
                Console.WriteLine(subBin);
                binDirs.Add(subBin);
            }

            string destDir = Path.Combine(path, @"Dlls");
            if (!Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);
                Console.WriteLine("Create directory: {0}.", Path.GetFullPath(destDir));
            }

            int copyFilesCount = 0;
            foreach (var item in binDirs)
            {
                // All subfolders are included, so nested output such as satellite or platform
                // folders is carried over.
                var files = Directory.GetFiles(item, "*.*", SearchOption.AllDirectories);
                foreach (var sItem in files)
                {
                    string rDir = Path.GetDirectoryName(sItem);
                    string fileExtension = Path.GetExtension(sItem);
                    if (!copyPdbFile && fileExtension == (".pdb"))
                    {
                        continue;
                    }
                    // Stripping the bin folder prefix gives the relative folder, e.g.
                    // "...\bin\Debug\x64" becomes "x64" once the leading separator is trimmed, or
                    // "" for top-level files. Files with the same relative path from different
                    // projects land in the same place.
                    string copyDesDir = rDir.Replace(item, "");
                    copyDesDir = copyDesDir.TrimStart(Path.DirectorySeparatorChar);
                    string desDir = Path.Combine(destDir, copyDesDir);
                    if (!Directory.Exists(desDir))
                    {
                        Directory.CreateDirectory(desDir);
                        Console.WriteLine("Create directory: {0}.", Path.GetFullPath(desDir));
                    }
                    string fileName = Path.GetFileName(sItem);
                    string filePath = Path.Combine(desDir, fileName);
                    Console.WriteLine("Copy file: [{0}] to [{1}].", sItem, Path.GetFullPath(filePath));
                    // Only inequality of timestamps is tested, so an older source file also
                    // overwrites a newer destination. The message after the copy prints even when
                    // the copy is skipped.
                    if (!File.Exists(filePath) || File.GetLastWriteTimeUtc(filePath) != File.GetLastWriteTimeUtc(sItem))
                    {
                        File.Copy(sItem, filePath, true);
                        // Counts only real copies, not skipped files.
                        copyFilesCount++;
                    }
                    Console.WriteLine("Copy file: [{0}] to [{1}] successfully.", sItem, filePath);
                }
            }
            Console.WriteLine("Copy successfully, file count [{0}].", copyFilesCount);
            Console.ReadKey();
        }
    }
}
