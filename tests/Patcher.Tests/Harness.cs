/*
 * Sets up end-to-end tests of the patcher. World writes three small builds into a fresh temporary
 * folder, has Patcher.exe turn them into patch packages with --gen-patches, and serves builds and
 * packages from a PatchServer on a free loopback port. Install copies a build into a new install
 * folder, and AssertInstallIs later compares that folder with a build. PatcherProcess runs
 * Patcher.exe under Mono from such a folder, watches its log file, and clicks and types in its
 * windows through xdotool. Tests run one at a time because they all drive the one display and
 * pointer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Patcher.Tests
{
    /// <summary>
    /// Three small builds made by hand under a temporary folder, the patches that --gen-patches
    /// makes of them, and the stand-in server serving both on a free loopback port.
    /// </summary>
    public sealed class World : IDisposable
    {
        /// <summary>
        /// Each World gets a new GUID folder, so its builds and installs never meet another
        /// World's; Dispose deletes it with everything under it.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "PatcherTests", Guid.NewGuid().ToString("N"));
        public readonly string Url;
        /// <summary>
        /// Chosen once in the constructor and reused by StartServer and Misbehave, so Url stays
        /// valid when the server is swapped.
        /// </summary>
        public readonly int Port;
        public PatchServer Server;
        /// <summary>
        /// Null until Misbehave runs, and Dispose stops it only in that case.
        /// </summary>
        private TcpListener misbehaving;

        /// <summary>
        /// A chunked answer whose connection closes after the first chunk.
        /// </summary>
        public const string CUT_SHORT = "HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n4\r\nPK\u0003\u0004\r\n";

        public string Builds { get { return Path.Combine(Root, "builds"); } }
        public string Patches { get { return Path.Combine(Root, "patches"); } }

        /// <summary>
        /// From build 1 to 2, KSP.exe and shrink.txt change size; data.bin grows from 5000 to 5300
        /// bytes and byte 10 becomes 1 instead of 70; Old/gone.txt goes; NewFolder/Sub/added.txt
        /// and the empty EmptyDir are new; engine.cfg and same.txt stay equal.
        /// </summary>
        public World(bool withPatches = true)
        {
            Write("1/KSP.exe", "game v1");
            Write("1/data.bin", Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray());
            Write("1/GameData/Parts/engine.cfg", "part 1");
            Write("1/Old/gone.txt", "gone");
            Write("1/shrink.txt", "a long line that shrinks");
            Write("1/same.txt", "same");

            Write("2/KSP.exe", "game v2, which grows");
            Write("2/data.bin", Enumerable.Range(0, 5300).Select(i => (byte)(i == 10 ? 1 : i * 7)).ToArray());
            Write("2/GameData/Parts/engine.cfg", "part 1");
            Write("2/NewFolder/Sub/added.txt", "added");
            Directory.CreateDirectory(Path.Combine(Builds, "2/EmptyDir"));
            Write("2/shrink.txt", "short");
            Write("2/same.txt", "same");

            // Build 3 starts as a copy of 2, then changes KSP.exe and engine.cfg, drops same.txt,
            // and adds twin1.dat and twin2.dat with equal contents, so one MD5 stands for two
            // paths.
            CopyTree(Path.Combine(Builds, "2"), Path.Combine(Builds, "3"));
            Write("3/KSP.exe", "game v3");
            Write("3/GameData/Parts/engine.cfg", "part 3");
            Write("3/twin1.dat", "twin");
            Write("3/twin2.dat", "twin");
            File.Delete(Path.Combine(Builds, "3/same.txt"));

            // Patcher.exe runs from Root and writes the packages under Patches; a World built with
            // withPatches false has builds but no packages.
            if (withPatches)
                PatcherProcess.Run(Root, "--builds=" + Builds, "--patches=" + Patches, "--gen-patches");

            // Binding port 0 lets the system pick a free port; the listener is stopped again at
            // once so that the PatchServer can bind the same number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://127.0.0.1:" + Port + "/";
            StartServer();
        }

        /// <summary>
        /// The accounts file is read from the test binaries' folder, where PatcherProcess also
        /// takes Patcher.exe from.
        /// </summary>
        public void StartServer()
        {
            Server = new PatchServer(Port, Builds, Patches, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.txt"));
            Server.Start();
        }

        /// <summary>
        /// Stops the stand-in and answers each request on its port with these raw bytes, then
        /// closes the connection.
        /// </summary>
        public void Misbehave(string answer)
        {
            // The PatchServer is stopped first to free the port for the raw listener.
            Server.Stop();
            byte[] bytes = Encoding.ASCII.GetBytes(answer);
            misbehaving = new TcpListener(IPAddress.Loopback, Port);
            misbehaving.Start();
            new Thread(() =>
            {
                try
                {
                    // Loops until Dispose stops the listener; that makes AcceptTcpClient throw,
                    // and the empty catch ends the thread.
                    while (true)
                    {
                        using (TcpClient client = misbehaving.AcceptTcpClient())
                        {
                            NetworkStream stream = client.GetStream();
                            var request = new StringBuilder();
                            // Reads the request one byte at a time, up to the blank line that ends
                            // the headers or until the client closes.
                            for (int b; !request.ToString().EndsWith("\r\n\r\n") && (b = stream.ReadByte()) >= 0; )
                                request.Append((char)b);
                            // Then skips the body by its Content-Length, so a post with
                            // Content-Length: 42 has all 42 bytes read before the answer goes out;
                            // without that header nothing more is read.
                            Match length = Regex.Match(request.ToString(), @"Content-Length: (\d+)", RegexOptions.IgnoreCase);
                            for (int i = length.Success ? int.Parse(length.Groups[1].Value) : 0; i > 0; i--)
                                stream.ReadByte();
                            // Leaving the using block closes the client, which cuts the connection
                            // right after the answer.
                            stream.Write(bytes, 0, bytes.Length);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// A new install folder: a copy of the build, or an empty folder for version 0, with a
        /// settings file unless there is no build.
        /// </summary>
        public string Install(int version, string email = "pilot@example.com\tlaunchpad")
        {
            // Each install gets its own folder under Root, so Dispose removes it with the rest.
            string folder = Path.Combine(Root, "install" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Version 0 leaves the folder empty and writes no settings file, so the patcher finds
            // none at start and uses its defaults.
            if (version > 0)
            {
                CopyTree(Path.Combine(Builds, version.ToString()), folder);
                Directory.CreateDirectory(Path.Combine(folder, "Patcher_Data"));
                // Uses the layout Settings reads. The default Email is email, a tab, then
                // password, the form Settings keeps for a remembered password. BuildTarget KSP_win
                // gives platform "win" once its first four characters are dropped.
                File.WriteAllText(Path.Combine(folder, "Patcher_Data/patchsettings.txt"),
                    "Version=" + version + "\nEmail=" + email + "\nBuildTarget=KSP_win\n");
            }
            return folder;
        }

        public void Write(string path, string text)
        {
            Write(path, System.Text.Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// Paths are relative to Builds, so "2/KSP.exe" lands in build 2; missing parent folders
        /// are made first.
        /// </summary>
        public void Write(string path, byte[] data)
        {
            string full = Path.Combine(Builds, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllBytes(full, data);
        }

        /// <summary>
        /// Folders are made before files, so empty ones such as EmptyDir are copied too. Each path
        /// keeps its tail after from, leading separator included, and existing files are
        /// overwritten.
        /// </summary>
        public static void CopyTree(string from, string to)
        {
            foreach (string dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(to + dir.Substring(from.Length));
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(to + file.Substring(from.Length)));
                File.Copy(file, to + file.Substring(from.Length), true);
            }
        }

        /// <summary>
        /// Asserts that the install folder holds the build byte for byte, the patcher's own
        /// Patcher_Data/ aside.
        /// </summary>
        public void AssertInstallIs(int version, string folder)
        {
            // Both sides become sorted lists, so a missing, extra or differing entry shows up as
            // the first unequal item.
            Assert.Equal(Tree(Path.Combine(Builds, version.ToString())), Tree(folder));
        }

        /// <summary>
        /// Adding 1 to root.Length also drops the separator. Entries whose path starts with
        /// Patcher_Data are left out. Folders come out as "path/", so an empty or leftover folder
        /// counts; files come out as "path=" plus the base64 of their bytes.
        /// </summary>
        private static string[] Tree(string root)
        {
            return Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories)
                .Where(path => !path.Substring(root.Length + 1).StartsWith("Patcher_Data"))
                .Select(path => path.Substring(root.Length + 1) + (File.Exists(path) ? "=" + Convert.ToBase64String(File.ReadAllBytes(path)) : "/"))
                .OrderBy(entry => entry, StringComparer.Ordinal).ToArray();
        }

        public void Dispose()
        {
            // The raw listener is stopped as well, which ends Misbehave's accept loop; then all of
            // Root goes, installs included.
            Server.Stop();
            if (misbehaving != null)
                misbehaving.Stop();
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// Runs Patcher.exe under Mono as its own process from an install folder and plays the user's
    /// part in its windows with xdotool. The coordinates are those of frmMain's designer.
    /// </summary>
    public sealed class PatcherProcess : IDisposable
    {
        /// <summary>
        /// Window-relative pixel positions for Click; Choose uses the LOGIN position both for
        /// logging in and, on the next page, for Next.
        /// </summary>
        public const int LOGIN_X = 377, LOGIN_Y = 276, PREVIOUS_X = 296, CANCEL_X = 50;
        public const int EMAIL_X = 250, EMAIL_Y = 107, PASSWORD_Y = 133, REMEMBER_X = 177, REMEMBER_Y = 155;
        public const int MENU_X = 15, UPDATE_Y = 88, REPAIR_Y = 154, PROGRESS_CANCEL_X = 214, PROGRESS_CANCEL_Y = 151;

        private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Patcher.exe");
        private readonly Process process;
        /// <summary>
        /// The patcher's standard output and error, appended line by line from reader threads, so
        /// reads go through Text.
        /// </summary>
        private readonly StringBuilder output = new StringBuilder();
        private readonly string folder;
        /// <summary>
        /// Id of the window clicked last; Click waits longer when a different window turns up.
        /// </summary>
        private string shown;

        public PatcherProcess(string folder, string url, params string[] args)
        {
            this.folder = folder;
            // --set-platform=win and --url go ahead of the caller's arguments, so each run is
            // pointed at the World's server.
            process = Start(folder, new[] { "--set-platform=win", "--url=" + url }.Concat(args).ToArray(), output);
        }

        /// <summary>
        /// Starts the patcher, logs in with the remembered account, picks the menu entry at
        /// menuY and clicks Next.
        /// </summary>
        public static PatcherProcess Choose(string folder, World world, int menuY, params string[] args)
        {
            // The first click logs in. Waiting for the switch to page 1 makes sure the menu is up
            // before it is clicked, and the last click at the login position is Next.
            var patcher = new PatcherProcess(folder, world.Url, args);
            patcher.Click(LOGIN_X, LOGIN_Y);
            patcher.WaitForLog("Switching to page 1 from 0");
            patcher.Click(MENU_X, menuY);
            patcher.Click(LOGIN_X, LOGIN_Y);
            return patcher;
        }

        /// <summary>
        /// Runs the patcher from the command line and asserts that it succeeds.
        /// </summary>
        public static void Run(string folder, params string[] args)
        {
            var output = new StringBuilder();
            using (Process run = Start(folder, args, output))
            {
                // Waits up to 60 s; a timeout or a non-zero exit code fails the test and shows all
                // output so far.
                Assert.True(run.WaitForExit(60000) && run.ExitCode == 0, "Patcher.exe " + string.Join(" ", args) + " failed:\n" + Text(output));
            }
        }

        private static Process Start(string folder, string[] args, StringBuilder output)
        {
            // Each argument is wrapped in double quotes, so paths with spaces stay one argument.
            var info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args.Select(arg => "\"" + arg + "\"")))
            {
                // The patcher's relative paths, such as Log.FILE, resolve against this folder,
                // which is why Log below reads from it.
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            Process started = Process.Start(info);
            // Both streams share one handler and one lock, since the events come on other threads;
            // the null Data at stream end adds an empty line.
            DataReceivedEventHandler collect = (sender, e) => { lock (output) output.AppendLine(e.Data); };
            started.OutputDataReceived += collect;
            started.ErrorDataReceived += collect;
            // Reading starts only after the handlers are attached, so no early line is lost.
            started.BeginOutputReadLine();
            started.BeginErrorReadLine();
            return started;
        }

        /// <summary>
        /// The output so far; the process's reader threads append to it meanwhile.
        /// </summary>
        private static string Text(StringBuilder output)
        {
            lock (output)
                return output.ToString();
        }

        public string Log
        {
            get
            {
                string path = Path.Combine(folder, Mibemex.Patcher.Log.FILE);
                // Returns an empty string until the patcher writes its first line.
                if (!File.Exists(path))
                    return "";
                // FileShare.ReadWrite lets the file open while the patcher may be appending to it.
                using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return reader.ReadToEnd();
            }
        }

        public void WaitForLog(string text)
        {
            // Polls every 100 ms for up to 600 tries, about 60 s, then checks once more for the
            // assertion.
            for (int i = 0; i < 600 && !Log.Contains(text); i++)
                Thread.Sleep(100);
            Assert.True(Log.Contains(text), "No \"" + text + "\" in the log. Output:\n" + Text(output));
        }

        /// <summary>
        /// Clicks at x, y of the window with that title, once it is shown.
        /// </summary>
        public void Click(int x, int y, string window = "Patcher")
        {
            // search --sync blocks until a visible window named exactly this exists; when several
            // match, the first id is used.
            string id = Xdo("search --sync --onlyvisible --name \"^" + window + "$\"").Split('\n')[0];
            // A newly shown window gets 1.5 s to finish drawing before its first click; the 300 ms
            // after each click lets it react.
            if (id != shown)
                Thread.Sleep(1500);
            shown = id;
            Xdo("mousemove --window " + id + " " + x + " " + y + " click 1");
            Thread.Sleep(300);
        }

        public void Type(string text)
        {
            // Types into whatever has focus, with 20 ms between keys.
            Xdo("type --delay 20 \"" + text + "\"");
        }

        /// <summary>
        /// Waits for a message box and presses keys on it; a box is centred on the screen, where
        /// the pointer sends the keys.
        /// </summary>
        public void Answer(string keys = "Return")
        {
            // Waits for a visible window named exactly OK or Yes before sending anything.
            Xdo("search --sync --onlyvisible --name \"^(OK|Yes)$\"");
            Thread.Sleep(500);
            // getdisplaygeometry prints width and height; on a 1280×1024 display the pointer goes
            // to 640, 512.
            string[] size = Xdo("getdisplaygeometry").Trim().Split(' ');
            Xdo("mousemove " + int.Parse(size[0]) / 2 + " " + int.Parse(size[1]) / 2);
            Key(keys);
        }

        public void Key(string keys)
        {
            Xdo("key " + keys);
            Thread.Sleep(300);
        }

        public int WaitForExit()
        {
            Assert.True(process.WaitForExit(60000), "The patcher did not end. Output:\n" + Text(output));
            return process.ExitCode;
        }

        public bool HasExited
        {
            // Not an instant check: it waits up to 1.5 s, so false means the patcher is still
            // running after that wait.
            get { return process.WaitForExit(1500); }
        }

        private string Xdo(string args)
        {
            using (Process xdo = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // The output is read while the tool runs, so a full pipe cannot hold it up during
                // the 60 s wait.
                var output = xdo.StandardOutput.ReadToEndAsync();
                if (!xdo.WaitForExit(60000))
                {
                    xdo.Kill();
                    Assert.Fail("xdotool " + args + " timed out. Output:\n" + output);
                }
                return output.Result;
            }
        }

        public void Dispose()
        {
            // A patcher still running is killed, so none outlives its test.
            if (!process.HasExited)
                process.Kill();
            process.Dispose();
        }
    }
}
