/*
 * Turns a command-line argument array into settings and runs a headless pass that loads a LabSat 4
 * scenario, writes a noise channel built from jammer definitions, and records a summary.
 * HasCommandLineArgs decides whether this path is taken at all. Parse fills a CommandLineArgs,
 * calling ParseJammer once per --jammer value, and stops at the first error. Run relies on a
 * result that passed Parse's checks, in particular a non-null InputFile. It applies that result to
 * a Labsat4 through Configure, turns each JammerDefinition into a NoiseSource with
 * CreateNoiseSource, runs Labsat4.processFile and then calls WriteSummaryFile.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LS4AddChannelName
{
    /// <summary>
    /// Processes command-line arguments for headless resilience testing operations.
    /// </summary>
    internal class CommandLineProcessor
    {
        /// <summary>
        /// Holds the parsed options, whose defaults stand when an option is absent; IsValid and
        /// ErrorMessage carry the first parse or validation failure, because Parse stops as soon as
        /// IsValid is cleared.
        /// </summary>
        public class CommandLineArgs
        {
            public string InputFile { get; set; }
            public string OutputFile { get; set; }
            /// <summary>
            /// Run prints this as a letter by offset from 'A', so the default 2 prints C.
            /// </summary>
            public int Channel { get; set; } = 2; // 0=A, 1=B, 2=C (default C for noise)
            public int Bits { get; set; } = 8;
            public int Divider { get; set; } = 1;
            public double CentreFrequencyMHz { get; set; } = 1575.42; // L1 default
            /// <summary>
            /// Each --jammer option appends one entry in command-line order, and Parse rejects a
            /// run that leaves this empty.
            /// </summary>
            public List<JammerDefinition> Jammers { get; set; } = new List<JammerDefinition>();
            public bool ShowHelp { get; set; } = false;
            /// <summary>
            /// Starts true so options that parse cleanly leave it set; any failure clears it.
            /// </summary>
            public bool IsValid { get; set; } = true;
            public string ErrorMessage { get; set; }
        }

        /// <summary>
        /// One jammer as ParseJammer reads it, in MHz; CreateNoiseSource scales every frequency
        /// field to Hz, and defaults apply to fields the definition omits or that fail to parse.
        /// </summary>
        public class JammerDefinition
        {
            public double FrequencyMHz { get; set; }
            public string Type { get; set; } = "narrow"; // narrow, wide, modulated
            public double BandwidthMHz { get; set; } = 2.0;
            /// <summary>
            /// ParseJammer clamps this to 0.01–1.0, so 1.5 becomes 1.0 and 0 becomes 0.01.
            /// </summary>
            public double Power { get; set; } = 1.0;
            public bool IsSweep { get; set; } = false;
            /// <summary>
            /// Rate and range are read and used only when IsSweep is set.
            /// </summary>
            public double SweepRateMHzPerSec { get; set; } = 2.0;
            public double SweepRangeMHz { get; set; } = 2.0;
        }

        /// <summary>
        /// Returns false for no arguments or when the first argument ends in .ls4 or .ini in any
        /// case, so a bare scenario path is not taken as options; any other first argument, even
        /// one Parse will reject, selects command-line mode.
        /// </summary>
        public static bool HasCommandLineArgs(string[] args)
        {
            if (args.Length == 0) return false;
            // Don't treat file paths as command-line args for file open operations
            if (args[0].EndsWith(".ls4", StringComparison.OrdinalIgnoreCase) ||
                args[0].EndsWith(".ini", StringComparison.OrdinalIgnoreCase))
                return false;
            return true;
        }

        /// <summary>
        /// Parses command-line arguments into a CommandLineArgs structure.
        /// </summary>
        public static CommandLineArgs Parse(string[] args)
        {
            var result = new CommandLineArgs();

            for (int i = 0; i < args.Length; i++)
            {
                // Option names match case-insensitively because they are lowered here, while
                // values are read from the untouched args so file paths keep their case.
                string arg = args[i].ToLower();

                // An exception inside one option becomes an error message and ends parsing instead
                // of escaping Parse.
                try
                {
                    switch (arg)
                    {
                        case "--help":
                        case "-h":
                        case "-?":
                            // Help returns at once, so later options are ignored and the
                            // required-argument checks below are skipped; options before it have
                            // already been applied.
                            result.ShowHelp = true;
                            return result;

                        case "-i":
                        case "--input":
                            // Each value option consumes the next element by pre-incrementing i,
                            // so the loop's own increment then moves past the value; a missing
                            // value at the end is an error.
                            if (i + 1 < args.Length)
                                result.InputFile = args[++i];
                            else
                            {
                                result.IsValid = false;
                                result.ErrorMessage = "Missing value for --input";
                            }
                            break;

                        case "-o":
                        case "--output":
                            if (i + 1 < args.Length)
                                result.OutputFile = args[++i];
                            else
                            {
                                result.IsValid = false;
                                result.ErrorMessage = "Missing value for --output";
                            }
                            break;

                        case "-c":
                        case "--channel":
                            if (i + 1 < args.Length)
                            {
                                string ch = args[++i].ToUpper();
                                // Letters map to 0–2 and anything else is tried as a number; a
                                // non-numeric value quietly becomes 2, so "x" gives 2 and "1"
                                // gives 1.
                                result.Channel = ch switch
                                {
                                    "A" => 0,
                                    "B" => 1,
                                    "C" => 2,
                                    _ => int.TryParse(ch, out int c) ? c : 2
                                };
                            }
                            else
                            {
                                result.IsValid = false;
                                result.ErrorMessage = "Missing value for --channel";
                            }
                            break;

                        case "--bits":
                        case "-b":
                            // Because && short-circuits, i advances only when a value exists; a
                            // present but non-numeric value is still consumed and reported as
                            // invalid.
                            if (i + 1 < args.Length && int.TryParse(args[++i], out int bits))
                            {
                                // Only these widths pass, so 3 or 16 set an error instead of Bits.
                                if (bits == 1 || bits == 2 || bits == 4 || bits == 8 || bits == 12)
                                    result.Bits = bits;
                                else
                                {
                                    result.IsValid = false;
                                    result.ErrorMessage = "Bits must be 1, 2, 4, 8, or 12";
                                }
                            }
                            else
                            {
                                result.IsValid = false;
                                result.ErrorMessage = "Invalid value for --bits";
                            }
                            break;

                        case "-d":
                        case "--divider":
                            if (i + 1 < args.Length && int.TryParse(args[++i], out int div))
                            {
                                if (div == 1 || div == 2 || div == 3 || div == 4 || div == 6)
                                    result.Divider = div;
                                else
                                {
                                    result.IsValid = false;
                                    result.ErrorMessage = "Divider must be 1, 2, 3, 4, or 6";
                                }
                            }
                            else
                            {
                                result.IsValid = false;
                                result.ErrorMessage = "Invalid value for --divider";
                            }
                            break;

                        case "-f":
                        case "--centre":
                        case "--center":
                            // double.TryParse uses the current culture, so the decimal separator
                            // expected here follows the machine's settings.
                            if (i + 1 < args.Length && double.TryParse(args[++i], out double freq))
                            {
                                result.CentreFrequencyMHz = freq;
                            }
                            else
                            {
                                result.IsValid = false;
                                result.ErrorMessage = "Invalid value for --centre";
                            }
                            break;

                        case "-j":
                        case "--jammer":
                            if (i + 1 < args.Length)
                            {
                                var jammer = ParseJammer(args[++i]);
                                // A null from ParseJammer means the definition string was
                                // malformed, and the whole parse fails rather than skipping that
                                // jammer.
                                if (jammer != null)
                                    result.Jammers.Add(jammer);
                                else
                                {
                                    result.IsValid = false;
                                    result.ErrorMessage = "Invalid jammer definition format";
                                }
                            }
                            else
                            {
                                result.IsValid = false;
                                result.ErrorMessage = "Missing value for --jammer";
                            }
                            break;

                        default:
                            // Words without a leading '-' are ignored silently; only unknown
                            // dash-prefixed options are errors.
                            if (arg.StartsWith("-"))
                            {
                                result.IsValid = false;
                                result.ErrorMessage = $"Unknown argument: {args[i]}";
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    result.IsValid = false;
                    result.ErrorMessage = $"Error parsing arguments: {ex.Message}";
                }

                // Stopping here keeps ErrorMessage describing the first failure rather than a
                // later one.
                if (!result.IsValid)
                    break;
            }

            // Validate required arguments
            if (result.IsValid && !result.ShowHelp)
            {
                // Input is checked before jammers, so a run missing both reports only the missing
                // input.
                if (string.IsNullOrEmpty(result.InputFile))
                {
                    result.IsValid = false;
                    result.ErrorMessage = "Input file is required (--input)";
                }
                else if (result.Jammers.Count == 0)
                {
                    result.IsValid = false;
                    result.ErrorMessage = "At least one jammer is required (--jammer)";
                }
            }

            return result;
        }

        /// <summary>
        /// Parses a jammer definition string.
        /// Format: "freq,type,bandwidth,power[,sweep,rate,range]"
        /// Examples:
        ///   "1575.42,narrow,0,1.0"
        ///   "1575.42,wide,2.0,0.5"
        ///   "1575.42,narrow,0,1.0,sweep,5.0,4.0"
        /// </summary>
        internal static JammerDefinition ParseJammer(string definition)
        {
            // Splits on commas; frequency and type are both needed, so "1575.42" alone returns
            // null.
            var parts = definition.Split(',');
            if (parts.Length < 2) return null;

            var jammer = new JammerDefinition();

            // Frequency (required)
            if (!double.TryParse(parts[0], out double freq))
                return null;
            // An unparsable frequency has already returned null above, so every returned jammer
            // has one.
            jammer.FrequencyMHz = freq;

            // Type (required)
            jammer.Type = parts[1].ToLower();
            // Type is lowered first, so "Wide" is accepted and stored as "wide"; any other word
            // rejects the whole definition.
            if (jammer.Type != "narrow" && jammer.Type != "wide" && jammer.Type != "modulated")
                return null;

            // Bandwidth (optional)
            if (parts.Length > 2 && double.TryParse(parts[2], out double bw))
                jammer.BandwidthMHz = bw;

            // Power (optional, default 1.0)
            if (parts.Length > 3 && double.TryParse(parts[3], out double power))
                jammer.Power = Math.Min(Math.Max(power, 0.01), 1.0);

            // Sweep parameters (optional)
            if (parts.Length > 4 && parts[4].ToLower() == "sweep")
            {
                // Field 4 must be the word "sweep" for rate and range to be read; any other word
                // there leaves fields 4–6 unused. For "1575.42,narrow,0,1.0,sweep,5.0,4.0" this
                // gives rate 5.0 and range 4.0.
                jammer.IsSweep = true;

                if (parts.Length > 5 && double.TryParse(parts[5], out double sweepRate))
                    jammer.SweepRateMHzPerSec = sweepRate;

                if (parts.Length > 6 && double.TryParse(parts[6], out double sweepRange))
                    jammer.SweepRangeMHz = sweepRange;
            }

            // Optional fields that fail to parse keep their defaults instead of rejecting the
            // definition, so "1575.42,wide,x" keeps a bandwidth of 2.0 MHz.
            return jammer;
        }

        public static void PrintHelp()
        {
            // In this verbatim string each doubled quote prints as one double-quote character.
            Console.WriteLine(@"
LS4ResilienceTester - GNSS Resilience Testing Utility

Usage:
  LS4ResilienceTester.exe [options]
  LS4ResilienceTester.exe                     (launch GUI)

Options:
  -i, --input <file>      Input LabSat 4 file (.ls4 or .ini) [required]
  -o, --output <file>     Output file path [default: input_Processed.ls4]
  -c, --channel <A|B|C>   Noise channel to add/replace [default: C]
  -b, --bits <n>          Bits per sample: 1, 2, 4, 8, 12 [default: 8]
  -d, --divider <n>       Sample rate divider: 1, 2, 3, 4, 6 [default: 1]
  -f, --centre <MHz>      Noise channel centre frequency [default: 1575.42]
  -j, --jammer <def>      Add a jammer (can be repeated)
  -h, --help              Show this help

Jammer definition format:
  freq,type,bandwidth,power[,sweep,rate,range]

  freq      - Centre frequency in MHz (e.g., 1575.42)
  type      - Signal type: narrow, wide, or modulated
  bandwidth - Bandwidth in MHz (0 for narrow, 2.0 typical for wide)
  power     - Relative power 0.01-1.0 (1.0 = full power)
  sweep     - Optional: add 'sweep' to enable frequency sweeping
  rate      - Sweep rate in MHz/second
  range     - Sweep range in MHz

Examples:
  # Add a narrowband jammer at GPS L1
  LS4ResilienceTester.exe -i scenario.ls4 -j ""1575.42,narrow,0,1.0""

  # Add wideband noise at L1 and L2
  LS4ResilienceTester.exe -i scenario.ls4 -o output.ls4 -c C -b 8 ^
    -j ""1575.42,wide,2.0,0.5"" -j ""1227.60,wide,2.0,0.5""

  # Add a swept jammer
  LS4ResilienceTester.exe -i scenario.ls4 -j ""1575.42,narrow,0,1.0,sweep,5.0,4.0""

  # Full example with all options
  LS4ResilienceTester.exe -i input.ls4 -o output.ls4 -c C -b 8 -d 1 ^
    -f 1575.42 -j ""1575.42,modulated,2.0,0.8""
");
        }

        /// <summary>
        /// Runs the resilience test from command-line arguments.
        /// </summary>
        public static int Run(CommandLineArgs args)
        {
            // Returns 0 on success and 1 on any failure; errors go to standard error, and progress
            // and results go to standard output.
            Console.WriteLine("LS4ResilienceTester - Command Line Mode");
            Console.WriteLine("========================================");

            // Check the input file extension
            string inputFile = args.InputFile;
            string ext = Path.GetExtension(inputFile).ToLower();
            // The extension check ignores case, so "run.LS4" passes; a relative name like
            // "scen.ls4" has an empty directory and gives base path "scen".
            if (ext != ".ls4" && ext != ".ini")
            {
                Console.Error.WriteLine("Error: Input file must be .ls4 or .ini");
                return 1;
            }

            // Remove extension - Labsat4 expects path without extension
            string basePath = Path.Combine(
                Path.GetDirectoryName(inputFile),
                Path.GetFileNameWithoutExtension(inputFile));

            Console.WriteLine($"Loading: {args.InputFile}");

            // Load the file
            var labsat = new Labsat4(basePath);
            // IsValid reflects whether the scenario's configuration parsed; Description is printed
            // on success and failure alike.
            if (!labsat.IsValid)
            {
                Console.Error.WriteLine($"Error: Failed to load input file - {labsat.Description}");
                return 1;
            }

            Console.WriteLine($"  {labsat.Description}");

            // Configure output
            string outputFile = args.OutputFile ??= Path.Combine(
                Path.GetDirectoryName(args.InputFile),
                Path.GetFileNameWithoutExtension(args.InputFile) + "_Processed.ls4");

            // The ??= above writes the default back into args.OutputFile, which Configure and
            // WriteSummaryFile both read, so "d/scen.ls4" gives "d/scen_Processed.ls4". Configure
            // must run before processFile, which reads the fields it sets.
            Configure(labsat, args);
            // The output directory and name are read back for the summary path, and ".ls4" is
            // re-added when the output is printed.
            string outputDir = labsat.OutputPath;
            string outputName = labsat.OutputName;

            Console.WriteLine($"\nNoise Channel Configuration:");
            Console.WriteLine($"  Channel: {(char)('A' + args.Channel)}");
            Console.WriteLine($"  Centre: {args.CentreFrequencyMHz:F3} MHz");
            Console.WriteLine($"  Bits: {args.Bits}");
            Console.WriteLine($"  Divider: {args.Divider}");

            // Create noise sources
            var noiseSources = new List<NoiseSource>();
            Console.WriteLine($"\nJammers ({args.Jammers.Count}):");

            foreach (var jammer in args.Jammers)
            {
                // Noise sources keep the jammers' command-line order, and each is printed through
                // NoiseSource's own ToString.
                var noise = CreateNoiseSource(jammer);
                noiseSources.Add(noise);
                Console.WriteLine($"  {noise}");
            }

            // Start processing
            Console.WriteLine($"\nOutput: {outputFile}");
            Console.WriteLine();

            // Timing covers noise-source setup output and processing, but not loading.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            int lastProgress = -1;

            // Create a background worker for progress reporting
            var worker = new System.ComponentModel.BackgroundWorker();
            // processFile casts its sender to BackgroundWorker and reports through it, so a worker
            // is made without RunWorkerAsync and the work runs on this thread; ReportProgress
            // throws unless this flag is true.
            worker.WorkerReportsProgress = true;
            worker.ProgressChanged += (s, e) =>
            {
                int progress = e.ProgressPercentage;
                // Repeated percentages are skipped and '\r' rewrites the same console line, so the
                // line changes only when the whole-number percentage does.
                if (progress != lastProgress && progress <= 100)
                {
                    lastProgress = progress;
                    Console.Write($"\rProcessing: {progress}%");
                }
            };

            // processFile stores its processResults in this object's Result; it is passed by ref
            // and read after the call.
            var workerArgs = new System.ComponentModel.DoWorkEventArgs(null);

            try
            {
                labsat.processFile(worker, ref workerArgs, noiseSources);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"\nError during processing: {ex.Message}");
                return 1;
            }

            stopwatch.Stop();
            // Printed in all cases so the line ends at 100% whatever value was last drawn.
            Console.WriteLine($"\rProcessing: 100%");

            // Every return path of processFile sets Result to a processResults, so this cast finds
            // one.
            var result = (Labsat4.processResults)workerArgs.Result;
            if (!result.OK)
            {
                Console.Error.WriteLine($"\nError: {result.result}");
                return 1;
            }

            // Write summary file
            string summaryFile = Path.Combine(outputDir, outputName + "_summary.txt");
            // The summary is written only after a successful run, beside the output as
            // "<name>_summary.txt".
            WriteSummaryFile(summaryFile, args, noiseSources, stopwatch.Elapsed);

            Console.WriteLine($"\nCompleted successfully!");
            Console.WriteLine($"  Time: {stopwatch.Elapsed.TotalSeconds:F2} seconds");
            Console.WriteLine($"  Output: {Path.Combine(outputDir, outputName)}.ls4");
            Console.WriteLine($"  Summary: {summaryFile}");

            return 0;
        }

        /// <summary>
        /// Points a loaded scenario at the output file and the noise channel that args describe.
        /// </summary>
        internal static void Configure(Labsat4 labsat, CommandLineArgs args)
        {
            // Only the directory and base name are kept, so "out/x.ls4" gives path "out" and name
            // "x".
            labsat.OutputPath = Path.GetDirectoryName(args.OutputFile);
            labsat.OutputName = Path.GetFileNameWithoutExtension(args.OutputFile);

            // Set noise channel parameters
            labsat.AddNoiseChannelNumber = args.Channel;
            // MHz become Hz, and the cast drops any fraction of a Hz.
            labsat.AddNoiseCentreFrequency = (long)(args.CentreFrequencyMHz * 1e6);
            labsat.AddNoiseBits = args.Bits;
            labsat.AddNoiseDivisor = args.Divider;
        }

        /// <summary>
        /// Makes the noise source that a jammer definition describes.
        /// </summary>
        internal static NoiseSource CreateNoiseSource(JammerDefinition jammer)
        {
            var noise = new NoiseSource();
            // Hz with the fraction truncated.
            noise.NoiseCentreFrequency_Hz = (long)(jammer.FrequencyMHz * 1e6);
            // Power has already been clamped to 0.01–1.0 by ParseJammer and is used directly.
            noise.Amplitude = jammer.Power;

            // A narrow jammer ignores its bandwidth field and gets zero width; wide and modulated
            // both use it, and only "modulated" sets WidebandIsModulatedData.
            if (jammer.Type == "narrow")
            {
                noise.NoiseWidth_Hz = 0;
            }
            else
            {
                noise.NoiseWidth_Hz = (long)(jammer.BandwidthMHz * 1e6);
                noise.WidebandIsModulatedData = (jammer.Type == "modulated");
            }

            // When not sweeping, the sweep fields are left as NoiseSource sets them; otherwise a
            // rate of 5.0 MHz/s becomes 5e6 Hz/s.
            if (jammer.IsSweep)
            {
                noise.FrequencySweepRate_HzPerSec = jammer.SweepRateMHzPerSec * 1e6;
                noise.FrequencySweepRange_Hz = (long)(jammer.SweepRangeMHz * 1e6);
            }

            return noise;
        }

        internal static void WriteSummaryFile(string path, CommandLineArgs args, List<NoiseSource> jammers, TimeSpan elapsed)
        {
            // StreamWriter with only a path overwrites any existing file, and the using block
            // closes it even if a write throws.
            using (var writer = new StreamWriter(path))
            {
                writer.WriteLine("LS4 Resilience Testing Utility - Processing Summary");
                // Local machine time.
                writer.WriteLine($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                writer.WriteLine();
                writer.WriteLine("------------------------------------------------------------------------");
                writer.WriteLine("Input/Output Configuration");
                writer.WriteLine();
                writer.WriteLine($"Input File: {args.InputFile}");
                writer.WriteLine($"Output File: {args.OutputFile}");
                writer.WriteLine();
                writer.WriteLine("------------------------------------------------------------------------");
                writer.WriteLine("Noise Channel Configuration");
                writer.WriteLine();
                writer.WriteLine($"Channel: {(char)('A' + args.Channel)}");
                writer.WriteLine($"Centre Frequency: {args.CentreFrequencyMHz:F3} MHz");
                writer.WriteLine($"Bits per Sample: {args.Bits}");
                writer.WriteLine($"Sample Rate Divider: {args.Divider}");
                writer.WriteLine();
                writer.WriteLine("------------------------------------------------------------------------");
                writer.WriteLine("Summary of added signals");
                writer.WriteLine();

                // One line per noise source, in processing order, from NoiseSource's ToString.
                foreach (var jammer in jammers)
                {
                    writer.WriteLine(jammer.ToString());
                }

                writer.WriteLine();
                writer.WriteLine("------------------------------------------------------------------------");
                writer.WriteLine("Processing Statistics");
                writer.WriteLine();
                // Hours is the hours component of the duration, not its total; the Total Seconds
                // line gives the full length.
                writer.WriteLine($"Processing Time: {elapsed.Hours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}.{elapsed.Milliseconds:000}");
                writer.WriteLine($"Total Seconds: {elapsed.TotalSeconds:F3}");
                writer.WriteLine();
            }
        }
    }
}
