using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using TestSupport;
using Xunit;

namespace PrintService.Tests
{
    [CollectionDefinition("jobs")]
    public class JobsCollection : ICollectionFixture<JobRigs>
    {
    }

    /// <summary>
    /// One router for all job tests and, started when a test first asks for its family, one
    /// printer stand-in with one print service around it.
    /// </summary>
    public sealed class JobRigs : IDisposable
    {
        readonly Router router = new Router();
        readonly Dictionary<string, PrinterRig> rigs = new Dictionary<string, PrinterRig>();

        public PrinterRig this[string family]
        {
            get
            {
                if (!rigs.TryGetValue(family, out var rig))
                {
                    rig = rigs[family] = new PrinterRig(router, family);
                }
                return rig;
            }
        }

        public void Dispose()
        {
            foreach (var rig in rigs.Values)
            {
                rig.Dispose();
            }
            router.Dispose();
        }
    }

    /// <summary>What a request got: the final reply, its progress messages and the frames the printer received meanwhile.</summary>
    public record JobResult(JObject Reply, List<JObject> Progress, List<string> Frames)
    {
        public string Status => (string)Reply["jobStatus"]!;
        public string[] Codes => Frames.Select(f => f.Split(':')[0]).ToArray();
        public string Log => string.Join("\n", Reply["log"]!.Select(l => (string)l!));
        public JObject Event(string name) => Progress.Single(p => (string?)p["event"] == name);
    }

    /// <summary>A printer stand-in of one family and a print service that found it.</summary>
    public sealed class PrinterRig : IDisposable
    {
        static readonly Dictionary<string, (string Serial, string Fm)> identities = new()
        {
            ["datecs"] = ("DT123456", "02123456"),
            ["daisy"] = ("DY123456", "36123456"),
            ["eltrade"] = ("ED123456", "44123456"),
            ["xdatecs"] = ("DT654321", "02654321"),
            ["tremol"] = ("ZK123456", "50123456"),
        };
        /// <summary>The XDatecs stand-in has a Cyrillic name, which its replies carry in windows-1251.</summary>
        public const string XDatecsName = "Каса XDatecs";

        static readonly Regex frameLine = new Regex(@" cmd=0x([0-9A-F]+) data=""(.*)"" -> ");

        readonly Router router;
        readonly PrintServiceProcess service;
        int requests;

        public readonly string Family;
        public readonly string Serial;
        public readonly string Fm;
        public readonly FiscalPrinterProcess Printer;
        public string Topic => Serial.ToLowerInvariant();
        public Router Router => router;
        /// <summary>The service's saved progress of this printer's receipts.</summary>
        public string ReceiptLog => service.Folder + Serial + ".log";

        public PrinterRig(Router router, string family)
        {
            this.router = router;
            Family = family;
            (Serial, Fm) = identities[family];
            Printer = family == "xdatecs" ? new FiscalPrinterProcess(family, Serial, "--name", XDatecsName) : new FiscalPrinterProcess(family, Serial);
            service = new PrintServiceProcess(router, extraConfig: new { allowedProtocols = new[] { family } });
            service.Start(Printer.Port);
            service.WaitForLog($"Subscribed to websocket channel {Topic}.", 60);
        }

        /// <summary>
        /// Publishes the request on the printer's topic and waits for its reply; frames are
        /// "code:data" as the stand-in logs them (tabs as \t).
        /// </summary>
        public JobResult Run(string action, object? keys = null)
        {
            int before = Printer.Frames.Length;
            string id = $"{Family}-{action}-{++requests}";
            router.Request(Topic, action, id, keys);
            var reply = router.Reply(Topic, id, 60);
            var progress = router.On(Topic).Where(m => (string?)m["requestId"] == id && (string?)m["jobStatus"] == "progress").ToList();
            var frames = Printer.Frames.Skip(before).Select(line => frameLine.Match(line)).Where(m => m.Success)
                .Select(m => m.Groups[1].Value + ":" + m.Groups[2].Value).ToList();
            return new JobResult(reply, progress, frames);
        }

        public void Dispose()
        {
            service.Dispose();
            Printer.Dispose();
        }
    }
}
