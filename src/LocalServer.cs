/*
 * Runs a loopback-only HTTP/1.1 server that a browser page calls to pair this agent with a web
 * server and to open the agent's mail, keys, submission and receipts windows. Start binds the
 * listener, and AcceptLoop hands each socket to Handle on its own task. Handle reads one request
 * with Read, records whether the caller is in the same Windows session, lets Route pick a status
 * and JSON body, and writes one response before closing. Route checks Host, then Origin and CORS,
 * answers preflights, then refuses other sessions before dispatching by method and path.
 * Connections live in Store, and the host application learns of changes through the Changed,
 * Confirm and Open callbacks. Concurrent handlers share only the locked cooldown map and the
 * asking flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Talvenix.Agent
{
    /// HTTP-сервер на 127.0.0.1:47144 (API v1).
    ///
    /// Кожен маршрут сам звіряє Origin з відомими серверами й підключеннями.
    public class LocalServer
    {
        public const int DefaultPort = 47144;
        /// <summary>
        /// Port is read at Start for binding and again on every request by HostOk and CallerCheck,
        /// so changing it after Start makes every Host check fail.
        /// </summary>
        public int Port = DefaultPort;
        /// Тихий період після скасування підключення
        public int CancelCooldownMs = 30000;
        /// Перевірка стану бібліотеки ІІТ. За замовчуванням — реальна; тести підставляють заглушку,
        /// щоб не потребувати Crypt.NET і справжнього IIT.Bridge у тестовому середовищі.
        public Func<string> KepLibStatus = Iit.Status;
        /// <summary>
        /// WatchPending waits ConfirmPollMs between heartbeat attempts and gives up after
        /// ConfirmTimeoutMs in total (600000 ms is 10 minutes), then unpairs the connection.
        /// </summary>
        public int ConfirmPollMs = 3000;
        public int ConfirmTimeoutMs = 600000;

        public bool AllowDev;
        /// <summary>
        /// Called with the origin and the sanitized company name, which may be null, and awaited
        /// synchronously on the request's thread; it and Store are used without null checks, unlike
        /// the optional Action callbacks below.
        /// </summary>
        public Func<string, string, Task<bool>> Confirm;
        public Store Store;
        public Action Changed;
        /// <summary>
        /// ShowConfirm receives the confirmation code the server returned for a pending pairing;
        /// ConfirmDone later reports how WatchPending ended.
        /// </summary>
        public Action<Connection, string> ShowConfirm;
        public Action<Connection, bool> ConfirmDone;
        public Action<Connection> OpenMail;
        public Action<Connection> OpenKeys;
        public Action<Connection, SubmitRequest> OpenSubmit;
        public Action<Connection> OpenReceipts;

        TcpListener listener;
        /// <summary>
        /// 0 or 1, switched with Interlocked, so that only one pairing confirmation is shown at a
        /// time.
        /// </summary>
        int asking;

        /// Хост і порт адреси — для повідомлень користувачеві.
        public static string HostOf(string origin)
        {
            return Uri.TryCreate(origin, UriKind.Absolute, out Uri u) ? u.Authority : origin;
        }

        /// <summary>
        /// UTC time per origin until which /v1/pair answers 429 after the user declined; always
        /// accessed under lock, and an expired entry is simply ignored until it is overwritten.
        /// </summary>
        readonly Dictionary<string, DateTime> cooldown = new Dictionary<string, DateTime>();

        public static bool OriginOk(string origin, bool allowDev)
        {
            if (string.IsNullOrEmpty(origin)) return false;
            if (!Uri.TryCreate(origin, UriKind.Absolute, out Uri u)) return false;
            if (OriginOf(u) != origin) return false;
            if (u.Scheme == "https") return true;
            return allowDev && u.Scheme == "http" && (u.Host == "localhost" || u.Host == "127.0.0.1");
        }

        static string OriginOf(Uri u)
        {
            // The port is written only when it differs from the scheme's default.
            return u.Scheme + "://" + u.Host + (u.IsDefaultPort ? "" : ":" + u.Port);
        }

        public static string NormalizeServer(string input, bool allowDev)
        {
            string s = (input ?? "").Trim();
            if (s.Length == 0) return null;
            // Якщо схеми немає — вважаємо https (короткий запис адреси, яким зручно користуватися).
            if (!Regex.IsMatch(s, @"^[a-zA-Z][a-zA-Z0-9+.-]*://")) s = "https://" + s;
            if (!Uri.TryCreate(s, UriKind.Absolute, out Uri u)) return null;
            // The regex accepts any scheme, so other schemes such as ftp are rejected here.
            if (u.Scheme != "https" && u.Scheme != "http") return null;
            string origin = OriginOf(u);
            return OriginOk(origin, allowDev) ? origin : null;
        }

        public static readonly string[] DefaultServers = { "https://app.talvenix.com" };

        /// <summary>
        /// An edrpou value is reported by KepStatus only when it is 8 to 10 digits, otherwise as
        /// null.
        /// </summary>
        static readonly Regex DigitsRe = new Regex(@"^\d{8,10}$");

        bool HostOk(string host)
        {
            string h = (host ?? "").ToLowerInvariant();
            // A Host header that is missing, lacks the port or names anything other than these two
            // loopback forms makes Route answer 421 before any other check.
            return h == "127.0.0.1:" + Port || h == "localhost:" + Port;
        }

        /// Відомий сервер: типовий, доданий адміністратором або той, з яким уже є підключення.
        bool Known(string origin)
        {
            return DefaultServers.Contains(origin)
                || Store.Servers().Contains(origin)
                || Store.Connections().Any(c => c.Server == origin);
        }

        /// <summary>
        /// Unlike Known, this ignores origins that are known only through an existing connection,
        /// so re-pairing needs a default or admin-added server; it also admits the dev loopback
        /// pattern with any port.
        /// </summary>
        bool AllowedServer(string origin)
        {
            return DefaultServers.Contains(origin)
                || Store.Servers().Contains(origin)
                || (AllowDev && Regex.IsMatch(origin, @"^http://(localhost|127\.0\.0\.1)(:\d+)?$"));
        }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, Port);
            // Слухати лише на loopback достатньо для захисту, але варто заборонити звичайним процесам
            // цього комп'ютера зайняти порт 47144 (DoS, ладен сховати агента). Якщо вже зайнятий — старт впаде.
            listener.ExclusiveAddressUse = true;
            listener.Start();
            // Start returns at once; accepting continues in the background until Stop.
            Task.Run(AcceptLoop);
        }

        /// <summary>
        /// Stopping the listener makes the pending AcceptTcpClientAsync throw, which ends
        /// AcceptLoop.
        /// </summary>
        public void Stop() { try { listener.Stop(); } catch { } }

        async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient c;
                try { c = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch { return; }
                // Each connection runs on its own task, so a pairing request blocked on the user's
                // decision does not hold up other requests.
                _ = Task.Run(() => Handle(c));
            }
        }

        class Req
        {
            /// <summary>
            /// Path excludes the query string; Body holds at most Content-Length bytes.
            /// </summary>
            public string Method, Path, Origin, Host, AcrPrivate; public byte[] Body;
            /// Агент і браузер — той самий сеанс Windows (перевіряє CallerCheck). Лише тоді запити
            /// обробляються: інакше інший користувач цього комп'ютера міг би керувати чужим агентом.
            public bool SameSession;
        }

        /// <summary>
        /// Carries an HTTP status so Handle can reply with it; here only Read throws it, for a bad
        /// Content-Length range.
        /// </summary>
        class HttpError : Exception { public int Status; public HttpError(int s, string m) : base(m) { Status = s; } }

        /// <summary>
        /// Returns the index just past the first CRLFCRLF, which is the length of the head
        /// including its blank line; for "GET / HTTP/1.1\r\n\r\n" the match ends at index 17, so it
        /// returns 18, and -1 if none is found yet.
        /// </summary>
        static int IndexOfHeadEnd(List<byte> buf)
        {
            for (int i = 3; i < buf.Count; i++)
                if (buf[i - 3] == 13 && buf[i - 2] == 10 && buf[i - 1] == 13 && buf[i] == 10)
                    return i + 1;
            return -1;
        }

        const int MaxBody = 16 * 1024;
        const int MaxHead = 16 * 1024;

        /// <summary>
        /// Reads until the head terminator, and any bytes after it in the same chunk start the
        /// body. Returns null when the peer closes early, the head or total buffer is too large,
        /// the request line has fewer than two parts, or Content-Length is not an integer; throws
        /// HttpError 413 for a negative length or one above MaxBody.
        /// </summary>
        static Req Read(NetworkStream ns)
        {
            List<byte> all = new List<byte>();
            byte[] p = new byte[4096];
            int headEnd = -1;
            while (headEnd < 0)
            {
                int n = ns.Read(p, 0, p.Length);
                if (n <= 0) return null;
                all.AddRange(p.Take(n));
                // Caps everything buffered while looking for the head at MaxHead + MaxBody (32
                // KiB).
                if (all.Count > MaxHead + MaxBody) return null;
                headEnd = IndexOfHeadEnd(all);
                // Without a terminator, more than MaxHead bytes is refused; a terminator found in
                // the chunk that crosses MaxHead is still accepted while the total stays under the
                // cap above.
                if (headEnd < 0 && all.Count > MaxHead) return null;
            }
            // Decoded as ASCII, so non-ASCII header bytes become '?'.
            string head = Encoding.ASCII.GetString(all.Take(headEnd).ToArray());
            string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            // Only the method and target of the request line are used; the HTTP version is
            // ignored.
            string[] req = lines[0].Split(' ');
            if (req.Length < 2) return null;
            Dictionary<string, string> h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in lines.Skip(1))
            {
                int i = line.IndexOf(':');
                // Names are case-insensitive; a repeated header keeps its last value, and lines
                // with no colon or a leading colon are skipped.
                if (i > 0) h[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
            int len = 0;
            // With no Content-Length the length stays 0 and any bytes sent after the head are
            // ignored.
            if (h.TryGetValue("Content-Length", out string cl) && !int.TryParse(cl, out len)) return null;
            if (len < 0 || len > MaxBody) throw new HttpError(413, "Завеликий запит");
            List<byte> body = all.Skip(headEnd).ToList();
            while (body.Count < len)
            {
                int n = ns.Read(p, 0, p.Length);
                // If the peer closes early, Body ends up shorter than Content-Length rather than
                // failing.
                if (n <= 0) break;
                body.AddRange(p.Take(n));
            }
            return new Req
            {
                Method = req[0],
                Path = req[1].Split('?')[0],
                Origin = h.TryGetValue("Origin", out string o) ? o : null,
                Host = h.TryGetValue("Host", out string ho) ? ho : null,
                AcrPrivate = h.TryGetValue("Access-Control-Request-Private-Network", out string acr) ? acr : null,
                Body = body.Take(len).ToArray()
            };
        }

        /// <summary>
        /// Status codes not listed here are sent with the reason phrase "Status".
        /// </summary>
        static readonly Dictionary<int, string> Reasons = new Dictionary<int, string>
        {
            { 200, "OK" }, { 204, "No Content" }, { 400, "Bad Request" }, { 403, "Forbidden" },
            { 404, "Not Found" }, { 409, "Conflict" }, { 413, "Payload Too Large" },
            { 421, "Misdirected Request" }, { 429, "Too Many Requests" }, { 500, "Internal Server Error" },
            { 502, "Bad Gateway" }, { 504, "Gateway Timeout" }
        };

        /// <summary>
        /// Serializes body with Json.Serialize; a null body sends no Content-Type and
        /// Content-Length 0. Connection: close matches the one-request-per-connection handling, and
        /// the extra headers from Route come after the fixed ones and are encoded as ASCII.
        /// </summary>
        static void Write(NetworkStream ns, int status, Dictionary<string, string> headers, object body)
        {
            byte[] b = body == null ? new byte[0] : Encoding.UTF8.GetBytes(Json.Serialize(body));
            var sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(status).Append(' ').Append(Reasons.TryGetValue(status, out string r) ? r : "Status").Append("\r\n");
            if (body != null) sb.Append("Content-Type: application/json; charset=utf-8\r\n");
            sb.Append("Cache-Control: no-store\r\nConnection: close\r\n");
            sb.Append("Content-Length: ").Append(b.Length).Append("\r\n");
            foreach (var kv in headers) sb.Append(kv.Key).Append(": ").Append(kv.Value).Append("\r\n");
            sb.Append("\r\n");
            byte[] head = Encoding.ASCII.GetBytes(sb.ToString());
            ns.Write(head, 0, head.Length);
            if (b.Length > 0) ns.Write(b, 0, b.Length);
        }

        static Dictionary<string, object> Err(string msg) => new Dictionary<string, object> { { "error", msg } };

        void Handle(TcpClient client)
        {
            using (client)
            {
                // Both timeouts apply to each read and write call; a stalled read surfaces as an
                // IOException, which ends the connection without a reply.
                client.ReceiveTimeout = 10000;
                client.SendTimeout = 10000;
                NetworkStream ns;
                try { ns = client.GetStream(); }
                catch { return; }

                // Route fills this same dictionary, so CORS headers it set also go out with the
                // 500 reply if a later step throws.
                var headers = new Dictionary<string, string>();
                try
                {
                    Req req;
                    // An HttpError from Read is answered with its status and then the socket is
                    // drained so the reply is not lost to a reset.
                    try { req = Read(ns); }
                    catch (HttpError he) { Write(ns, he.Status, headers, Err(he.Message)); Drain(client, ns); return; }
                    catch (System.IO.IOException) { return; }
                    // Malformed or closed requests get no reply at all.
                    if (req == null) return;
                    // Computed for every request, but Route only checks it after handling OPTIONS,
                    // so preflights are answered from any session.
                    req.SameSession = CallerCheck.SameSession(client.Client.RemoteEndPoint as IPEndPoint, Port);

                    Route(req, headers, out int status, out object body);
                    Write(ns, status, headers, body);
                }
                catch (Exception) { try { Write(ns, 500, headers, Err("Помилка агента")); } catch { } }
            }
        }

        /// Відповідь віддається ДО того, як сторінка встигне його прочитати. Якщо залишити непроченим
        /// вхідний буфер, Windows перетворить закриття на RST і вікно має ReloadError ще до fetch.
        static void Drain(TcpClient client, NetworkStream ns)
        {
            try
            {
                // Half-closes the sending side, then reads and discards up to 256 KiB with a 2 s
                // timeout; any error just ends the drain.
                client.Client.Shutdown(SocketShutdown.Send);
                client.ReceiveTimeout = 2000;
                byte[] tmp = new byte[4096];
                int extra = 0;
                int n;
                while (extra < 256 * 1024 && (n = ns.Read(tmp, 0, tmp.Length)) > 0) extra += n;
            }
            catch { }
        }

        /// <summary>
        /// Checks run in a fixed order: Host header, CORS headers, preflight, Windows session, then
        /// the route itself; anything unmatched stays 404.
        /// </summary>
        void Route(Req req, Dictionary<string, string> headers, out int status, out object body)
        {
            status = 404; body = Err("Не знайдено");
            if (!HostOk(req.Host)) { status = 421; body = Err("Невідомий хост"); return; }
            string origin = req.Origin;
            string path = req.Path;
            bool originOk = OriginOk(origin, AllowDev);
            // hello and pair get CORS headers for any valid origin, so a page whose server is not
            // yet known can read those replies; other paths only for Known origins.
            bool fromKnown = originOk && (path == "/v1/hello" || path == "/v1/pair" || Known(origin));
            if (fromKnown) { headers["Access-Control-Allow-Origin"] = origin; headers["Vary"] = "Origin"; }

            // Preflight API-сторінки до 127.0.0.1 з secure context вимагає і саму відповідь
            // на preflight, і Private Network Access. Дозволяємо це лише відомому з'єднанню.
            if (req.Method == "OPTIONS")
            {
                // A preflight from an origin without CORS rights gets 403 with no body.
                if (!fromKnown) { status = 403; body = null; return; }
                headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
                headers["Access-Control-Allow-Headers"] = "Content-Type";
                // The private-network permission is sent only when the browser asked for it.
                if (req.AcrPrivate != null) headers["Access-Control-Allow-Private-Network"] = "true";
                // Browsers may cache this preflight result for 600 seconds.
                headers["Access-Control-Max-Age"] = "600";
                status = 204; body = null; return;
            }

            // Одна умова перед кожним маршрутом: лише той самий сеанс Windows.
            if (!req.SameSession)
            {
                // Every non-preflight request from another Windows session is refused here, so no
                // route runs for it.
                status = 403;
                body = new Dictionary<string, object> {
                    { "error", "На цьому компʼютері агент запущено іншим користувачем Windows. На сервері з кількома користувачами агент поки працює для одного — зверніться до адміністратора." },
                    { "code", "OTHER_SESSION" } };
                return;
            }

            if (req.Method == "GET" && path == "/v1/hello")
            {
                var res = new Dictionary<string, object> { { "app", "talvenix-agent" }, { "version", "1.1.0" } };
                // Connection details are listed only for a known origin and only those paired with
                // that origin; tokens are never included.
                if (origin != null && Known(origin))
                    res["connections"] = Store.Connections().Where(c => c.Server == origin).Select(c =>
                        (object)new Dictionary<string, object>
                        {
                            { "workspaceId", c.WorkspaceId }, { "workspaceName", c.WorkspaceName },
                            { "username", c.Username }, { "pending", c.Pending },
                            { "mail", MailStatus(c) }, { "kep", KepStatus(c) }
                        }).ToList();
                status = 200; body = res; return;
            }

            if (req.Method == "POST" && path == "/v1/pair")
            {
                // Pairing needs a valid origin from the allowed list and no unexpired cooldown for
                // it.
                if (!originOk) { status = 403; body = Err("Підключення можливе лише зі сторінки Talvenix (https)"); return; }
                if (!AllowedServer(origin)) { status = 403; body = new Dictionary<string, object> { { "error", "Сервер " + HostOf(origin) + " не додано в агенті. Клацніть значок агента біля годинника → «Сервери вашої організації» і додайте його." }, { "code", "SERVER_NOT_ALLOWED" } }; return; }
                lock (cooldown)
                {
                    if (cooldown.TryGetValue(origin, out DateTime until) && until > DateTime.UtcNow)
                    { status = 429; body = Err("Підключення щойно скасовано — спробуйте трохи пізніше"); return; }
                }
                Dictionary<string, object> p = Json.Parse(Encoding.UTF8.GetString(req.Body));
                // Only a non-empty body that fails to parse gets the not-JSON error.
                if (req.Body.Length > 0 && p == null) { status = 400; body = Err("Тіло запиту — не JSON"); return; }
                string code = Json.Str(p, "code");
                if (string.IsNullOrEmpty(code)) { status = 400; body = Err("Немає коду підключення"); return; }
                string companyName = Json.Str(p, "companyName");
                if (companyName != null)
                {
                    // Runs of control, format and line or paragraph separator characters become
                    // one space, then the name is trimmed, cut to 120 characters and null if
                    // empty; for example "A\r\n\tB" becomes "A B".
                    companyName = Regex.Replace(companyName, @"[\p{C}\u2028\u2029]+", " ").Trim();
                    if (companyName.Length > 120) companyName = companyName.Substring(0, 120);
                    if (companyName.Length == 0) companyName = null;
                }

                // A second pairing request while a dialog is open gets 429 instead of waiting.
                if (Interlocked.CompareExchange(ref asking, 1, 0) != 0)
                { status = 429; body = Err("Агент уже чекає вашого рішення — подивіться вікно агента"); return; }
                // The flag is cleared in finally, so a Confirm that throws does not block later
                // pairings.
                bool confirmed;
                try
                {
                    // Blocks this handler until the user decides; the socket timeouts do not apply
                    // while no read or write is in progress.
                    confirmed = Confirm(origin, companyName).GetAwaiter().GetResult();
                }
                finally { Interlocked.Exchange(ref asking, 0); }
                if (!confirmed)
                {
                    // A decline blocks re-pairing from this origin for CancelCooldownMs (30 s by
                    // default); zero or less disables the cooldown.
                    if (CancelCooldownMs > 0) lock (cooldown) cooldown[origin] = DateTime.UtcNow.AddMilliseconds(CancelCooldownMs);
                    status = 403; body = Err("Підключення скасовано в агенті"); return;
                }

                // A PlatformException with a 4xx or 5xx status is passed through as is; any other
                // status becomes 502.
                try
                {
                    Dictionary<string, object> r = Platform.Pair(origin, code, DeviceName()).GetAwaiter().GetResult();
                    Dictionary<string, object> w = Json.Obj(r, "workspace"), u = Json.Obj(r, "user");
                    string token = Json.Str(r, "token");
                    // The server reply must contain a token and a workspace object, otherwise
                    // nothing is stored and 502 is returned.
                    if (string.IsNullOrEmpty(token) || w == null)
                    { status = 502; body = Err("Сервер не видав токен агента"); return; }
                    string now = DateTime.UtcNow.ToString("o");
                    string confirm = Json.Str(r, "confirm");
                    // The pairing counts as pending only when the server set the flag and also
                    // sent a non-empty confirm code.
                    bool pending = Json.Bool(r, "pending") && !string.IsNullOrEmpty(confirm);
                    Connection conn = Store.Upsert(new Connection
                    {
                        Server = origin, WorkspaceId = Json.Long(w, "id"), WorkspaceName = Json.Str(w, "name"),
                        Username = Json.Str(u, "username"), DeviceId = Json.Long(r, "deviceId"), Token = token,
                        PairedAt = now, LastOkAt = now, Pending = pending
                    });
                    if (Changed != null) Changed();
                    // For a pending pairing the code is shown to the user and WatchPending polls
                    // in the background, while this request already returns 200.
                    if (pending) { if (ShowConfirm != null) ShowConfirm(conn, confirm); WatchPending(conn); }
                    // The reply repeats the device and workspace ids but never the token.
                    status = 200; body = new Dictionary<string, object>
                        {
                            { "ok", true }, { "pending", pending },
                            { "deviceId", Json.Long(r, "deviceId") },
                            { "workspace", new Dictionary<string, object> { { "id", Json.Long(w, "id") }, { "name", Json.Str(w, "name") } } }
                        };
                }
                catch (PlatformException pe)
                { status = pe.Status >= 400 && pe.Status < 600 ? pe.Status : 502; body = Err(pe.Message); }
                return;
            }

            if (req.Method == "POST" && path == "/v1/unpair")
            {
                if (!originOk || !Known(origin)) { status = 403; body = Err("Невідомий сайт"); return; }
                Dictionary<string, object> p = Json.Parse(Encoding.UTF8.GetString(req.Body));
                long wid = Json.Long(p, "workspaceId");
                // Lookup is by the caller's own origin and the workspaceId from the body, so a
                // page can only remove its own origin's connections.
                Connection conn = Store.Find(origin, wid);
                if (conn == null) { status = 404; body = Err("Такого підключення немає"); return; }
                Unpair(conn);
                status = 200; body = new Dictionary<string, object> { { "ok", true } }; return;
            }

            if (req.Method == "POST" && path == "/v1/mail/open")
            {
                if (!originOk || !Known(origin)) { status = 403; body = Err("Невідомий сайт"); return; }
                Dictionary<string, object> p = Json.Parse(Encoding.UTF8.GetString(req.Body));
                Connection conn = Store.Find(origin, Json.Long(p, "workspaceId"));
                if (conn == null) { status = 404; body = Err("Такого підключення немає"); return; }
                // Pending connections get 409 PENDING_CONFIRM until WatchPending clears the flag.
                if (conn.Pending) { status = 409; body = new Dictionary<string, object> { { "error", "Спершу завершіть підключення кодом з вікна агента" }, { "code", "PENDING_CONFIRM" } }; return; }
                if (OpenMail != null) OpenMail(conn);
                status = 200; body = new Dictionary<string, object> { { "ok", true } }; return;
            }

            if (req.Method == "POST" && path == "/v1/kep/open")
            {
                if (!originOk || !Known(origin)) { status = 403; body = Err("Невідомий сайт"); return; }
                Dictionary<string, object> p = Json.Parse(Encoding.UTF8.GetString(req.Body));
                Connection conn = Store.Find(origin, Json.Long(p, "workspaceId"));
                if (conn == null) { status = 404; body = Err("Такого підключення немає"); return; }
                if (conn.Pending) { status = 409; body = new Dictionary<string, object> { { "error", "Спершу завершіть підключення кодом з вікна агента" }, { "code", "PENDING_CONFIRM" } }; return; }
                if (OpenKeys != null) OpenKeys(conn);
                status = 200; body = new Dictionary<string, object> { { "ok", true } }; return;
            }

            if (req.Method == "POST" && path == "/v1/submit")
            {
                if (!originOk || !Known(origin)) { status = 403; body = Err("Невідомий сайт"); return; }
                Dictionary<string, object> p = Json.Parse(Encoding.UTF8.GetString(req.Body));
                Connection conn = Store.Find(origin, Json.Long(p, "workspaceId"));
                if (conn == null) { status = 404; body = Err("Такого підключення немає"); return; }
                if (conn.Pending) { status = 409; body = Coded("Спершу завершіть підключення кодом з вікна агента", "PENDING_CONFIRM"); return; }
                string modelName = Json.Str(p, "modelName");
                // ids (масив, ≤50) або id (один); пакет — лише по одному
                List<long> ids = p != null && p.ContainsKey("ids") ? Json.Longs(p, "ids") : new List<long> { Json.Long(p, "id") };
                // Every id must be positive and modelName must match SubmitRequest.ModelRe.
                if (modelName == null || !SubmitRequest.ModelRe.IsMatch(modelName) || ids == null || ids.Count == 0 || ids.Any(x => x <= 0)) { status = 400; body = Err("Потрібні modelName і id документа"); return; }
                // At most MaxBatch ids and no duplicates, so [5,5] is rejected.
                if (ids.Count > SubmitRequest.MaxBatch || ids.Distinct().Count() != ids.Count) { status = 400; body = Err("Не більше " + SubmitRequest.MaxBatch + " різних документів за раз"); return; }
                bool package = Json.Bool(p, "package");
                if (package && ids.Count > 1) { status = 400; body = Err("Пакет з додатками — лише по одному документу"); return; }
                // Preconditions in order: mail with a password, at least one KEP key of any role,
                // and a library status of exactly "ok", where an exception counts as "error".
                MailSettings mail = Store.GetMail(conn.Server, conn.WorkspaceId);
                if (mail == null || string.IsNullOrEmpty(mail.Password)) { status = 409; body = Coded("Не налаштовано пошту для звітності", "MAIL_MISSING"); return; }
                if (Store.GetKeys(conn.Server, conn.WorkspaceId).Count == 0) { status = 409; body = Coded("Не додано ключів КЕП", "KEP_MISSING"); return; }
                string lib; try { lib = KepLibStatus(); } catch { lib = "error"; }
                if (lib != "ok") { status = 409; body = Coded("Бібліотека ІІТ недоступна", "IIT_MISSING"); return; }
                if (OpenSubmit != null) OpenSubmit(conn, new SubmitRequest { ModelName = modelName, Ids = ids, Package = package });
                status = 200; body = new Dictionary<string, object> { { "ok", true } }; return;
            }

            if (req.Method == "POST" && path == "/v1/receipts/open")
            {
                if (!originOk || !Known(origin)) { status = 403; body = Err("Невідомий сайт"); return; }
                Dictionary<string, object> p = Json.Parse(Encoding.UTF8.GetString(req.Body));
                Connection conn = Store.Find(origin, Json.Long(p, "workspaceId"));
                if (conn == null) { status = 404; body = Err("Такого підключення немає"); return; }
                if (conn.Pending) { status = 409; body = Coded("Спершу завершіть підключення кодом з вікна агента", "PENDING_CONFIRM"); return; }
                MailSettings mail = Store.GetMail(conn.Server, conn.WorkspaceId);
                if (mail == null || string.IsNullOrEmpty(mail.Password)) { status = 409; body = Coded("Не налаштовано пошту для звітності", "MAIL_MISSING"); return; }
                // Unlike submit, receipts need a key whose role is "seal" or "director".
                if (!Store.GetKeys(conn.Server, conn.WorkspaceId).Any(k => k.Role == "seal" || k.Role == "director")) { status = 409; body = Coded("Немає ключа печатки чи керівника", "KEP_MISSING"); return; }
                string lib; try { lib = KepLibStatus(); } catch { lib = "error"; }
                if (lib != "ok") { status = 409; body = Coded("Бібліотека ІІТ недоступна", "IIT_MISSING"); return; }
                if (OpenReceipts != null) OpenReceipts(conn);
                status = 200; body = new Dictionary<string, object> { { "ok", true } }; return;
            }
        }

        static Dictionary<string, object> Coded(string error, string code) =>
            new Dictionary<string, object> { { "error", error }, { "code", code } };

        /// <summary>
        /// Reports the library status and, per key, its role, validTo re-parsed and written as UTC
        /// round-trip ISO 8601 (null if it does not parse) and the edrpou only if it passes
        /// DigitsRe.
        /// </summary>
        object KepStatus(Connection c)
        {
            string lib; try { lib = KepLibStatus(); } catch { lib = "error"; }
            var keys = Store.GetKeys(c.Server, c.WorkspaceId).Select(k =>
            {
                string iso = DateTime.TryParse(k.ValidTo, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime vt)
                    ? vt.ToUniversalTime().ToString("o") : null;
                return (object)new Dictionary<string, object>
                {
                    { "role", k.Role }, { "validTo", iso },
                    { "edrpou", k.Edrpou != null && DigitsRe.IsMatch(k.Edrpou) ? k.Edrpou : null }
                };
            }).ToList();
            return new Dictionary<string, object> { { "lib", lib }, { "keys", keys } };
        }

        /// <summary>
        /// Null when no address is set; the password itself is never returned, only whether it is
        /// missing.
        /// </summary>
        object MailStatus(Connection c)
        {
            MailSettings m = Store.GetMail(c.Server, c.WorkspaceId);
            if (m == null || string.IsNullOrEmpty(m.Address)) return null;
            return new Dictionary<string, object>
            {
                { "address", m.Address }, { "checkedAt", m.CheckedAt },
                { "passwordMissing", string.IsNullOrEmpty(m.Password) }
            };
        }

        /// <summary>
        /// Polls in the background: a heartbeat success clears Pending and reports true; 409 keeps
        /// waiting; 401, 403 or 404 removes the connection locally without telling the server;
        /// other PlatformException statuses keep polling. On timeout it unpairs through Unpair and
        /// reports false.
        /// </summary>
        void WatchPending(Connection conn)
        {
            Task.Run(async () =>
            {
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(ConfirmTimeoutMs);
                while (DateTime.UtcNow < deadline)
                {
                    // The first heartbeat happens only after one full delay.
                    await Task.Delay(ConfirmPollMs).ConfigureAwait(false);
                    Connection cur = Store.Find(conn.Server, conn.WorkspaceId);
                    // If the connection was removed or replaced by one with another Id, watching
                    // stops and reports false without touching the store.
                    if (cur == null || cur.Id != conn.Id) { Done(conn, false); return; }
                    try
                    {
                        await Platform.Heartbeat(conn.Server, conn.Token).ConfigureAwait(false);
                        Store.Update(conn.Id, x => { x.Pending = false; x.LastOkAt = DateTime.UtcNow.ToString("o"); x.LastError = null; });
                        if (Changed != null) Changed();
                        Done(conn, true);
                        return;
                    }
                    catch (PlatformException pe)
                    {
                        if (pe.Status == 409) continue;
                        if (pe.Status == 401 || pe.Status == 403 || pe.Status == 404)
                        { Store.Remove(conn.Id); if (Changed != null) Changed(); Done(conn, false); return; }
                    }
                }
                Unpair(conn);
                Done(conn, false);
            });
        }

        void Done(Connection conn, bool ok) { if (ConfirmDone != null) ConfirmDone(conn, ok); }

        /// <summary>
        /// Notifying the server is best effort: local removal and Changed happen even if that call
        /// fails.
        /// </summary>
        public void Unpair(Connection conn)
        {
            try { Platform.Unpair(conn.Server, conn.Token).GetAwaiter().GetResult(); } catch { }
            Store.Remove(conn.Id);
            if (Changed != null) Changed();
        }

        /// <summary>
        /// For a machine named "PC1" this gives "PC1 (Windows)".
        /// </summary>
        public static string DeviceName() => Environment.MachineName + " (Windows)";
    }
}
