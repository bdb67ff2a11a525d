using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LS4AddChannelName;

namespace LS4AddChannel
{
    /// <summary>
    /// Main window: loads a scenario, sets up the noise channel and its jammers, and writes the processed scenario.
    /// </summary>
    public class LS4AddChannel : Form
    {
        /// <summary>
        /// Indexed by jammerTypeBox.SelectedIndex, so the order must match that box's three items.
        /// </summary>
        private static readonly string[] JammerTypes = { "narrow", "wide", "modulated" };

        private Labsat4 labsat;
        private string inputFile;
        internal BackgroundWorker worker;
        private Stopwatch stopwatch;

        internal Label scenarioLabel;
        internal Label statusLabel;
        internal ComboBox channelBox;
        internal ComboBox bitsBox;
        internal ComboBox dividerBox;
        internal NumericUpDown centreBox;
        internal NumericUpDown jammerFrequencyBox;
        internal ComboBox jammerTypeBox;
        internal NumericUpDown bandwidthBox;
        internal ComboBox sweepBox;
        internal NumericUpDown sweepRateBox;
        internal NumericUpDown sweepRangeBox;
        internal NumericUpDown powerBox;
        internal ListBox jammerList;
        internal TextBox outputBox;
        internal ProgressBar progressBar;
        internal Button loadButton;
        internal Button guideButton;
        internal Button addButton;
        internal Button removeButton;
        internal Button browseButton;
        internal Button runButton;
        internal Button cancelButton;

        public LS4AddChannel(string scenarioPath = null)
        {
            InitializeMainForm();
            if (scenarioPath != null)
                LoadScenario(scenarioPath);
        }

        private void InitializeMainForm()
        {
            this.Text = "LS4 Resilience Tester";
            this.ClientSize = new Size(640, 690);
            this.MinimumSize = new Size(660, 600);
            this.AllowDrop = true;
            // A drag is accepted only when a .ls4 or .ini file is among the dropped files. The
            // drop loads the first such file.
            this.DragEnter += (s, e) => e.Effect = DroppedScenario(e) != null ? DragDropEffects.Copy : DragDropEffects.None;
            this.DragDrop += (s, e) => LoadScenario(DroppedScenario(e));

            loadButton = new Button { Text = "Load Scenario...", Width = 130 };
            loadButton.Click += LoadClicked;
            guideButton = new Button { Text = "Testing Guide", Width = 130 };
            guideButton.Click += (s, e) => new TestingGuideForm().ShowDialog(this);
            scenarioLabel = new Label { Text = "No scenario loaded.", Size = new Size(600, 100), BorderStyle = BorderStyle.Fixed3D };

            channelBox = Choice(60, "A", "B", "C");
            // Index 0, 1 or 2 becomes args.Channel for A, B or C. C is the default.
            channelBox.SelectedIndex = 2;
            // The items are boxed ints. RunClicked casts SelectedItem to int, so string items
            // would throw there.
            bitsBox = Choice(60, 1, 2, 4, 8, 12);
            bitsBox.SelectedItem = 8;
            dividerBox = Choice(60, 1, 2, 3, 4, 6);
            dividerBox.SelectedItem = 1;
            centreBox = Number(0, 6000, 1575.42m, 3);

            jammerFrequencyBox = Number(0, 6000, 1575.42m, 3);
            jammerTypeBox = Choice(130, "Narrow band", "Wideband noise", "Modulated data");
            jammerTypeBox.SelectedIndex = 0;
            bandwidthBox = Number(0, 100, 2, 3);
            // Bandwidth applies only to wideband noise and modulated data. Narrow band keeps the
            // box disabled.
            jammerTypeBox.SelectedIndexChanged += (s, e) => bandwidthBox.Enabled = jammerTypeBox.SelectedIndex > 0;
            bandwidthBox.Enabled = false;
            sweepBox = Choice(80, "Fixed", "Swept");
            sweepBox.SelectedIndex = 0;
            sweepRateBox = Number(0, 1000, 2, 3);
            sweepRangeBox = Number(0, 100, 2, 3);
            sweepBox.SelectedIndexChanged += (s, e) => sweepRateBox.Enabled = sweepRangeBox.Enabled = sweepBox.SelectedIndex == 1;
            sweepRateBox.Enabled = sweepRangeBox.Enabled = false;
            // Relative power is entered in dB from -20 to 0. AddClicked converts it to a linear
            // ratio.
            powerBox = Number(-20, 0, 0, 1);
            addButton = new Button { Text = "Add" };
            addButton.Click += AddClicked;
            removeButton = new Button { Text = "Remove" };
            removeButton.Click += (s, e) =>
            {
                if (jammerList.SelectedIndex >= 0)
                    jammerList.Items.RemoveAt(jammerList.SelectedIndex);
            };
            jammerList = new ListBox { Size = new Size(570, 100) };

            outputBox = new TextBox { Width = 480 };
            browseButton = new Button { Text = "Browse..." };
            browseButton.Click += BrowseClicked;

            runButton = new Button { Text = "Run" };
            runButton.Click += RunClicked;
            cancelButton = new Button { Text = "Cancel", Enabled = false };
            // worker is null until the first Run.
            cancelButton.Click += (s, e) => worker?.CancelAsync();
            progressBar = new ProgressBar { Width = 420, Height = 23 };
            statusLabel = new Label { Size = new Size(600, 110) };

            var stack = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(6) };
            stack.Controls.Add(Row(loadButton, guideButton));
            stack.Controls.Add(scenarioLabel);
            stack.Controls.Add(Group("Noise Channel",
                Row(Caption("Channel"), channelBox, Caption("Bits"), bitsBox, Caption("Divider"), dividerBox, Caption("Centre (MHz)"), centreBox)));
            stack.Controls.Add(Group("Jammers",
                Row(Caption("Centre (MHz)"), jammerFrequencyBox, Caption("Type"), jammerTypeBox, Caption("Bandwidth (MHz)"), bandwidthBox),
                Row(sweepBox, Caption("Sweep rate (MHz/s)"), sweepRateBox, Caption("Sweep range (MHz)"), sweepRangeBox),
                Row(Caption("Relative power (dB)"), powerBox, addButton, removeButton),
                jammerList));
            stack.Controls.Add(Group("Output", Row(outputBox, browseButton)));
            stack.Controls.Add(Row(runButton, cancelButton, progressBar));
            stack.Controls.Add(statusLabel);
            this.Controls.Add(stack);
        }

