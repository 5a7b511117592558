// Stand-in for a fiscal printer on a serial line, console host:
//   FiscalPrinter <datecs|daisy|eltrade|xdatecs|tremol> [--serial SN] [--fm FM] [--name NAME] [--log FILE]
// Reads the serial line on stdin and writes it on stdout (start.sh puts it behind a pty with
// socat). Answers each well-formed frame of its family; bytes of any other framing get no answer.
// Writes one line per received frame (sequence, code, data, and the reply) to FILE or stderr.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using FiscalPrinter;

var options = new Dictionary<string, string>();
for (int i = 1; i + 1 < args.Length; i += 2)
{
    options[args[i].TrimStart('-')] = args[i + 1];
}
string family = args.Length > 0 ? args[0].ToLowerInvariant() : "";
var defaults = new Dictionary<string, (string Serial, string Fm)>
{
    ["datecs"] = ("DT123456", "02123456"),
    ["daisy"] = ("DY123456", "36123456"),
    ["eltrade"] = ("ED123456", "44123456"),
    ["xdatecs"] = ("DT654321", "02654321"),
    ["tremol"] = ("ZK123456", "50123456"),
};
if (!defaults.ContainsKey(family) || args.Length % 2 == 0)
{
    Console.Error.WriteLine("usage: FiscalPrinter <datecs|daisy|eltrade|xdatecs|tremol> [--serial SN] [--fm FM] [--name NAME] [--log FILE]");
    return 2;
}

var printer = new Printer(family)
{
    Serial = options.GetValueOrDefault("serial", defaults[family].Serial),
    FmNumber = options.GetValueOrDefault("fm", defaults[family].Fm),
    Name = options.GetValueOrDefault("name", family.ToUpperInvariant() + " STAND-IN"),
};
// The diagnostics replies of the Datecs and XDatecs framings carry serial and FM number in
// 8-character fields.
if (family != "tremol" && (printer.Serial.Length != 8 || printer.FmNumber.Length != 8))
{
    Console.Error.WriteLine("serial number and FM number must be 8 characters for " + family);
    return 2;
}

TextWriter log = options.TryGetValue("log", out string logPath)
    ? new StreamWriter(logPath, true) { AutoFlush = true }
    : Console.Error;
log.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {family} serial={printer.Serial} fm={printer.FmNumber} ready");

Framing framing = Framing.For(family);
using Stream input = Console.OpenStandardInput();
using Stream output = Console.OpenStandardOutput();
var buffer = new List<byte>();
var received = new byte[4096];
var sinceLastByte = Stopwatch.StartNew();
int count;
while ((count = input.Read(received, 0, received.Length)) > 0)
{
    // A frame left incomplete for a second is dropped, as a device's receive timeout would.
    if (sinceLastByte.ElapsedMilliseconds > 1000)
    {
        framing.Ignored += buffer.Count(b => b != 0);
        buffer.Clear();
    }
    sinceLastByte.Restart();
    buffer.AddRange(received.Take(count));

    Frame frame;
    do
    {
        frame = framing.Take(buffer);
        if (framing.Pings > 0)
        {
            output.Write(Enumerable.Repeat((byte)0x40, framing.Pings).ToArray());
            framing.Pings = 0;
        }
        if (framing.Ignored > 0)
        {
            log.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {family} ignored {framing.Ignored} bytes");
            framing.Ignored = 0;
        }
        if (frame != null)
        {
            Answer answer = printer.Answer(frame);
            string reply = answer.Refusal != Refusal.None ? "refused " + answer.Refusal : answer.Data == null ? "status" : Quote(answer.Data);
            // Logged before the answer goes out, so whoever has the answer finds the frame logged.
            log.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {family} seq={frame.Seq} cmd=0x{frame.Code:X2} data={Quote(Printer.Encoding.GetString(frame.Data))} -> {reply}");
            output.Write(framing.Reply(frame, answer));
        }
        output.Flush();
    } while (frame != null);
}
return 0;

static string Quote(string text)
{
    var sb = new StringBuilder("\"");
    foreach (char c in text)
    {
        sb.Append(c == '\t' ? "\\t" : c == '"' ? "\\\"" : c == '\\' ? "\\\\" : c < 0x20 ? $"\\x{(int)c:X2}" : c.ToString());
    }
    return sb.Append('"').ToString();
}
