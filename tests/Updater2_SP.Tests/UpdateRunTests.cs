using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;
using Updater2_SP;
using Xunit;

namespace Updater2_SP.Tests
{
    //Runs Updater2_SP.exe as the README starts it, against the update server stand-in on a free port
    public class UpdateRunTests : IDisposable
    {
        /// <summary>
        /// Five folders above the test binaries. The stubs and src paths below are resolved from
        /// here, and it is also the working directory of each mono process.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        internal const string DataFolder = "/usr/share/Gateway/updater2";
        private static readonly string TmpFolder = DataFolder + "/Download/tmp";
        internal static readonly string FpexPath = DataFolder + "/Download/fpex_sp.xml";

        /// <summary>
        /// The server signs the description from these files once at start-up but zips them again
        /// on each package request.
        /// </summary>
        private readonly string package = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly List<string> serverLines = new List<string>();
        private readonly int port = FreePort();
        private readonly Process server;

        public UpdateRunTests()
        {
            if (Directory.Exists(DataFolder))
            {
                Directory.Delete(DataFolder, true);
            }
            Directory.CreateDirectory(package);
            foreach (string file in Directory.GetFiles(Path.Combine(Root, "stubs/package")))
            {
                File.Copy(file, Path.Combine(package, Path.GetFileName(file)));
            }

            // The server advertises version 7. A null proxy port leaves out the updater-only
            // environment variables.
            server = Mono("stubs/UpdateServer/bin/Debug/net48/UpdateServer.exe", port + " " + package + " 7", null);
            // Output arrives on another thread, hence the lock. A null Data marks the end of the
            // stream.
            server.OutputDataReceived += (sender, e) => { lock (serverLines) { if (e.Data != null) serverLines.Add(e.Data); } };
            server.BeginOutputReadLine();
            // Waits for the server's start-up line so the listener is up before the updater asks.
            Assert.True(Eventually(() => ServerLines().Count > 0));
        }

        public void Dispose()
        {
            server.Kill();
            Directory.Delete(package, true);
        }

        internal static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int free = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return free;
        }

