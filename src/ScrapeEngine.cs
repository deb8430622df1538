/*
 * Runs a scrape by walking batches of raw targets and keeping at most MaxThreads of them in
 * flight. Each target is normalized by TargetParser, optionally delayed, fetched through
 * HttpFetcher, scanned by EmailExtractor and saved through EmailDedupWriter. Every outcome updates
 * the shared ScrapeStats, and any failure except cancellation goes to the failed-target file
 * instead of stopping the run. The fetcher, writer and throttle counters are instance state that
 * RunBatchesAsync resets, so one instance should run one batch set at a time. However the input
 * ends, in-flight targets are awaited before the writer is flushed and closed and a final
 * collection runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace DomainBasedEMailScraper
{
    public sealed class ScrapeEngine
    {
        // Minimum managed-memory threshold (bytes) before a GC collection is considered.
        // Low enough to be useful, high enough to avoid GC overhead on small runs.
        private const long GcCollectThresholdBytes = 188743680L; // ~180 MB

        /// <summary>
        /// One fetcher and one writer are shared by every concurrent target of a run.
        /// </summary>
        private readonly HttpFetcher _fetcher = new HttpFetcher();
        private readonly EmailDedupWriter _writer = new EmailDedupWriter();

        // Progress summary throttling
        private int _nextProgressLogAt = 100;
        // GC collection throttling
        private int _nextGcCheckAt = 1000;
        /// <summary>
        /// MinValue makes the first check that passes the memory threshold collect at once.
        /// </summary>
        private DateTime _lastGcCollectTime = DateTime.MinValue;
        /// <summary>
        /// Serializes the memory and time check so two finishing targets cannot both collect.
        /// </summary>
        private readonly object _gcLock = new object();

        /// <summary>
        /// Batches are consumed by foreach as the loop advances, so a lazily produced source lets
        /// work start before all input is read. Null targets, options or stats throw
        /// ArgumentNullException; a null logAction is allowed. Cancellation leaves as
        /// OperationCanceledException.
        /// </summary>
        public async Task RunBatchesAsync(
            IEnumerable<List<string>> targetBatches,
            ScrapeOptions options,
            ScrapeStats stats,
            CancellationToken token,
            Action<string> logAction)
        {
            if (targetBatches == null) throw new ArgumentNullException(nameof(targetBatches));
            if (options == null) throw new ArgumentNullException(nameof(options));
            if (stats == null) throw new ArgumentNullException(nameof(stats));

            // Output folders must exist before the first write. A null directory name, or the empty
            // one of a bare file name, falls back to the application folder.
            string outputDirectory = Path.GetDirectoryName(options.OutputFilePath);
            Directory.CreateDirectory(
                string.IsNullOrEmpty(outputDirectory) ? AppDomain.CurrentDomain.BaseDirectory : outputDirectory);

            string failedDirectory = Path.GetDirectoryName(options.FailedOutputFilePath);
            Directory.CreateDirectory(
                string.IsNullOrEmpty(failedDirectory) ? AppDomain.CurrentDomain.BaseDirectory : failedDirectory);

            // Reset and the throttle counters are restored before any target task starts, because
            // every worker writes through the same writer.
            _writer.Reset();
            _nextProgressLogAt = 100;
            _nextGcCheckAt = 1000;
            _lastGcCollectTime = DateTime.MinValue;

            var inflightTasks = new List<Task>(Math.Max(options.MaxThreads, 1));

            try
            {
                foreach (var batch in targetBatches)
                {
                    token.ThrowIfCancellationRequested();

                    if (batch == null || batch.Count == 0)
                    {
                        continue;
                    }

                    foreach (var rawTarget in batch)
                    {
                        token.ThrowIfCancellationRequested();

                        // Pruning finished tasks first makes the limit count only running targets:
                        // with MaxThreads 4 and two tasks already done, two new targets start
                        // without waiting.
                        RemoveCompletedTasks(inflightTasks);

                        // A MaxThreads of 0 or less behaves as 1, making the run sequential.
                        if (inflightTasks.Count >= Math.Max(options.MaxThreads, 1))
                        {
                            // WhenAny never throws; awaiting the finished task afterwards rethrows
                            // its exception. Since ProcessTargetSafelyAsync absorbs everything but
                            // cancellation, in practice only a cancellation ends the loop here.
                            var completedTask = await Task.WhenAny(inflightTasks).ConfigureAwait(false);
                            inflightTasks.Remove(completedTask);
                            await completedTask.ConfigureAwait(false);
                        }

                        // The task is already running when added; it runs synchronously up to its
                        // first await.
                        inflightTasks.Add(ProcessTargetSafelyAsync(rawTarget, options, stats, token, logAction));
                    }
                }

                // Set under the same lock the counters use, before the remaining tasks drain.
                lock (stats)
                {
                    stats.InputEnumerationCompleted = true;
                }

                await Task.WhenAll(inflightTasks).ConfigureAwait(false);
            }
            finally
            {
                // Repeated here so the flag is also true when cancellation or an error left the
                // loop early.
                lock (stats)
                {
                    stats.InputEnumerationCompleted = true;
                }

                // Targets still in flight when cancellation or an error leaves the loop finish
                // before the writers close. Their own exceptions are left to the one that left the
                // loop.
                try
                {
                    await Task.WhenAll(inflightTasks).ConfigureAwait(false);
                }
                catch (Exception)
                {
                }

                // The flushes and CloseWriters run in the finally block, so they are also
                // attempted after cancellation or an error.
                _writer.FlushBuffer(options.OutputFilePath);
                _writer.FlushAll();
                _writer.CloseWriters();
                // The final collection likewise runs on every exit path.
                CollectGarbageAfterRun(logAction);
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt never shifts an entry not yet visited. Faulted and cancelled
        /// tasks count as completed and are dropped too; a cancellation is caught later by the
        /// loop's own token check.
        /// </summary>
        private void RemoveCompletedTasks(List<Task> tasks)
        {
            if (tasks == null || tasks.Count == 0)
            {
                return;
            }

            for (var i = tasks.Count - 1; i >= 0; i--)
            {
                var task = tasks[i];
                if (task != null && task.IsCompleted)
                {
                    tasks.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Turns every failure except cancellation into a failed count plus a failed-file line, so
        /// one bad target never ends the run. Each of those paths adds one to ProcessedTargets.
        /// ActiveWorkers goes up before the work and down in finally, cancellation included.
        /// </summary>
        private async Task ProcessTargetSafelyAsync(
            string currentTarget,
            ScrapeOptions options,
            ScrapeStats stats,
            CancellationToken token,
            Action<string> logAction)
        {
            Interlocked.Increment(ref stats.ActiveWorkers);

            try
            {
                await ProcessTargetAsync(currentTarget, options, stats, token, logAction).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A cancelled target is counted neither as a success nor as a failure; the
                // exception reaches RunBatchesAsync.
                throw;
            }
            catch (TimeoutException timeoutEx)
            {
                lock (stats)
                {
                    stats.ProcessedTargets++;
                    stats.FailedCount++;
                    stats.TimeoutFailures++;
                }
                _writer.AppendFailedTarget(options.FailedOutputFilePath, currentTarget, timeoutEx.Message);
                if (logAction != null) logAction("[FAIL] " + currentTarget + " | Timeout | " + timeoutEx.Message);
            }
            catch (EmailExtractor.EmailExtractionTimeoutException extractionTimeoutEx)
            {
                lock (stats)
                {
                    stats.ProcessedTargets++;
                    stats.FailedCount++;
                    stats.ExtractionTimeouts++;
                }
                _writer.AppendFailedTarget(options.FailedOutputFilePath, currentTarget, extractionTimeoutEx.Message);
                if (logAction != null) logAction("[FAIL] " + currentTarget + " | Extraction timeout | " + extractionTimeoutEx.Message);
            }
            catch (Exception ex)
            {
                lock (stats)
                {
                    stats.ProcessedTargets++;
                    stats.FailedCount++;
                }
                _writer.AppendFailedTarget(options.FailedOutputFilePath, currentTarget, ex.Message);
                if (logAction != null) logAction("[FAIL] " + currentTarget + " | " + ex.Message);
            }
            finally
            {
                Interlocked.Decrement(ref stats.ActiveWorkers);
                // The GC check runs after every target, failed ones included, whereas the progress
                // summary is only called from the success path.
                CollectGarbageIfNeeded(stats, logAction);
            }
        }

        /// <summary>
        /// Double-checked: the unlocked read skips the lock for most calls, and the recheck under
        /// the lock lets only one thread log per threshold. Because only successful targets call
        /// this, a long run of failures delays the next summary until a target succeeds.
        /// </summary>
        private void EmitProgressSummaryIfNeeded(ScrapeStats stats, Action<string> logAction)
        {
            if (logAction == null || stats == null)
            {
                return;
            }

            var processed = stats.ProcessedTargets;
            if (processed < _nextProgressLogAt)
            {
                return;
            }

            lock (stats)
            {
                processed = stats.ProcessedTargets;
                if (processed < _nextProgressLogAt)
                {
                    return;
                }

                // logAction runs while stats is locked, so it must not wait on anything that needs
                // that lock.
                logAction(string.Format(
                    "[INFO] Progress summary: processed={0}/{1}, success={2}, failed={3}, active={4}, timeouts={5}, extraction_timeouts={6}",
                    stats.ProcessedTargets,
                    stats.TotalTargets,
                    stats.SuccessCount,
                    stats.FailedCount,
                    stats.ActiveWorkers,
                    stats.TimeoutFailures,
                    stats.ExtractionTimeouts));

                // Skips every threshold already passed: with processed 250 and next 100 it logs
                // once, then next becomes 300.
                while (_nextProgressLogAt <= processed)
                {
                    _nextProgressLogAt += 100;
                }
            }
        }

        // Runs a GC collection if managed memory has exceeded the threshold AND at least
        // 60 seconds have passed since the last collection.
        // This prevents over-triggering during normal operation while still releasing
        // memory during large scrape runs.
        private void CollectGarbageIfNeeded(ScrapeStats stats, Action<string> logAction)
        {
            if (stats == null)
            {
                return;
            }

            // Fast path: only check every 1000 processed targets
            var processed = stats.ProcessedTargets;
            if (processed < _nextGcCheckAt)
            {
                return;
            }

            lock (stats)
            {
                processed = stats.ProcessedTargets;
                if (processed < _nextGcCheckAt)
                {
                    return;
                }

                // Advance counter by at least one interval
                while (_nextGcCheckAt <= processed)
                {
                    _nextGcCheckAt += 1000;
                }
            }

            lock (_gcLock)
            {
                // false asks for the current estimate without forcing a collection first.
                var totalMemory = GC.GetTotalMemory(false);
                if (totalMemory < GcCollectThresholdBytes)
                {
                    return;
                }

                var now = DateTime.UtcNow;
                if ((now - _lastGcCollectTime).TotalSeconds < 60d)
                {
                    return;
                }

                // The timestamp is taken before collecting, so the 60-second gap is measured from
                // start to start.
                _lastGcCollectTime = now;

                // WaitForPendingFinalizers + second Collect
                // releases memory from finalizer-bearing objects
                GC.Collect(2, GCCollectionMode.Optimized);
                GC.WaitForPendingFinalizers();
                GC.Collect(2, GCCollectionMode.Optimized);

                if (logAction != null)
                {
                    var afterMemory = GC.GetTotalMemory(false);
                    logAction(string.Format(
                        "[INFO] GC collected: before={0}MB, after={1}MB",
                        totalMemory / 1024L / 1024L,
                        afterMemory / 1024L / 1024L));
                }
            }
        }

        // Final GC at the end of every run to release memory
        private void CollectGarbageAfterRun(Action<string> logAction)
        {
            var before = GC.GetTotalMemory(false);

            GC.Collect(2, GCCollectionMode.Forced);
            GC.WaitForPendingFinalizers();
            GC.Collect(2, GCCollectionMode.Forced);

            if (logAction != null)
            {
                var after = GC.GetTotalMemory(false);
                logAction(string.Format(
                    "[INFO] Final GC collected: before={0}MB, after={1}MB",
                    before / 1024L / 1024L,
                    after / 1024L / 1024L));
            }
        }

        /// <summary>
        /// Normalizes, optionally delays, fetches, extracts and saves one target. An invalid target
        /// is recorded with its raw text and returns normally. Fetch and extraction exceptions
        /// propagate to ProcessTargetSafelyAsync, which does the failure counting.
        /// </summary>
        private async Task ProcessTargetAsync(
            string rawTarget,
            ScrapeOptions options,
            ScrapeStats stats,
            CancellationToken token,
            Action<string> logAction)
        {
            token.ThrowIfCancellationRequested();

            var normalizedUrl = TargetParser.NormalizeTarget(rawTarget, options.Mode);

            if (string.IsNullOrWhiteSpace(normalizedUrl))
            {
                lock (stats)
                {
                    stats.ProcessedTargets++;
                    stats.FailedCount++;
                }

                _writer.AppendFailedTarget(options.FailedOutputFilePath, rawTarget, "Invalid URL or domain");

                if (logAction != null) logAction("[FAIL] " + rawTarget + " | Invalid URL or domain");
                return;
            }

            // The delay runs inside the in-flight task, so a waiting target still holds one of the
            // MaxThreads slots.
            if (options.DelayMaxMs > 0)
            {
                int delayMs = _fetcher.GetRandomDelay(options.DelayMinMs, options.DelayMaxMs);

                if (delayMs > 0)
                {
                    // Cancelling during the delay throws TaskCanceledException, an
                    // OperationCanceledException, which the wrapper rethrows.
                    await Task.Delay(delayMs, token).ConfigureAwait(false);
                }
            }

            var content = await _fetcher
                .FetchContentWithRetryAsync(normalizedUrl, options, token)
                .ConfigureAwait(false);

            var safeEmails = EmailExtractor.Extract(content, options.ExcludedEmailKeywords);

            int writtenCount;
            // writtenCount comes from the writer and is totalled separately from the number found;
            // a target with zero addresses still counts as a success.
            _writer.SaveEmails(safeEmails, options, out writtenCount);

            lock (stats)
            {
                stats.ProcessedTargets++;
                stats.SuccessCount++;
                stats.TotalEmailsFound += safeEmails.Count;
                stats.TotalEmailsWritten += writtenCount;
            }

            // Called after the counters are updated, so this target is included in the summary.
            EmitProgressSummaryIfNeeded(stats, logAction);

            if (logAction != null) logAction(string.Format("[OK] {0} | Found={1} | Written={2}", normalizedUrl, safeEmails.Count, writtenCount));
        }
    }
}
