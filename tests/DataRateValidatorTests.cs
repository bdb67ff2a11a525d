using Xunit;

namespace LS4AddChannelName.Tests
{
    public class DataRateValidatorTests
    {
        /// <summary>
        /// Bit widths and dividers of A, B and C in order; the last three arguments below are the
        /// added channel's index, bits and divider.
        /// </summary>
        private static readonly int[] TwoBitChannels = { 2, 2, 2 };
        private static readonly int[] Undivided = { 1, 1, 1 };

        [Fact]
        public void LimitsFollowTheChannelCountAndBandwidth()
        {
            // A lone channel at 60 MHz or more may carry 185 MB/s: 12 bits at 62 MHz is 186
            var single = DataRateValidator.ValidateConfiguration(1, 62000000, TwoBitChannels, Undivided, 0, 12, 1);
            Assert.False(single.IsValid);
            Assert.Contains("Channel A: 186.00 MB/s exceeds 185 MB/s limit (60MHz+ bandwidth)", single.ErrorMessage);

            // Three channels share 300 MB/s, 100 each: a third channel of 12 bits at 60 MHz is 180
            var three = DataRateValidator.ValidateConfiguration(2, 60000000, TwoBitChannels, Undivided, 2, 12, 1);
            Assert.False(three.IsValid);
            Assert.Contains("Channel C: 180.00 MB/s exceeds 100 MB/s per-channel limit", three.ErrorMessage);
            // 30 + 30 + 180: each 2-bit channel at 60 MHz is 60e6 × 2 × 2 / 8 = 30 MB/s. The total
            // is reported even when invalid.
            Assert.Equal(240, three.TotalDataRateMBps, 6);

            // Halving its sample rate brings it within the share
            var divided = DataRateValidator.ValidateConfiguration(2, 60000000, TwoBitChannels, Undivided, 2, 12, 2);
            Assert.True(divided.IsValid, divided.ErrorMessage);
            // 180 / 2 = 90 MB/s once the divider is 2.
            Assert.Equal(new[] { 30.0, 30.0, 90.0 }, divided.ChannelDataRatesMBps);

            // Channel C asked of a one-channel file is written as B, and counted there
            var added = DataRateValidator.ValidateConfiguration(1, 60000000, TwoBitChannels, Undivided, 2, 12, 1);
            Assert.Contains("Channel B: 180.00 MB/s exceeds 150 MB/s per-channel limit", added.ErrorMessage);
        }

        [Fact]
        public void AScenarioThatDidNotLoadCannotBeValidated()
        {
            // A path with no files gives a scenario that failed to load, and validation is refused
            // rather than computed.
            var result = DataRateValidator.ValidateConfiguration(new Labsat4("/nonexistent/scenario"), 2, 8, 1);

            Assert.False(result.IsValid);
            Assert.Equal("Cannot validate data rate: Invalid file configuration", result.ErrorMessage);
        }
    }
}
