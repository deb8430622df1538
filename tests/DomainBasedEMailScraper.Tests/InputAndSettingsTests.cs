/*
 * Checks that InputTargetEnumerable's count matches its batching, that a missing input file fails
 * both the count and an engine run, and how ConfigIniStore saves and loads. Each test gets a fresh
 * folder under the temp path, created in the constructor and deleted with its contents in Dispose,
 * since xUnit builds a new instance for each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DomainBasedEMailScraper.Tests
{
    public sealed class InputAndSettingsTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps concurrent or leftover test runs from sharing a folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "input-tests-" + Guid.NewGuid().ToString("N"));

        public InputAndSettingsTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void CountTargets_ReportsProgressAcrossTextAndFileAndMatchesTheBatches()
        {
            string inputFile = Path.Combine(_folder, "input.txt");
            // Of every four lines, one is an indented comment, one holds only a space and two are
            // targets, so 2400 lines give 1200 targets.
            File.WriteAllLines(inputFile, Enumerable.Range(0, 2400).Select(i => i % 4 == 0 ? "  # skipped" : i % 4 == 1 ? " " : "site" + i + ".org"));
            // Four more lines: a.org twice, one blank and one comment; both copies of a.org count,
            // giving 1200 + 2 = 1202.
            string text = "a.org\n\n#b.org\na.org";
            var reports = new List<TargetCountProgress>();

            int total = InputTargetEnumerable.CountTargets(text, inputFile, reports.Add, CancellationToken.None);

            Assert.Equal(1202, total);
            // Progress is reported every 1000 lines across the text and the file together (4 +
            // 2400 = 2404 lines), plus one report at the end.
            Assert.Equal(new[] { 1000, 2000, 2404 }, reports.Select(r => r.LinesRead).ToArray());
            Assert.Equal(total, reports.Last().ValidTargetsFound);
            // Batches of 500 must add up to the same total, because the main window shows the
            // count next to the run's progress.
            Assert.Equal(total, InputTargetEnumerable.EnumerateTargetBatches(text, inputFile, 500).Sum(batch => batch.Count));
        }

        [Fact]
        public async Task MissingInputFile_FailsTheCountAndTheRun()
        {
            string missing = Path.Combine(_folder, "missing.txt");
            var options = new ScrapeOptions
            {
                MaxThreads = 1,
                OutputFilePath = Path.Combine(_folder, "emails.txt"),
                FailedOutputFilePath = Path.Combine(_folder, "failed.txt")
            };

            // The file is required even though the inline text has a line, and a null progress
            // callback is accepted.
            Assert.Throws<FileNotFoundException>(() => InputTargetEnumerable.CountTargets("bad target", missing, null, CancellationToken.None));
            // The engine surfaces the same exception when it enumerates the batches.
            await Assert.ThrowsAsync<FileNotFoundException>(() => new ScrapeEngine().RunBatchesAsync(
                InputTargetEnumerable.EnumerateTargetBatches("bad target", missing, 10), options, new ScrapeStats(), CancellationToken.None, null));
        }

        [Fact]
        public void Settings_RoundTripThroughTheIniFile()
        {
            // The sub folder does not exist yet, so Save must create it.
            var store = new ConfigIniStore(Path.Combine(_folder, "sub", "config.ini"));
            var saved = new TaskConfigState
            {
                Mode = ExtractMode.FullTargetUrl,
                BufferedWrite = true,
                RandomUserAgent = false,
                EnableProtocolFallback = true,
                MaxThreads = 12,
                TimeoutSeconds = 7,
                RetryCount = 3,
                MaxReadKilobytes = 64,
                DelayMinMs = 10,
                DelayMaxMs = 20,
                ExcludedKeywordsText = "noreply\r\nexample=com"
            };

            store.Save(saved);
            TaskConfigState loaded = store.Load(new TaskConfigState());

            Assert.Equal(saved.Mode, loaded.Mode);
            Assert.Equal(saved.BufferedWrite, loaded.BufferedWrite);
            Assert.Equal(saved.RandomUserAgent, loaded.RandomUserAgent);
            Assert.Equal(saved.EnableProtocolFallback, loaded.EnableProtocolFallback);
            Assert.Equal(new[] { 12, 7, 3, 64, 10, 20 },
                new[] { loaded.MaxThreads, loaded.TimeoutSeconds, loaded.RetryCount, loaded.MaxReadKilobytes, loaded.DelayMinMs, loaded.DelayMaxMs });
            // A multi-line value containing '=' must come back unchanged.
            Assert.Equal(saved.ExcludedKeywordsText, loaded.ExcludedKeywordsText);
        }

        [Fact]
        public void Settings_KeepDefaultsForMissingFileBadValuesAndOtherSections()
        {
            string path = Path.Combine(_folder, "config.ini");
            var store = new ConfigIniStore(path);
            var defaults = new TaskConfigState { MaxThreads = 50, TimeoutSeconds = 15, BufferedWrite = true, Mode = ExtractMode.FullTargetUrl };

            // With no file, Load returns the defaults instance itself.
            Assert.Same(defaults, store.Load(defaults));

            // Keys in another section are ignored and the section name is matched in lower case;
            // bad numbers, bools and modes keep the defaults, while spaces around '=' are trimmed.
            File.WriteAllText(path, "[Other]\nTimeoutSeconds=99\n[taskconfig]\n; comment\nMaxThreads=abc\nBufferedWrite=yes\nMode=Sideways\nRetryCount = 4\n");
            TaskConfigState loaded = store.Load(defaults);

            Assert.Equal(50, loaded.MaxThreads);
            Assert.Equal(15, loaded.TimeoutSeconds);
            Assert.True(loaded.BufferedWrite);
            Assert.Equal(ExtractMode.FullTargetUrl, loaded.Mode);
            Assert.Equal(4, loaded.RetryCount);
        }
    }
}
