/*
 * Builds every control in code, loads the saved settings into them and runs at most one scrape at
 * a time, because Start stays disabled until the run's clean-up turns it back on. The count and
 * the run share one ScrapeStats object, which the form only reads or writes under a lock on that
 * object. The engine's log callback only enqueues lines, so every control update stays on the UI
 * thread. _runCancellation is non-null exactly while a run is active, and Stop and window closing
 * rely on that. Settings are saved to config.ini at each run start and on each close outside a
 * run.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DomainBasedEMailScraper
{
    /// <summary>
    /// The main window. Settings are read from the controls when a run starts, the targets are
    /// counted on one background task while the engine scrapes them on another, and a timer shows
    /// the stats and the queued log lines on the UI thread.
    /// </summary>
    public sealed class Form1 : Form
    {
        /// <summary>
        /// Targets per batch handed to the engine; the same value goes to EnumerateTargetBatches
        /// and into ScrapeOptions, so the two agree.
        /// </summary>
        private const int InputBatchSize = 1000;

        /// <summary>
        /// The settings file sits next to the executable rather than in the current folder, so it
        /// is found the same way whatever folder the program starts from.
        /// </summary>
        private readonly ConfigIniStore _configStore = new ConfigIniStore(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.ini"));
        private readonly ScrapeEngine _engine = new ScrapeEngine();
        /// <summary>
        /// Both engine threads and the UI thread add lines here, but only ShowProgress dequeues
        /// them, so the log text box is only touched on the UI thread.
        /// </summary>
        private readonly ConcurrentQueue<string> _pendingLog = new ConcurrentQueue<string>();
        /// <summary>
        /// The Windows Forms timer raises Tick on the UI thread, which is what lets ShowProgress
        /// set control text directly.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer();

        private readonly TextBox _txtTargets;
        private readonly TextBox _txtInputFile;
        private readonly TextBox _txtOutputFile;
        private readonly TextBox _txtFailedFile;
        private readonly TextBox _txtExcludedKeywords;
        private readonly ComboBox _cmbMode;
        private readonly CheckBox _chkBufferedWrite;
        private readonly CheckBox _chkRandomUserAgent;
        private readonly CheckBox _chkProtocolFallback;
        private readonly NumericUpDown _numMaxThreads;
        private readonly NumericUpDown _numTimeout;
        private readonly NumericUpDown _numRetry;
        private readonly NumericUpDown _numMaxRead;
        private readonly NumericUpDown _numDelayMin;
        private readonly NumericUpDown _numDelayMax;
        private readonly Button _btnStart;
        private readonly Button _btnStop;
        private readonly Label _lblStats;
        private readonly TextBox _txtLog;

        /// <summary>
        /// Created when a run starts and disposed and cleared when it ends; null means no run,
        /// which BtnStop_Click and Form1_FormClosing test.
        /// </summary>
        private CancellationTokenSource _runCancellation;
        /// <summary>
        /// The latest run's stats, kept after the run so the label goes on showing its final
        /// numbers; null only before the first run.
        /// </summary>
        private ScrapeStats _stats;
        /// <summary>
        /// Set when the window is closed during a run; BtnStart_Click calls Close again once the
        /// run has wound down.
        /// </summary>
        private bool _closeAfterRun;

        public Form1(LicenseSession session)
        {
            Text = "Domain Based E-Mail Scraper" + LicenseManager.GetDisplayTitleSuffix();
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(900, 680);

            AddLabel("Targets (one domain or URL per line):", 12, 12);
            _txtTargets = AddTextBox(12, 32, 430, 150, true);

            AddLabel("Input file:", 12, 192);
            _txtInputFile = AddTextBox(12, 212, 350, 25, false);
            var btnBrowse = new Button();
            btnBrowse.Text = "Browse...";
            btnBrowse.Location = new Point(368, 210);
            btnBrowse.Size = new Size(74, 27);
            btnBrowse.Click += BtnBrowse_Click;
            Controls.Add(btnBrowse);

            AddLabel("Output file:", 12, 242);
            _txtOutputFile = AddTextBox(12, 262, 430, 25, false);
            // The file paths are not part of TaskConfigState and ApplyConfig never sets them, so
            // every start resets them to these defaults beside the executable.
            _txtOutputFile.Text = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "emails.txt");

            AddLabel("Failed targets file:", 12, 292);
            _txtFailedFile = AddTextBox(12, 312, 430, 25, false);
            _txtFailedFile.Text = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "failed_targets.txt");

            AddLabel("Excluded e-mail keywords (one per line):", 12, 342);
            _txtExcludedKeywords = AddTextBox(12, 362, 430, 80, true);

            AddLabel("Extract mode:", 460, 15);
            _cmbMode = new ComboBox();
            _cmbMode.DropDownStyle = ComboBoxStyle.DropDownList;
            _cmbMode.Location = new Point(580, 12);
            _cmbMode.Size = new Size(200, 25);
            // ApplyConfig selects by index, so this order must stay: 0 for home page only, 1 for
            // full target URL.
            _cmbMode.Items.Add(new ComboItem<ExtractMode>("Home page only", ExtractMode.HomePageOnly));
            _cmbMode.Items.Add(new ComboItem<ExtractMode>("Full target URL", ExtractMode.FullTargetUrl));
            Controls.Add(_cmbMode);

            _chkBufferedWrite = AddCheckBox("Buffered write", 460, 45);
            _chkRandomUserAgent = AddCheckBox("Random user agent", 460, 70);
            _chkProtocolFallback = AddCheckBox("Protocol fallback (https / http)", 460, 95);

            // These ranges also bound what config.ini can set, because SetNumeric clamps loaded
            // values to them.
            _numMaxThreads = AddNumeric("Max threads:", 125, 1, 1000);
            _numTimeout = AddNumeric("Timeout (s):", 155, 1, 600);
            _numRetry = AddNumeric("Retry count:", 185, 0, 100);
            _numMaxRead = AddNumeric("Max read (KB):", 215, 1, 1048576);
            _numDelayMin = AddNumeric("Delay min (ms):", 245, 0, 3600000);
            _numDelayMax = AddNumeric("Delay max (ms):", 275, 0, 3600000);

            _btnStart = new Button();
            _btnStart.Text = "Start";
            _btnStart.Location = new Point(460, 315);
            _btnStart.Size = new Size(100, 30);
            _btnStart.Click += BtnStart_Click;
            Controls.Add(_btnStart);

            _btnStop = new Button();
            _btnStop.Text = "Stop";
            _btnStop.Location = new Point(570, 315);
            _btnStop.Size = new Size(100, 30);
            _btnStop.Enabled = false;
            _btnStop.Click += BtnStop_Click;
            Controls.Add(_btnStop);

            _lblStats = AddLabel(string.Empty, 460, 355);
            _lblStats.AutoSize = false;
            _lblStats.Size = new Size(428, 90);

            _txtLog = AddTextBox(12, 455, 876, 213, true);
            _txtLog.ReadOnly = true;
            _txtLog.WordWrap = false;
            _txtLog.ScrollBars = ScrollBars.Both;

            // Two refreshes a second; lines queued between ticks appear together.
            _timer.Interval = 500;
            _timer.Tick += delegate { ShowProgress(); };

            // These defaults stand wherever config.ini is missing or a key is absent or
            // unreadable; the settings tests show Load returns this very object when the file does
            // not exist.
            ApplyConfig(_configStore.Load(new TaskConfigState
            {
                Mode = ExtractMode.HomePageOnly,
                BufferedWrite = true,
                RandomUserAgent = true,
                EnableProtocolFallback = true,
                MaxThreads = 50,
                TimeoutSeconds = 15,
                RetryCount = 1,
                MaxReadKilobytes = 512,
                DelayMinMs = 0,
                DelayMaxMs = 0,
                ExcludedKeywordsText = string.Empty
            }));

            // Online validation starts only once the window has first been shown, with this form
            // passed in.
            Shown += delegate { LicenseManager.StartOnlineValidation(this); };
            FormClosing += Form1_FormClosing;
        }

        private Label AddLabel(string text, int x, int y)
        {
            var label = new Label();
            label.AutoSize = true;
            label.Location = new Point(x, y);
            label.Text = text;
            Controls.Add(label);
            return label;
        }

        private TextBox AddTextBox(int x, int y, int width, int height, bool multiline)
        {
            var textBox = new TextBox();
            textBox.Multiline = multiline;
            if (multiline)
            {
                textBox.ScrollBars = ScrollBars.Vertical;
            }
            textBox.Location = new Point(x, y);
            textBox.Size = new Size(width, height);
            Controls.Add(textBox);
            return textBox;
        }

        private CheckBox AddCheckBox(string text, int x, int y)
        {
            var checkBox = new CheckBox();
            checkBox.AutoSize = true;
            checkBox.Location = new Point(x, y);
            checkBox.Text = text;
            Controls.Add(checkBox);
            return checkBox;
        }

        private NumericUpDown AddNumeric(string text, int y, int minimum, int maximum)
        {
            // The label sits 3 pixels below the box's top in the fixed column at x 460, with the
            // box at x 580; callers space rows 30 pixels apart.
            AddLabel(text, 460, y + 3);
            var numeric = new NumericUpDown();
            numeric.Location = new Point(580, y);
            numeric.Size = new Size(100, 25);
            numeric.Minimum = minimum;
            numeric.Maximum = maximum;
            Controls.Add(numeric);
            return numeric;
        }

        /// <summary>
        /// The INI file is carried as it is, so a value outside a control's range is moved to the
        /// nearest end instead of throwing.
        /// </summary>
        private static void SetNumeric(NumericUpDown numeric, int value)
        {
            // Example: MaxThreads=5000 in the file becomes 1000 and RetryCount=-2 becomes 0, where
            // assigning either directly would throw ArgumentOutOfRangeException.
            numeric.Value = Math.Min(numeric.Maximum, Math.Max(numeric.Minimum, value));
        }

        private void ApplyConfig(TaskConfigState config)
        {
            // Any mode other than FullTargetUrl falls back to index 0, so SelectedItem is never
            // null afterwards, which the cast in ReadConfig needs.
            _cmbMode.SelectedIndex = config.Mode == ExtractMode.FullTargetUrl ? 1 : 0;
            _chkBufferedWrite.Checked = config.BufferedWrite;
            _chkRandomUserAgent.Checked = config.RandomUserAgent;
            _chkProtocolFallback.Checked = config.EnableProtocolFallback;
            SetNumeric(_numMaxThreads, config.MaxThreads);
            SetNumeric(_numTimeout, config.TimeoutSeconds);
            SetNumeric(_numRetry, config.RetryCount);
            SetNumeric(_numMaxRead, config.MaxReadKilobytes);
            SetNumeric(_numDelayMin, config.DelayMinMs);
            SetNumeric(_numDelayMax, config.DelayMaxMs);
            // A null keyword text shows as an empty box.
            _txtExcludedKeywords.Text = config.ExcludedKeywordsText ?? string.Empty;
        }

        private TaskConfigState ReadConfig()
        {
            // Every value comes from a control, so the numbers are already inside the control
            // ranges and the decimal-to-int casts cannot overflow.
            return new TaskConfigState
            {
                Mode = ((ComboItem<ExtractMode>)_cmbMode.SelectedItem).Value,
                BufferedWrite = _chkBufferedWrite.Checked,
                RandomUserAgent = _chkRandomUserAgent.Checked,
                EnableProtocolFallback = _chkProtocolFallback.Checked,
                MaxThreads = (int)_numMaxThreads.Value,
                TimeoutSeconds = (int)_numTimeout.Value,
                RetryCount = (int)_numRetry.Value,
                MaxReadKilobytes = (int)_numMaxRead.Value,
                DelayMinMs = (int)_numDelayMin.Value,
                DelayMaxMs = (int)_numDelayMax.Value,
                ExcludedKeywordsText = _txtExcludedKeywords.Text
            };
        }

        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _txtInputFile.Text = dialog.FileName;
                }
            }
        }

        /// <summary>
        /// An async void event handler: errors from the save and the run are caught below, and the
        /// code after each await resumes on the UI thread, so it can reset the buttons directly.
        /// </summary>
        private async void BtnStart_Click(object sender, EventArgs e)
        {
            // When the license check fails nothing has changed yet, so the window stays ready for
            // another try.
            if (!LicenseManager.EnsureRuntimeLicense(this))
            {
                return;
            }

            // Control values are copied here on the UI thread because the background tasks below
            // must not read controls.
            string inlineText = _txtTargets.Text;
            string inputFilePath = _txtInputFile.Text.Trim();
            TaskConfigState config = ReadConfig();
            // Keyword lines are split by the same TargetParser.ParseTargets call used for target
            // text, so each keyword line is handled like a target line.
            var options = new ScrapeOptions
            {
                Mode = config.Mode,
                BufferedWrite = config.BufferedWrite,
                RandomUserAgent = config.RandomUserAgent,
                EnableProtocolFallback = config.EnableProtocolFallback,
                MaxThreads = config.MaxThreads,
                TimeoutSeconds = config.TimeoutSeconds,
                RetryCount = config.RetryCount,
                MaxReadKilobytes = config.MaxReadKilobytes,
                InputBatchSize = InputBatchSize,
                ExcludedEmailKeywords = TargetParser.ParseTargets(config.ExcludedKeywordsText).ToArray(),
                DelayMinMs = config.DelayMinMs,
                DelayMaxMs = config.DelayMaxMs,
                OutputFilePath = _txtOutputFile.Text.Trim(),
                FailedOutputFilePath = _txtFailedFile.Text.Trim()
            };

            // IsCountingTargets starts true so the label shows "?" for the total until
            // CountTargets finishes; StartTime anchors the elapsed time.
            var stats = new ScrapeStats { IsCountingTargets = true, StartTime = DateTime.Now };
            // Set before the timer starts, so the first tick already sees this run's stats.
            _stats = stats;
            _runCancellation = new CancellationTokenSource();
            CancellationToken token = _runCancellation.Token;
            _btnStart.Enabled = false;
            _btnStop.Enabled = true;
            _txtLog.Clear();
            _timer.Start();
            // Started before the try so that it is awaited below however the run ends; it reads
            // the input apart from the engine and only fills in the counts.
            Task countTask = Task.Run(() => CountTargets(inlineText, inputFilePath, stats, token));

            try
            {
                // Saving inside the try means a file error here is reported like a failed run, and
                // the buttons are still reset afterwards.
                _configStore.Save(config);
                _pendingLog.Enqueue("[INFO] Run started.");
                // Task.Run keeps the batch enumeration, which reads the input file, and the
                // engine's start-up work off the UI thread; the engine logs through
                // _pendingLog.Enqueue.
                await Task.Run(() => _engine.RunBatchesAsync(
                    InputTargetEnumerable.EnumerateTargetBatches(inlineText, inputFilePath, options.InputBatchSize),
                    options, stats, token, _pendingLog.Enqueue));
                _pendingLog.Enqueue("[INFO] Run finished.");
            }
            catch (OperationCanceledException)
            {
                // The cancellation test in ScrapeEngineTests shows the engine writes the addresses
                // already found before this exception arrives.
                _pendingLog.Enqueue("[INFO] Run stopped. The e-mails found so far were written.");
            }
            catch (Exception ex)
            {
                _pendingLog.Enqueue("[ERROR] " + ex.Message);
                // Drains the queue now so the error line is already in the log when the modal box
                // opens.
                ShowProgress();
                MessageBox.Show(this, ex.Message, "Run failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // The count gets the same token as the run, and CountTargets catches its own
            // exceptions, so this await does not throw.
            await countTask;
            // Once EndTime is set, the elapsed time in the label stops growing.
            stats.EndTime = DateTime.Now;
            _timer.Stop();
            // One last refresh after the timer stops shows the lines queued since its final tick
            // and the final totals.
            ShowProgress();
            _runCancellation.Dispose();
            // Clearing the field marks the run as over, so a later close saves the settings
            // instead of cancelling.
            _runCancellation = null;
            _btnStart.Enabled = true;
            _btnStop.Enabled = false;
            // This Close raises FormClosing again, which now finds no run and lets the window
            // close.
            if (_closeAfterRun)
            {
                Close();
            }
        }

        /// <summary>
        /// Errors are not reported here: the run reads the same input and reports them itself.
        /// </summary>
        private static void CountTargets(string inlineText, string inputFilePath, ScrapeStats stats, CancellationToken token)
        {
            try
            {
                int total = InputTargetEnumerable.CountTargets(inlineText, inputFilePath, progress =>
                {
                    // Each report is copied under the stats lock that ShowProgress also takes, so
                    // the label never pairs lines read from one report with targets found from
                    // another.
                    lock (stats)
                    {
                        stats.CountScanLinesRead = progress.LinesRead;
                        stats.CountScanTargetsFound = progress.ValidTargetsFound;
                    }
                }, token);

                lock (stats)
                {
                    stats.TotalTargets = total;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                lock (stats)
                {
                    // The finally clears the flag even after a failure or cancellation, so the
                    // label stops showing "?" and shows whatever TotalTargets holds.
                    stats.IsCountingTargets = false;
                }
            }
        }

        private void BtnStop_Click(object sender, EventArgs e)
        {
            if (_runCancellation != null)
            {
                // Disabled at once so it is not clicked again while the run winds down; Start is
                // re-enabled and the token source cleared only when BtnStart_Click finishes.
                _btnStop.Enabled = false;
                _pendingLog.Enqueue("[INFO] Stopping...");
                _runCancellation.Cancel();
            }
        }

        private void ShowProgress()
        {
            var lines = new StringBuilder();
            string line;
            // All queued lines are joined and appended in one AppendText call, so a burst of log
            // lines costs one text box update per tick.
            while (_pendingLog.TryDequeue(out line))
            {
                lines.AppendLine(line);
            }

            if (lines.Length > 0)
            {
                _txtLog.AppendText(lines.ToString());
            }

            // Before the first run there are no stats, so only the log is updated.
            ScrapeStats stats = _stats;
            if (stats == null)
            {
                return;
            }

            // The same lock CountTargets uses for its writes, so the count fields shown belong
            // together.
            lock (stats)
            {
                // A default EndTime means the run is still going. Example: a start at 10:00:00 and
                // a current time of 10:01:05 give 00:01:05; the hh format shows only the hours
                // part, so whole days are dropped past 24 hours.
                TimeSpan elapsed = (stats.EndTime == default(DateTime) ? DateTime.Now : stats.EndTime) - stats.StartTime;
                _lblStats.Text = string.Format(
                    "{0}\r\nProcessed: {1} / {2}   Success: {3}   Failed: {4}\r\n" +
                    "E-mails found: {5}   written: {6}\r\nActive workers: {7}   Timeouts: {8}   Extraction timeouts: {9}\r\nElapsed: {10:hh\\:mm\\:ss}",
                    stats.IsCountingTargets
                        ? string.Format("Counting targets... lines read: {0}, targets found: {1}", stats.CountScanLinesRead, stats.CountScanTargetsFound)
                        : "Targets counted: " + stats.TotalTargets,
                    stats.ProcessedTargets,
                    stats.IsCountingTargets ? "?" : stats.TotalTargets.ToString(),
                    stats.SuccessCount,
                    stats.FailedCount,
                    stats.TotalEmailsFound,
                    stats.TotalEmailsWritten,
                    stats.ActiveWorkers,
                    stats.TimeoutFailures,
                    stats.ExtractionTimeouts,
                    elapsed);
            }
        }

        /// <summary>
        /// Closing during a run stops it first, so the engine can flush what it found, and closes
        /// the window once the run has ended.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_runCancellation != null)
            {
                // e.Cancel keeps the window open while the run stops; the later Close from
                // BtnStart_Click finds _runCancellation null and falls through to saving.
                e.Cancel = true;
                _closeAfterRun = true;
                BtnStop_Click(sender, e);
                return;
            }

            // Settings are saved on every close outside a run, as well as at each run start.
            _configStore.Save(ReadConfig());
        }
    }
}
