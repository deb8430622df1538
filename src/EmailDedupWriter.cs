/*
 * Writes extracted addresses to an output text file and failed targets to a second file, keeping
 * one open append-mode StreamWriter per file. In buffered mode SaveEmails collects lines in memory
 * and hands them to FlushBuffer in batches of 50; otherwise each line goes straight to the output
 * writer. Each file has its own lock guarding its writer and path, and _fileWriteLock also guards
 * the buffer, so threads can call these methods concurrently. Writers stay open across calls until
 * CloseWriters or Reset runs, or until a different path is requested.
 */
namespace DomainBasedEMailScraper
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    public sealed class EmailDedupWriter
    {
        private readonly object _fileWriteLock = new object();
        private readonly object _failedWriteLock = new object();
        /// <summary>
        /// Lines held in buffered mode; only FlushBuffer moves them to disk, while FlushAll and
        /// CloseWriters leave them here.
        /// </summary>
        private readonly List<string> _writeBuffer = new List<string>();
        private StreamWriter _outputWriter;
        private StreamWriter _failedWriter;
        private string _outputWriterPath;
        private string _failedWriterPath;

        public void Reset()
        {
            // Pending buffered lines are discarded, not written, because the buffer is cleared
            // after the writers close.
            CloseWriters();
            lock (_fileWriteLock)
            {
                _writeBuffer.Clear();
            }
        }

        public void SaveEmails(List<string> emails, ScrapeOptions options, out int writtenCount)
        {
            // writtenCount counts every email handled, including ones still waiting in the buffer.
            writtenCount = 0;
            if (emails == null || emails.Count == 0)
            {
                return;
            }

            foreach (string email in emails)
            {
                // In a trial build the masked form is what reaches the file.
                string output = MaskForTrial(email);
                if (options.BufferedWrite)
                {
                    bool shouldFlush;
                    lock (_fileWriteLock)
                    {
                        _writeBuffer.Add(output);
                        // The count is checked under the lock but the flush happens outside it;
                        // FlushBuffer takes the lock again itself.
                        shouldFlush = _writeBuffer.Count >= 50;
                    }

                    if (shouldFlush)
                    {
                        FlushBuffer(options.OutputFilePath);
                    }
                }
                else
                {
                    // Not flushed per line, so unbuffered output reaches disk when the
                    // StreamWriter's own buffer fills, or on FlushAll or CloseWriters.
                    AppendLines(options.OutputFilePath, new[] { output }, false);
                }

                writtenCount++;
            }
        }

        public void FlushBuffer(string outputPath)
        {
            List<string> linesToFlush;
            lock (_fileWriteLock)
            {
                if (_writeBuffer.Count == 0)
                {
                    return;
                }

                // The batch is copied and the buffer cleared in one locked step, so a line added
                // by another thread meanwhile is neither lost nor written twice.
                linesToFlush = new List<string>(_writeBuffer);
                _writeBuffer.Clear();
            }

            AppendLines(outputPath, linesToFlush, true);
        }

        public void FlushAll()
        {
            // The two locks are taken one after the other, never nested, here and in CloseWriters.
            lock (_fileWriteLock)
            {
                if (_outputWriter != null)
                {
                    _outputWriter.Flush();
                }
            }

            lock (_failedWriteLock)
            {
                if (_failedWriter != null)
                {
                    _failedWriter.Flush();
                }
            }
        }

        public void CloseWriters()
        {
            lock (_fileWriteLock)
            {
                CloseWriter(ref _outputWriter, ref _outputWriterPath);
            }

            lock (_failedWriteLock)
            {
                CloseWriter(ref _failedWriter, ref _failedWriterPath);
            }
        }

        public void AppendFailedTarget(string failedPath, string target, string reason)
        {
            if (string.IsNullOrWhiteSpace(failedPath) || string.IsNullOrWhiteSpace(target))
            {
                return;
            }

            lock (_failedWriteLock)
            {
                StreamWriter writer = GetWriter(ref _failedWriter, ref _failedWriterPath, failedPath);
                writer.WriteLine(target);
                // Each target is flushed at once, so the failed list on disk stays current even if
                // the process stops later.
                writer.Flush();
            }
        }

        private void AppendLines(string outputPath, IEnumerable<string> lines, bool flush)
        {
            lock (_fileWriteLock)
            {
                StreamWriter writer = GetWriter(ref _outputWriter, ref _outputWriterPath, outputPath);
                foreach (string line in lines)
                {
                    writer.WriteLine(line);
                }

                if (flush)
                {
                    writer.Flush();
                }
            }
        }

        private static StreamWriter GetWriter(ref StreamWriter writer, ref string writerPath, string path)
        {
            string expectedPath = (path ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(expectedPath))
            {
                throw new InvalidOperationException("Output path is empty.");
            }

            // Paths are compared after trimming and ignoring case, so " Out.txt" and "out.txt"
            // reuse one writer, while alternating between two paths closes and reopens the file
            // each time.
            if (writer != null && string.Equals(writerPath, expectedPath, StringComparison.OrdinalIgnoreCase))
            {
                return writer;
            }

            CloseWriter(ref writer, ref writerPath);
            // GetDirectoryName returns null for a root path and an empty string for a bare file
            // name. The base directory is used then.
            string directory = Path.GetDirectoryName(expectedPath);
            Directory.CreateDirectory(string.IsNullOrEmpty(directory) ? AppDomain.CurrentDomain.BaseDirectory : directory);
            // Opened in append mode, so earlier contents of the file are kept.
            writer = new StreamWriter(expectedPath, true, Encoding.UTF8);
            writerPath = expectedPath;
            return writer;
        }

        private static void CloseWriter(ref StreamWriter writer, ref string writerPath)
        {
            if (writer != null)
            {
                writer.Flush();
                writer.Dispose();
                // Nulling the writer makes the next GetWriter open a fresh one; the path is
                // cleared even when no writer was open.
                writer = null;
            }

            writerPath = null;
        }

        private static string MaskForTrial(string value)
        {
            if (!LicenseManager.IsTryVersionBuild())
            {
                return value;
            }

            string text = value ?? string.Empty;
            if (text.Length <= 6)
            {
                return text;
            }

            return text.Substring(0, 3) + "***" + text.Substring(text.Length - 3, 3);
        }
    }
}
