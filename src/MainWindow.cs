/*
 * Collects the run settings from the form, builds a RomWorker with the destination split into
 * roms, bios, samples and incomplete subfolders, and starts it. The public update methods are for
 * the worker, which receives this window. Each of them works out its values first and then posts
 * the control changes through RunOnUI. Start stays disabled while a run is active and is enabled
 * again when TerminateEvent fires.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Yarm.Indexer;
using Yarm.Stats;

namespace Yarm
{
    /// <summary>
    /// Takes the folders and options of a run, starts the RomWorker and shows its progress and log.
    /// </summary>
    public partial class MainWindow : Form
    {
        private RomWorker romWorker;

        public MainWindow()
        {
            InitializeComponent();
            // Capped at the control's Maximum, so a 32-core machine with a Maximum of 16 gets 16
            // rather than an out-of-range value.
            threadsNumericUpDown.Value = Math.Min(Environment.ProcessorCount, (int)threadsNumericUpDown.Maximum);
        }

        private void startButton_Click(object sender, EventArgs e)
        {
            string root = destinationTextBox.Text.Trim();

            romWorker = new RomWorker();
            romWorker.DatabasePath = databaseTextBox.Text.Trim();
            // Blank and whitespace-only lines are dropped, so an empty box gives an empty folder
            // list.
            romWorker.SourceFolders = sourceFoldersTextBox.Lines.Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            romWorker.RootFolder = root;
            romWorker.RomFolder = Path.Combine(root, "roms");
            romWorker.BiosFolder = Path.Combine(root, "bios");
            romWorker.SampleFolder = Path.Combine(root, "samples");
            romWorker.IncompleteFolder = Path.Combine(root, "incomplete");
            romWorker.NbThreads = (int)threadsNumericUpDown.Value;
            romWorker.ZipRatio = (int)zipRatioNumericUpDown.Value;
            romWorker.MainWindow = this;
            // A new worker is created on every Start, so this handler is attached once to each
            // worker.
            romWorker.TerminateEvent += romWorker_TerminateEvent;

            startButton.Enabled = false;
            stopButton.Enabled = true;
            romWorker.Start(new WorkerContext());
        }

        private void stopButton_Click(object sender, EventArgs e)
        {
            // This only asks the worker to stop; the buttons are reset later by
            // romWorker_TerminateEvent.
            romWorker.Terminate();
        }

        private void romWorker_TerminateEvent()
        {
            RunOnUI(delegate
            {
                startButton.Enabled = true;
                stopButton.Enabled = false;
            });
        }

        /// <summary>
        /// The worker calls from its own threads, so every change of a control goes through the UI
        /// thread.
        /// </summary>
        private void RunOnUI(MethodInvoker action)
        {
            if (IsHandleCreated)
            {
                // BeginInvoke queues the action without waiting, so the calling thread is not
                // blocked; updates sent before the handle exists are dropped.
                BeginInvoke(action);
            }
        }

        public void updateStatus(WorkerContext ctx, String txt, bool force)
        {
            // The status is stored on the context even when the label cannot be updated.
            ctx.CurrentStatus = txt;
            RunOnUI(delegate { statusLabel.Text = txt; });
        }

        /// <summary>
        /// Shown at most once per ctx.RefreshDuration milliseconds, unless ctx.ForceUpdate is set.
        /// </summary>
        public void UpdateStats(WorkerContext ctx)
        {
            DateTime now = DateTime.Now;
            if (!ctx.ForceUpdate && now.Subtract(ctx.LastUpdate).TotalMilliseconds < ctx.RefreshDuration)
            {
                return;
            }
            ctx.LastUpdate = now;

            // Clamped to 0–100, so a progress of 120 shows as 100 and -5 as 0.
            int progress = Math.Max(0, Math.Min(100, ctx.CurrentProgress));
            string stats = String.Format("{0}/{1} {2}\nGames: {3}  Elements: {4}\nElapsed: {5:hh\\:mm\\:ss}  Remain: {6:hh\\:mm\\:ss}",
                ctx.CurrentCount, ctx.TotalCount, ctx.CurrentItem, ctx.TotalGamesCount, ctx.CurrentElementsCount, ctx.Elapsed, ctx.Remain);
            RunOnUI(delegate
            {
                progressBar.Value = progress;
                statsLabel.Text = stats;
            });
        }

        public void UpdateLog(List<String> lines)
        {
            // ToArray copies the lines now, so later changes to the list do not affect the queued
            // update.
            string[] text = lines.ToArray();
            RunOnUI(delegate
            {
                logTextBox.Lines = text;
                // Putting the caret at the end lets ScrollToCaret bring the newest line into view.
                logTextBox.SelectionStart = logTextBox.TextLength;
                logTextBox.ScrollToCaret();
            });
        }
    }
}
