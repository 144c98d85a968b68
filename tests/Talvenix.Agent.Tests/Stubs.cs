/*
 * Shared helpers for the tests. They locate the stubs folder, load the keys and certificates made
 * by stubs/setup.sh, build mail settings, run helper programs, send browser-like requests to the
 * agent and poll for conditions. DisableTestParallelization runs all test classes one after
 * another, so tests that share mailboxes, the held-key state and the agent's default port never
 * overlap. PlatformStub starts the Python platform on a free port and waits for its first output
 * line before it is used.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Talvenix.Agent;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Talvenix.Agent.Tests
{
    // Замінники з stubs/: ключі (stubs/out від stubs/setup.sh), платформа, шлюз, пошта.
    public static class Stubs
    {
        /// <summary>
        /// One password is shared by every key file and every mail account.
        /// </summary>
        public const string Password = "Zvit2026";
        /// <summary>
        /// Root is found once, when Stubs is first used.
        /// </summary>
        public static readonly string Root = FindRoot();
        public static string Out => Path.Combine(Root, "stubs", "out");

        static string FindRoot()
        {
            var d = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "stubs", "platform"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
            return d;
        }

        public static byte[] Key(string name) => File.ReadAllBytes(Path.Combine(Out, name + ".p12"));
        /// <summary>
        /// RawData is the certificate's DER encoding, read from the PEM file.
        /// </summary>
        public static byte[] Cert(string name) => new System.Security.Cryptography.X509Certificates.X509Certificate2(Path.Combine(Out, name + ".pem")).RawData;

        /// <summary>
        /// The key file defaults to the role name. Scope defaults to "test|1", which the held-key
        /// test avoids.
        /// </summary>
        public static Iit.RoleKey RoleKey(string role, string name = null, string scope = "test|1") =>
            new Iit.RoleKey { Role = role, Key = Key(name ?? role), Password = Password, Scope = scope };

        public static MailSettings Mail(string address = "buh@romashka.test", int smtpPort = 465) => new MailSettings
        {
            Address = address, Provider = "other", SmtpHost = "localhost", SmtpPort = smtpPort,
            SmtpSecurity = smtpPort == 587 ? "starttls" : "ssl", ImapHost = "localhost", ImapPort = 993, Password = Password,
        };

        public static int FreePort()
        {
            // Port 0 lets the system choose a port; Stop releases it so the caller can bind it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        public static string Run(string file, string args)
        {
            var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Output and error are joined into one string, so a failing assert shows both.
            string o = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            // A nonzero exit fails the test with the command line and its output.
            Assert.True(p.ExitCode == 0, file + " " + args + ": " + o);
            return o;
        }

        /// <summary>Квитанція від замінника шлюзу на пошту компанії.</summary>
        public static void Gateway(string args) => Run("python3", Path.Combine(Root, "stubs", "gateway", "gateway.py") + " " + args);

        public static string TempDir()
        {
            // The "N" format gives 32 hex digits, so each call gets a new folder; nothing here
            // deletes it.
            var d = Path.Combine(Path.GetTempPath(), "talvenix-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Запит сторінки до агента: Host і Origin, як їх шле браузер.</summary>
        public static (int Status, string Body) Agent(int port, string method, string path, string origin, string json = null)
        {
            using (var http = new HttpClient())
            {
                var req = new HttpRequestMessage(new HttpMethod(method), "http://127.0.0.1:" + port + path);
                // A null origin sends no Origin header, as AgentTests does.
                if (origin != null) req.Headers.TryAddWithoutValidation("Origin", origin);
                if (json != null) req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                var res = http.SendAsync(req).GetAwaiter().GetResult();
                return ((int)res.StatusCode, res.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            }
        }

        public static void Until(Func<bool> ok, int ms = 15000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            // The condition is tested before each sleep of 100 ms. After the deadline the test
            // fails with "не дочекалися" instead of returning.
            while (!ok()) { Assert.True(DateTime.UtcNow < end, "не дочекалися"); Thread.Sleep(100); }
        }
    }

    /// <summary>Замінник платформи (stubs/platform) на вільному порту.</summary>
    public sealed class PlatformStub : IDisposable
    {
        readonly Process process;
        public readonly string Origin;

        public PlatformStub()
        {
            int port = Stubs.FreePort();
            Origin = "http://localhost:" + port;
            process = Process.Start(new ProcessStartInfo("python3", Path.Combine(Stubs.Root, "stubs", "platform", "platform.py") + " --port " + port)
            { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the stub prints its first line, which is taken as the sign that it is
            // ready.
            process.StandardOutput.ReadLine();
        }

        /// <summary>
        /// Posts JSON to the stub's page path and returns the parsed JSON reply.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, object> Page(string path, string json)
        {
            using (var http = new HttpClient())
            {
                var res = http.PostAsync(Origin + path, new StringContent(json, Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
                return Json.Parse(res.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            }
        }

        /// <summary>Пара через API агента без вікон: токен для викликів Platform.</summary>
        public string Token(long workspace)
        {
            // A code from the stub page is redeemed through Platform.Pair under the name "test",
            // so no agent window takes part.
            var code = Json.Str(Page("/page/code", "{\"workspace\":" + workspace + "}"), "code");
            return Json.Str(Platform.Pair(Origin, code, "test").GetAwaiter().GetResult(), "token");
        }

        /// <summary>
        /// Kill throws if the process has already exited; the exception is ignored.
        /// </summary>
        public void Dispose() { try { process.Kill(); } catch { } }
    }
}
