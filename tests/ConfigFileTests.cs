using System;
using System.IO;
using Xunit;

namespace LS4AddChannelName.Tests
{
    public class ConfigFileTests
    {
        [Fact]
        public void DescribesAValidScenario()
        {
            var config = new LS4AddChannel.ConfigFile(Scenario.Write());

            Assert.True(config.ParsedOK);
            Assert.Equal(string.Join(Environment.NewLine,
                "File contains 2 channels.",
                "Channel A is 10.00 MHz wide centered at 1575.42 MHz at 2 bit quantization.",
                "Channel B is 10.00 MHz wide centered at 1227.60 MHz at 2 bit quantization.",
                "The recording is 0.02 seconds long.",
                ""), config.Description);
        }

        [Fact]
        public void RefusesScenariosItCannotUse()
        {
            string missingData = Scenario.Write();
            File.Delete(missingData + ".LS4");
            Assert.Equal("Unable to load - Associated .LS4 or .ini not found. Files must be in the same location", Refused(missingData));

            // The message echoes both values, so the sample rate appears even when only the
            // channel count is at fault.
            Assert.Equal("Unable to load - Invalid configuration: channels=4, sampleRate=10000000",
                Refused(Scenario.Write(Scenario.TwoChannelIni.Replace("CHN=2", "CHN=4"))));
            Assert.Equal("Unable to load - Invalid configuration: channels=2, sampleRate=500000",
                Refused(Scenario.Write(Scenario.TwoChannelIni.Replace("SMP=10000000", "SMP=500000"))));

            string badValue = Scenario.Write(Scenario.TwoChannelIni.Replace("SMP=10000000", "SMP=ten"));
            Assert.StartsWith("Unable to load - Invalid value in .ini file: ", Refused(badValue));
            // This open with FileShare.None succeeds only if ConfigFile let go of the .ini after
            // failing to parse it.
            new FileStream(badValue + ".ini", FileMode.Open, FileAccess.Write, FileShare.None).Dispose();

            // One block of 256-byte buffers at 2 bits holds 512 samples
            string smallBlocks = Scenario.TwoChannelIni.Replace("BUF_SIZE_A=1024\nBUF_SIZE_B=1024", "BUF_SIZE_A=256\nBUF_SIZE_B=256");
            // 512 bytes of data is exactly one such block.
            Assert.Equal("Unable to load - File too small: only 512 samples found (minimum 1024 required)",
                Refused(Scenario.Write(smallBlocks, 512)));
        }

        /// <summary>
        /// Asserts that loading failed and returns the reason given.
        /// </summary>
        private static string Refused(string path)
        {
            var config = new LS4AddChannel.ConfigFile(path);
            Assert.False(config.ParsedOK);
            return config.Description;
        }
    }
}
