using System;
using System.Diagnostics;
using System.IO;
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
            // Старт агента вимагає порт 47144 вільним, у Linux — і без TIME_WAIT від попереднього запуску.
            Stubs.Until(() =>
            {
                var l = new TcpListener(IPAddress.Loopback, LocalServer.DefaultPort) { ExclusiveAddressUse = true };
                try { l.Start(); l.Stop(); return true; } catch (SocketException) { return false; }
            }, 90000);
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            var psi = new ProcessStartInfo("mono", Path.Combine(dir, "Talvenix.Agent.exe") + " --dev") { UseShellExecute = false };
            psi.EnvironmentVariables["HOME"] = Stubs.TempDir();
            psi.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(dir, "libiphlpapi.so");
            using (var agent = Process.Start(psi))
            {
                try
                {
                    (int Status, string Body) r = (0, null);
                    Stubs.Until(() =>
                    {
                        try { r = Stubs.Agent(LocalServer.DefaultPort, "GET", "/v1/hello", null); return true; }
                        catch (Exception) { return agent.HasExited; }
                    }, 30000);
                    Assert.Equal(200, r.Status);
                    Assert.Contains("\"app\":\"talvenix-agent\"", r.Body);
                    Assert.Contains("\"version\":\"1.1.0\"", r.Body);
                }
                finally { agent.Kill(); }
            }
        }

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
