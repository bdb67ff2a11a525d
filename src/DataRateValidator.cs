using System;
using System.Collections.Generic;

namespace LS4AddChannelName
{
    /// <summary>
    /// Validates data rate configurations for LabSat 4 simulator hardware limits.
    /// Implements: Single channel: 220 MB/s, Multi-channel: 300 MB/s total, shared equally between channels.
    /// </summary>
    public class DataRateValidator
    {
        // LabSat 4 hardware limits
        public const double MaxSingleChannelRateMBps = 220.0;
        /// <summary>
        /// Applies only when one channel is output and the noise sample rate is at least
        /// HighBandwidthThresholdHz.
        /// </summary>
        public const double MaxSingleChannel60MHzRateMBps = 185.0;  // For 60MHz+ bandwidth outputs
        public const double MaxMultiChannelTotalRateMBps = 300.0;

        // Threshold for 60MHz+ high bandwidth detection
        public const int HighBandwidthThresholdHz = 60000000;

        /// <summary>
        /// Result of a data rate validation check.
        /// </summary>
        public class ValidationResult
        {
            public bool IsValid { get; set; }
            public string ErrorMessage { get; set; }
            public double TotalDataRateMBps { get; set; }
            public double ApplicableTotalLimitMBps { get; set; }
            public double ApplicablePerChannelLimitMBps { get; set; }
            /// <summary>
            /// Indexed by channel (0 = A). Slots without a rate stay 0.
            /// </summary>
            public double[] ChannelDataRatesMBps { get; set; } = Array.Empty<double>();
        }

        /// <summary>
        /// Calculates the data rate for a single channel in MB/s.
        /// Formula: Sample rate (MHz) × 2 (IQ samples) × bits ÷ 8 (bits to bytes)
        /// </summary>
        /// <param name="sampleRateMHz">Output sample rate in MHz (after divider applied)</param>
        /// <param name="bits">Bits per sample (1, 2, 4, 8, or 12)</param>
        /// <returns>Data rate in MB/s</returns>
        public static double CalculateChannelDataRate(double sampleRateMHz, int bits)
        {
            // Simplified formula: sampleRateMHz × 2 × bits ÷ 8
            // This simplifies to: sampleRateMHz × bits ÷ 4
            return sampleRateMHz * 2.0 * bits / 8.0;
        }

