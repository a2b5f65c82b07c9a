/*
 * Sends form-encoded HTTP requests to one URL and either returns the response body as text or
 * streams it into a file. Callers fill the form with SetField, may set Method, Referer and
 * Cookies, then call GetString or SaveToDisk. Both build the same request from that shared state
 * and replace Cookies with those of the response, so one fetcher can carry a session across calls.
 * GetString works wholly on the calling thread, while SaveToDisk waits for the response there and
 * copies the body on a background task. Progress and completion are reported through the
 * DownloadProgress and DownloadComplete events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Mibemex.Patcher
{
    public class HTTPFetcher
    {
        /// <summary>
        /// e is null on success. From SaveToDisk a failure arrives as a WebException, with any
        /// other exception wrapped in one. file is the target path, or empty after GetString.
        /// </summary>
        public delegate void HTTPDownloadCompleteDelegate(WebException e, String file);
        /// <summary>
        /// totalBytes is the response ContentLength, which is -1 when the server sends none; kbsec
        /// is the average rate since the body started, in KiB per second.
        /// </summary>
        public delegate void HTTPDownloadProgressDelegate(long bytesDownloaded, long totalBytes, String file, double kbsec);

        public event HTTPDownloadProgressDelegate DownloadProgress;
        public event HTTPDownloadCompleteDelegate DownloadComplete;

        /// <summary>
        /// Sent with each request and then replaced by the cookies of its response.
        /// </summary>
        public CookieCollection Cookies { get; set; }
        /// <summary>
        /// Starts equal to url, so no Referer header is sent until a caller sets a different value.
        /// </summary>
        public string Referer = "";
        /// <summary>
        /// Its name is sent as the HTTP verb; the body is always the form either way.
        /// </summary>
        public HTTPMethod Method = HTTPMethod.POST;

        /// <summary>
        /// Form fields keyed by name; SetField adds or overwrites, so each name appears once in the
        /// body.
        /// </summary>
        Dictionary<string, string> fieldsDict = new Dictionary<string, string>();
        string url;

        /// <summary>
        /// Request timeout in milliseconds, applied by both fetch methods; 100000 is 100 seconds.
        /// </summary>
        int Timeout = 100000;

        public HTTPFetcher(string url)
        {
            Cookies = new CookieCollection();
            this.url = Referer = url;
        }

        /// <summary>
        /// Joins the fields as name=value pairs separated by &amp;, escaping only the values:
        /// fields a="1" and b="x y" give "a=1&amp;b=x%20y". Names are inserted as they are.
        /// </summary>
        string GetFormData()
        {
            List<string> dataBits = new List<string>();
            foreach (var field in fieldsDict)
            {
                // A null value is logged by name; the escaping call below then throws
                // ArgumentNullException for it.
                if (field.Value == null)
                {
                    Log.Error("Field " + field.Key + " is null");
                }
                dataBits.Add(String.Format("{0}={1}", field.Key, UrlEncode(field.Value, Encoding.UTF8)));
            }

            string formdata = String.Join("&", dataBits.ToArray());

            return formdata;
        }

        string UrlEncode(string p, Encoding encoding)
        {
            return Uri.EscapeDataString(p);
        }

        /// <summary>
        /// Adds the handler only if it is not already subscribed.
        /// </summary>
        public void AddDownloadHandlerOnce(HTTPDownloadCompleteDelegate del)
        {
            // Compares with delegate equality, so the same method on the same target is added only
            // once.
            if (DownloadComplete != null)
            {
                foreach (Delegate d in DownloadComplete.GetInvocationList())
                {
                    var de = (HTTPDownloadCompleteDelegate)d;
                    if (de == del)
                    {
                        return;
                    }
                }
            }
            DownloadComplete += del;
        }

        public void DisableTimeout()
        {
            Timeout = -1; //infinite
        }
      

        public string GetString()
        {
            string formdata = GetFormData();
            
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            
            httpWebRequest.Method = Method.ToString();
            httpWebRequest.ContentType = "application/x-www-form-urlencoded";
            httpWebRequest.UserAgent = "KSPPatcher/2.0";

            if (!url.Equals(Referer))
            {
                httpWebRequest.Referer = Referer;
            }

            //This double-assignment is ridiculous, but it works, because .Net sucks.
            httpWebRequest.CookieContainer = new CookieContainer();
            httpWebRequest.CookieContainer.Add(Cookies);

            httpWebRequest.Timeout = Timeout;

            // Each request uses its own connection that is closed after the response rather than
            // kept for reuse.
            httpWebRequest.KeepAlive = false;
            httpWebRequest.Pipelined = false;
            httpWebRequest.Connection = null;

            // Process-wide setting: POST bodies go out at once without waiting for a 100 Continue
            // reply, for every later request the application makes.
            ServicePointManager.Expect100Continue = false;
            
      
            Log.Debug("Form fields: " + String.Join(", ", new List<string>(fieldsDict.Keys).ToArray()));

            byte[] b = Encoding.UTF8.GetBytes(formdata);
            using (Stream stream = httpWebRequest.GetRequestStream())
            {
                stream.Write(b, 0, b.Length);
            }

            // Throws WebException for failures and error status codes, which reaches the caller
            // before any event fires.
            HttpWebResponse response = (HttpWebResponse)httpWebRequest.GetResponse();
            Cookies = response.Cookies;

            Log.Debug("HTTP " + ((int)response.StatusCode).ToString() + ": " + response.StatusDescription + " (" + url + ")");

            Stream ss = response.GetResponseStream();
            
            StringBuilder downloadedString = new StringBuilder();

            using (response)
            using (ss)
            using (StreamReader reader = new StreamReader(ss, Encoding.UTF8))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Reading by line rewrites line endings: a body "a\r\nb" comes back as
                    // "a\nb\n", with a trailing newline whenever the body is non-empty.
                    downloadedString.Append(line + "\n");
                }
            }

            // Raised synchronously, with no error and an empty file name, after the whole body is
            // read.
            if (DownloadComplete != null)
            {
                DownloadComplete(null, "");
            }

            return downloadedString.ToString();
        }

        public void SetField(string key, string value)
        {
            if (!fieldsDict.ContainsKey(key))
            {
                fieldsDict.Add(key, value);
            }
            else
            {
                fieldsDict[key] = value;
            }
        }

        /// <summary>
        /// Request and response happen on the caller's thread, so a failed request throws here;
        /// only the body copy runs on the background task, whose errors come back through
        /// DownloadComplete. The method returns as soon as that task starts, and the task is not
        /// exposed.
        /// </summary>
        public void SaveToDisk(String path)
        {
            string formdata = GetFormData();
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            httpWebRequest.Method = Method.ToString();
            httpWebRequest.ContentType = "application/x-www-form-urlencoded";
            httpWebRequest.UserAgent = "KSPPatcher/2.0";

            if (!url.Equals(Referer))
            {
                httpWebRequest.Referer = Referer;
            }

            //This double-assignment is ridiculous, but it works, because .Net sucks.
            httpWebRequest.CookieContainer = new CookieContainer();
            httpWebRequest.CookieContainer.Add(Cookies);

            httpWebRequest.Timeout = Timeout;

            httpWebRequest.KeepAlive = false;
            httpWebRequest.Pipelined = false;
            httpWebRequest.Connection = null;

            ServicePointManager.Expect100Continue = false;     
      
            Log.Debug("Form fields: " + String.Join(", ", new List<string>(fieldsDict.Keys).ToArray()));

            byte[] b = Encoding.UTF8.GetBytes(formdata);
            using (Stream stream = httpWebRequest.GetRequestStream())
            {
                stream.Write(b, 0, b.Length);
            }

            HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();

            Log.Debug("HTTP " + ((int)httpWebResponse.StatusCode).ToString() + ": " + httpWebResponse.StatusDescription + " (" + url + ")");

            Stream ss = httpWebResponse.GetResponseStream();
            // Taken before the body is read, so the cookies update even if the copy later fails.
            Cookies = httpWebResponse.Cookies;

            var t = Task.Factory.StartNew(() =>
            {
                byte[] buffer = new byte[1024];

                long bytesDownloaded = 0;
                int count;
                var sw = Stopwatch.StartNew();
                try
                {
                    using (ss)
                    using (Stream file = new FileStream(path, FileMode.Create))
                    {
                        while ((count = ss.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            bytesDownloaded += count;
                            if (DownloadProgress != null)
                            {
                                double elapsed = sw.ElapsedMilliseconds / 1000d;
                                // Average since the copy began: 2048 bytes after 0.5 s give 4
                                // KiB/s.
                                double ksec = bytesDownloaded / 1024d / elapsed;
                                DownloadProgress(bytesDownloaded, httpWebResponse.ContentLength, path, ksec);
                            }
                            // Progress is reported for each chunk before that chunk is written.
                            file.Write(buffer, 0, count);
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failed read or write ends the download with its error.
                    Log.Error(e.ToString());
                    httpWebResponse.Close();
                    if (DownloadComplete != null)
                    {
                        // Errors such as disk failures are wrapped so handlers always receive a
                        // WebException.
                        DownloadComplete(e as WebException ?? new WebException(e.Message, e), path);
                    }
                    return;
                }

                httpWebResponse.Close();

                if (DownloadComplete != null)
                {
                    Log.General("Downloaded " + path);
                    // Success is signalled with a null error and the written path.
                    DownloadComplete(null, path);
                }
            });
        }

        internal void DisableKeepAlive()
        {
        }
    }
}
