/*
 * End-to-end tests run the built program as a child process, each in a throwaway folder under the
 * temp path that holds a copy of the build and its install log. A test writes command lines
 * through Start. It then either closes input with EndInput and waits for a clean exit, or first
 * acts on windows through the xdotool helpers. Packages are built with MakeZip or copied from the
 * build, and local HTTP servers on loopback serve downloads. Results are checked against files
 * under the game folder and against the XML log, read with LoggedFiles. Dispose kills a program
 * that is still running, disposes everything recorded in helpers and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace AMSMM.Tests
{
    // Each test runs the built AMSMM.exe under mono in a game folder of its own and writes the command lines
    // to its input, as a user of the README's start does; windows are found and clicked with xdotool.
    public class DownloadFormTests : IDisposable
    {
        /// <summary>
        /// Folder the test assembly runs from, where AMSMM.exe, its dlls, track.rar and the seed
        /// log are expected.
        /// </summary>
        private static readonly string buildFolder = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Found by walking up from the build folder; Start puts this folder first on the program's
        /// PATH.
        /// </summary>
        private static readonly string stubs = Path.Combine(FindRepository(), "stubs");
        /// <summary>
        /// xunit builds a new instance for each test, so every test gets its own unique folder.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "amsmm-" + Guid.NewGuid().ToString("N"));
        private readonly string game;
        private readonly List<IDisposable> helpers = new List<IDisposable>();
        /// <summary>
        /// Set by Start; it stays null in a test that never starts the program, which Dispose
        /// checks for.
        /// </summary>
        private Process app;

        public DownloadFormTests()
        {
            game = Path.Combine(root, "game");
            Directory.CreateDirectory(Path.Combine(game, "Packages"));
            // Copies every dll and each file whose name starts with AMSMM.exe, such as its config,
            // so the program runs from the game folder.
            foreach (string file in Directory.GetFiles(buildFolder, "*.dll").Concat(Directory.GetFiles(buildFolder, "AMSMM.exe*")))
            {
                File.Copy(file, Path.Combine(game, Path.GetFileName(file)));
            }
            // Each test starts from the build's seed log, which LoggedFiles reads back and the
            // uninstall tests compare against.
            File.Copy(Path.Combine(buildFolder, "Packages", "installLog.xml"), LogPath);
        }

        public void Dispose()
        {
            // A test that fails before EndInput can leave the program waiting on input or on a
            // window.
            if (app != null && !app.HasExited)
            {
                app.Kill();
                app.WaitForExit();
            }
            helpers.ForEach(helper => helper.Dispose());
            // Runs after the helpers are disposed, so servers serving from root are stopped first.
            Directory.Delete(root, true);
        }

        private string LogPath => Path.Combine(game, "Packages", "installLog.xml");

        private string Game(string path) => Path.Combine(game, path);

        private void Start(params string[] lines)
        {
            // Input is redirected so the lines become the program's console input.
            var info = new ProcessStartInfo("mono", "AMSMM.exe") { WorkingDirectory = game, UseShellExecute = false, RedirectStandardInput = true };
            // MONO_IOMAP=all makes mono match paths without regard to case and accept backslashes,
            // as on Windows.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // The stubs folder is joined with ':' before the inherited PATH, so programs found
            // there win over system ones of the same name.
            info.EnvironmentVariables["PATH"] = stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            app = Process.Start(info);
            // Input is left open, so a test can still act on windows before EndInput.
            foreach (string line in lines)
            {
                app.StandardInput.WriteLine(line);
            }
        }

        private void EndInput()
        {
            // Closing input makes Console.ReadLine return null, which ends the program's read
            // loop.
            app.StandardInput.Close();
            // Waits 30 seconds at most; on timeout the test fails and Dispose kills the program.
            Assert.True(app.WaitForExit(30000), "the start did not end");
            Assert.Equal(0, app.ExitCode);
        }

        private void Run(params string[] lines)
        {
            Start(lines);
            EndInput();
        }

        private static string FindRepository()
        {
            string folder = buildFolder;
            // GetDirectoryName of "/a/b/" is "/a/b", so the trailing slash is trimmed first to
            // really climb: "/a/b/" becomes "/a".
            while (!Directory.Exists(Path.Combine(folder, "stubs")))
            {
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            }
            return folder;
        }

        private void MakeZip(string path, params string[] entries)
        {
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (string entry in entries)
                {
                    using (var writer = new StreamWriter(archive.CreateEntry(entry).Open()))
                    {
                        // Each entry's content is its own name, so a test can check that an
                        // installed file came from the right entry.
                        writer.Write(entry);
                    }
                }
            }
        }

        /// <summary>
        /// Four entries: one already under GameData, one under a top-level mod folder, one loose
        /// file at the root and one in another folder.
        /// </summary>
        private void CarZip() => MakeZip(Game("Packages/car.zip"), "readme.txt", "GameData/Vehicles/Car1/car.veh", "MyMod/Sounds/eng/e.wav", "Other/x.dds");

        /// <summary>
        /// Expected results of CarZip in log order: the GameData entry kept, MyMod/Sounds/eng/e.wav
        /// with its first folder replaced by GameData, and Other/x.dds placed under
        /// GameData/Vehicles.
        /// </summary>
        private static readonly string[] carFiles = { "GameData/Vehicles/Car1/car.veh", "GameData/Sounds/eng/e.wav", "GameData/Vehicles/Other/x.dds" };

        /// <summary>
        /// Expected paths from the build's track.rar, which these tests do not create, so this list
        /// must match that file.
        /// </summary>
        private static readonly string[] trackFiles = { "rFm/Series.rfm", "GameData/Locations/T1/t.gdb" };

        private string[] LoggedFiles(string archiveName)
        {
            XElement log = XElement.Load(LogPath);
            // Single throws unless exactly one modsLog element has the archive name as its text;
            // that element's modKey then selects its filesLog entries.
            string modKey = log.Element("modsLog").Elements().Single(mod => mod.Value == archiveName).Attribute("modKey").Value;
            // Backslashes become slashes, so logged paths compare equal to the paths Game builds
            // here.
            return log.Element("filesLog").Elements().Where(file => file.Attribute("modKey").Value == modKey).Select(file => file.Value.Replace('\\', '/')).ToArray();
        }

        private static string Xdotool(string arguments)
        {
            var xdotool = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            // The kill stops a stuck search from hanging the test; whatever output was written is
            // still returned.
            if (!xdotool.WaitForExit(30000))
            {
                xdotool.Kill();
            }
            return xdotool.StandardOutput.ReadToEnd().Trim();
        }

        // One waiting xdotool, not one a try: an X server here now and then refuses a connection made while another opens.
        private static string WaitForWindow(string name)
        {
            // --sync blocks until a matching visible window exists; the name is a regular
            // expression, hence the ^ and $ anchors in callers.
            string windows = Xdotool("search --sync --onlyvisible --name \"" + name + "\"");
            Assert.True(windows != "", "no window " + name);
            // Several matches come one id per line; only the first is used.
            return windows.Split('\n')[0];
        }

        /// <summary>
        /// The coordinates are relative to the given window.
        /// </summary>
        private static void Click(string window, int x, int y) => Xdotool("mousemove --window " + window + " " + x + " " + y + " click 1");

        private static int[] WindowPosition(string window)
        {
            string[] lines = Xdotool("getwindowgeometry --shell " + window).Split('\n');
            // --shell prints KEY=value lines, and Substring(2) drops "X=" or "Y=", so "X=120"
            // gives 120.
            return new[] { "X=", "Y=" }.Select(key => int.Parse(lines.First(line => line.StartsWith(key)).Substring(2))).ToArray();
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose a free port, which is read back and released for the
            // Python server to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Answers each request with the headers of a 1 MB package and its first 20 kB, then holds the connection open;
        // when failing, it answers every request after the first, the download itself, with a server error.
        private string HoldingDownloadLink(bool failing = false)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Stopping the listener makes the blocked AcceptTcpClient throw, which the empty catch
            // turns into the thread's end.
            helpers.Add(new Disposer(listener.Stop));
            int requests = 0;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        // Accepted clients are disposed with the helpers, which ends the held
                        // connections.
                        helpers.Add(client);
                        NetworkStream stream = client.GetStream();
                        // Reads up to 4 kB of the request and ignores it; the reply does not
                        // depend on the path.
                        stream.Read(new byte[4096], 0, 4096);
                        // The counter only advances when failing, so with failing the first
                        // request gets the normal reply and the second and later get 500.
                        if (failing && ++requests > 1)
                        {
                            byte[] error = Encoding.ASCII.GetBytes("HTTP/1.1 500 Internal Server Error\r\nContent-Length: 0\r\n\r\n");
                            stream.Write(error, 0, error.Length);
                            continue;
                        }
                        // Promises 1,000,000 bytes but sends 20,000 and keeps the socket open, so
                        // a downloading client waits with a partial file on disk.
                        byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 1000000\r\nContent-Disposition: attachment; filename=\"held.zip\"\r\n\r\n");
                        stream.Write(head, 0, head.Length);
                        stream.Write(new byte[20000], 0, 20000);
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            // The URL path ends in held.zip, matching the name in the header.
            return "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/held.zip";
        }

        /// <summary>
        /// Wraps an action, such as stopping a listener or killing a server, so that it can sit in
        /// helpers.
        /// </summary>
        private class Disposer : IDisposable
        {
            private readonly Action action;
            public Disposer(Action action) { this.action = action; }
            public void Dispose() => action();
        }

        [Fact]
        public void UninstallOfAModTheLogDoesNotHoldEndsAndLeavesTheLog()
        {
            // Snapshot of the seed log, compared as text after the program ends.
            string log = File.ReadAllText(LogPath);
            Start("Uninstall|Unknown Mod|unknown.zip");
            // Input is closed only once the uninstall window shows the line was taken up.
            WaitForWindow("^Uninstalling...$");
            EndInput();
            Assert.Equal(log, File.ReadAllText(LogPath));
        }

        [Fact]
        public void ZipInstallSkipsKeepsCutsAndDefaultsPathsAndLogsEachFile()
        {
            CarZip();
            Run("Install|Car Mod|car.zip|car");
            Assert.Equal(carFiles.Select(Game), LoggedFiles("car.zip"));
            Assert.All(carFiles.Select(Game), file => Assert.True(File.Exists(file), file));
            // readme.txt sits at the archive root and must not be placed under the default folder.
            Assert.False(File.Exists(Game("GameData/Vehicles/readme.txt")));
        }

        [Fact]
        public void RarInstallFollowsTheSameRules()
        {
            File.Copy(Path.Combine(buildFolder, "track.rar"), Game("Packages/track.rar"));
            Run("Install|Track Mod|track.rar|track");
            Assert.Equal(trackFiles.Select(Game), LoggedFiles("track.rar"));
            // Checking the content shows the file was extracted from the rar, not only logged.
            Assert.Equal("track", File.ReadAllText(Game("GameData/Locations/T1/t.gdb")));
            Assert.False(File.Exists(Game("GameData/Locations/notes.txt")));
        }

        [Fact]
        public void UninstallDeletesTheModsFilesFoldersAndLogEntriesAndKeepsAnotherMod()
        {
            CarZip();
            File.Copy(Path.Combine(buildFolder, "track.rar"), Game("Packages/track.rar"));
            // Both installs run before the car uninstall, so both mods are in the log when the car
            // is removed.
            Run("Install|Car Mod|car.zip|car", "Install|Track Mod|track.rar|track", "Uninstall|Car Mod|car.zip");
            Assert.All(carFiles.Select(Game), file => Assert.False(File.Exists(file), file));
            // The emptied Car1 folder must go as well.
            Assert.False(Directory.Exists(Game("GameData/Vehicles/Car1")));
            Assert.All(trackFiles.Select(Game), file => Assert.True(File.Exists(file), file));
            XElement log = XElement.Load(LogPath);
            // Only the track's entries remain, its files in their original order.
            Assert.Equal(new[] { "track.rar" }, log.Element("modsLog").Elements().Select(mod => mod.Value));
            Assert.Equal(trackFiles.Select(Game), log.Element("filesLog").Elements().Select(file => file.Value.Replace('\\', '/')));
        }

        [Fact]
        public void AnEntryClimbingOutOfTheGameFolderIsRefusedWithAMessage()
        {
            // The entry resolves to root/x.dds: game/GameData/../.. is root itself.
            MakeZip(Game("Packages/bad.zip"), "GameData/../../x.dds");
            Start("Install|Bad Mod|bad.zip|car");
            // The message box is clicked away before input is closed.
            Click(WaitForWindow("^OK$"), 5, 5);
            EndInput();
            Assert.False(File.Exists(Path.Combine(root, "x.dds")));
            // Searched under all of root in case the entry landed in another folder.
            Assert.Empty(Directory.GetFiles(root, "x.dds", SearchOption.AllDirectories));
            Assert.Empty(XElement.Load(LogPath).Element("filesLog").Elements());
        }

        // modhost.py names the package in a Content-Disposition header; Python's plain file server does not.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AMissingPackageIsDownloadedAndInstalled(bool disposition)
        {
            string hosted = Path.Combine(root, "host");
            Directory.CreateDirectory(hosted);
            int port = FreePort();
            // With disposition, the script under stubs takes port and folder as arguments; without
            // it, python's http.server serves the folder on loopback.
            string server = disposition ? Path.Combine(stubs, "modhost.py") + " " + port + " " + hosted : "-m http.server --bind 127.0.0.1 --directory " + hosted + " " + port;
            var host = Process.Start(new ProcessStartInfo("python3", server) { UseShellExecute = false, RedirectStandardError = true });
            helpers.Add(new Disposer(host.Kill));
            MakeZip(Path.Combine(hosted, "car.zip"), "GameData/Vehicles/Car1/car.veh");
            // Polls up to 100 times at 100 ms, about ten seconds, until the server accepts; the
            // install starts even if it never does.
            for (int tries = 0; tries < 100; tries++)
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
            Run("Install|Car Mod|car.zip|car|http://127.0.0.1:" + port + "/car.zip");
            // The downloaded package is kept in Packages under its file name.
            Assert.True(File.Exists(Game("Packages/car.zip")));
            // The content check shows the downloaded archive was the one extracted.
            Assert.Equal("GameData/Vehicles/Car1/car.veh", File.ReadAllText(Game("GameData/Vehicles/Car1/car.veh")));
        }

        [Fact]
        public void TheXButtonCancelsADownloadAndDeletesThePartialFileWhileTheStartLivesOn()
        {
            Start("Install|Held Mod|held.zip|car|" + HoldingDownloadLink());
            string window = WaitForWindow("Download Manager");
            // Waits up to about ten seconds for the partial file, so the click lands while the
            // download is held.
            for (int tries = 0; tries < 100 && !File.Exists(Game("Packages/held.zip")); tries++)
            {
                Thread.Sleep(100);
            }
            Assert.True(File.Exists(Game("Packages/held.zip")));
            // The test treats 10,10 in the window as its X button.
            Click(window, 10, 10);
            string ok = WaitForWindow("^OK$");
            // By the time the message shows, the partial file must be gone and the program still
            // running.
            Assert.False(File.Exists(Game("Packages/held.zip")));
            Assert.False(app.HasExited);
            Click(ok, 5, 5);
            EndInput();
        }

        [Fact]
        public void ADownloadTheServerFailsIsShownDeletedAndNotInstalled()
        {
            Start("Install|Held Mod|held.zip|car|" + HoldingDownloadLink(true));
            string window = WaitForWindow("Download Manager");
            // With the failing server the error message appears without any click.
            string ok = WaitForWindow("^OK$");
            Assert.False(File.Exists(Game("Packages/held.zip")));
            // Empty because the seed log holds no mods, as the uninstall test's final check also
            // shows.
            Assert.Empty(XElement.Load(LogPath).Element("modsLog").Elements());
            // The message is dismissed before the download window is closed.
            Click(ok, 5, 5);
            Click(window, 10, 10);
            EndInput();
        }

        [Fact]
        public void DraggingTheTitleMovesTheWindow()
        {
            Start("Install|Held Mod|held.zip|car|" + HoldingDownloadLink());
            string window = WaitForWindow("Download Manager");
            int[] before = WindowPosition(window);
            // Presses at 200,15 in the window, drags by 60,40 with pauses so each event is
            // handled, then releases.
            Xdotool("mousemove --window " + window + " 200 15 mousedown 1 sleep 0.3 mousemove_relative 60 40 sleep 0.3 mouseup 1 sleep 0.3");
            int[] after = WindowPosition(window);
            // Five pixels of slack each way allow for small offsets in where the window lands.
            Assert.InRange(after[0] - before[0], 55, 65);
            Assert.InRange(after[1] - before[1], 35, 45);
        }
    }
}