        private static Label Caption(string text)
        {
            return new Label { Text = text, AutoSize = true, Margin = new Padding(3, 7, 0, 0) };
        }

        private static ComboBox Choice(int width, params object[] items)
        {
            var box = new ComboBox { Width = width, DropDownStyle = ComboBoxStyle.DropDownList };
            box.Items.AddRange(items);
            return box;
        }

        private static NumericUpDown Number(decimal minimum, decimal maximum, decimal value, int decimalPlaces)
        {
            return new NumericUpDown { Width = 80, Minimum = minimum, Maximum = maximum, Value = value, DecimalPlaces = decimalPlaces };
        }

        private static FlowLayoutPanel Row(params Control[] controls)
        {
            var row = new FlowLayoutPanel { Size = new Size(590, 30), WrapContents = false };
            row.Controls.AddRange(controls);
            return row;
        }

        private static GroupBox Group(string title, params Control[] rows)
        {
            var stack = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            stack.Controls.AddRange(rows);
            // Height is 25 for the title and border, plus each row's height and 6 for margins. A
            // single 30-pixel row gives 61.
            var group = new GroupBox { Text = title, Size = new Size(610, 25 + rows.Sum(r => r.Height + 6)) };
            group.Controls.Add(stack);
            return group;
        }

        private static string DroppedScenario(DragEventArgs e)
        {
            // A drag that is not a file drop yields null here, which yields null overall, so
            // DragEnter refuses it. The extension test ignores case.
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            return files?.FirstOrDefault(f => f.EndsWith(".ls4", StringComparison.OrdinalIgnoreCase) ||
                f.EndsWith(".ini", StringComparison.OrdinalIgnoreCase));
        }

