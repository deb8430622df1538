/*
 * Runs ScrapeEngine end to end against a local TestServer and checks the output file, the
 * failed-targets file and the ScrapeStats counters. Each test gets fresh options, stats and a temp
 * folder. Files are read back sorted because workers finish in no fixed order. Addresses are
 * compared in the masked form the engine writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DomainBasedEMailScraper.Tests
{
    /// <summary>
    /// Runs ScrapeEngine over InputTargetEnumerable's batches as the main window does, against
    /// pages from a TestServer, and reads back the output and failed files.
    /// </summary>
    public sealed class ScrapeEngineTests : IDisposable
    {
        /// <summary>
        /// The name is unique to each instance, and Dispose deletes the folder only if a run
        /// created it.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "scrape-tests-" + Guid.NewGuid().ToString("N"));
        private readonly ScrapeStats _stats = new ScrapeStats();
        private readonly ScrapeOptions _options;

        public ScrapeEngineTests()
        {
            // A batch size of 2 with four workers spreads even three targets over two batches; the
            // output path sits under an "out" folder that the run itself must create.
            _options = new ScrapeOptions
            {
                Mode = ExtractMode.FullTargetUrl,
                MaxThreads = 4,
                TimeoutSeconds = 5,
                MaxReadKilobytes = 512,
                InputBatchSize = 2,
                OutputFilePath = Path.Combine(_folder, "out", "emails.txt"),
                FailedOutputFilePath = Path.Combine(_folder, "failed.txt")
            };
        }

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        /// <summary>
        /// Feeds the batches the way Form1 does and discards the log lines.
        /// </summary>
        private Task Run(string text, string inputFilePath = null, CancellationToken token = default(CancellationToken))
        {
            return new ScrapeEngine().RunBatchesAsync(
                InputTargetEnumerable.EnumerateTargetBatches(text, inputFilePath, _options.InputBatchSize),
                _options, _stats, token, line => { });
        }

        private static string[] ReadSorted(string path)
        {
            // A missing file reads as empty, and ordinal sorting gives a stable order to compare
            // against.
            return File.Exists(path) ? File.ReadAllLines(path).OrderBy(x => x, StringComparer.Ordinal).ToArray() : new string[0];
        }

        private string[] Written
        {
            get { return ReadSorted(_options.OutputFilePath); }
        }

        private string[] Failed
        {
            get { return ReadSorted(_options.FailedOutputFilePath); }
        }

        [Theory]
        [InlineData(ExtractMode.HomePageOnly, "hom***org")]
        [InlineData(ExtractMode.FullTargetUrl, "sal***org")]
        public async Task ScrapeRun_WritesMaskedAddressesAndFailedTargetsFromTextAndFile(ExtractMode mode, string expected)
        {
            using (var server = new TestServer(context => TestServer.Write(context,
                context.Request.Url.AbsolutePath == "/contact" ? "<a href=\"mailto:sales@site.org\">Sales@Site.org</a>" : "Home: home@site.org")))
            {
                string inputFile = Path.Combine(_folder, "input.txt");
                Directory.CreateDirectory(_folder);
                // A blank line, then a URL on port 1 that ends up among the failed targets.
                File.WriteAllText(inputFile, "\r\nhttp://127.0.0.1:1/\r\n");
                _options.Mode = mode;

                // "bad target" is not skipped like the comment and blank lines; it counts as
                // processed and failed, which gives 3 processed targets.
                await Run("# comment\n" + server.Url("/contact") + "\n\nbad target\n", inputFile);

                Assert.Equal(new[] { expected }, Written);
                Assert.Equal(new[] { "bad target", "http://127.0.0.1:1/" }, Failed);
                Assert.Equal(3, _stats.ProcessedTargets);
                Assert.Equal(1, _stats.SuccessCount);
                Assert.Equal(2, _stats.FailedCount);
                Assert.Equal(1, _stats.TotalEmailsFound);
                Assert.Equal(1, _stats.TotalEmailsWritten);
                Assert.Equal(0, _stats.ActiveWorkers);
                Assert.True(_stats.InputEnumerationCompleted);
            }
        }

        [Fact]
        public async Task ScrapeRun_WritesToBareFileNamesInTheCurrentFolder()
        {
            using (var server = new TestServer(context => TestServer.Write(context, "info@site.org")))
            {
                string name = Path.GetFileName(_folder);
                // Bare names with no folder resolve against the current directory; the unique
                // prefix keeps them apart, and the finally removes them.
                _options.OutputFilePath = name + "-emails.txt";
                _options.FailedOutputFilePath = name + "-failed.txt";
                try
                {
                    await Run(server.Url("/") + "\nbad target");

                    Assert.Equal(new[] { "inf***org" }, Written);
                    Assert.Equal(new[] { "bad target" }, Failed);
                }
                finally
                {
                    File.Delete(_options.OutputFilePath);
                    File.Delete(_options.FailedOutputFilePath);
                }
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task Writing_BufferedOrNot_WritesEveryAddressPastTheFlushMark(bool buffered)
        {
            // Sixty addresses, u00 to u59, all on one page.
            string[] addresses = Enumerable.Range(0, 60).Select(i => "u" + i.ToString("00") + "@site.org").ToArray();
            using (var server = new TestServer(context => TestServer.Write(context, string.Join(" ", addresses))))
            {
                _options.BufferedWrite = buffered;

                await Run(server.Url("/"));

                Assert.Equal(addresses.Select(a => a.Substring(0, 3) + "***org").ToArray(), Written);
                Assert.Equal(60, _stats.TotalEmailsWritten);
            }
        }

        [Fact]
        public async Task ExcludedKeywords_DropMatchingAddressesIgnoringCase()
        {
            using (var server = new TestServer(context => TestServer.Write(context, "info@site.org noreply@site.org jobs@other.net")))
            {
                _options.ExcludedEmailKeywords = TargetParser.ParseTargets("noreply\r\nOTHER.net\r\n").ToArray();

                await Run(server.Url("/"));

                Assert.Equal(new[] { "inf***org" }, Written);
                Assert.Equal(1, _stats.TotalEmailsFound);
            }
        }

        [Fact]
        public async Task Timeout_FailsASlowTargetAsTimeout()
        {
            // The server answers after 6 s against a 1 s timeout; finishing in under 5 s shows the
            // request was abandoned rather than waited out.
            using (var server = new TestServer(context => { Thread.Sleep(6000); TestServer.Write(context, "late@site.org"); }))
            {
                _options.TimeoutSeconds = 1;
                var watch = Stopwatch.StartNew();

                await Run(server.Url("/slow"));

                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5), "took " + watch.Elapsed);
                Assert.Equal(1, _stats.TimeoutFailures);
                Assert.Equal(1, _stats.FailedCount);
                // The failed file holds the target exactly as it was given.
                Assert.Equal(new[] { server.Url("/slow") }, Failed);
            }
        }

        [Theory]
        [InlineData(0, 1, 0)]
        [InlineData(1, 2, 1)]
        public async Task Retry_MakesFurtherAttemptsAfterAnErrorStatus(int retryCount, int expectedRequests, int expectedSuccess)
        {
            // Only the first request gets status 500: a retry count of 0 means one request and a
            // failure, while 1 allows a second request that succeeds.
            int requests = 0;
            using (var server = new TestServer(context =>
            {
                if (Interlocked.Increment(ref requests) == 1)
                {
                    context.Response.StatusCode = 500;
                    return;
                }
                TestServer.Write(context, "ok@site.org");
            }))
            {
                _options.RetryCount = retryCount;

                await Run(server.Url("/"));

                Assert.Equal(expectedRequests, requests);
                Assert.Equal(expectedSuccess, _stats.SuccessCount);
                Assert.Equal(1 - expectedSuccess, _stats.FailedCount);
            }
        }

        [Theory]
        [InlineData(true, 1)]
        [InlineData(false, 0)]
        public async Task ProtocolFallback_TriesHttpWhenHttpsFails(bool fallback, int expectedSuccess)
        {
            using (var server = new TestServer(context => TestServer.Write(context, "plain@site.org")))
            {
                _options.EnableProtocolFallback = fallback;

                // Without a scheme the target becomes https://, which the plain HTTP server refuses.
                await Run(server.Authority + "/");

                // With fallback the http attempt reaches the page; without it the target fails and
                // nothing is written.
                Assert.Equal(expectedSuccess, _stats.SuccessCount);
                Assert.Equal(expectedSuccess == 1 ? new[] { "pla***org" } : new string[0], Written);
            }
        }

        [Fact]
        public async Task ReadLimit_IgnoresTheBodyPastMaxReadKilobytes()
        {
            using (var server = new TestServer(context => TestServer.Write(context, "first@site.org " + new string('x', 3000) + " late@site.org")))
            {
                _options.MaxReadKilobytes = 1;

                await Run(server.Url("/"));

                Assert.Equal(new[] { "fir***org" }, Written);
            }
        }

        [Fact]
        public async Task Decoding_UsesTheCharsetTheResponseNames()
        {
            // The body is encoded as UTF-16 and the header names that charset, so the address is
            // found only if the body is decoded with it.
            using (var server = new TestServer(context => TestServer.Write(context, "wide@site.org", "text/html; charset=utf-16", Encoding.Unicode)))
            {
                await Run(server.Url("/"));

                Assert.Equal(new[] { "wid***org" }, Written);
            }
        }

        [Fact]
        public async Task UserAgent_IsFixedUnlessRandomIsChosen()
        {
            var agents = new List<string>();
            // The server sends no body and only records each User-Agent. Twenty requests must
            // share one agent by default and show more than one when random agents are on.
            using (var server = new TestServer(context => { lock (agents) agents.Add(context.Request.UserAgent); }))
            {
                string targets = string.Join("\n", Enumerable.Range(0, 20).Select(i => server.Url("/" + i)));

                await Run(targets);
                Assert.Single(agents.Distinct());

                agents.Clear();
                _options.RandomUserAgent = true;
                await Run(targets);
                Assert.True(agents.Distinct().Count() > 1);
            }
        }

        [Fact]
        public async Task Cancellation_StopsARequestInProgressAndFlushesWhatWasFound()
        {
            // When /slow is requested, the server cancels the token and then holds the request for
            // 6 s. With one worker and buffered writing, the test expects /fast to be done, /slow
            // to be cut off mid-request and /never to go unrequested. The address found so far
            // must be flushed, and the cancelled target kept out of the failed file.
            using (var cancellation = new CancellationTokenSource())
            using (var server = new TestServer(context =>
            {
                if (context.Request.Url.AbsolutePath == "/slow")
                {
                    cancellation.Cancel();
                    Thread.Sleep(6000);
                }
                TestServer.Write(context, "fast@site.org");
            }))
            {
                _options.MaxThreads = 1;
                _options.BufferedWrite = true;
                var watch = Stopwatch.StartNew();

                await Assert.ThrowsAnyAsync<OperationCanceledException>(
                    () => Run(server.Url("/fast") + "\n" + server.Url("/slow") + "\n" + server.Url("/never"), null, cancellation.Token));

                // Finishing in under 4 s shows the request in progress was abandoned rather than
                // waited out.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(4), "took " + watch.Elapsed);
                Assert.Equal(new[] { "fas***org" }, Written);
                Assert.Equal(1, _stats.ProcessedTargets);
                Assert.Equal(0, _stats.ActiveWorkers);
                Assert.Empty(Failed);
            }
        }
    }
}
