/*
 * Runs UnZipper.UnZipTo on archives built in a random temp folder per test, which Dispose deletes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using updater.misc;
using Xunit;

namespace Updater2_SP.Tests
{
    public class UnZipperTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public UnZipperTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void UnpacksEntriesWithTheirModes()
        {
            string zipPath = Path.Combine(folder, "p.zip");
            using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                ZipArchiveEntry setup = zip.CreateEntry("SP_Setup.bat");
                // Stores regular-file mode 0100755 in the high 16 bits, where Unix zip tools put
                // it and UnZipper reads it.
                setup.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
                using (StreamWriter w = new StreamWriter(setup.Open())) w.Write("#!/bin/sh\n");
                // No "sub/" directory entry is written, so UnZipTo must create the parent folder
                // itself.
                using (StreamWriter w = new StreamWriter(zip.CreateEntry("sub/readme.txt").Open())) w.Write("hello");
            }
            string target = Path.Combine(folder, "out");

            UnZipper.UnZipTo(zipPath, target);

            Assert.Equal("hello", File.ReadAllText(Path.Combine(target, "sub", "readme.txt")));
            // GNU stat -c %a prints the octal permissions, so this test only passes on Unix, where
            // UnZipper calls chmod.
            Process stat = Process.Start(new ProcessStartInfo("stat", "-c %a " + Path.Combine(target, "SP_Setup.bat")) { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.Equal("755", stat.StandardOutput.ReadToEnd().Trim());
        }

        [Fact]
        public void NoZipRaisesApplicationException()
        {
            string zipPath = Path.Combine(folder, "p.zip");
            File.WriteAllText(zipPath, "not a zip");
            // ZipFile rejects the text file, and UnZipTo wraps that exception.
            Assert.Throws<ApplicationException>(() => UnZipper.UnZipTo(zipPath, folder));
        }
    }
}
