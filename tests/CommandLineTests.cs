using System;
using System.IO;
using System.Linq;
using Xunit;

namespace LS4AddChannelName.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void AddsAJammedChannelAndLeavesTheOthersAsTheyAre()
        {
            string scenario = Scenario.Write();
            var args = CommandLineProcessor.Parse(new[] { "-i", scenario + ".ini", "-j", "1576.42,narrow,0,1.0" });

            var console = new StringWriter();
            var standardOutput = Console.Out;
            // Run writes its report to Console.Out, so that is captured here and put back before
            // the checks.
            Console.SetOut(console);
            int exitCode = CommandLineProcessor.Run(args);
            Console.SetOut(standardOutput);
            Assert.Equal(0, exitCode);
            Assert.Contains("  Narrowband signal centered at 1576.420 MHz at 0 dB", console.ToString());

            // With no output option, the result is named after the input with "_Processed"
            // appended.
            string output = scenario + "_Processed";
            var config = new LS4AddChannel.ConfigFile(output);
            Assert.True(config.ParsedOK, config.Description);
            Assert.Equal(3, config.channels);
            Assert.Equal(10000000, config.sampleRate);
            // Channel C carries the same 2048 samples per block as A and B, but at the 8 bits
            // decoded below: 2048 × 2 × 8 / 8 = 4096 bytes.
            Assert.Equal(4096, config.ChannelBlockSize[2]);

            byte[] input = File.ReadAllBytes(scenario + ".LS4");
            byte[] result = File.ReadAllBytes(output + ".LS4");
            // Each output block is the 2048 input bytes (1024 for A, 1024 for B) followed by 4096
            // new bytes, 6144 in all.
            Assert.Equal(Scenario.Blocks * (2048 + 4096), result.Length);
            for (int block = 0; block < Scenario.Blocks; block++)
                Assert.Equal(new ArraySegment<byte>(input, block * 2048, 2048), new ArraySegment<byte>(result, block * 6144, 2048));

            var channelC = Scenario.Unpack(result, 2048, 4096, 8);
            double peak = Scenario.PeakHz(channelC.Select(p => (double)p.I).ToArray(), channelC.Select(p => (double)p.Q).ToArray(), 10e6);
            // 1576.42 − 1575.42 gives the 1 MHz offset; 5 kHz allows about one FFT bin of 10 MHz /
            // 2048 ≈ 4.9 kHz.
            Assert.Equal(1e6, peak, 5000.0);

            string summary = File.ReadAllText(output + "_summary.txt");
            // The summary names the output with lower-case .ls4, though the data file is read as
            // .LS4.
            Assert.Contains("Output File: " + output + ".ls4", summary);
            Assert.Contains("Narrowband signal centered at 1576.420 MHz at 0 dB", summary);
        }

        [Fact]
        public void AChannelPastTheThirdReplacesC()
        {
            // A three-channel input whose C buffer is 1024 bytes, so each block is 3072 bytes.
            string ini = Scenario.TwoChannelIni.Replace("CHN=2", "CHN=3").Replace("BUF_SIZE_C=0", "BUF_SIZE_C=1024");
            string scenario = Scenario.Write(ini, Scenario.Blocks * 3072);

            // With C already present, "-c 3" replaces it: the count stays 3 and C grows to 4096
            // bytes per block.
            Assert.Equal(0, CommandLineProcessor.Run(CommandLineProcessor.Parse(new[] { "-i", scenario + ".ini", "-c", "3", "-j", "1575.42,narrow" })));
            var config = new LS4AddChannel.ConfigFile(scenario + "_Processed");
            Assert.Equal(3, config.channels);
            Assert.Equal(4096, config.ChannelBlockSize[2]);
        }

        [Theory]
        [InlineData("-j 1575.42,narrow", "Input file is required (--input)")]
        [InlineData("-i s.ini", "At least one jammer is required (--jammer)")]
        [InlineData("-i s.ini -j 1575.42,narrow -b 3", "Bits must be 1, 2, 4, 8, or 12")]
        [InlineData("-i s.ini -j 1575.42,narrow -d 5", "Divider must be 1, 2, 3, 4, or 6")]
        [InlineData("-i s.ini -j 1575.42,pulse", "Invalid jammer definition format")]
        [InlineData("-i s.ini -j 1575.42,narrow --loud", "Unknown argument: --loud")]
        [InlineData("-j 1575.42,narrow -i", "Missing value for --input")]
        public void ParseRefusesWhatItCannotRun(string commandLine, string error)
        {
            // Splitting on single spaces makes each token one argument, so the last case ends with
            // -i and nothing after it.
            var args = CommandLineProcessor.Parse(commandLine.Split(' '));

            Assert.False(args.IsValid);
            Assert.Equal(error, args.ErrorMessage);
        }

        [Fact]
        public void HelpAndLoneScenarioPaths()
        {
            // --help is reported even when it follows other arguments.
            Assert.True(CommandLineProcessor.Parse(new[] { "-i", "s.ini", "--help" }).ShowHelp);
            // A lone path without an option is not treated as command-line use, whatever its
            // extension.
            Assert.False(CommandLineProcessor.HasCommandLineArgs(new[] { "scenario.LS4" }));
            Assert.False(CommandLineProcessor.HasCommandLineArgs(new[] { "scenario.ini" }));
            Assert.True(CommandLineProcessor.HasCommandLineArgs(new[] { "-i", "scenario.ini" }));
        }

        [Fact]
        public void RunFailsOnAnotherExtensionOrAScenarioThatDoesNotLoad()
        {
            string scenario = Scenario.Write();
            File.Delete(scenario + ".LS4");

            // An extension other than .ini is refused before anything is loaded.
            Assert.Equal(1, CommandLineProcessor.Run(CommandLineProcessor.Parse(new[] { "-i", scenario + ".bin", "-j", "1575.42,narrow" })));
            // The .ini is present but its .LS4 was deleted, so loading fails.
            Assert.Equal(1, CommandLineProcessor.Run(CommandLineProcessor.Parse(new[] { "-i", scenario + ".ini", "-j", "1575.42,narrow" })));
        }
    }
}
