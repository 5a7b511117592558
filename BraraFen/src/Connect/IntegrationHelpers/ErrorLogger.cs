/*
 * Builds each entry from a millisecond timestamp, the level's enum name in brackets and the
 * message, followed by the exception's full ToString text when one is given. It then appends the
 * entry to the file under an async lock.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace BraraFen.Connect.IntegrationHelpers
{
    /// <summary>
    /// Appends time-stamped entries to ErrorLog.txt in the folder it is given; one entry is written
    /// at a time.
    /// </summary>
    public class ErrorLogger
    {
        public enum LogLevel
        {
            Info,
            Warning,
            Error
        }

        private readonly string _folder;
        /// <summary>
        /// A one-slot SemaphoreSlim is used rather than lock, because the write awaits and a lock
        /// block cannot contain await.
        /// </summary>
        private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);

        public ErrorLogger(string folder)
        {
            _folder = folder;
        }

        private string LogFilePath => Path.Combine(_folder, "ErrorLog.txt");

        public async Task LogMessage(LogLevel level, string message, Exception exception)
        {
            string entry = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + message + Environment.NewLine;
            if (exception != null)
                entry += exception + Environment.NewLine;

            await _writeLock.WaitAsync();
            try
            {
                // Creates the folder if it is missing, so the first entry, or one written after
                // the folder was deleted, does not fail.
                Directory.CreateDirectory(_folder);
                using (var writer = new StreamWriter(LogFilePath, true))
                {
                    await writer.WriteAsync(entry);
                }
            }
            finally
            {
                _writeLock.Release();
            }
        }
    }
}
