/*
 * Runs the archiving program end to end and checks its effects, mostly by starting the built
 * cArchivFiles.dll with dotnet in a fresh temporary working folder. Each test builds a source tree
 * with Folders and Write, then calls Run with that folder. It then checks the exit code, the
 * console output, the archivpath column of the files table in the SQLite database, the copied
 * files and the last block of statistic.txt. FileId recomputes the id that archive names are
 * expected to contain. One test instead constructs CCheckandArchivFileClass in-process with the
 * working folder as current directory.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using cCheckandArchivFile;
using Xunit;

namespace cArchivFiles.Tests
{
    // The shipped config keeps the default settings, which on Linux are paths relative to the
    // working directory: each run gets a fresh one.
    public class ArchivTests
    {
        /// <summary>
        /// On Linux a backslash is an ordinary character, so Path.Combine(work, Db) gives one oddly
        /// named file directly inside work.
        /// </summary>
        const string Db = @"c:\db\ArchivFiles.db";

        [Fact]
        public void ArchivesTreeSkipsArchivedFilesAndArchivesChangedFileAgain()
        {
            var (src, work) = Folders();
            var a = Write(Path.Combine(src, "a b.txt"), "first");
            var b = Write(Path.Combine(src, "sub", "deep", "Bä.dat"), "second");

            var (exit, output) = Run(work, src);
            Assert.Equal(0, exit);
            var paths = ArchivPaths(Path.Combine(work, Db));
            Assert.Equal(2, paths.Count);
            Assert.All(paths, p => Assert.StartsWith(@"C:\OUT\LW-/", p));
            // The name part is expected upper-cased with the space and the ä gone, so "a b.txt"
            // ends in "-AB.TXT" and "Bä.dat" ends in "-B.DAT".
            Assert.Contains(paths, p => p.EndsWith(FileId(a) + "-AB.TXT"));
            Assert.Contains(paths, p => p.EndsWith(FileId(b) + "-B.DAT"));
            Assert.Equal("first", File.ReadAllText(Path.Combine(work, paths.Single(p => p.EndsWith("-AB.TXT")))));
            Assert.True(File.Exists(Path.Combine(work, paths.Single(p => p.EndsWith("-B.DAT")))));
            Assert.Contains("File Archiviert Key: " + FileId(a), output);
            // 11 bytes is "first" (5) plus "second" (6).
            Assert.Contains("Neu archivierte Dateien: Anzahl:2, 11Bytes", Statistic(work));
            Assert.Contains("FileID: " + a, File.ReadAllText(Path.Combine(work, "cArchivFiles.log")));

            (exit, output) = Run(work, src);
            Assert.Equal(0, exit);
            Assert.DoesNotContain("File Archiviert", output);
            Assert.Equal(2, ArchivPaths(Path.Combine(work, Db)).Count);
            Assert.Contains("Neu archivierte Dateien: Anzahl:0,", Statistic(work));

            // A relative folder gives relative file names, archived in the same folder.
            var (before, id) = (paths.Single(p => p.EndsWith("-AB.TXT")), FileId(a));
            // Appending changes the length and write time, hence the id, so this file is archived
            // once more beside its old copy.
            File.AppendAllText(a, " changed");
            Assert.Equal(0, Run(work, Path.GetRelativePath(work, src)).Exit);
            paths = ArchivPaths(Path.Combine(work, Db));
            Assert.Equal(3, paths.Count);
            Assert.Contains(before.Replace(id, FileId(a)), paths);
            Assert.All(paths, p => Assert.True(File.Exists(Path.Combine(work, p))));
            Assert.Contains("Neu archivierte Dateien: Anzahl:1,", Statistic(work));
        }

        [Fact]
        public void NoFolderArgumentReturns9()
        {
            var (_, work) = Folders();
            Assert.Equal(9, Run(work).Exit);
        }

        [Fact]
        public void CopyThatCannotBeMadeReturns1WithTheError()
        {
            var (src, work) = Folders();
            Write(Path.Combine(src, "a.txt"), "a");
            // A plain file sits where the archive folder must be created, so the copy cannot be
            // made.
            File.WriteAllText(Path.Combine(work, @"C:\OUT\LW-"), "a file where the archive folder goes");

            var (exit, output) = Run(work, src);
            Assert.Equal(1, exit);
            Assert.Contains("Es ist ein Fehler aufgetreten:", output);
            Assert.Contains("Error in ArchivFile", output);
        }

        [Fact]
        public void NameOver240IsCountedAsNotArchived()
        {
            var (src, work) = Folders();
            // The name is 224 characters, so the 32-character hex id and a dash already take the
            // archive name to 257, over 240.
            Write(Path.Combine(src, new string('a', 220) + ".txt"), "abc");

            Assert.Equal(0, Run(work, src).Exit);
            Assert.Empty(ArchivPaths(Path.Combine(work, Db)));
            Assert.False(Directory.Exists(Path.Combine(work, @"C:\OUT\LW-")));
            Assert.Contains("Dateien die nicht archiviert werden konnten: Anzahl:1, 3Bytes", Statistic(work));
        }

        [Fact]
        public void ArchivesAtMost1000FilesARun()
        {
            var (src, work) = Folders();
            // One file more than the limit, each of one byte.
            for (int i = 0; i < 1001; i++)
            {
                Write(Path.Combine(src, i + ".txt"), "x");
            }

            var (exit, output) = Run(work, src);
            Assert.Equal(0, exit);
            Assert.Contains("DEMOVERSION maximale Anzahl von 1000 Dateien erreicht", output);
            Assert.Equal(1000, ArchivPaths(Path.Combine(work, Db)).Count);
            Assert.Contains("Neu archivierte Dateien: Anzahl:1000,", Statistic(work));
        }

        [Fact]
        public void SettingsComeFromTheConfigFile()
        {
            var (src, work) = Folders();
            Write(Path.Combine(src, "a.txt"), "a");
            // "app" is a sibling of work and src under the temporary root, so it stays apart from
            // the build output.
            var app = Directory.CreateDirectory(Path.Combine(work, "..", "app")).FullName;
            // Only top-level files are copied; the runtimes folder with native libraries is linked
            // instead.
            foreach (var f in Directory.GetFiles(AppContext.BaseDirectory))
            {
                File.Copy(f, Path.Combine(app, Path.GetFileName(f)));
            }
            Directory.CreateSymbolicLink(Path.Combine(app, "runtimes"), Path.Combine(AppContext.BaseDirectory, "runtimes"));
            var config = Path.Combine(app, "cArchivFiles.dll.config");
            var db = Path.GetFullPath(Path.Combine(work, "..", "archiv.db"));
            // Replace swaps every "True" in the config, not just one setting; the archive root
            // becomes the relative folder "archiv".
            File.WriteAllText(config, File.ReadAllText(config).Replace(Db, db).Replace(@"c:\out", "archiv").Replace("True", "False"));

            // With debug off the run must not wait for Enter, so standard input stays open.
            Assert.Equal(0, Run(work, src, app, closeInput: false).Exit);
            var path = Assert.Single(ArchivPaths(db));
            // The archive path comes back upper-cased, as with the default root.
            Assert.StartsWith(@"ARCHIV\LW-/", path);
            Assert.True(File.Exists(Path.Combine(work, path)));
        }

        [Fact]
        public void LibraryArchivesOneFile()
        {
            var (src, work) = Folders();
            var file = Write(Path.Combine(src, "one.txt"), "one");
            var old = Directory.GetCurrentDirectory();
            // An empty reader makes any console read return at once instead of blocking the test.
            Console.SetIn(new StringReader(""));
            // The current directory is process-wide, so it is restored in finally to keep other
            // tests unaffected.
            Directory.SetCurrentDirectory(work);
            try
            {
                var first = new CCheckandArchivFileClass(file);
                Assert.False(first.Error, first.Errortext);
                // The same unchanged file a second time must not be an error.
                Assert.False(new CCheckandArchivFileClass(file).Error);
                var missing = new CCheckandArchivFileClass(Path.Combine(src, "missing.txt"));
                Assert.Contains("Error in MakeFileID", missing.Errortext);
            }
            finally
            {
                Directory.SetCurrentDirectory(old);
            }

            var path = Assert.Single(ArchivPaths(Path.Combine(work, Db)));
            Assert.EndsWith(FileId(file) + "-ONE.TXT", path);
            Assert.Equal("one", File.ReadAllText(Path.Combine(work, path)));
        }

        /// <summary>
        /// Every call gets a new unique temporary root, so runs never see each other's database or
        /// statistics.
        /// </summary>
        static (string Src, string Work) Folders()
        {
            var root = Directory.CreateTempSubdirectory("cArchivFiles").FullName;
            return (Directory.CreateDirectory(Path.Combine(root, "src")).FullName, Directory.CreateDirectory(Path.Combine(root, "work")).FullName);
        }

        static string Write(string path, string text)
        {
            // Creates any missing parent folders, such as sub/deep.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        // The program's own rule: MD5 of full path, UTC write time and length.
        static string FileId(string path)
        {
            var info = new FileInfo(path);
            // The "u" format gives whole seconds in UTC, and Convert.ToHexString gives 32
            // upper-case hex digits, matching the upper-cased archive names.
            return Convert.ToHexString(MD5.HashData(Encoding.Unicode.GetBytes(string.Format("{0}-{1:u}-{2:d}", info.FullName, info.LastWriteTimeUtc, info.Length))));
        }

        static List<string> ArchivPaths(string db)
        {
            // Opens a new connection per call, so the database state is read after the run has
            // ended.
            using var connection = new SQLiteConnection("Data Source=" + db);
            connection.Open();
            using var command = new SQLiteCommand("select archivpath from files", connection);
            using var reader = command.ExecuteReader();
            var paths = new List<string>();
            while (reader.Read())
            {
                paths.Add(reader.GetString(0));
            }
            return paths;
        }

        // The block of the last run in statistic.txt.
        static string Statistic(string work)
        {
            var text = File.ReadAllText(Path.Combine(work, "statistic.txt"));
            // If the marker is missing, LastIndexOf gives -1 and Substring throws.
            return text.Substring(text.LastIndexOf(">>>>>>>>>>>>>>>>>"));
        }

        /// <summary>
        /// A null folder passes no argument; app defaults to the test's own output folder.
        /// </summary>
        static (int Exit, string Output) Run(string work, string folder = null, string app = null, bool closeInput = true)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = work, RedirectStandardInput = true, RedirectStandardOutput = true };
            // ArgumentList quotes each argument, so paths with spaces arrive whole.
            start.ArgumentList.Add(Path.Combine(app ?? AppContext.BaseDirectory, "cArchivFiles.dll"));
            if (folder != null)
            {
                start.ArgumentList.Add(folder);
            }
            using var process = Process.Start(start);
            if (closeInput)
            {
                // Closing input gives the program end of file, so a wait for Enter ends at once.
                process.StandardInput.Close();
            }
            // Output is read asynchronously before waiting, so a full output pipe cannot stall the
            // child while the test waits.
            var output = process.StandardOutput.ReadToEndAsync();
            // 120000 ms is two minutes; a hung run is killed and fails the test.
            if (!process.WaitForExit(120000))
            {
                process.Kill();
                Assert.Fail("the program did not end");
            }
            return (process.ExitCode, output.Result);
        }
    }
}
