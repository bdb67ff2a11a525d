/*
 * Builds a resizable help window that shows a fixed GNSS resilience testing guide on six tabs. The
 * constructor calls InitializeGuideForm, which sets the window properties and calls the six
 * Create*Tab methods in a fixed order. Each of those methods passes a hard-coded RTF string to
 * CreateRichTextBox and puts the resulting read-only text box on a new TabPage. A bottom panel
 * holds a Close button. The two fields are written only during construction, and the order in
 * which the tab control and panel are added decides how they dock.
 */
using System.Drawing;
using System.Windows.Forms;

namespace LS4AddChannelName
{
    /// <summary>
    /// Form whose only public entry point is the constructor; all text is compiled in, so nothing
    /// needs loading or passing in before it is shown.
    /// </summary>
    public class TestingGuideForm : Form
    {
        /// <summary>
        /// Container for the six guide pages; it is created and filled once in InitializeGuideForm
        /// and docked to fill whatever space the bottom panel leaves.
        /// </summary>
        private TabControl tabControl;
        /// <summary>
        /// Kept as a field, but it is only referenced while InitializeGuideForm wires its Click
        /// handler and places it on the panel.
        /// </summary>
        private Button closeButton;

        /// <summary>
        /// All controls are built here, before the form is shown, so the guide is complete as soon
        /// as it appears.
        /// </summary>
        public TestingGuideForm()
        {
            InitializeGuideForm();
        }

        /// <summary>
        /// Sets window properties, builds the tabs in display order, then adds the Close panel; the
        /// two Controls.Add calls at the end must stay in their current order for docking to work.
        /// </summary>
        private void InitializeGuideForm()
        {
            this.Text = "GNSS Resilience Testing Guide";
            // Opens at 800x600 but may be resized; MinimumSize stops it shrinking below 700x500.
            this.Size = new Size(800, 600);
            // CenterParent centres the window over its owner when it is shown with an owner, as
            // with ShowDialog.
            this.StartPosition = FormStartPosition.CenterParent;
            this.MinimumSize = new Size(700, 500);
            this.MaximizeBox = true;
            // Only maximise is offered, so the guide can be enlarged for reading but not minimised
            // on its own.
            this.MinimizeBox = false;

            // Fill makes the tab control take every pixel not claimed by docked controls that are
            // laid out before it.
            tabControl = new TabControl
            {
                Dock = DockStyle.Fill
            };

            // The tab strip shows pages in the order they are added here, and the first page added
            // (Overview) is the one selected when the form opens.
            tabControl.TabPages.Add(CreateOverviewTab());
            tabControl.TabPages.Add(CreateQuickStartTab());
            tabControl.TabPages.Add(CreateJammingTypesTab());
            tabControl.TabPages.Add(CreateTestScenariosTab());
            tabControl.TabPages.Add(CreateRecordReplayTab());
            tabControl.TabPages.Add(CreateBestPracticesTab());

            // Docked to the bottom with a fixed height of 45, so it spans the full window width.
            // Its Padding only affects docked children, and the button is placed by Location and
            // Anchor instead.
            Panel bottomPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 45,
                Padding = new Padding(10)
            };

            // The panel has not been docked yet, so bottomPanel.Width is still its default (200).
            // X is therefore 200 - 120 = 80, leaving a 20-pixel gap to the right edge and 45 - 8 -
            // 28 = 9 pixels below. The Bottom|Right anchor keeps those gaps when docking widens
            // the panel, so the button stays in the lower-right corner.
            closeButton = new Button
            {
                Text = "Close",
                Size = new Size(100, 28),
                Location = new Point(bottomPanel.Width - 120, 8),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            // Closing is the only action on the form; the guide has no other state to save or
            // return.
            closeButton.Click += (s, e) => this.Close();
            bottomPanel.Controls.Add(closeButton);

            // WinForms docks controls from the end of the collection backwards. bottomPanel, added
            // second, is docked first and takes the bottom 45 pixels, and the Fill tab control
            // then takes the rest. Reversing these two Adds would let the tab control fill the
            // whole client area and sit under the panel.
            this.Controls.Add(tabControl);
            this.Controls.Add(bottomPanel);
        }

