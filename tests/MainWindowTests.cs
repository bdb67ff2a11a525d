using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace LS4AddChannelName.Tests
{
    /// <summary>
    /// The main window, driven through its own controls (needs a display: run under xvfb-run).
    /// </summary>
    public class MainWindowTests
    {
        [Fact]
        public void RunsTheLoadedScenarioThroughItsControls()
        {
            string scenario = Scenario.Write();
            File.WriteAllText(scenario + ".txt", "receiver notes");

            using (var window = new LS4AddChannel.LS4AddChannel(scenario + ".ini"))
            {
                window.Show();
                Assert.Contains("Associated files: .txt", window.scenarioLabel.Text);
                // The default output is the input path with "_Processed.ls4".
                Assert.Equal(scenario + "_Processed.ls4", window.outputBox.Text);

                // Index 1 is the noise type; the width is left at its default, which the label
                // below expects to be 2 MHz.
                window.jammerTypeBox.SelectedIndex = 1;
                window.powerBox.Value = -3;
                window.addButton.PerformClick();
                Assert.Equal("2.000 MHz wide noise centered at 1575.420 MHz at -3 dB", window.jammerList.Items[0].ToString());

                window.runButton.PerformClick();
                // Another scenario dropped while this one runs leaves its output where it was
                var drop = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { Scenario.Write() + ".ini" }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy);
                // OnDragDrop is protected, so it is invoked by reflection to drop a file without
                // the system's drag machinery.
                typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, new object[] { drop });
                var deadline = DateTime.Now.AddSeconds(60);
                // The run button is enabled again when the worker finishes; DoEvents pumps
                // messages so its completion can reach the window, and the deadline stops a hung
                // run from holding the test forever.
                while (!window.runButton.Enabled && DateTime.Now < deadline)
                    Application.DoEvents();

                Assert.StartsWith("Copy OK", window.statusLabel.Text);
                var config = new LS4AddChannel.ConfigFile(scenario + "_Processed");
                Assert.True(config.ParsedOK, config.Description);
                Assert.Equal(3, config.channels);
                // The associated .txt is copied under the output name.
                Assert.Equal("receiver notes", File.ReadAllText(scenario + "_Processed.txt"));
                Assert.Contains("2.000 MHz wide noise centered at 1575.420 MHz at -3 dB", File.ReadAllText(scenario + "_Processed_summary.txt"));
            }
        }

        [Fact]
        public void RunStartsNothingWithoutAJammerOrPastTheDataRateLimit()
        {
            // At 60 MHz a 12-bit channel C needs 60e6 × 2 × 12 / 8 = 180 MB/s, past the 100 MB/s
            // share.
            string scenario = Scenario.Write(Scenario.TwoChannelIni.Replace("SMP=10000000", "SMP=60000000"));

            using (var window = new LS4AddChannel.LS4AddChannel(scenario + ".ini"))
            {
                window.Show();
                window.runButton.PerformClick();
                Assert.Contains("At least one jammer is required", window.statusLabel.Text);

                window.addButton.PerformClick();
                window.bitsBox.SelectedItem = 12;
                window.runButton.PerformClick();
                Assert.Contains("Channel C: 180.00 MB/s exceeds 100 MB/s per-channel limit", window.statusLabel.Text);

                // Neither refusal starts a worker or writes any output.
                Assert.Null(window.worker);
                Assert.False(File.Exists(scenario + "_Processed.ini"));
            }
        }

        [Fact]
        public void GuideButtonOpensTheTestingGuide()
        {
            using (var window = new LS4AddChannel.LS4AddChannel())
            {
                window.Show();
                TestingGuideForm guide = null;
                // The callback is queued before the click and runs only inside a message loop, so
                // guide is set only if the click runs one, as a modal dialog does; closing it
                // there lets the click return.
                window.BeginInvoke(new Action(() =>
                {
                    guide = Application.OpenForms.OfType<TestingGuideForm>().Single();
                    guide.Close();
                }));
                window.guideButton.PerformClick();

                Assert.NotNull(guide);
            }
        }
    }
}
