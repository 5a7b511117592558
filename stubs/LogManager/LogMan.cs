// Stand-in for the LogManager library (not served by any package registry): a working replacement
// holding only what the callers use, LogMan.Instance.Log(string), which appends a time-stamped line
// to a text file.
using System;
using System.IO;

namespace LogManager
{
    public class LogMan
    {
        private static readonly LogMan _instance = new LogMan();
        private readonly object _fileLock = new object();

        public static LogMan Instance => _instance;

        /// <summary>
        /// The file the lines go to: LOGMANAGER_FILE when set, else LogManager/log.txt in the local
        /// application data folder.
        /// </summary>
        public string FilePath { get; set; } =
            Environment.GetEnvironmentVariable("LOGMANAGER_FILE") ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LogManager", "log.txt");

        public void Log(string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine;
            lock (_fileLock)
            {
                try
                {
                    string dir = Path.GetDirectoryName(FilePath);
                    if (!string.IsNullOrEmpty(dir))
                        Directory.CreateDirectory(dir);
                    File.AppendAllText(FilePath, line);
                }
                catch (IOException)
                {
                    // Logging never breaks the caller; a line that cannot be written is lost.
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
