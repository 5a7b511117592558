/*
 * Appends text lines to a log file in a per-platform directory and can also keep them in memory
 * until FlushLogBuffer collects them. Init must run first: it stores the default file name,
 * resolves the directory and full path, and creates both if missing. Log appends to the path
 * resolved there. The command, event and error helpers each check a flag in
 * PrintConfig.CurrentConfig and build a timestamped line before calling Log. ReadLog, ClearLog and
 * GetLogPath use the file name from Init unless another one is passed.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;

using SyraRex.Jobs;

namespace SyraRex
{
    public static class Logger
    {
        /// <summary>
        /// Inits log with given filename.
        /// </summary>
        /// <param name="fileName">file name of the log</param>
        public static void Init(string fileName)
        {
            // Order matters: GetLogPath reads fileName, so it must be stored before the path is
            // resolved.
            Logger.fileName = fileName;
            LogFileDir = Logger.GetLogDir();
            LogFilePath = GetLogPath();

            Directory.CreateDirectory(LogFileDir);

            // File.Create returns an open stream; closing it at once leaves an empty file without
            // holding a handle that would block later appends.
            if (!File.Exists(LogFilePath))
            {
                var stream = File.Create(LogFilePath);
                stream.Close();
            }
        }

        private static string fileName;
        /// <summary>
        /// Stays null until Init runs; a Log call before then throws inside its try block and is
        /// swallowed, so the line reaches only the buffer, if buffering is on.
        /// </summary>
        private static string LogFilePath = null;
        public static string LogFileDir = null;

        public static bool BufferLogs { get; set; }
        /// <summary>
        /// Fills only while BufferLogs is true, in addition to the file write, not instead of it.
        /// </summary>
        private static List<string> logBuffer = new List<string>();

        public static string[] FlushLogBuffer()
        {
            // Returns a copy and empties the list, so each buffered line is handed out once.
            var buffer = logBuffer.ToArray();
            logBuffer.Clear();
            return buffer;
        }

        /// <summary>
        /// The application's directory name in the ProgramFiles folder.
        /// </summary>
        public static string GetLogDir()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return DorterelPrinter.GetDorterelPath();
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + @"/Applications/Dorterel/Print/";
            }
            else
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Dorterel\Print\";
            }
        }

        public static string[] ReadLog(int lines, string fileName = null)
        {
            if (fileName == null)
                fileName = Logger.fileName;

            var path = GetLogPath(fileName);
            var lineArray = File.ReadAllLines(path);

            // Keeps the last lines entries: with 10 lines and lines = 3, Skip(7) leaves three. If
            // lines exceeds the count, the negative skip returns the whole file.
            return lineArray.Skip(lineArray.Length - lines).ToArray();
        }

        public static void ClearLog(string fileName = null)
        {
            if (fileName == null)
                fileName = Logger.fileName;

            var path = GetLogPath(fileName);
            // Truncates the file to zero length but keeps it, so later appends still find it.
            File.WriteAllText(path, "");
        }

        public static string GetLogPath(string fileName = null)
        {
            if (fileName == null)
                fileName = Logger.fileName;

            // Plain concatenation with no separator, so the directory must end with one, as the
            // OSX and Windows paths do.
            return GetLogDir() + fileName;
        }

        public static void LogCommand(PrinterCommand cmd)
        {
            LogCommandCore(cmd, ">", cmd.CommandText);
        }

        public static void LogCommandResponse(PrinterCommand cmd)
        {
            LogCommandCore(cmd, "<", cmd.TextResponse);
        }

        private static void LogCommandCore(PrinterCommand cmd, string directionSign, string text)
        {
            if (!PrintConfig.CurrentConfig.LogCommands)
                return;

            // {4:X} writes the command code in hex, so 255 appears as FF; ">" marks text sent and
            // "<" marks the response.
            var logtext = string.Format("{0} {1} {2} {3} ({4:X}): {5}", DateTime.Now, directionSign, cmd.Protocol.GetPortName(), cmd.Name, cmd.GetCode(), text);
            Logger.Log(logtext);
        }

        public static void LogEvent(string eventName)
        {
            if (!PrintConfig.CurrentConfig.LogEvents)
                return;

            var text = string.Format("{0} {1}", DateTime.Now, eventName);
            Logger.Log(text);
        }

        public static void LogError(Exception exception)
        {
            if (!PrintConfig.CurrentConfig.LogErrors)
                return;

            var text = string.Format("{0} {1}", DateTime.Now, exception.Message);
            // The message and the stack trace go in as two separate lines.
            Logger.Log(text, exception.StackTrace);
        }

        public static void Log(params string[] text)
        {
            if (BufferLogs)
                logBuffer.AddRange(text);

            try
            {
                using (TextWriter tw = File.AppendText(LogFilePath))
                {
                    foreach (var t in text)
                    {
                        tw.WriteLine(t);
                    }
                }
            }
            catch (Exception)
            {
                //prevent file access errors from breaking the application
            }
        }
    }
}
