/*
 * Starts the patcher: Main prints a banner, reads command-line switches into the static fields
 * below, and then either runs a patch-generation job and returns or opens the main wizard form.
 * The static fields act as process-wide state shared with the forms and web API classes. Setup
 * must run before Settings is read, and latestVersion is only filled in after a successful login.
 * Network failures go through HandleWebException, which for HTTP errors reports through SetError,
 * can dump the response body, and ends the process.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using Mibemex.Patcher.WebAPIs;

namespace Mibemex.Patcher
{
    static class Program
    {
        public static string DisplayedVersion
        {
            get
            {
                // Shows the version one above the installed one. For example, Settings.Version 4
                // gives key 5, which shows as "v" plus the mapped label if VersionMap has 5,
                // otherwise as "#5".
                int ver = (Settings.Version+1);
                if (Authentication.VersionMap.ContainsKey(ver))
                    return "v"+Authentication.VersionMap[ver];
                return "#" + ver;
            }
        }
        public static string SECRET_KEY = "YOUR_SECRET_KEY";
        public static string PATCHER_INTERFACE_URL = "http://patcher.example/kspstore/dp/patcher/";
        /// <summary>
        /// Starts as the running OS and can be replaced by the --set-platform switch.
        /// </summary>
        public static PlatformID platform;
        public static IWebAPI webAPI;
        public static Settings Settings;
        public static PatchStatus CurrentStatus;
        public static int latestVersion = 0;
        /// <summary>
        /// -1 means no override; any other value replaces the server's latest version after login.
        /// </summary>
        public static int forcedVersion = -1;
        /// <summary>
        /// The --builds= and --patches= switches replace these roots with the raw text after the
        /// '=', with no trailing separator added.
        /// </summary>
        public static string BUILD_BASE = @"C:\kspbuilds\";
        public static string PATCH_BASE = @"C:\ksppatches\";
        
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            Log.General("ROCKETWORKS PATCHER v" + version);
            Log.General("(c)2012 Rocketworks.  All Rights Reserved.  Do not steal, decompile, hexedit, or wash in cold water.");
            Log.General("---------------------------------------------------");
            Log.General("Lead Idiot Intern:  Alex \"Wrench\" Doe");
            Log.General("Quality Assurance:  KSP Testing Team (Thanks for volunteering!)");
            Log.General("");
            platform = Environment.OSVersion.Platform;

            // Switches are handled in order, so --gen-patches or --gen-patch only see the switches
            // given before them; anything after them is ignored because they return at once.
            // Unrecognised arguments are skipped.
            foreach(string arg in args)
            {
                if (arg.StartsWith("--set-platform="))
                {
                    // Strips the 15-character prefix and matches the value case-insensitively,
                    // though the prefix itself must be lowercase. An unrecognised value leaves
                    // platform unchanged but is still logged.
                    switch(arg.ToLower().Remove(0, 15))
                    {
                        case "windows":
                        case "w":
                        case "win":
                        case "win32":
                            platform = PlatformID.Win32NT;
                            break;
                        case "mac":
                        case "osx":
                        case "macosx":
                            platform = PlatformID.MacOSX;
                            break;
                        case "linux":
                        case "unix":
                            platform = PlatformID.Unix;
                            break;
                    }
                    Log.General("Platform set to "+platform);
                }
                if(arg.Equals("--gen-patches"))
                {
                    M2HBuilder.RegeneratePatches();
                    return;
                }
                if(arg.StartsWith("--force-version="))
                {
                    // int.Parse throws on a non-numeric value, and nothing here catches it.
                    forcedVersion = int.Parse(arg.Substring(16));
                }
                if(arg.StartsWith("--builds="))
                {
                    BUILD_BASE = arg.Substring(9);
                }
                if(arg.StartsWith("--patches="))
                {
                    PATCH_BASE = arg.Substring(10);
                }
                if(arg.StartsWith("--url="))
                {
                    PATCHER_INTERFACE_URL = arg.Substring(6);
                }
                if(arg.StartsWith("--gen-patch="))
                {
                    // Takes the text after '=' as "source,target". For example, --gen-patch=3,5
                    // makes patches from version 3 to 5, while a value with no comma makes
                    // parts[1] throw.
                    string p = arg.Split(new char[] { '=' })[1];
                    string[] parts=p.Split(new char[] { ',' });
                    int i_src = int.Parse(parts[0]);
                    int i_target = int.Parse(parts[1]);
                    M2HBuilder.MakePatches(i_src, i_target);
                    return;
                }
            }

            // Reached only when no generation switch was given; the form's constructor calls
            // Setup.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new frmMain());
        }

        /// <summary>
        /// Must run before any code reads Program.Settings, which stays null until then; the
        /// settings path is relative to the current directory.
        /// </summary>
        internal static void Setup()
        {
            Log.General("Currently in: " + Environment.CurrentDirectory);
            Log.General("Platform: "+platform);
            Settings = new Settings("Patcher_Data/patchsettings.txt");
        }

        public static void SetError(string err)
        {
            Log.Error("SetError: " + err);
            // MessageBox.Show is modal, so the caller resumes only after the user closes the
            // dialog.
            CurrentStatus = PatchStatus.Failed;
            MessageBox.Show(err, "Patching Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static int GetNextVersion()
        {
            // Steps one version at a time but never past the latest. With latest 7, current 3
            // gives 4, and current 6 or anything higher gives 7.
            int current_ver = Program.Settings.Version;
            int latest_ver = Program.latestVersion;
            int next_ver = current_ver + 1;
            if (next_ver >= latest_ver)
                return latestVersion;
            else
                return next_ver;
        }

        internal static void HandleWebException(WebException e)
        {
            // A dropped connection is rethrown as ConnectionClosedException for the caller to
            // handle, unlike protocol errors, which end the process.
            if(e.Status == WebExceptionStatus.ConnectionClosed)
            {
                Log.Error("Connection closed!");
                throw new ConnectionClosedException();
            }
            if (e.Status == WebExceptionStatus.ProtocolError)
            {
                // Each protocol-error branch shows the error and then exits the process; status
                // codes without their own case take the default branch, which also logs the
                // response body.
                HttpWebResponse r = (HttpWebResponse)e.Response;
                HttpStatusCode status = r.StatusCode;
                switch(status)
                {
                    case HttpStatusCode.NotFound:
                        SetError("Server could not find patch file for some reason.  It's possible it is still being uploaded.  Please wait before trying again.");
                        Environment.Exit(0);
                        break;
                    case HttpStatusCode.ServiceUnavailable:
                        SetError("Server appears to be overloaded. Try again later.");
                        Environment.Exit(0);
                        break;
                    case HttpStatusCode.InternalServerError:
                        SetError("Server's reporting an error on its end.  Please report this to us, if we're not already aware.");
                        DumpResponse(r);
                        Environment.Exit(0);
                        break;
                    case HttpStatusCode.Forbidden:
                        SetError("Failed to stay logged in.");
                        Environment.Exit(0);
                        break;
                    default:
                        SetError("Unhandled HTTP Error " + (int)r.StatusCode + " (" + r.StatusDescription + ").");
                        DumpResponse(r);
                        Environment.Exit(0);
                        break;
                }
            }
            // Statuses other than ConnectionClosed and ProtocolError are only logged, and control
            // returns to the caller.
            Log.Error(e.ToString());
        }

        /// <summary>
        /// Reads the whole body as UTF-8 in 256-character chunks until Read returns 0 and logs it
        /// unless returnOnly is set. It then closes the response, so the body cannot be read a
        /// second time.
        /// </summary>
        public static string DumpResponse(HttpWebResponse resp, bool returnOnly=false)
        {
            Stream receiveStream = resp.GetResponseStream();
            Encoding encode = Encoding.GetEncoding("utf-8");
            // Pipe the stream to a higher level stream reader with the required encoding format. 
            StreamReader readStream = new StreamReader(receiveStream, encode);

            Char[] read = new Char[256];
            StringBuilder sb = new StringBuilder();
            // Read 256 charcters at a time. 
            int count = readStream.Read(read, 0, 256);
            while (count > 0)
            {
                // Append the characters read to the buffer.
                String str = new String(read, 0, count);
                sb.Append(str);
                count = readStream.Read(read, 0, 256);
            }
            if (!returnOnly)
                Log.General("Data received: " + sb.ToString());
            resp.Close();
            readStream.Close();
            return sb.ToString();
        }
    }
}
