using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace ElnoVik.DocumentAutoTitle.Tests
{
    /// <summary>The host (stubs/farm/start) on free loopback ports, on a data folder of its own.</summary>
    public sealed class Host : IDisposable
    {
        public readonly string DataFolder;
        public readonly string CaUrl;
        public readonly string ContentUrl;
        readonly int caPort, contentPort;
        readonly Process process;

        /// <summary>A new host; given an earlier one, a second start on its data folder and ports.</summary>
        public Host(Host earlier = null, string user = null)
        {
            // Reusing the data folder lets the second start find settings.xml and keep the farm's
            // state.
            DataFolder = earlier != null ? earlier.DataFolder : Path.Combine(Path.GetTempPath(), "spfarm-host-" + Guid.NewGuid().ToString("N"));
            // The same ports are needed because the first start writes both site URLs into the
            // settings, and later starts keep them.
            caPort = earlier != null ? earlier.caPort : FreePort();
            contentPort = earlier != null ? earlier.contentPort : FreePort();
            CaUrl = "http://127.0.0.1:" + caPort;
            ContentUrl = "http://127.0.0.1:" + contentPort;
            string arguments = "\"" + Path.Combine(TestFarm.Repository, "stubs", "farm", "start") + "\" --data \"" + DataFolder + "\" --ca-port " + caPort + " --content-port " + contentPort + (user == null ? "" : " --user " + user);
            process = Process.Start(new ProcessStartInfo("bash", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            string line;
            // Returns only once the host prints its "Content site:" line. ReadLine gives null if
            // the process exits first.
            while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("Content site:")) { }
            if (line == null) throw new InvalidOperationException("The host did not start.");
        }

        static int FreePort()
        {
            // Port 0 lets the system choose a free port. It is released again so the host can bind
            // it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Stops the host as Ctrl-C does; the data folder stays for a later start.</summary>
        public void Stop()
        {
            // Lets Stop run again from Dispose after an explicit Stop.
            if (process.HasExited) return;
            Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            // Waits at most 30 seconds for the host to shut down.
            process.WaitForExit(30000);
        }

        public void Dispose() { Stop(); }

        /// <summary>
        /// A folder that cannot be deleted is left in place.
        /// </summary>
        public void DeleteData() { try { Directory.Delete(DataFolder, true); } catch (IOException) { } }

        public void ActivateFeatures()
        {
            var browser = new Browser();
            foreach (string feature in Directory.GetFiles(Path.Combine(DataFolder, "hive", "TEMPLATE", "FEATURES"), "Feature.xml", SearchOption.AllDirectories))
            {
                // Each Feature.xml found anywhere under FEATURES is activated once, by its Id,
                // through the Central Administration page.
                string id = (string)System.Xml.Linq.XElement.Load(feature).Attribute("Id");
                browser.Post(CaUrl + "/_admin/features.aspx", new Dictionary<string, string> { { "feature", id }, { "action", "Activate" } });
            }
        }
    }

    /// <summary>GET and POST as a browser sends them: the form's fields, read from the page, go back with each post.</summary>
    public sealed class Browser
    {
        /// <summary>
        /// The cookie container carries the session from one request to the next.
        /// </summary>
        readonly HttpClient client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });
        public HttpStatusCode Status;

        public string Get(string url) { return Read(client.GetAsync(url).Result); }

        public string Post(string url, IDictionary<string, string> fields)
        {
            return Read(client.PostAsync(url, new FormUrlEncodedContent(fields)).Result);
        }

        public string Upload(string url, IDictionary<string, string> fields, string fileField, string fileName, string content)
        {
            var form = new MultipartFormDataContent();
            foreach (var field in fields) form.Add(new StringContent(field.Value), field.Key);
            form.Add(new StringContent(content), fileField, fileName);
            return Read(client.PostAsync(url, form).Result);
        }

        string Read(HttpResponseMessage response)
        {
            Status = response.StatusCode;
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>The fields a browser would send: hidden and text inputs, ticked boxes, chosen options.</summary>
        public static Dictionary<string, string> Fields(string page)
        {
            var fields = new Dictionary<string, string>();
            foreach (Match input in Regex.Matches(page, "<input([^>]*)>"))
            {
                // Only attributes written as name="value" in double quotes are read. A bare
                // attribute such as checked is not seen.
                var attributes = Regex.Matches(input.Groups[1].Value, "(\\w+)=\"([^\"]*)\"").Cast<Match>().ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
                string type = attributes.ContainsKey("type") ? attributes["type"] : "text";
                if (!attributes.ContainsKey("name") || type == "submit" || type == "button" || type == "file") continue;
                // Unticked boxes send nothing, as in a browser. Ticked ones send "on" whatever
                // their value.
                if (type == "checkbox") { if (attributes.ContainsKey("checked")) fields[attributes["name"]] = "on"; continue; }
                fields[attributes["name"]] = attributes.ContainsKey("value") ? attributes["value"] : "";
            }
            foreach (Match select in Regex.Matches(page, "<select name=\"([^\"]*)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
            {
                // The chosen option must be written exactly as selected="selected" before value.
                // With none chosen, the field is sent empty.
                Match chosen = Regex.Match(select.Groups[2].Value, "<option selected=\"selected\" value=\"([^\"]*)\"");
                fields[select.Groups[1].Value] = chosen.Success ? WebUtility.HtmlDecode(chosen.Groups[1].Value) : "";
            }
            return fields;
        }

        /// <summary>The text of the element with that id.</summary>
        public static string Text(string page, string id)
        {
            // Only the text up to the element's first tag is returned. Null means no element has
            // that id.
            Match match = Regex.Match(page, "id=\"" + Regex.Escape(id) + "\"[^>]*>([^<]*)<");
            return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value) : null;
        }
    }
}
