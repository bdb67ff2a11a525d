using System;
using System.Linq;
using Xunit;

namespace LS4AddChannelName.Tests
{
    public class RFDataGenTests
    {
        private static RFDataGen Generator(int samplesPerBlock, int bits, params string[] jammers)
        {
            var generator = new RFDataGen { CentreFrequency = 1575420000, SampleRate = 10000000, SamplesPerBlock = samplesPerBlock, BitsPerSample = bits };
            generator.NoiseSources.AddRange(jammers.Select(j => CommandLineProcessor.CreateNoiseSource(CommandLineProcessor.ParseJammer(j))));
            return generator;
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(4)]
        [InlineData(8)]
        [InlineData(12)]
        public void PacksIQPairsIntoWords(int bits)
        {
            var generator = Generator(32, bits, "1575.42,narrow");
            var re = new double[32];
            var im = new double[32];
            generator.CreateNextIQSampleBlock(ref re, ref im);

            // Every value the width can hold, negative ones included, as fractions of full scale
            int half = 1 << (bits - 1);
            var expected = Enumerable.Range(0, 32).Select(i => (i * 7 % (2 * half) - half, (i * 3 + 1) % (2 * half) - half)).ToList();
            // Dividing by half gives fractions from −1 to just under 1, which packing must map
            // back to the same integers.
            re = expected.Select(p => (double)p.Item1 / half).ToArray();
            im = expected.Select(p => (double)p.Item2 / half).ToArray();
            byte[] packed = generator.IQBlockToBytes(ref re, ref im);

            // 32 pairs × 2 values × bits / 8 bytes; at 1 bit that is 8 bytes, one 64-bit word.
            Assert.Equal(32 * 2 * bits / 8, packed.Length);
            Assert.Equal(expected, Scenario.Unpack(packed, 0, packed.Length, bits));
        }

        [Fact]
        public void DropsJammersOutsideTheChannelAndAveragesTheRest()
        {
            // Two tones in phase 1 MHz above the centre, and one 20 MHz above a 10 MHz wide channel
            var generator = Generator(2048, 8, "1576.42,narrow,0,1.0", "1576.42,narrow,0,0.5", "1595.42,narrow,0,1.0");
            var re = new double[2048];
            var im = new double[2048];
            generator.CreateNextIQSampleBlock(ref re, ref im);

            // The 1595.42 MHz tone lies 20 MHz from centre, outside the ±5 MHz channel, and is
            // dropped from NoiseSources.
            Assert.Equal(2, generator.NoiseSources.Count);
            // Two in-phase tones of 1.0 and 0.5 average to a magnitude of (1.0 + 0.5) / 2 = 0.75.
            Assert.All(Enumerable.Range(0, 2048), i => Assert.Equal(0.75, Math.Sqrt(re[i] * re[i] + im[i] * im[i]), 3));
        }
    }
}