        /// <summary>
        /// Shared factory for every tab body: returns a borderless, read-only, fill-docked
        /// RichTextBox with its content loaded from RTF.
        /// </summary>
        private RichTextBox CreateRichTextBox(string rtfContent)
        {
            // Font is set before the RTF is loaded; ReadOnly stops the reader from editing the
            // guide while still allowing text selection and copying.
            var rtb = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BackColor = Color.White,
                BorderStyle = BorderStyle.None,
                Font = new Font("Segoe UI", 10)
            };
            // Assigning Rtf parses the whole string. Text that is not valid RTF (for example
            // missing the leading {\rtf1 or with unbalanced braces) makes the assignment throw,
            // and the exception escapes the constructor, so any edit to a guide string can stop
            // the form from opening.
            rtb.Rtf = rtfContent;
            // The caller adds the box to a TabPage; since it is docked Fill, it grows with the
            // page.
            return rtb;
        }

        /// <summary>
        /// Builds the first, introductory page; the other Create*Tab methods follow the same three
        /// steps: new TabPage, RTF string, CreateRichTextBox.
        /// </summary>
        private TabPage CreateOverviewTab()
        {
            // The TabPage constructor argument is the label shown on the tab strip.
            var tab = new TabPage("Overview");
            // A verbatim string, so each backslash reaches the RTF parser unchanged as the start
            // of a control word; a literal double quote inside it would have to be written twice.
            // In the RTF, {\b ...} groups scope bold to their braces, \fs28 sets a 14-point
            // heading (font size is in half-points), \par ends a paragraph and \bullet draws a
            // bullet character.
            string rtf = @"{\rtf1\ansi
{\b\fs28 GNSS Resilience Testing Overview\par}
\par
{\b Why Test GNSS Resilience?\par}
GNSS (Global Navigation Satellite Systems) are increasingly critical for modern infrastructure, transportation, timing systems, and countless applications. However, GNSS signals are vulnerable to interference due to their extremely low power levels at the Earth's surface (approximately -130 dBm).\par
\par
Testing receiver resilience to jamming and interference is essential for:\par
\bullet  Validating equipment performance under adverse conditions\par
\bullet  Certification and compliance requirements\par
\bullet  Development of interference mitigation techniques\par
\bullet  Understanding failure modes and recovery behaviour\par
\par
{\b Testing Methods\par}
There are two primary approaches to GNSS resilience testing:\par
\par
{\b 1. Synthetic Jamming (This Software)}\par
Add controlled interference signals to existing LabSat 4 recordings. This method allows precise control over jamming parameters and repeatable test conditions.\par
\par
{\b 2. Record and Replay}\par
Record real-world interference scenarios in controlled environments, then replay them for testing. This captures authentic interference characteristics.\par
\par
{\b Test Environment Requirements\par}
\bullet  RF shielded enclosure or anechoic chamber for radiated testing; calibrated RF cable connections for conducted testing\par
\bullet  Appropriate attenuators to protect receiver inputs\par
\bullet  Documentation of test setup and parameters\par
}";
            // The text box fills the page, so the page itself needs no layout of its own.
            tab.Controls.Add(CreateRichTextBox(rtf));
            return tab;
        }

        private TabPage CreateQuickStartTab()
        {
            // Step-by-step page. Button captions it quotes ('Load Scenario...', 'Browse...',
            // 'Run', 'Add') are plain text, so nothing ties them to real controls if those are
            // renamed.
            var tab = new TabPage("Quick Start");
            // Steps are headings and bullets made with \bullet, not RTF list tables, so
            // renumbering or inserting a step means editing the text by hand.
            string rtf = @"{\rtf1\ansi
{\b\fs28 Quick Start Guide\par}
\par
{\b Step 1: Prepare Your Test Environment\par}
\bullet  Use RF-shielded environment for radiated testing or direct cable connections for conducted testing\par
\bullet  Verify your LabSat 4 is properly configured\par
\par
{\b Step 2: Load a Scenario File\par}
\bullet  Click 'Load Scenario...' or drag and drop a .LS4 or .ini file\par
\bullet  The software will display the scenario details including frequencies and channels\par
\bullet  Verify the scenario contains the GNSS bands you wish to test\par
\par
{\b Step 3: Configure the Noise Channel\par}
\bullet  Select which channel (A, B, or C) will carry the interference signal\par
\bullet  Choose quantisation (8-bit recommended for best quality)\par
\bullet  Set the centre frequency to match your target GNSS band\par
\par
{\b Step 4: Add Jamming Signals\par}
\bullet  Set the jamming centre frequency (e.g., 1575.42 MHz for GPS L1)\par
\bullet  Select the jamming type (narrow band, wideband, or modulated)\par
\bullet  Choose fixed or swept frequency operation\par
\bullet  Set the relative power level\par
\bullet  Click 'Add' to include the jammer in your test\par
\par
{\b Step 5: Generate Output File\par}
\bullet  Optionally, change the default output location using 'Browse...'\par
\bullet  Click 'Run' to generate the modified scenario\par
\bullet  A summary file will be created alongside the output scenario\par
\par
{\b Step 6: Replay and Test\par}
\bullet  Load the generated file onto your LabSat 4\par
\bullet  Connect to your device under test\par
\bullet  Monitor receiver behaviour during jamming periods\par
}";
            tab.Controls.Add(CreateRichTextBox(rtf));
            return tab;
        }

        private TabPage CreateJammingTypesTab()
        {
            // Page describing the bandwidth types and frequency behaviours of jamming signals,
            // plus suggested power levels.
            var tab = new TabPage("Jamming Types");
            // Uses \fs24 (12-point) for section headings under the \fs28 title, giving two heading
            // levels; the numbered steps near the end are literal "1." text followed by \par.
            string rtf = @"{\rtf1\ansi
{\b\fs28 Understanding Jamming Signal Types\par}
\par
{\b\fs24 Signal Bandwidth Types\par}
\par
{\b Narrow Band (CW - Continuous Wave)\par}
A single-frequency carrier signal. This is the simplest form of interference and represents basic jamming devices or unintentional interference from transmitters.\par
\bullet  Use case: Testing basic interference rejection\par
\bullet  Typical J/S (Jammer to Signal) ratio for effect: 20-40 dB\par
\bullet  Receiver behaviour: May cause tracking loop stress on affected PRN codes\par
\par
{\b Wideband Noise (Barrage Jamming)\par}
White noise spread across a specified bandwidth. This type of jamming affects all signals within the band equally and is harder to filter.\par
\bullet  Use case: Testing broadband interference scenarios\par
\bullet  Typical bandwidth: 2-20 MHz\par
\bullet  Receiver behaviour: Raises noise floor, degrades all signals simultaneously\par
\par
{\b Modulated Data (QPSK)\par}
Structured interference that mimics legitimate communication signals. This can be more effective at disrupting receivers due to correlation effects.\par
\bullet  Use case: Testing against sophisticated interference\par
\bullet  Typical bandwidth: 1-10 MHz\par
\bullet  Receiver behaviour: May cause false acquisitions or tracking errors\par
\par
{\b\fs24 Frequency Behaviour\par}
\par
{\b Fixed Frequency\par}
The jamming signal remains at a constant centre frequency. Easiest for receivers to detect and potentially filter.\par
\par
{\b Swept Frequency (Chirp)\par}
The jamming signal sweeps across a frequency range. This is more difficult for receivers to filter and can affect multiple frequency bands sequentially.\par
\bullet  Sweep rate: Typically, 1-10 MHz/s\par
\bullet  Sweep range: Typically, 2-20 MHz\par
\par
{\b\fs24 Recommended Test Levels\par}
\par
Start with high jamming levels and decrease gradually.\par
1. Initial relative power: 0dB\par
2. Decrease power in 3-6dB steps.\par
3. The individual channel attenuation feature on the LabSat 4 web server can be used to achieve this.\par
\par
Monitor receiver metrics: C/N0, position accuracy, time to re-acquire.\par
}";
            tab.Controls.Add(CreateRichTextBox(rtf));
            return tab;
        }

        private TabPage CreateTestScenariosTab()
        {
            // Page listing six worked test scenarios, each with Objective, Setup and Measurements
            // labels.
            var tab = new TabPage("Test Scenarios");
            // {\b Objective:} closes the bold group before the colon's following text, so only the
            // label is bold and the sentence after it is normal weight. \lquote and \rquote
            // produce curly single quotes around mute.
            string rtf = @"{\rtf1\ansi
{\b\fs28 Recommended Test Scenarios\par}
\par
{\b\fs24 Scenario 1: Basic Interference Threshold\par}
{\b Objective:} Determine the J/S (Jammer to Signal) ratio at which the receiver loses lock.\par
{\b Setup:}\par
\bullet  Use narrow band jamming at the L1 centre frequency (1575.42 MHz)\par
\bullet  Start at -20 dB relative power\par
\bullet  Increase in 3 dB steps\par
{\b Measurements:} Record C/N0, position error, and lock status at each level.\par
\par
{\b\fs24 Scenario 2: Acquisition Under Jamming\par}
{\b Objective:} Test the receiver's ability to acquire satellites in the presence of interference.\par
{\b Setup:}\par
\bullet  Apply jamming before starting the receiver\par
\bullet  Use wideband noise at moderate power level\par
{\b Measurements:} Time to first fix (TTFF), number of satellites tracked.\par
\par
{\b\fs24 Scenario 3: Recovery After Jamming\par}
{\b Objective:} Measure how quickly the receiver recovers after jamming ends.\par
{\b Setup:}\par
\bullet  Establish normal tracking\par
\bullet  Apply high-level jamming (0 dB) for 30-60 seconds\par
\bullet  Remove jamming and monitor recovery\par
\bullet  The individual channel attenuation feature on the LabSat 4 web server includes the ability to \lquote mute\rquote  individual channels which can be used to achieve this.\par
{\b Measurements:} Re-acquisition time, position accuracy during recovery.\par
\par
{\b\fs24 Scenario 4: Swept Frequency Jamming\par}
{\b Objective:} Test resilience to frequency-agile interference.\par
{\b Setup:}\par
\bullet  Configure swept jamming across L1 band\par
\bullet  Sweep rate: 1-5 MHz/s\par
\bullet  Sweep range: 10 MHz centred on L1\par
{\b Measurements:} Tracking stability, position jumps during sweeps.\par
\par
{\b\fs24 Scenario 5: Multi-Frequency Attack\par}
{\b Objective:} Test receivers using multiple GNSS frequencies.\par
{\b Setup:}\par
\bullet  Add jammers on L1 (1575.42 MHz) and L5 (1176.45 MHz)\par
\bullet  Test with one band jammed, then both\par
{\b Measurements:} Fallback behaviour, accuracy with partial jamming.\par
\par
{\b\fs24 Scenario 6: Real-World Interference Profile\par}
{\b Objective:} Simulate common interference sources.\par
{\b Setup:}\par
\bullet  Use modulated jamming to simulate communication signals\par
\bullet  Apply intermittent jamming (on/off cycles)\par
\bullet  The individual channel attenuation feature on the LabSat 4 web server includes the ability to \lquote mute\rquote  individual channels which can be used to achieve this.\par
{\b Measurements:} False position reports, timing errors.\par
}";
            tab.Controls.Add(CreateRichTextBox(rtf));
            return tab;
        }

        private TabPage CreateRecordReplayTab()
        {
            // The ampersand appears as-is in the label because TabPage text is not parsed for
            // mnemonic shortcuts the way button captions are.
            var tab = new TabPage("Record & Replay");
            // Same RTF structure as the other pages: \fs24 section headings, bold sub-labels, and
            // numbered procedures written as plain numbered paragraphs.
            string rtf = @"{\rtf1\ansi
{\b\fs28 Record and Replay Testing Method\par}
\par
{\b\fs24 Overview\par}
An alternative to synthetic jamming is recording real interference scenarios and replaying them. This captures authentic signal characteristics that may be difficult to synthesize.\par
\par
{\b\fs24 When to Use Record & Replay\par}
\bullet  Capturing specific real-world interference signatures\par
\bullet  Regulatory compliance testing with standardized profiles\par
\bullet  Investigating reported interference incidents\par
\bullet  Creating reference recordings for comparative testing\par
\par
{\b\fs24 Recording Setup\par}
\par
{\b Equipment Required:}\par
\bullet  LabSat 4 in record mode\par
\bullet  Appropriate GNSS antenna\par
\bullet  Controlled jamming source (radiated use only in RF shielded environment)\par
\bullet  RF combiner to merge GNSS and jamming signals\par
\bullet  Calibrated attenuators\par
\par
{\b Recording Procedure:}\par
1. Set up LabSat 4 with desired frequency bands and bandwidth\par
2. Connect GNSS antenna through combiner\par
3. Connect calibrated jamming source to combiner\par
4. Begin recording clean GNSS signals\par
5. Introduce jamming at known power levels\par
6. Vary jamming parameters as needed\par
7. End recording and document all parameters\par
\par
{\b\fs24 Creating a Jamming Profile Library\par}
\par
Build a collection of standard test recordings:\par
\par
{\b Basic Profiles:}\par
\bullet  CW (Continuous Wave) interference at multiple power levels\par
\bullet  Wideband noise at standard bandwidths\par
\bullet  Swept frequency at various rates\par
\par
{\b Advanced Profiles:}\par
\bullet  Pulsed interference patterns\par
\bullet  Multi-tone interference\par
\bullet  Modulated interference (chirp, DSSS)\par
\par
{\b\fs24 Replay Testing\par}
\par
1. Load recorded scenario into LabSat 4\par
2. Connect to device under test via RF cable\par
3. Use appropriate attenuation (typically 30-40 dB total)\par
4. Monitor receiver metrics during replay\par
5. Document results with reference to recording parameters\par
\par
{\b Advantages:}\par
\bullet  Captures real-world signal imperfections\par
\bullet  Includes multipath and atmospheric effects from original recording\par
\bullet  Exactly repeatable test conditions\par
\bullet  Can share recordings between test facilities\par
}";
            tab.Controls.Add(CreateRichTextBox(rtf));
            return tab;
        }

        private TabPage CreateBestPracticesTab()
        {
            // Last tab in the strip, since it is the last one added in InitializeGuideForm.
            var tab = new TabPage("Best Practices");
            // The longest guide string. Every group it opens with a brace must be closed before
            // the final closing brace, or the Rtf assignment in CreateRichTextBox throws.
            string rtf = @"{\rtf1\ansi
{\b\fs28 Best Practices for GNSS Resilience Testing\par}
\par
{\b\fs24 Test Environment\par}
\par
{\b RF Shielding:}\par
\bullet  Conduct radiated tests in an RF-shielded enclosure; conducted tests via cable do not require RF shielding\par
\bullet  Verify shielding effectiveness before testing\par
\bullet  Use filtered power and signal feedthroughs\par
\bullet  Maintain shielding integrity during test operations\par
\par
{\b Cable Connections:}\par
\bullet  Use high-quality, calibrated RF cables\par
\bullet  Verify cable losses at frequencies of interest\par
\bullet  Include appropriate attenuators to protect receiver inputs\par
\bullet  Document entire RF chain with losses at each point\par
\par
{\b\fs24 Test Methodology\par}
\par
{\b Baseline First:}\par
\bullet  Always establish receiver performance without jamming\par
\bullet  Record C/N0 levels for all tracked satellites\par
\bullet  Document position accuracy and stability\par
\bullet  Verify timing performance if applicable\par
\par
{\b Gradual Escalation:}\par
\bullet  Start with lowest jamming levels\par
\bullet  Increase in controlled steps (3-6 dB increments)\par
\bullet  Allow receiver to stabilize at each level\par
\bullet  Document behaviour at each step\par
\par
{\b Multiple Trials:}\par
\bullet  Repeat each test multiple times\par
\bullet  Use statistical analysis of results\par
\bullet  Account for constellation geometry variations\par
\bullet  Test at different times of day if possible\par
\par
{\b\fs24 Documentation\par}
\par
{\b Record All Parameters:}\par
\bullet  Jamming type, frequency, bandwidth, power level\par
\bullet  Test date, time, and duration\par
\bullet  Receiver firmware version\par
\bullet  Antenna and cable configuration\par
\bullet  Satellite constellation (GDOP, number of SVs)\par
\par
{\b Performance Metrics:}\par
\bullet  C/N0 degradation vs. J/S ratio\par
\bullet  Position error (horizontal and vertical)\par
\bullet  Time to lose lock / time to re-acquire\par
\bullet  Number of satellites tracked\par
\bullet  Any anomalous behaviour or failure modes\par
\par
{\b\fs24 Safety and Compliance\par}
\par
{\b Legal Requirements:}\par
\bullet  Ensure all testing complies with local regulations\par
\bullet  Obtain necessary permits if required\par
\bullet  Document compliance measures\par
\bullet  Never transmit jamming signals over the air outside of an RF-shielded environment\par
\par
{\b Equipment Protection:}\par
\bullet  Use appropriate signal levels to avoid damage\par
\bullet  Include DC blocks if needed\par
\bullet  Monitor for overheating during extended tests\par
\bullet  Have emergency shutdown procedures\par
\par
{\b\fs24 Interpreting Results\par}
\par
{\b Key Thresholds:}\par
\bullet  Degradation onset: First measurable performance impact\par
\bullet  Accuracy threshold: Position error exceeds specification\par
\bullet  Loss of lock: Receiver stops tracking\par
\bullet  Recovery time: Time to return to normal operation\par
\par
{\b Comparative Analysis:}\par
\bullet  Compare results against manufacturer specifications\par
\bullet  Benchmark against other receivers if possible\par
\bullet  Consider application-specific requirements\par
\bullet  Document any unexpected behaviours\par
}";
            // Added like the other pages; CreateRichTextBox adds no scrolling setup of its own, so
            // long text relies on the RichTextBox's built-in scroll bars.
            tab.Controls.Add(CreateRichTextBox(rtf));
            return tab;
        }
    }
}
