/*
 * Runs the print service program as a child process for tests, in a temporary home folder it
 * creates and later deletes. The constructor writes print.cfg from the router's address and
 * credentials. Start launches the built program with HOME and XDG_DATA_HOME pointing into that
 * folder. Tests then poll log.txt through Log and WaitForLog, and may call WriteConfig again while
 * the program runs. Dispose ends the process, if one was started, and removes the whole home
 * folder.
 */
using Newtonsoft.Json;
using TestSupport;

namespace PrintService.Tests
{
    /// <summary>
    /// The print service program run as its users run it, with its own home folder holding
    /// print.cfg and log.txt; given ports are shown to it as serial ports.
    /// </summary>
    public sealed class PrintServiceProcess : IDisposable
    {
        public readonly string Home = Directory.CreateTempSubdirectory("print-home").FullName;
        RunningProcess? process;

        /// <summary>
        /// Start sets XDG_DATA_HOME to Home/.local/share, the parent of this folder.
        /// </summary>
        public string Folder => Path.Combine(Home, ".local/share/Dorterel/Print/");
        public string LogPath => Folder + "log.txt";

        public PrintServiceProcess(Router router, string? secret = Router.Secret, object? extraConfig = null)
        {
            Directory.CreateDirectory(Folder);
            WriteConfig(router, secret, extraConfig);
        }

        public void WriteConfig(Router router, string? secret = Router.Secret, object? extraConfig = null)
        {
            // These are the defaults. A key in extraConfig replaces the default of the same name,
            // as authId = "" does in one test.
            var config = Newtonsoft.Json.Linq.JObject.FromObject(new
            {
                serverUrl = router.Url, realm = Router.Realm, authId = Router.AuthId, authSecret = secret, authSalt = "",
                logEvents = true, logErrors = true, logCommands = true, portTimeout = 500,
            });
            if (extraConfig != null)
            {
                config.Merge(Newtonsoft.Json.Linq.JObject.FromObject(extraConfig));
            }
            File.WriteAllText(Folder + "print.cfg", config.ToString(Formatting.Indented));
        }

        public void Start(params string[] ports)
        {
            var service = new[] { "dotnet", Repo.Output("WindowsService", "PrintService.dll") };
            var environment = new Dictionary<string, string> { ["HOME"] = Home, ["XDG_DATA_HOME"] = Home + "/.local/share" };
            // With no ports, dotnet runs the program directly. With ports a and b, serial-ns.sh
            // gets the arguments a b -- dotnet …/PrintService.dll.
            process = ports.Length == 0
                ? new RunningProcess(service[0], service.Skip(1), environment)
                : new RunningProcess(Repo.Path_("stubs", "serial-ns.sh"), ports.Concat(new[] { "--" }).Concat(service), environment);
        }

        public string Log
        {
            get
            {
                // A read that throws IOException counts as an empty log, so WaitForLog simply
                // polls again.
                try { return File.Exists(LogPath) ? File.ReadAllText(LogPath) : ""; }
                catch (IOException) { return ""; }
            }
        }

        /// <summary>Waits until the log holds the text, and gives the log.</summary>
        public string WaitForLog(string text, int seconds = 30)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!Log.Contains(text))
            {
                if (DateTime.UtcNow > end)
                {
                    // The message carries both the log file and the process's captured output, to
                    // show why the text never appeared.
                    throw new TimeoutException($"The log has no \"{text}\":\n{Log}\n{string.Join("\n", process?.Lines ?? new())}");
                }
                Thread.Sleep(100);
            }
            return Log;
        }

        /// <summary>Stops the program as a service stop or Ctrl+C does.</summary>
        public bool Stop() => process!.Stop();

        public void Dispose()
        {
            process?.Dispose();
            Directory.Delete(Home, true);
        }
    }
}
