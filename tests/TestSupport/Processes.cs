// Test support shared by the test projects: finds the built programs and runs them as their
// users do, each as its own process.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TestSupport
{
    public static class Repo
    {
        public static readonly string Root = FindRoot();

        // The test's own output folder ends in bin/<Configuration>/<framework>/.
        static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/')).Parent!.Name;

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Dorterel.sln")))
            {
                dir = dir.Parent!;
            }
            return dir.FullName;
        }

        /// <summary>The built file of a project, e.g. Output("WindowsService", "PrintService.dll").</summary>
        public static string Output(string projectFolder, string file)
        {
            return Path.Combine(Root, projectFolder, "bin", Configuration, "net10.0", file);
        }

        public static string Path_(params string[] parts) => Path.Combine(new[] { Root }.Concat(parts).ToArray());
    }

    /// <summary>
    /// A running process whose standard output is kept line by line.
    /// </summary>
    public class RunningProcess : IDisposable
    {
        readonly Process process;
        readonly BlockingCollection<string> pending = new BlockingCollection<string>();
        public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

        public RunningProcess(string fileName, IEnumerable<string> arguments, IDictionary<string, string>? environment = null)
        {
            var info = new ProcessStartInfo(fileName)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                UseShellExecute = false,
            };
            foreach (var argument in arguments)
            {
                info.ArgumentList.Add(argument);
            }
            foreach (var pair in environment ?? new Dictionary<string, string>())
            {
                info.Environment[pair.Key] = pair.Value;
            }
            process = Process.Start(info)!;
            process.OutputDataReceived += (s, e) => { if (e.Data != null) { Lines.Enqueue(e.Data); pending.Add(e.Data); } };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) Lines.Enqueue(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public bool HasExited => process.HasExited;

        /// <summary>The next line of standard output, or an exception when none comes in time.</summary>
        public string NextLine(TimeSpan timeout)
        {
            if (!pending.TryTake(out var line, timeout))
            {
                throw new TimeoutException("No output from the process. Got so far:\n" + string.Join("\n", Lines));
            }
            return line;
        }

        /// <summary>
        /// Ends the process the way Ctrl+C or a service stop does; tells whether it ended by itself
        /// in time, and kills it if not.
        /// </summary>
        public bool Stop()
        {
            Process.Start("kill", new[] { "-TERM", process.Id.ToString() })!.WaitForExit();
            if (!process.WaitForExit(10000))
            {
                process.Kill(true);
                return false;
            }
            return process.ExitCode == 0;
        }

        bool disposed;

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            if (!process.HasExited)
            {
                process.Kill(true);
                process.WaitForExit();
            }
            process.Dispose();
        }
    }

    /// <summary>
    /// The WAMP router stand-in; every publication it routes is kept for the test to read.
    /// </summary>
    public class Router : IDisposable
    {
        public const string Realm = "dorterel";
        public const string AuthId = "printer";
        public const string Secret = "s3cret";

        readonly RunningProcess process;
        readonly List<JObject> publications = new List<JObject>();
        readonly Thread reader;
        static readonly HttpClient http = new HttpClient();

        public string HttpUrl { get; }
        public string Url => HttpUrl.Replace("http://", "ws://") + "/ws";

        public Router()
        {
            process = new RunningProcess("dotnet", new[] { Repo.Output("stubs/WampRouter", "WampRouter.dll"),
                "--realm", Realm, "--authid", AuthId, "--secret", Secret });
            HttpUrl = process.NextLine(TimeSpan.FromSeconds(30)).Split(' ')[1];
            reader = new Thread(Read) { IsBackground = true };
            reader.Start();
        }

        void Read()
        {
            while (true)
            {
                string line;
                try { line = process.NextLine(TimeSpan.FromDays(1)); }
                catch (Exception) { return; }
                if (!line.StartsWith("{"))
                {
                    continue;
                }
                lock (publications)
                {
                    publications.Add(JObject.Parse(line));
                    Monitor.PulseAll(publications);
                }
            }
        }

        /// <summary>Publishes as an outside client would.</summary>
        public void Publish(string topic, object kwargs)
        {
            var body = JsonConvert.SerializeObject(new { topic, kwargs });
            http.PostAsync(HttpUrl + "/publish", new StringContent(body, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
        }

        /// <summary>Publishes a request as the clients of the print service do.</summary>
        public void Request(string topic, string action, string requestId, object? keys = null)
        {
            var kwargs = keys == null ? new JObject() : JObject.FromObject(keys);
            kwargs["action"] = action;
            kwargs["requestId"] = requestId;
            kwargs["locale"] = "en";
            kwargs["isService"] = false;
            kwargs["shouldReturnLog"] = true;
            Publish(topic, kwargs);
        }

        /// <summary>The kwargs of every publication on the topic so far.</summary>
        public List<JObject> On(string topic)
        {
            lock (publications)
            {
                return publications.Where(p => (string?)p["topic"] == topic).Select(p => (JObject)p["kwargs"]!).ToList();
            }
        }

        /// <summary>Waits for a publication on the topic that matches, and gives its kwargs.</summary>
        public JObject WaitFor(string topic, Func<JObject, bool> match, int seconds = 30)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            lock (publications)
            {
                while (true)
                {
                    var found = publications.Where(p => (string?)p["topic"] == topic).Select(p => (JObject)p["kwargs"]!).FirstOrDefault(match);
                    if (found != null)
                    {
                        return found;
                    }
                    var left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        throw new TimeoutException($"No matching publication on {topic}. Seen:\n" + string.Join("\n", publications));
                    }
                    Monitor.Wait(publications, left);
                }
            }
        }

        /// <summary>Waits for the final reply (done or failed) to a request.</summary>
        public JObject Reply(string topic, string requestId, int seconds = 30)
        {
            return WaitFor(topic, p => (string?)p["requestId"] == requestId && ((string?)p["jobStatus"] == "done" || (string?)p["jobStatus"] == "failed"), seconds);
        }

        public void Dispose()
        {
            process.Dispose();
        }
    }
}
