// A plain stand-in for the game's patch server, not the real one: an HttpListener on a loopback
// port that answers the patcher's acts (auth, download, patch, repair) from a builds folder laid
// out as Program.BUILD_BASE, the patches folder that --gen-patch writes, and an accounts file of
// "email=password" lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Ionic.Zip;

namespace Stubs
{
    public class PatchServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string builds;
        private readonly string patches;
        private readonly string accounts;
        private readonly HashSet<string> tokens = new HashSet<string>();

        public PatchServer(int port, string builds, string patches, string accounts)
        {
            this.builds = builds;
            this.patches = patches;
            this.accounts = accounts;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        /// <summary>
        /// Usage: PatchServer.exe PORT BUILDS PATCHES [ACCOUNTS]; serves until it is killed.
        /// </summary>
        public static void Main(string[] args)
        {
            string accounts = args.Length > 3 ? args[3] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.txt");
            new PatchServer(int.Parse(args[0]), args[1], args[2], accounts).Start();
            Console.WriteLine("Serving on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Handle(context));
                    }
                    catch (Exception)
                    {
                        return;
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                Dictionary<string, string> form = ReadForm(context.Request);
                string act = Field(form, "act");
                Console.WriteLine("act=" + act);
                if (act == "auth")
                {
                    Send(response, 200, Authenticate(Field(form, "email"), Field(form, "password")));
                    return;
                }
                lock (tokens)
                {
                    if (!tokens.Contains(Field(form, "token")))
                    {
                        Send(response, 403, "Not logged in.");
                        return;
                    }
                }
                string platform = Field(form, "platform");
                if (act == "download")
                    SendZip(response, zip => zip.AddDirectory(BuildFolder(LatestVersion()), "KSP_" + platform));
                else if (act == "patch")
                    SendPatch(response, int.Parse(Field(form, "patch")));
                else if (act == "repair" && form.ContainsKey("dl"))
                    SendRepairFile(response, BuildFolder(int.Parse(Field(form, "version"))), Field(form, "dl"), platform);
                else if (act == "repair")
                    SendRepairList(response, BuildFolder(int.Parse(Field(form, "version"))), Field(form, "manifest"));
                else
                    Send(response, 400, "Unknown act.");
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                Send(response, 500, e.Message);
            }
        }

        private string Authenticate(string email, string password)
        {
            if (email == "" || password == MD5(Encoding.UTF8.GetBytes("")))
                return "error=Please enter your store email and password.\n";
            bool known = File.ReadAllLines(accounts).Any(line =>
            {
                int split = line.IndexOf('=');
                return split > 0 && line.Substring(0, split).Equals(email, StringComparison.OrdinalIgnoreCase)
                    && MD5(Encoding.UTF8.GetBytes(line.Substring(split + 1))) == password;
            });
            if (!known)
                return "error=Wrong store email or password.\n";

            string token = Guid.NewGuid().ToString("N");
            lock (tokens)
            {
                tokens.Add(token);
            }
            var answer = new StringBuilder("token=" + token + "\nlatest=" + LatestVersion() + "\n");
            foreach (int version in Versions())
            {
                answer.Append("version." + version + "=" + version + "\n");
            }
            return answer.ToString();
        }

        /// <summary>
        /// patch=N takes build N-1 to build N.
        /// </summary>
        private void SendPatch(HttpListenerResponse response, int version)
        {
            string package = Path.Combine(patches, version.ToString(), (version - 1) + "-" + version + ".zip");
            if (!File.Exists(package))
            {
                Send(response, 404, "No patch " + version + ".");
                return;
            }
            Send(response, 200, File.ReadAllBytes(package));
        }

        /// <summary>
        /// Answers a "*md5&lt;TAB&gt;path&lt;TAB&gt;size" line for each build file that the uploaded
        /// "path=md5" manifest lacks or holds with another hash, or 404 when none.
        /// </summary>
        private void SendRepairList(HttpListenerResponse response, string build, string manifest)
        {
            var local = new Dictionary<string, string>();
            foreach (string line in manifest.Split('\n'))
            {
                int split = line.LastIndexOf('=');
                if (split > 0)
                    local[line.Substring(0, split).Replace('\\', '/')] = line.Substring(split + 1);
            }
            var answer = new StringBuilder();
            foreach (KeyValuePair<string, string> file in BuildFiles(build))
            {
                string hash;
                if (!local.TryGetValue(file.Key, out hash) || hash != file.Value)
                    answer.Append("*" + file.Value + "\t" + file.Key + "\t" + new FileInfo(Path.Combine(build, file.Key)).Length + "\n");
            }
            if (answer.Length == 0)
                Send(response, 404, "No repairs are required.");
            else
                Send(response, 200, answer.ToString());
        }

        /// <summary>
        /// Zips the build file of that hash at its path and, when other build paths share the hash,
        /// "&lt;platform&gt;&lt;md5&gt;.cpf": the source path, then each path that gets a copy of it.
        /// </summary>
        private void SendRepairFile(HttpListenerResponse response, string build, string md5, string platform)
        {
            List<string> paths = BuildFiles(build).Where(file => file.Value == md5).Select(file => file.Key).ToList();
            if (paths.Count == 0)
            {
                Send(response, 404, "No file with hash " + md5 + ".");
                return;
            }
            SendZip(response, zip =>
            {
                zip.AddEntry(paths[0], File.ReadAllBytes(Path.Combine(build, paths[0])));
                if (paths.Count > 1)
                    zip.AddEntry(platform + md5 + ".cpf", Encoding.UTF8.GetBytes(string.Join("\n", paths) + "\n"));
            });
        }

        /// <summary>
        /// Each file of a build by its "/"-separated path, with its MD5.
        /// </summary>
        private static Dictionary<string, string> BuildFiles(string build)
        {
            string root = Path.GetFullPath(build).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(path => path, StringComparer.Ordinal)
                .ToDictionary(path => path.Substring(root.Length).Replace('\\', '/'), path => MD5(File.ReadAllBytes(path)));
        }

        private IEnumerable<int> Versions()
        {
            return Directory.GetDirectories(builds).Select(Path.GetFileName)
                .Where(name => name.Length > 0 && name.All(char.IsDigit)).Select(int.Parse).OrderBy(v => v);
        }

        private int LatestVersion()
        {
            return Versions().Last();
        }

        private string BuildFolder(int version)
        {
            return Path.Combine(builds, version.ToString());
        }

        private static string MD5(byte[] data)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                return string.Concat(md5.ComputeHash(data).Select(b => b.ToString("x2")));
            }
        }

        private static Dictionary<string, string> ReadForm(HttpListenerRequest request)
        {
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            var form = new Dictionary<string, string>();
            foreach (string pair in body.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int split = pair.IndexOf('=');
                if (split > 0)
                    form[Uri.UnescapeDataString(pair.Substring(0, split))] = Uri.UnescapeDataString(pair.Substring(split + 1));
            }
            return form;
        }

        private static string Field(Dictionary<string, string> form, string name)
        {
            string value;
            return form.TryGetValue(name, out value) ? value : "";
        }

        private static void SendZip(HttpListenerResponse response, Action<ZipFile> fill)
        {
            using (var zip = new ZipFile())
            using (var data = new MemoryStream())
            {
                fill(zip);
                zip.Save(data);
                Send(response, 200, data.ToArray());
            }
        }

        private static void Send(HttpListenerResponse response, int status, string text)
        {
            Send(response, status, Encoding.UTF8.GetBytes(text));
        }

        private static void Send(HttpListenerResponse response, int status, byte[] body)
        {
            response.StatusCode = status;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }
    }
}