        /// <summary>
        /// Validates a configuration against LabSat 4 data rate limits.
        /// Allows both reducing and increasing the total channel data rate.
        /// </summary>
        public static ValidationResult ValidateConfiguration(
            int existingChannelCount,
            int sampleRateHz,
            int[] existingChannelBits,
            int[] existingChannelDividers,
            int noiseChannelNumber,
            int noiseBits,
            int noiseDivisor)
        {
            // All failing checks are collected and reported together rather than stopping at the
            // first.
            var result = new ValidationResult { IsValid = true };
            var errors = new List<string>();

            double totalRate = 0;
            // A noise channel at or past the existing count adds a channel. With 2 existing
            // channels and noise channel 2 the count is 3. With 1 existing and noise 2 the count
            // is 2, and the noise is then placed at B.
            int effectiveChannelCount = noiseChannelNumber >= existingChannelCount
                ? existingChannelCount + 1
                : existingChannelCount;

            // Cap at 3 channels (max LabSat 4 can output)
            if (effectiveChannelCount > 3)
                effectiveChannelCount = 3;

            // A channel past the existing ones is written as the next one, or over C when all three are used
            if (noiseChannelNumber >= existingChannelCount)
                noiseChannelNumber = effectiveChannelCount - 1;

            // Sized after the cap, so a noise channel number past C still yields at most three
            // entries.
            result.ChannelDataRatesMBps = new double[effectiveChannelCount];

            // Check for 60MHz+ high bandwidth mode
            bool is60MHzMode = (sampleRateHz / noiseDivisor) >= HighBandwidthThresholdHz;

            // Determine applicable limits based on channel count
            if (effectiveChannelCount == 1)
            {
                // The 60 MHz test uses integer division on the noise channel's rate only, so
                // noiseDivisor must be non-zero. For example, 120 MHz / 2 = 60 MHz counts as
                // 60MHz+ mode.
                result.ApplicableTotalLimitMBps = is60MHzMode
                    ? MaxSingleChannel60MHzRateMBps
                    : MaxSingleChannelRateMBps;
                result.ApplicablePerChannelLimitMBps = result.ApplicableTotalLimitMBps;
            }
            else
            {
                result.ApplicableTotalLimitMBps = MaxMultiChannelTotalRateMBps;
                // The total is shared equally: 150 MB/s each for two channels, 100 MB/s each for
                // three.
                result.ApplicablePerChannelLimitMBps = MaxMultiChannelTotalRateMBps / effectiveChannelCount;
            }

            // Calculate data rate for each channel
            for (int i = 0; i < effectiveChannelCount; i++)
            {
                // existingChannelBits and existingChannelDividers must hold at least
                // existingChannelCount entries.
                double sampleRateMHz;
                int bits;

                // Checked first, so a replaced existing channel is rated with its new bits and
                // divider.
                if (i == noiseChannelNumber)
                {
                    // This is the noise channel being added/replaced
                    sampleRateMHz = (double)sampleRateHz / (double)noiseDivisor / 1_000_000.0;
                    bits = noiseBits;
                }
                else if (i < existingChannelCount)
                {
                    // Existing channel (not being replaced)
                    sampleRateMHz = (double)sampleRateHz / (double)existingChannelDividers[i] / 1_000_000.0;
                    bits = existingChannelBits[i];
                }
                else
                {
                    // New channel slot not covered by the noise channel - skip
                    continue;
                }

                // For example, 60 MHz at 8 bits gives 60 × 2 × 8 / 8 = 120 MB/s.
                double channelRate = CalculateChannelDataRate(sampleRateMHz, bits);
                result.ChannelDataRatesMBps[i] = channelRate;
                totalRate += channelRate;

                // Validate per-channel limits
                if (effectiveChannelCount == 1)
                {
                    // Single channel mode: check 220 MB/s (or 185 for 60MHz+)
                    double limit = is60MHzMode ? MaxSingleChannel60MHzRateMBps : MaxSingleChannelRateMBps;
                    if (channelRate > limit)
                    {
                        char chName = (char)('A' + i);
                        errors.Add($"Channel {chName}: {channelRate:F2} MB/s exceeds {limit:F0} MB/s limit" +
                                   (is60MHzMode ? " (60MHz+ bandwidth)" : ""));
                    }
                }
                else
                {
                    // Multi-channel mode: check the total limit divided by the channel count
                    double perChannelLimit = MaxMultiChannelTotalRateMBps / effectiveChannelCount;
                    if (channelRate > perChannelLimit)
                    {
                        char chName = (char)('A' + i);
                        errors.Add($"Channel {chName}: {channelRate:F2} MB/s exceeds {perChannelLimit:F0} MB/s per-channel limit");
                    }
                }
            }

            result.TotalDataRateMBps = totalRate;

            // Validate total rate
            if (effectiveChannelCount == 1)
            {
                double limit = is60MHzMode ? MaxSingleChannel60MHzRateMBps : MaxSingleChannelRateMBps;
                if (totalRate > limit)
                {
                    errors.Add($"Total data rate: {totalRate:F2} MB/s exceeds {limit:F0} MB/s limit");
                }
            }
            else
            {
                if (totalRate > MaxMultiChannelTotalRateMBps)
                {
                    errors.Add($"Total data rate: {totalRate:F2} MB/s exceeds {MaxMultiChannelTotalRateMBps:F0} MB/s limit");
                }
            }

            // Build final result
            if (errors.Count > 0)
            {
                result.IsValid = false;
                // Each failed check appears on its own line.
                result.ErrorMessage = $"Configuration exceeds LabSat 4 hardware limits:\n\n" +
                    string.Join("\n", errors) +
                    $"\n\nPlease reduce quantization (bits) or increase the sample rate divider to continue.";
            }

            return result;
        }

        /// <summary>
        /// Convenience method to validate from a Labsat4 file handler.
        /// </summary>
        internal static ValidationResult ValidateConfiguration(Labsat4 fileHandler, int noiseChannelNumber, int noiseBits, int noiseDivisor)
        {
            // Parses the config again from the handler's path instead of reading Labsat4's private
            // copy.
            if (!fileHandler.IsValid)
            {
                return new ValidationResult
                {
                    IsValid = false,
                    ErrorMessage = "Cannot validate data rate: Invalid file configuration"
                };
            }

            // Get the config file from the handler
            var configFile = new LS4AddChannel.ConfigFile(fileHandler.inputFilenameFullPath);
            if (!configFile.ParsedOK)
            {
                return new ValidationResult
                {
                    IsValid = false,
                    ErrorMessage = "Cannot validate data rate: Failed to parse file configuration"
                };
            }

            return ValidateConfiguration(
                configFile.channels,
                configFile.sampleRate,
                configFile.ChannelBits,
                configFile.ChannelDividers,
                noiseChannelNumber,
                noiseBits,
                noiseDivisor);
        }
    }
}
