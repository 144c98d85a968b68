/*
 * Wraps the agent's HTTP calls to its server: pairing, heartbeats, unpairing, downloading report
 * files and package listings, posting receipts and reporting sent files. Every request goes
 * through one shared HttpClient, and BaseOverride, when set, replaces the server address passed to
 * each call. POST calls go through Post, which sends a JSON body and returns the parsed reply. GET
 * calls go through Get, which returns as soon as the headers arrive so that ReportFile can refuse
 * an oversized body before buffering it. Timeouts, connection failures and non-success statuses
 * all surface as PlatformException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Talvenix.Agent
{
    public class Platform
    {
        /// <summary>
        /// Built once, when the class is first used, and reused by every call, so its handler
        /// settings and timeout apply to all requests.
        /// </summary>
        private static readonly HttpClient http = CreateClient();
        /// <summary>
        /// The report size limit is 20 MiB, which is 20,971,520 bytes.
        /// </summary>
        private const int MaxFile = 20 * 1024 * 1024;
        /// <summary>
        /// Only these X-Report-State values are passed on to callers; any other value, or a missing
        /// header, becomes null.
        /// </summary>
        private static readonly string[] States = new[] { "none", "downloaded", "sent", "delivered", "accepted", "rejected" };

        /// <summary>
        /// Static and public, so setting it changes the address for all later calls. While it is
        /// null, each call uses its own server argument.
        /// </summary>
        public static string BaseOverride;

        private static HttpClient CreateClient()
        {
            // ServicePointManager is process-wide, so this also affects other HTTP code in the
            // process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls13 | SecurityProtocolType.Tls12;
            // Redirects are not followed, so a 3xx reply reaches the callers as a non-success
            // status and is turned into a PlatformException.
            var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
            var c = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
            c.DefaultRequestHeaders.UserAgent.ParseAdd("Talvenix-Agent/1.1.0");
            return c;
        }

        /// <summary>
        /// A null body is sent as an empty JSON object. A null token omits the Authorization
        /// header, which is how Pair calls it.
        /// </summary>
        private static async Task<Dictionary<string, object>> Post(string server, string path, object body, string token)
        {
            string url = (BaseOverride ?? server) + path;
            var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Content = new StringContent(Json.Serialize(body ?? new Dictionary<string, object>()),
                Encoding.UTF8, "application/json");
            if (token != null) req.Headers.TryAddWithoutValidation("Authorization", "Agent " + token);
            HttpResponseMessage res;
            // A timeout after 15 seconds surfaces as TaskCanceledException and becomes status 504.
            // Connection failures become 502, preferring the inner exception's message.
            try { res = await http.SendAsync(req).ConfigureAwait(false); }
            catch (TaskCanceledException) { throw new PlatformException(504, "Сервер не відповідає"); }
            catch (HttpRequestException e) { throw new PlatformException(502, "Немає звʼязку з сервером: " + (e.InnerException != null ? e.InnerException.Message : e.Message)); }
            string text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            var data = Json.Parse(text);
            if (!res.IsSuccessStatusCode)
            {
                // Falls back to a generic message with the status code, for example 403, when the
                // reply has no "error" field.
                string msg = Json.Str(data, "error") ?? ("Сервер відповів " + (int)res.StatusCode);
                throw new PlatformException((int)res.StatusCode, msg);
            }
            return data ?? new Dictionary<string, object>();
        }

        public static Task<Dictionary<string, object>> Pair(string server, string code, string deviceName)
        {
            return Post(server, "/api/agent/pair", new Dictionary<string, object>
            {
                { "code", code },
                { "deviceName", deviceName },
                { "version", "1.1.0" }
            }, null);
        }

        public static Task<Dictionary<string, object>> Heartbeat(string server, string token)
        {
            return Post(server, "/api/agent/heartbeat", new Dictionary<string, object> { { "version", "1.1.0" } }, token);
        }

        public static Task<Dictionary<string, object>> Unpair(string server, string token)
        {
            return Post(server, "/api/agent/unpair", null, token);
        }

        private static string Header(HttpResponseMessage res, string name)
        {
            IEnumerable<string> vals;
            // Only the first value of a repeated header is used.
            return res.Headers.TryGetValues(name, out vals) ? vals.FirstOrDefault() : null;
        }

        private static string EntityPath(string modelName, long id, string tail)
        {
            // Only the model name is escaped, so "Tax Form" becomes "Tax%20Form". The tail is
            // appended as given, which lets callers include a query string.
            return "/api/agent/u/entity/" + Uri.EscapeDataString(modelName) + "/" + id + "/" + tail;
        }

        private static async Task<HttpResponseMessage> Get(string server, string path, string token)
        {
            var req = new HttpRequestMessage(HttpMethod.Get, (BaseOverride ?? server) + path);
            req.Headers.TryAddWithoutValidation("Authorization", "Agent " + token);
            // ResponseHeadersRead returns before the body is read, so the caller owns the response
            // and reads or disposes it.
            try { return await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false); }
            catch (TaskCanceledException) { throw new PlatformException(504, "Сервер не відповідає"); }
            catch (HttpRequestException e) { throw new PlatformException(502, "Немає звʼязку з сервером: " + (e.InnerException != null ? e.InnerException.Message : e.Message)); }
        }

        /// <summary>
        /// Always throws. It returns a Task so callers can await it and never continue past a
        /// failed response.
        /// </summary>
        private static async Task Fail(HttpResponseMessage res)
        {
            string text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            var data = Json.Parse(text);
            throw new PlatformException((int)res.StatusCode, Json.Str(data, "error") ?? ("Сервер відповів " + (int)res.StatusCode));
        }

        public class FileResponse
        {
            public byte[] Data;
            public string FileName;
            public string State;
            public int Problems;
        }

        public static async Task<FileResponse> ReportFile(string server, string token, string modelName, long id, int? packageFile)
        {
            // With a package file number the request fetches that file from the package; with null
            // it fetches the XML report.
            string path = packageFile.HasValue
                ? EntityPath(modelName, id, "report-package?file=" + packageFile.Value)
                : EntityPath(modelName, id, "report-xml?download=1");
            var res = await Get(server, path, token).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode) await Fail(res).ConfigureAwait(false);
            long? declared = res.Content.Headers.ContentLength;
            // Content-Length can be absent, for example with chunked replies, so the real length
            // is checked again after buffering.
            if (declared.HasValue && declared.Value > MaxFile) { res.Dispose(); throw new PlatformException(413, "Завеликий файл звіту"); }
            byte[] data = await res.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            if (data.Length > MaxFile) throw new PlatformException(413, "Завеликий файл звіту");
            ContentDispositionHeaderValue cd = res.Content.Headers.ContentDisposition;
            // A missing header gives a null name, and a header without a filename gives an empty
            // one. Surrounding quotes are removed, so "\"r.xml\"" becomes r.xml.
            string fileName = cd != null ? (cd.FileName ?? "").Trim('\"') : null;
            string state = Header(res, "X-Report-State");
            string raw = Header(res, "X-Report-Problems");
            int problems;
            // Only one to four digits are accepted, which keeps the value at or below 9999 so
            // parsing cannot overflow. For example, "12" gives 12, while "-1", "12345" or a
            // missing header give 0.
            if (raw == null || !Regex.IsMatch(raw, @"^\d{1,4}$") || !int.TryParse(raw, out problems)) problems = 0;
            return new FileResponse
            {
                Data = data,
                FileName = fileName,
                State = States.Contains(state) ? state : null,
                Problems = problems
            };
        }

        public static async Task<List<string>> PackageFiles(string server, string token, string modelName, long id)
        {
            var res = await Get(server, EntityPath(modelName, id, "report-package"), token).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode) await Fail(res).ConfigureAwait(false);
            string text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            var data = Json.Parse(text);
            // Returns the fileName of each entry under "files", in the order listed.
            return Json.List(data, "files").Select(f => Json.Str(f, "fileName")).ToList();
        }

        public static Task<Dictionary<string, object>> PostReceipts(string server, string token, List<Dictionary<string, object>> receipts)
        {
            // The list is wrapped in an object under the "receipts" key.
            return Post(server, "/api/agent/u/receipts", new Dictionary<string, object> { { "receipts", receipts } }, token);
        }

        public static Task<Dictionary<string, object>> ReportSent(string server, string token, string modelName, long id,
            string fileName, string code, string from, string to)
        {
            // Tells the server that the named file was sent, with the code and both parties
            // included in the body.
            return Post(server, EntityPath(modelName, id, "report-sent"), new Dictionary<string, object>
            {
                { "fileName", fileName },
                { "code", code },
                { "from", from },
                { "to", to }
            }, token);
        }
    }
}
