/*
 * Appends lines of text to files under the local application data folder, using a queue that one
 * background task per instance drains. WriteToFile resolves the path, makes sure the folder exists
 * and enqueues the path and text under _lock. ProcessQueue, started by the constructor, dequeues
 * under the same lock and appends each text followed by a newline. Dispose cancels the token,
 * which ends the polling loop, and any lines still queued are then written before the task ends.
 * Callers that write one line and dispose at once rely on that drain to get the line written.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BraraFen.Tools
{
    public class IO : IDisposable
    {
        /// <summary>
        /// Started in the constructor and waited on, with a time limit, by Dispose. It is the only
        /// consumer of _writeQueue.
        /// </summary>
        private readonly Task _writerTask;
        /// <summary>
        /// Guards each Enqueue and the Dequeues, since WriteToFile runs on the caller's thread
        /// while ProcessQueue runs on a pool thread.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Entries come out in the order they were enqueued, so lines written to one file keep
        /// their order.
        /// </summary>
        private readonly Queue<(string path, string text)> _writeQueue = new Queue<(string path, string text)>();
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private bool _disposed = false;
        private string folderPath = "";
        private string filePath = "";

        public IO()
        {
            // The loop starts at once, before any write, and checks the queue every 100 ms until
            // Dispose cancels the token.
            _writerTask = Task.Run(() => ProcessQueue(_cancellationTokenSource.Token));
        }

        /// <summary>
        /// Writes to local file
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="text"></param>
        public void WriteToFile(string filename, string text)
        {
            // Store files in the Local Application Data folder
            folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selrevel Call Handler");
            // Each queued line keeps the file it was written for.
            filePath = Path.Combine(folderPath, filename);

            // Create the folder if it doesn't exist
            Directory.CreateDirectory(folderPath);

            lock (_lock)
            {
                _writeQueue.Enqueue((filePath, text));
            }
        }

        private void ProcessQueue(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // A null text means the queue was empty on this pass, which sends the loop to
                // sleep instead of writing.
                string? text = null;
                string path = "";
                lock (_lock)
                {
                    if (_writeQueue.Count > 0)
                    {
                        (path, text) = _writeQueue.Dequeue();
                    }
                }

                if (text != null)
                {
                    try
                    {
                        // A failed append drops that line after printing the error, and the loop
                        // goes on with the next entry.
                        File.AppendAllText(path, text + Environment.NewLine);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Failed to write to file: {ex.Message}");
                    }
                }
                else
                {
                    Thread.Sleep(100); // Prevent busy-waiting when the queue is empty
                }
            }

            // Drain the remaining messages in the queue before exiting
            while (_writeQueue.Count > 0)
            {
                string? text;
                string path;
                lock (_lock)
                {
                    (path, text) = _writeQueue.Dequeue();
                }
                if (text != null)
                {
                    try
                    {
                        File.AppendAllText(path, text + Environment.NewLine);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Failed to write to file during cancellation: {ex.Message}");
                    }
                }
            }
        }

        public void Dispose()
        {
            if (_disposed) return;

            // Cancelling first ends the polling loop, so the task moves on to draining the queue
            // and can finish within the wait.
            _cancellationTokenSource.Cancel();
            try
            {
                // Wait returns false if the task is still running after 5 seconds, and Dispose
                // then only prints a message and goes on.
                try
                {
                    // Wait for the writer task to complete with a timeout
                    if (!_writerTask.Wait(TimeSpan.FromSeconds(5)))
                    {
                        Console.WriteLine("Writer task did not complete in a timely manner and was forcefully terminated.");
                    }
                }
                catch (AggregateException ae)
                {
                    foreach (var ex in ae.InnerExceptions)
                    {
                        Console.WriteLine($"Task exception: {ex.Message}");
                    }
                }
            }
            finally
            {
                // Runs even when the wait throws, so the token source is always disposed and the
                // instance marked. A second Dispose returns at the _disposed check.
                _cancellationTokenSource.Dispose();
                _disposed = true;
            }
        }
    }
}
