using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Talvenix.Agent.Tests
{
    public class AgentTests
    {
        // Агент, запущений як у README: свіжий HOME, дисплей, --dev, CallerCheck-замінник.
        [Fact]
        public void StartedAgentAnswersHello()
        {
            // Старт агента вимагає порт 47144 вільним, у Linux — і без TIME_WAIT від попереднього запуску;
            // до старту до нього не підключаємося: клієнт, якому випав би той самий порт, зʼєднався б сам із собою.
            Stubs.Until(() => States(LocalServer.DefaultPort).Length == 0, 90000);
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            var psi = new ProcessStartInfo("mono", Path.Combine(dir, "Talvenix.Agent.exe") + " --dev") { UseShellExecute = false };
            psi.EnvironmentVariables["HOME"] = Stubs.TempDir();
            psi.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(dir, "libiphlpapi.so");
            using (var agent = Process.Start(psi))
            {
                try
                {
                    Stubs.Until(() => agent.HasExited || States(LocalServer.DefaultPort).Contains("0A"), 30000);
                    var r = Stubs.Agent(LocalServer.DefaultPort, "GET", "/v1/hello", null);
                    Assert.Equal(200, r.Status);
                    Assert.Contains("\"app\":\"talvenix-agent\"", r.Body);
                    Assert.Contains("\"version\":\"1.1.0\"", r.Body);
                }
                finally { agent.Kill(); }
            }
        }

        // Стани сокетів із цим локальним портом за /proc/net/tcp ("0A" — LISTEN).
        static string[] States(int port) => File.ReadAllLines("/proc/net/tcp").Skip(1)
            .Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            .Where(f => f[1].EndsWith(":" + port.ToString("X4"))).Select(f => f[3]).ToArray();

        static LocalServer Server(out int port)
        {
            port = Stubs.FreePort();
            var s = new LocalServer { Port = port, Store = new Store(Stubs.TempDir()) };
            s.Start();
            return s;
        }

        // Запит цього користувача проходить перевірку сеансу; CallerPid знаходить свій же сокет.
        [Fact]
        public void CallerOfThisUserPassesSessionCheck()
        {
            var s = Server(out int port);
            try
            {
                var r = Stubs.Agent(port, "GET", "/v1/hello", null);
                Assert.Equal(200, r.Status);
                Assert.Contains("talvenix-agent", r.Body);
                using (var c = new TcpClient())
                {
                    c.Connect(IPAddress.Loopback, port);
                    int local = ((IPEndPoint)c.Client.LocalEndPoint).Port;
                    Assert.Equal((uint)Process.GetCurrentProcess().Id, CallerCheck.CallerPid(local, port));
                }
                Assert.Equal(0u, CallerCheck.CallerPid(1, port));
            }
            finally { s.Stop(); }
        }

        // Процес іншого користувача (nobody) отримує 403 OTHER_SESSION.
        [Fact]
        public void OtherUsersCallerGets403()
        {
            var s = Server(out int port);
            try
            {
                var o = Stubs.Run("runuser", "-u nobody -- curl -s -H Host:127.0.0.1:" + port + " http://127.0.0.1:" + port + "/v1/hello");
                Assert.Contains("OTHER_SESSION", o);
            }
            finally { s.Stop(); }
        }
    }
}