        private void LoadClicked(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog { Filter = "LabSat 4 scenario (*.ls4, *.ini)|*.ls4;*.LS4;*.ini|All files (*.*)|*.*" })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    LoadScenario(dialog.FileName);
            }
        }

        /// <summary>
        /// Loads a scenario from its .LS4 or .ini path, as the command line does.
        /// </summary>
        private void LoadScenario(string path)
        {
            // basePath drops the extension, so choosing either the .LS4 or the .ini loads the same
            // pair.
            path = Path.GetFullPath(path);
            string basePath = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path));
            // labsat is replaced before the validity check. A failed load leaves an invalid
            // object, and Run refuses until a good scenario loads. inputFile keeps its previous
            // path.
            labsat = new Labsat4(basePath);
            if (!labsat.IsValid)
            {
                scenarioLabel.Text = $"Error: {labsat.Description}";
                return;
            }

            inputFile = path;
            var associated = AssociatedFileCopier.GetExistingAssociatedFiles(path);
            scenarioLabel.Text = path + Environment.NewLine + labsat.Description +
                (associated.Count > 0 ? "Associated files: " + string.Join(", ", associated) : "");
            // The default output goes beside the input.
            outputBox.Text = basePath + "_Processed.ls4";
        }

        private void AddClicked(object sender, EventArgs e)
        {
            var jammer = new CommandLineProcessor.JammerDefinition
            {
                FrequencyMHz = (double)jammerFrequencyBox.Value,
                Type = JammerTypes[jammerTypeBox.SelectedIndex],
                BandwidthMHz = (double)bandwidthBox.Value,
                Power = Math.Pow(10, (double)powerBox.Value / 10),
                IsSweep = sweepBox.SelectedIndex == 1,
                SweepRateMHzPerSec = (double)sweepRateBox.Value,
                SweepRangeMHz = (double)sweepRangeBox.Value
            };
            // Every item must be a NoiseSource, because RunClicked casts each one.
            jammerList.Items.Add(CommandLineProcessor.CreateNoiseSource(jammer));
        }

        private void BrowseClicked(object sender, EventArgs e)
        {
            using (var dialog = new SaveFileDialog { Filter = "LabSat 4 scenario (*.ls4)|*.ls4;*.LS4", FileName = outputBox.Text })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    outputBox.Text = dialog.FileName;
            }
        }

        private void RunClicked(object sender, EventArgs e)
        {
            if (labsat == null || !labsat.IsValid)
            {
                statusLabel.Text = "Load a scenario first.";
                return;
            }
            if (jammerList.Items.Count == 0)
            {
                statusLabel.Text = "At least one jammer is required: add one first.";
                return;
            }

            var args = new CommandLineProcessor.CommandLineArgs
            {
                InputFile = inputFile,
                OutputFile = outputBox.Text,
                Channel = channelBox.SelectedIndex,
                Bits = (int)bitsBox.SelectedItem,
                Divider = (int)dividerBox.SelectedItem,
                CentreFrequencyMHz = (double)centreBox.Value
            };
            // Checked before Configure, so labsat is configured only for a combination that
            // passes.
            var validation = DataRateValidator.ValidateConfiguration(labsat, args.Channel, args.Bits, args.Divider);
            if (!validation.IsValid)
            {
                statusLabel.Text = validation.ErrorMessage;
                return;
            }

            CommandLineProcessor.Configure(labsat, args);
            // A separate list, so Remove during a run does not change what the worker uses, and
            // the worker never reads the ListBox.
            var jammers = jammerList.Items.Cast<NoiseSource>().ToList();

            worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            // processFile runs off the UI thread. ProcessingCompleted casts e.Result to
            // processResults, so processFile must leave one there.
            worker.DoWork += (s, we) => labsat.processFile(s, ref we, jammers);
            // BackgroundWorker raises this on the UI thread. The percentage must stay within 0 to
            // 100, the bar's default range.
            worker.ProgressChanged += (s, pe) => progressBar.Value = pe.ProgressPercentage;
            worker.RunWorkerCompleted += (s, ce) => ProcessingCompleted(ce, args, jammers);

            // Prevents a second concurrent run. ProcessingCompleted re-enables the button on every
            // outcome.
            runButton.Enabled = false;
            cancelButton.Enabled = true;
            progressBar.Value = 0;
            statusLabel.Text = "Processing...";
            stopwatch = Stopwatch.StartNew();
            worker.RunWorkerAsync();
        }

        private void ProcessingCompleted(RunWorkerCompletedEventArgs e, CommandLineProcessor.CommandLineArgs args, List<NoiseSource> jammers)
        {
            stopwatch.Stop();
            runButton.Enabled = true;
            cancelButton.Enabled = false;
            // Error is checked first, because reading e.Result after the work threw raises
            // TargetInvocationException.
            if (e.Error != null)
            {
                statusLabel.Text = $"Error during processing: {e.Error.Message}";
                return;
            }

            var result = (Labsat4.processResults)e.Result;
            statusLabel.Text = result.result;
            if (!result.OK)
                return;

            string outputPath = Path.GetDirectoryName(args.OutputFile);
            string outputName = Path.GetFileNameWithoutExtension(args.OutputFile);
            // Associated files and the summary are written only after success, and both are named
            // after the output file.
            AssociatedFileCopier.CopyAssociatedFiles(args.InputFile, outputPath, outputName);
            string summaryFile = Path.Combine(outputPath, outputName + "_summary.txt");
            CommandLineProcessor.WriteSummaryFile(summaryFile, args, jammers, stopwatch.Elapsed);
            statusLabel.Text += $"{Environment.NewLine}Output: {args.OutputFile}{Environment.NewLine}Summary: {summaryFile}";
        }
    }
}
