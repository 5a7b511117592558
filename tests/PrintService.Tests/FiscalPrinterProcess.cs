using TestSupport;

namespace PrintService.Tests
{
    /// <summary>
    /// The fiscal printer stand-in on a pseudo-terminal; every frame it receives is written to its
    /// log, one a line.
    /// </summary>
    public sealed class FiscalPrinterProcess : IDisposable
    {
        readonly RunningProcess process;
        public readonly string Port;
        public readonly string LogPath;

        /// <summary>Options go to the stand-in as they are, e.g. "--name", "Каса 1".</summary>
        public FiscalPrinterProcess(string family, string serial, params string[] options)
        {
            var folder = Directory.CreateTempSubdirectory("printer").FullName;
            Port = Path.Combine(folder, "tty");
            LogPath = Path.Combine(folder, "frames.log");
            process = new RunningProcess(Repo.Path_("stubs", "FiscalPrinter", "start.sh"), new[] { family, Port, serial, "--log", LogPath }.Concat(options));
            var end = DateTime.UtcNow.AddSeconds(30);
            while (!File.Exists(Port))
            {
                if (DateTime.UtcNow > end || process.HasExited)
                {
                    throw new TimeoutException("The printer stand-in did not start:\n" + string.Join("\n", process.Lines));
                }
                Thread.Sleep(50);
            }
        }

        public string[] Frames => File.Exists(LogPath) ? File.ReadAllLines(LogPath) : new string[0];

        /// <summary>Unplugs the printer.</summary>
        public void Dispose()
        {
            process.Dispose();
        }
    }
}