        private static Process Mono(string exe, string arguments, int? proxyPort, string registry = "stubs/registry")
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", Path.Combine(Root, exe) + " " + arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.WorkingDirectory = Root;
            // MONO_IOMAP=all makes mono map backslashes and letter case in paths.
            // MONO_REGISTRY_PATH points mono's file-based registry, one folder per key with a
            // values.xml, at a tree relative to Root.
            if (proxyPort != null)
            {
                info.EnvironmentVariables["MONO_IOMAP"] = "all";
                info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
                info.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + proxyPort;
            }
            return Process.Start(info);
        }

        private List<string> ServerLines()
        {
            lock (serverLines)
            {
                // Returns a copy so callers can search it without racing the reader thread.
                return new List<string>(serverLines);
            }
        }

        private bool ServerSaid(string line)
        {
            return Eventually(() => ServerLines().Contains(line));
        }

        internal static void RunUpdater(int proxyPort, string registry = "stubs/registry")
        {
            Process updater = Mono("src/Updater2_SP/bin/Debug/net48/Updater2_SP.exe", String.Empty, proxyPort, registry);
            // Standard error is read to the end before waiting so a full pipe cannot stall the
            // child. The updater must end with no error output and exit code 0, even when it
            // fails.
            string errors = updater.StandardError.ReadToEnd();
            Assert.True(updater.WaitForExit(60000));
            Assert.Equal(String.Empty, errors);
            Assert.Equal(0, updater.ExitCode);
        }

        //the setup and the server's output run apart from the updater: wait up to 10 s for them
        private static bool Eventually(Func<bool> condition)
        {
            // The condition is checked once more after the loop, so it still counts if it turns
            // true on the last wait.
            for (int i = 0; i < 200 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            return condition();
        }

        private static bool Appears(string path)
        {
            return Eventually(() => File.Exists(path));
        }

        [Fact]
        public void UpdateIsDownloadedVerifiedAndStarted()
        {
            RunUpdater(port);

            XmlDocument fpex = new XmlDocument();
            fpex.Load(FpexPath);
            Assert.Equal("7", fpex.SelectSingleNode("/FixpackExtension/Superprogram/VERSION").InnerText);
            Assert.Contains("<DSAKeyValue>", File.ReadAllText(DataFolder + "/pubke.xml"));
            Assert.True(File.Exists(TmpFolder + "/readme.txt"));
            // The setup log appears only after the package's setup has run, apart from the
            // updater, hence Appears.
            Assert.True(Appears(TmpFolder + "/SP_Setup.log"));
        }

        [Fact]
        public void SecondRunDownloadsAndStartsNothing()
        {
            RunUpdater(port);
            Assert.True(Appears(TmpFolder + "/SP_Setup.log"));
            // This marker would be gone if the second run cleared and refilled tmp.
            File.WriteAllText(TmpFolder + "/marker", String.Empty);

            RunUpdater(port);

            // ALURC 1 shows the stored description's hash, sent in Alririo, matched the server's.
            Assert.True(ServerSaid("/ALU2/fpex_sp.xml ALURC 1"));
            Assert.True(File.Exists(TmpFolder + "/marker"));
        }

        [Fact]
        public void KeyFileLeftInTheDataFolderIsNotTrusted()
        {
            Directory.CreateDirectory(DataFolder);
            // A fresh random key is planted. The package is signed with another key, so the setup
            // starting shows this file was not used to verify it.
            File.WriteAllText(DataFolder + "/pubke.xml", new DSACryptoServiceProvider().ToXmlString(false));

            RunUpdater(port);

            Assert.True(Appears(TmpFolder + "/SP_Setup.log"));
        }

        [Fact]
        public void UninstallKeyWithoutVersionStillUpdates()
        {
            string registry = Path.Combine(package, "registry");
            string metadata = Path.Combine(registry, "LocalMachine/software/oem/metadata");
            Directory.CreateDirectory(metadata);
            File.Copy(Path.Combine(Root, "stubs/registry/LocalMachine/software/oem/metadata/values.xml"), Path.Combine(metadata, "values.xml"));
            // This uninstall key has no values.xml, so it carries no version value.
            Directory.CreateDirectory(Path.Combine(registry, "LocalMachine/software/microsoft/windows/currentversion/uninstall/{ee26e302-876a-48d9-9058-3129e5b99999}"));

            RunUpdater(port, registry);

            Assert.True(Appears(TmpFolder + "/SP_Setup.log"));
        }

        [Fact]
        public void PackageChangedAfterSigningIsRejected()
        {
            // Changed after the server signed the description, so the zipped files no longer match
            // its Pattern.
            File.AppendAllText(Path.Combine(package, "readme.txt"), "changed");

            RunUpdater(port);

            Assert.True(ServerSaid("/ALU2/updater2_sp.xml ALURC 0"));
            // The package was served with ALURC 0, yet nothing is extracted and no description is
            // stored.
            Assert.False(Directory.Exists(TmpFolder));
            Assert.False(File.Exists(FpexPath));
        }

        [Fact]
        public void NoServerEndsQuietly()
        {
            // No process listens on this port. Listing a Download folder that does not exist would
            // throw, so the updater must still create it, empty.
            RunUpdater(FreePort());

            Assert.Empty(Directory.GetFileSystemEntries(DataFolder + "/Download"));
        }

        [Fact]
        public void ErrorAnswerLeavesLocalDescription()
        {
            string local = Path.GetTempFileName();
            File.WriteAllText(local, "<FixpackExtension />");
            localinfo info = new localinfo();
            info.FPExXMLPath = local;
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);

            int result = new GetLAndParseXML().CheckForUpdate("http://updates.example/ALU2/missing.xml", info, new Config());

            Assert.Equal(-1, result);
            Assert.Equal("<FixpackExtension />", File.ReadAllText(local));
            // missing.xml matches neither served path, so the server answers ALURC 500 with no
            // body. A 500 rather than 999 also shows the headers passed the server's check.
            Assert.True(ServerSaid("/ALU2/missing.xml ALURC 500"));
            File.Delete(local);
        }
    }
}
