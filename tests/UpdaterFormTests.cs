/*
 * Drives the built updater end to end as a separate mono process, then checks the files, the log
 * and the clients it started. The constructor gives each test its own temp tree and points the
 * machine registry key at that tree's install and data folders. It also starts a local HTTP server
 * on a free port, serving the tree's served folder. Serve writes what that server returns. Run
 * copies the updater with its config aimed at that port, waits for it to exit and reads its log.
 * Dispose kills the noted clients and the server, then deletes the tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace xfire_updater.Tests
{
    // Each test runs the built program, with the machine registry in a temp store,
    // the update server stand-in (python3 -m http.server on 127.0.0.1) serving files the test wrote,
    // and the client stand-in (stubs/xfire_client.c, built into the output folder) in the install folder.
    public class UpdaterFormTests : IDisposable
    {
        /// <summary>
        /// Baseline served list. Tests raise its Last (5 to 6) or IconsModified (3 to 4) to make
        /// the served copy newer than the local one.
        /// </summary>
        private const string ServedIni = "[Modified]\nLast=5\nIconsModified=3\n\n[Games]\n1=Sample Game One\n";

        /// <summary>
        /// A fresh GUID per test instance keeps concurrent runs from sharing folders; Dispose
        /// deletes this tree recursively.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "xfire_updater_tests_" + Guid.NewGuid().ToString("N"));
        private readonly string installDir;
        private readonly string dataDir;
        private readonly int port;
        private readonly Process server;
        /// <summary>
        /// Ids of clients started by or during this test, so Dispose kills only those and not other
        /// processes with the same name.
        /// </summary>
        private readonly List<int> clientIds = new List<int>();

        static UpdaterFormTests()
        {
            // Runs once, before any instance touches Registry, so mono keeps registry data in a
            // temp folder; the spawned updater inherits the variable.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "xfire_updater_tests_registry"));
        }

        public UpdaterFormTests()
        {
            installDir = Directory.CreateDirectory(Path.Combine(root, "install")).FullName;
            dataDir = Directory.CreateDirectory(Path.Combine(root, "data")).FullName;
            Directory.CreateDirectory(Path.Combine(root, "served", "xf"));
            // Moves the config home into root, where Run looks for the updater's log; the child
            // process inherits this too.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
            // The client binary sits in the test output folder; the copy lets the updater find and
            // start it from the registered install folder.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Xfire.exe"), Path.Combine(installDir, "Xfire.exe"));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Xfire"))
            {
                // The key's default value holds the install folder, and CommonDataPath is the
                // folder LocalIniPath points into.
                key.SetValue("", installDir);
                key.SetValue("CommonDataPath", dataDir);
                // Flushing writes the values out before a separate updater process reads them.
                key.Flush();
            }

            // Binding port 0 lets the OS choose a free port; the listener stops at once so the
            // HTTP server can bind that same port.
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            server = Process.Start(new ProcessStartInfo("python3", $"-m http.server {port} --bind 127.0.0.1 --directory {root}/served")
            {
                UseShellExecute = false,
                RedirectStandardError = true
            });
            // Retries every 100 ms until the server accepts a TCP connection, so no test starts
            // before it listens.
            while (true)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            // Filtering on noted ids leaves clients of other tests running.
            foreach (Process client in Process.GetProcessesByName("xfire").Where(p => clientIds.Contains(p.Id)))
                client.Kill();
            // The unreachable-server test kills the server itself, hence the check.
            if (!server.HasExited)
                server.Kill();
            Directory.Delete(root, true);
        }

        private string IconsPath => Path.Combine(installDir, "icons.dll");
        private string LocalIniPath => Path.Combine(dataDir, "xfire_games.ini");

        /// <summary>
        /// A null icons leaves icons.dll absent from the server, so fetching it fails.
        /// </summary>
        private void Serve(string ini, string icons = "new icons")
        {
            File.WriteAllText(Path.Combine(root, "served", "xf", "xfire_games.ini"), ini);
            if (icons != null)
                File.WriteAllText(Path.Combine(root, "served", "xf", "icons.dll"), icons);
        }

        // Runs the built program with mono until it closes itself, its config pointed at the server stand-in;
        // returns its log, and notes the clients it launched.
        private string Run(out int[] launched)
        {
            // Client ids before the run; those present afterwards but not here are the ones the
            // updater launched.
            int[] before = Process.GetProcessesByName("xfire").Select(p => p.Id).ToArray();
            string builtExe = typeof(UpdaterForm).Assembly.Location;
            string exe = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "app")).FullName, "xfire_updater.exe");
            File.Copy(builtExe, exe);
            File.WriteAllText(exe + ".config", Regex.Replace(File.ReadAllText(builtExe + ".config"), "http://[^<]*/xf/", $"http://127.0.0.1:{port}/xf/"));
            using (Process updater = Process.Start(new ProcessStartInfo("mono", exe) { UseShellExecute = false }))
                Assert.True(updater.WaitForExit(60000), "the updater did not close");
            launched = Process.GetProcessesByName("xfire").Select(p => p.Id).Except(before).ToArray();
            clientIds.AddRange(launched);
            // Single requires exactly one file in the log folder, which holds because each test
            // has its own config home.
            return File.ReadAllText(Directory.GetFiles(Path.Combine(root, "config", "zenvetia_updater")).Single());
        }

        [Fact]
        public void UpToDateDownloadsNothingAndLaunchesTheClient()
        {
            // With identical lists nothing is newer, so icons.dll must not appear, yet the client
            // still starts once.
            Serve(ServedIni);
            File.WriteAllText(LocalIniPath, ServedIni);
            string log = Run(out int[] launched);
            Assert.Contains("No updates found.", log);
            Assert.False(File.Exists(IconsPath));
            Assert.Single(launched);
        }

        [Fact]
        public void NewerGamesListReplacesTheLocalOne()
        {
            // Only Last rises, so the list is replaced while IconsModified stays 3 and icons.dll
            // is not fetched.
            string newer = ServedIni.Replace("Last=5", "Last=6");
            Serve(newer);
            File.WriteAllText(LocalIniPath, ServedIni);
            Run(out _);
            Assert.Equal(newer, File.ReadAllText(LocalIniPath));
            Assert.False(File.Exists(IconsPath));
        }

        // The served list has no Last, so only the icons are newer, whatever shape the local list has.
        [Theory]
        [InlineData("[Modified]\nLast=5\nIconsModified=3\n[Games]\n1=A\n", "[Modified]\nLast=5\nIconsModified=4\n[Games]\n1=A\n")]
        [InlineData("[Modified]\nLast=5\n[Games]\n1=A\n", "[Modified]\nLast=5\nIconsModified=4\n[Games]\n1=A\n")]
        [InlineData("[Games]\n1=A\n[Modified]\nLast=5\n", "[Games]\n1=A\n[Modified]\nLast=5\nIconsModified=4\n")]
        [InlineData("[Games]\n1=A\n", "[Games]\n1=A\n\n[Modified]\nIconsModified=4\n")]
        public void NewerIconsReplaceTheLocalOnesAndRaiseIconsModified(string localIni, string expectedIni)
        {
            // The served IconsModified 4 beats the local 3 or a missing value. The expected lists
            // show it set inside an existing [Modified], or appended as a new section after a
            // blank line.
            Serve("[Modified]\nIconsModified=4\n");
            File.WriteAllText(LocalIniPath, localIni);
            File.WriteAllText(IconsPath, "old icons");
            Run(out _);
            Assert.Equal("new icons", File.ReadAllText(IconsPath));
            Assert.Equal(expectedIni, File.ReadAllText(LocalIniPath));
        }

        [Fact]
        public void FirstRunDownloadsBothFiles()
        {
            // No local list at all: both files are fetched, and the log reports icons.dll exactly
            // once.
            Serve(ServedIni);
            string log = Run(out _);
            Assert.Equal(ServedIni, File.ReadAllText(LocalIniPath));
            Assert.Equal("new icons", File.ReadAllText(IconsPath));
            Assert.Single(log.Split('\n'), line => line.EndsWith("] Downloaded icons.dll"));
        }

        [Fact]
        public void RunningClientIsEndedBeforeTheDownload()
        {
            Serve(ServedIni.Replace("Last=5", "Last=6"));
            File.WriteAllText(LocalIniPath, ServedIni);
            // Started before Run so a client is already running; its id is noted in case it
            // survives.
            Process client = Process.Start(Path.Combine(installDir, "Xfire.exe"));
            clientIds.Add(client.Id);
            string log = Run(out _);
            Assert.True(client.HasExited);
            // Log order shows the client was ended before the list download began.
            Assert.True(log.IndexOf("Killing running Xfire processes...") < log.IndexOf("Downloading xfire_games.ini"));
        }

        [Fact]
        public void FailureUnreachableServerStillLaunchesTheClient()
        {
            File.WriteAllText(LocalIniPath, ServedIni);
            server.Kill();
            // Waiting for exit makes sure the port is closed before the updater tries it.
            server.WaitForExit();
            string log = Run(out int[] launched);
            Assert.Contains("Network error occurred", log);
            Assert.Single(launched);
        }

        [Fact]
        public void FailureNewerFileMissingOnTheServerStillLaunchesTheClient()
        {
            // IconsModified 4 makes icons newer, but the null keeps icons.dll off the server, so
            // the download fails while the client must still launch.
            Serve(ServedIni.Replace("IconsModified=3", "IconsModified=4"), null);
            File.WriteAllText(LocalIniPath, ServedIni);
            string log = Run(out int[] launched);
            Assert.Contains("Failed to download required files", log);
            Assert.Single(launched);
        }
    }
}
