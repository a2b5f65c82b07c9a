using System.Collections.Generic;
using System.Net;

namespace Mibemex.Patcher
{
    /// <summary>
    /// Logs in to the patch server with the store email and password.
    /// </summary>
    public static class Authentication
    {
        /// <summary>Display name of each version number.</summary>
        public static Dictionary<int, string> VersionMap = new Dictionary<int, string>();
        /// <summary>Sent with every later request to the server.</summary>
        public static string AuthToken = "";

        /// <summary>
        /// Posts act=auth. The server answers "name=value" lines: "error" with its message when it
        /// refuses, else "token", "latest" (the latest version) and "version.N" (the name of N).
        /// </summary>
        public static bool Authenticate(int version, string buildTarget, string email, string password, out int newVer, out string error)
        {
            newVer = version;
            error = "";
            HTTPFetcher form = new HTTPFetcher(Program.PATCHER_INTERFACE_URL);
            form.SetField("act", APIAct.AUTHENTICATION);
            form.SetField("email", email);
            form.SetField("password", PatchUtils.MD5ForPasswords(password));
            form.SetField("version", version.ToString());
            form.SetField("platform", buildTarget.Remove(0, 4));

            string result;
            try
            {
                result = form.GetString();
            }
            catch (WebException e)
            {
                Log.Error(e.ToString());
                error = "Could not reach the patch server: " + e.Message;
                return false;
            }

            var versionMap = new Dictionary<int, string>();
            string token = null;
            foreach (string line in result.Split('\n'))
            {
                int split = line.IndexOf('=');
                if (split < 0)
                    continue;
                string name = line.Substring(0, split);
                string value = line.Substring(split + 1);
                if (name == "error")
                    error = value;
                else if (name == "token")
                    token = value;
                else if (name == "latest")
                    newVer = int.Parse(value);
                else if (name.StartsWith("version."))
                    versionMap[int.Parse(name.Substring(8))] = value;
            }
            if (token == null)
            {
                if (error == "")
                    error = "The patch server sent no login token.";
                Log.Error("Login refused: " + error);
                return false;
            }
            AuthToken = token;
            VersionMap = versionMap;
            Log.General("Logged in; latest version is " + newVer);
            return true;
        }
    }
}
