/*
 * Tests the supervisor program end to end. The constructor builds a temporary home holding
 * supervisor.cfg, print.cfg and a three-line log.txt, then starts the supervisor and waits for it
 * to connect. Each test sends an action through Send, which publishes a request on the
 * supervisor's topic and waits for the matching reply among the router's recorded publications. It
 * then checks the reply, the files under the data folder, or the commands written to sc.log.
 * ZipServer supplies the archive for the update tests.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TestSupport;
using Xunit;

namespace Supervisor.Tests
{
    /// <summary>
    /// Each test runs the supervisor as its own process, with HOME in a fresh folder holding
    /// supervisor.cfg, print.cfg and log.txt, against the router stand-in, and sends its requests
    /// through the router as an outside client would.
    /// </summary>
    public class SupervisorTests : IDisposable
    {
        /// <summary>
        /// Serves both as supervisorId in supervisor.cfg and as the router topic for requests and
        /// replies; StartSupervisor waits for it in the connection log line.
        /// </summary>
        const string Topic = "supervisor-1";

        readonly string home = Directory.CreateTempSubdirectory("supervisor").FullName;
        readonly string dorterel;
        readonly Router router = new Router();
        /// <summary>
        /// Not readonly: the long-stop test replaces it with a supervisor started with another stop
        /// delay, and WaitUntil and Dispose act on whichever one is current.
        /// </summary>
        RunningProcess supervisor;

        public SupervisorTests()
        {
            dorterel = Path.Combine(home, ".local/share/Dorterel/Print");
            Directory.CreateDirectory(dorterel);
            File.WriteAllText(Path.Combine(dorterel, "supervisor.cfg"), JsonConvert.SerializeObject(new
            {
                supervisorId = Topic,
                realm = Router.Realm,
                serverUrl = router.Url,
                authId = Router.AuthId,
                authSecret = Router.Secret,
                authSalt = "",
                printServiceName = "DorterelPrint",
            }));
            // GetConfig expects these values back unchanged: realm shop and portSpeed 9600.
            File.WriteAllText(Path.Combine(dorterel, "print.cfg"), JsonConvert.SerializeObject(new { realm = "shop", portSpeed = 9600, authId = "printer" }));
            // Three lines, so that GetLog with logLineCount 2 has to drop the first.
            File.WriteAllLines(Path.Combine(dorterel, "log.txt"), new[] { "one", "two", "three" });

            // Zero seconds to stop the print service; only the long-stop test starts a supervisor
            // with 3.
            supervisor = StartSupervisor("0");
        }

        /// <summary>Starts the supervisor, its service manager taking the given seconds to stop the
        /// print service, and waits until it has subscribed.</summary>
        RunningProcess StartSupervisor(string stopSeconds)
        {
            // Deleted first so that the wait below cannot match a connection line left by an
            // earlier supervisor in the same home, as happens after the restart in the long-stop
            // test.
            File.Delete(Path.Combine(dorterel, "supervisor_log.txt"));
            supervisor = new RunningProcess("dotnet", new[] { Repo.Output("SupervisorService", "SupervisorService.dll") }, new Dictionary<string, string>
            {
                ["HOME"] = home,
                ["XDG_DATA_HOME"] = Path.Combine(home, ".local/share"),
                ["PATH"] = Repo.Path_("stubs") + ":" + Environment.GetEnvironmentVariable("PATH"),
                ["SC_EXE_LOG"] = Path.Combine(home, "sc.log"),
                ["SERVICE_STOP_SECONDS"] = stopSeconds,
            });
            // The process is both stored in the field and returned, so the assignment in the
            // long-stop test sets the same object.
            WaitUntil(() => SupervisorLog().Contains("Connected to realm: " + Topic));
            return supervisor;
        }

        public void Dispose()
        {
            supervisor.Dispose();
            router.Dispose();
            Directory.Delete(home, true);
        }

        string SupervisorLog()
        {
            var path = Path.Combine(dorterel, "supervisor_log.txt");
            try { return File.Exists(path) ? File.ReadAllText(path) : ""; }
            catch (IOException) { return ""; }
        }

        void WaitUntil(Func<bool> condition)
        {
            var end = DateTime.UtcNow.AddSeconds(30);
            while (!condition())
            {
                // Fails at once, with the supervisor's output and log, if the process has exited;
                // otherwise it fails only after 30 seconds.
                Assert.True(DateTime.UtcNow < end && !supervisor.HasExited, "Timed out. Supervisor output:\n" + string.Join("\n", supervisor.Lines) + "\n" + SupervisorLog());
                Thread.Sleep(100);
            }
        }

        /// <summary>Sends a request and gives the supervisor's reply: the publication with its
        /// requestId that lacks the request's own locale.</summary>
        JObject Send(string action, object? keys = null)
        {
            // Every publication on the topic stays recorded, so a fresh GUID per call keeps
            // replies to different requests apart.
            var requestId = Guid.NewGuid().ToString();
            router.Request(Topic, action, requestId, keys);
            // The request itself is also recorded on the topic with the same requestId.
            // Router.Request always sets locale, so requiring no locale picks out the supervisor's
            // answer.
            var reply = router.WaitFor(Topic, p => (string?)p["requestId"] == requestId && p["locale"] == null);
            Assert.Equal(action, (string?)reply["action"]);
            return reply;
        }

        /// <summary>
        /// Reads the service state back through a second request after each state change.
        /// </summary>
        string Status() => (string)Send("get-print-service-status")["printServiceStatus"]!;

        [Fact]
        public void GetStatus_GivesServiceStatusAndVersion()
        {
            var reply = Send("get-print-service-status");
            Assert.Equal("Running", (string?)reply["printServiceStatus"]);
            Assert.Equal("not installed", (string?)reply["printServiceVersion"]);

            // The version comes from the executable's last write time. Creating the file with a
            // set time changes the reply from not installed to that time, written as
            // day.month.year hours:minutes.
            var exe = Path.Combine(dorterel, "bin", "PrintService.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
            File.WriteAllText(exe, "");
            File.SetLastWriteTime(exe, new DateTime(2024, 5, 17, 9, 30, 0));
            Assert.Equal("17.05.2024 09:30", (string?)Send("get-print-service-status")["printServiceVersion"]);
        }

        [Fact]
        public void Stop_StopsTheService()
        {
            // A reply without an error key means success.
            Assert.Null(Send("stop-print-service")["error"]);
            Assert.Equal("Stopped", Status());
            Assert.Contains("Stopped print service.", SupervisorLog());
        }

        [Fact]
        public void Start_StartsTheStoppedService()
        {
            Send("stop-print-service");
            Assert.Null(Send("start-print-service")["error"]);
            Assert.Equal("Running", Status());
            Assert.Contains("Started print service.", SupervisorLog());
        }

        [Fact]
        public void Restart_StopsThenStartsTheService()
        {
            Assert.Null(Send("restart-print-service")["error"]);
            Assert.Equal("Running", Status());
            var log = SupervisorLog();
            // Requires the stop line to exist and to come before the start line. A missing start
            // line makes its IndexOf -1, so the comparison also fails.
            Assert.True(log.IndexOf("Stopped print service.") >= 0 && log.IndexOf("Stopped print service.") < log.IndexOf("Started print service."), log);
        }

        [Fact]
        public void Restart_WaitsForAServiceThatTakesLongToStop()
        {
            supervisor.Dispose();
            // SERVICE_STOP_SECONDS is 3 here, so the restart has to wait for the stop before it
            // can start the service again.
            supervisor = StartSupervisor("3");
            Assert.Null(Send("restart-print-service")["error"]);
            Assert.Equal("Running", Status());
        }

        [Fact]
        public void GetConfig_GivesThePrintServiceConfig()
        {
            var config = (JObject)Send("get-print-service-config")["printServiceConfig"]!;
            Assert.Equal("shop", (string?)config["realm"]);
            Assert.Equal(9600, (int)config["portSpeed"]!);
        }

        [Fact]
        public void UpdateConfig_WritesPrintCfgAndRestartsTheService()
        {
            // Stopped first, so that Running afterwards shows the update started the service
            // again.
            Send("stop-print-service");
            var reply = Send("update-print-service-config", new { printServiceConfig = new { realm = "kiosk", portSpeed = 19200, authId = "till" } });
            Assert.Null(reply["error"]);

            var written = JObject.Parse(File.ReadAllText(Path.Combine(dorterel, "print.cfg")));
            Assert.Equal("kiosk", (string?)written["realm"]);
            Assert.Equal(19200, (int)written["portSpeed"]!);
            Assert.Equal("till", (string?)written["authId"]);
            // Only the inner object's keys are written at the top level; the printServiceConfig
            // wrapper must not appear in the file.
            Assert.Null(written["printServiceConfig"]);
            Assert.Equal("Running", Status());
        }

        [Fact]
        public void GetLog_GivesTheLastLines()
        {
            var reply = Send("get-print-service-log", new { logLineCount = 2 });
            // Only the last two of the three lines written by the constructor.
            Assert.Equal(new[] { "two", "three" }, reply["printServiceLog"]!.ToObject<string[]>());
        }

        [Fact]
        public void ClearLog_EmptiesTheLog()
        {
            Assert.Null(Send("clear-print-service-log")["error"]);
            Assert.Equal("", File.ReadAllText(Path.Combine(dorterel, "log.txt")));
        }

        [Fact]
        public void Update_InstallsTheDownloadedServiceAndStartsIt()
        {
            // The 200,000-byte size is checked after install, to show that the downloaded
            // executable is the one copied into bin.
            using var server = new ZipServer(("PrintService.exe", new byte[200_000]), ("PrintService.dll", new byte[] { 1, 2, 3 }));
            var reply = Send("update-print-service", new { downloadUrl = server.Url });
            Assert.Null(reply["error"]);

            // Progress publications carry the action but no requestId, which sets them apart from
            // the request and the final reply. The check relies on their being published before
            // the reply that Send waited for.
            var updates = router.On(Topic).Where(p => (string?)p["action"] == "update-print-service" && p["requestId"] == null).ToList();
            Assert.Contains(updates, p => (string?)p["operation"] == "download" && (int)p["progress"]! == 100);
            // Leaving out download steps, the operations must come in exactly this order and
            // number.
            Assert.Equal(new[] { "stop-service", "uninstall-service", "install-service", "start-service" },
                updates.Select(p => (string)p["operation"]!).Where(o => o != "download"));
            var exe = Path.Combine(dorterel, "bin", "PrintService.exe");
            Assert.Equal(200_000, new FileInfo(exe).Length);
            // The stub logging to SC_EXE_LOG must have recorded a create command with the
            // installed executable's path and automatic start.
            Assert.Contains($"create DorterelPrint binPath= {exe} start=auto", File.ReadAllLines(Path.Combine(home, "sc.log")));
            Assert.Equal("Running", Status());
        }

        [Fact]
        public void Update_FailsWhenTheArchiveLacksTheServiceExecutable()
        {
            using var server = new ZipServer(("PrintService.dll", new byte[] { 1, 2, 3 }));
            var reply = Send("update-print-service", new { downloadUrl = server.Url });
            Assert.Equal("The service executable is missing in the downloaded archive.", (string?)reply["error"]);
        }

        [Fact]
        public void RequestWithoutAction_IsAnsweredWithAnError()
        {
            // Published directly rather than through Request, so the kwargs carry no action. The
            // reply is therefore found by its error key instead of by requestId.
            router.Publish(Topic, new { requestId = "no-action" });
            var reply = router.WaitFor(Topic, p => p["error"] != null);
            Assert.Contains("action", (string?)reply["error"]);
        }

        /// <summary>Serves one zip archive with the given files over HTTP on 127.0.0.1.</summary>
        sealed class ZipServer : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            readonly byte[] archive;

            public string Url { get; }

            public ZipServer(params (string name, byte[] bytes)[] files)
            {
                // The archive is built fully in memory before serving. The ZipArchive is disposed
                // before ToArray so that its central directory is in the stream.
                using (var stream = new MemoryStream())
                {
                    using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
                    {
                        foreach (var (name, bytes) in files)
                        {
                            // Each entry stream is disposed at the end of its loop pass, before
                            // the next entry is created. A create-mode archive allows only one
                            // open entry at a time.
                            using var entry = zip.CreateEntry(name, CompressionLevel.NoCompression).Open();
                            entry.Write(bytes);
                        }
                    }
                    archive = stream.ToArray();
                }

                // Port 0 lets the system pick a free port. The TcpListener is stopped once its
                // number is known, so that HttpListener can bind that port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                // Every path under the prefix gets the same archive; update.zip only gives the URL
                // a file name.
                Url = $"http://127.0.0.1:{port}/update.zip";
                // Serving runs in the background, so the constructor returns as soon as the
                // listener is started.
                Task.Run(Serve);
            }

            async Task Serve()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // Closing the listener in Dispose makes GetContextAsync throw, which ends the
                    // loop.
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    context.Response.ContentType = "application/zip";
                    // The length is set before writing, so the response is sent with a
                    // Content-Length rather than chunked.
                    context.Response.ContentLength64 = archive.Length;
                    await context.Response.OutputStream.WriteAsync(archive);
                    context.Response.Close();
                }
            }

            public void Dispose() => listener.Close();
        }
    }
}
