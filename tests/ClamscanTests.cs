/*
 * Runs the built Clamscan.exe under mono as a child process and checks what it leaves behind:
 * files in an output folder and lines in its log. Each test object gets a fresh temp folder, which
 * the child sees through XDG_DATA_HOME for its log and through the {out} placeholder for its
 * output folder. The logFolder flag of Run decides whether the log's parent folder exists before
 * the child starts, which switches the logger between file and standard output. The last test
 * calls cLogger directly, in process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Clamscan.Tests
{
    public class ClamscanTests
    {
        const string TestFiles = "/usr/share/clamav-testfiles/";
        /// <summary>
        /// Resolved four folders up from the test binary, so it depends on both projects keeping
        /// their build layout and the Debug net48 output.
        /// </summary>
        static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/Clamscan.exe"));

        readonly string Temp = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Creating the folder on every read means OutDir always exists, so tests can assert it is
        /// empty even when the program never touched it.
        /// </summary>
        string OutDir => Directory.CreateDirectory(Path.Combine(Temp, "out")).FullName;
        string DataHome => Path.Combine(Temp, "data");
        // Program.sLogPath under this run's XDG_DATA_HOME, as the program under Mono sees it.
        string LogPath => Path.Combine(DataHome, Program.sLogPath
            .Substring(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData).Length + 1).Replace('\\', '/'));

        string Run(bool logFolder, params string[] args)
        {
            if (logFolder)
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
            var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Exe);
            foreach (var arg in args)
                start.ArgumentList.Add(arg.Replace("{out}", OutDir));
            // Makes Mono treat paths case-insensitively and accept backslashes, so Windows-style
            // paths in the program resolve on Linux.
            start.Environment["MONO_IOMAP"] = "all";
            start.Environment["XDG_DATA_HOME"] = DataHome;
            using var process = Process.Start(start);
            string output = process.StandardOutput.ReadToEnd();
            // Standard error is drained and discarded so its pipe cannot fill up before the child
            // exits.
            process.StandardError.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        [Fact]
        public void ScanLeavesUnpackedPeUnderOutDirInFolderNamedAfterName()
        {
            Run(true, TestFiles + "clam-upx.exe", "{out}", "upxtest");

            // A hit must sit in a folder whose name contains upxtest, be larger than the packed
            // input, and start with the MZ header of a PE file.
            var unpacked = Directory.GetFiles(OutDir, "*", SearchOption.AllDirectories)
                .Where(f => Path.GetFileName(Path.GetDirectoryName(f)).Contains("upxtest"))
                .Where(f => new FileInfo(f).Length > new FileInfo(TestFiles + "clam-upx.exe").Length)
                .Where(f => File.ReadAllBytes(f).Take(2).SequenceEqual("MZ"u8.ToArray()));
            Assert.NotEmpty(unpacked);
        }

        /// <summary>
        /// Cases are a missing name, all-empty arguments, a missing input file and a missing output
        /// folder; the log folder exists, yet no log file may appear.
        /// </summary>
        [Theory]
        [InlineData(TestFiles + "clam-upx.exe", "{out}")]
        [InlineData("", "", "")]
        [InlineData(TestFiles + "missing.exe", "{out}", "name")]
        [InlineData(TestFiles + "clam-upx.exe", "{out}/missing", "name")]
        public void BadArgumentsScanNothingAndLogNothing(params string[] args)
        {
            Run(true, args);

            Assert.Empty(Directory.GetFileSystemEntries(OutDir));
            Assert.False(File.Exists(LogPath));
        }

        [Fact]
        public void OptionInNameIsRefusedAndLogged()
        {
            Run(true, TestFiles + "clam-upx.exe", "{out}", "-name");

            // The refusal is the last line of the log, after the "| !" marker.
            Assert.EndsWith("| !Can't parse command line options", File.ReadAllText(LogPath).TrimEnd());
            Assert.Empty(Directory.GetFileSystemEntries(OutDir));
        }

        [Fact]
        public void WithoutLogFolderRefusalGoesToStandardOutput()
        {
            string output = Run(false, TestFiles + "clam-upx.exe", "{out}", "-name");

            Assert.False(File.Exists(LogPath));
            // With no log folder, the file write fails and the exception text is printed instead.
            Assert.Contains("In WritetoFile :System.IO.DirectoryNotFoundException", output);
        }

        [Fact]
        public void WriteToFileWithPathCreatesFolderAndWritesLineOrText()
        {
            string log = Path.Combine(Temp, "new", "log.txt");

            cLogger.WriteToFile("first", log);
            // The first call writes a line ending in a newline; passing false writes the text with
            // none, giving exactly first, newline, second.
            cLogger.WriteToFile("second", log, false);

            Assert.Equal("first" + Environment.NewLine + "second", File.ReadAllText(log));
        }
    }
}
