/*
 * Holds the plain data a scrape run passes around: a labelled item for list controls, the settings
 * a run reads, the counters its workers update, and a line/target pair for counting input.
 * ScrapeEngine reads ScrapeOptions and updates ScrapeStats from many tasks at once.
 */
using System;

namespace DomainBasedEMailScraper
{
    /// <summary>
    /// ToString returns Text, so a list control with no DisplayMember shows the label while Value
    /// carries the typed payload.
    /// </summary>
    public sealed class ComboItem<T>
    {
        public ComboItem(string text, T value)
        {
            Text = text;
            Value = value;
        }

        public string Text { get; private set; }
        public T Value { get; private set; }

        public override string ToString()
        {
            return Text;
        }
    }

    /// <summary>
    /// ScrapeEngine treats a MaxThreads below 1 as 1, and skips the pre-fetch delay when DelayMaxMs
    /// is 0 or less.
    /// </summary>
    public sealed class ScrapeOptions
    {
        public ExtractMode Mode { get; set; }
        public bool BufferedWrite { get; set; }
        public bool RandomUserAgent { get; set; }
        public bool EnableProtocolFallback { get; set; }

        public int MaxThreads { get; set; }
        public int TimeoutSeconds { get; set; }
        public int RetryCount { get; set; }
        public int MaxReadKilobytes { get; set; }
        public int InputBatchSize { get; set; }

        public string[] ExcludedEmailKeywords { get; set; }
        public int DelayMinMs { get; set; }
        public int DelayMaxMs { get; set; }
        public string OutputFilePath { get; set; }
        public string FailedOutputFilePath { get; set; }
    }

    /// <summary>
    /// Public fields rather than properties: ActiveWorkers is changed with Interlocked, which needs
    /// a ref to a field, and the engine changes the other counters inside lock(stats).
    /// </summary>
    public sealed class ScrapeStats
    {
        public int TotalTargets;
        public int ProcessedTargets;
        public int SuccessCount;
        public int FailedCount;
        public int TotalEmailsFound;
        public int TotalEmailsWritten;
        public int CountScanLinesRead;
        public int CountScanTargetsFound;
        public int ActiveWorkers;
        public int TimeoutFailures;
        public int ExtractionTimeouts;
        public bool IsCountingTargets;
        public bool InputEnumerationCompleted;

        public DateTime StartTime;
        public DateTime EndTime;
    }

    public sealed class TargetCountProgress
    {
        public int LinesRead { get; set; }
        public int ValidTargetsFound { get; set; }
    }
}
