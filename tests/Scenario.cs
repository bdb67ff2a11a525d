using System;
using System.Collections.Generic;
using System.IO;

namespace LS4AddChannelName.Tests
{
    /// <summary>
    /// Writes scenarios into temporary folders and decodes the samples that the program writes.
    /// </summary>
    internal static class Scenario
    {
        // Two channels, A at L1 and B at L2, 2 bits, 10 MHz, 1024-byte blocks (2048 samples)
        public const string TwoChannelIni = "SMP=10000000\nBW_MAX=10000000\nCHN=2\nQUAN_A=2\nQUAN_B=2\nQUAN_C=2\n" +
            "CFA=1575420000\nCFB=1227600000\nCFC=0\nBWA=10000000\nBWB=10000000\nBWC=10000000\n" +
            "BW_DIV_A=1\nBW_DIV_B=1\nBW_DIV_C=1\nBUF_SIZE_A=1024\nBUF_SIZE_B=1024\nBUF_SIZE_C=0\nCHN1=0\n";

        public const int Blocks = 100;

        /// <summary>Writes NAME.ini and NAME.LS4 and returns the path without extension.</summary>
        public static string Write(string ini = TwoChannelIni, int dataBytes = Blocks * 2048)
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "scenario");
            File.WriteAllText(path + ".ini", ini);
            var data = new byte[dataBytes];
            new Random(1).NextBytes(data);
            File.WriteAllBytes(path + ".LS4", data);
            return path;
        }

        /// <summary>I/Q pairs packed at 1, 2, 4 or 8 bits: each little-endian 64-bit word holds I then Q from its top bits down.</summary>
        public static List<(int I, int Q)> Unpack(byte[] data, int offset, int length, int bits)
        {
            var pairs = new List<(int, int)>();
            for (int w = offset; w < offset + length; w += 8)
            {
                ulong word = BitConverter.ToUInt64(data, w);
                for (int shift = 64 - bits; shift > 0; shift -= 2 * bits)
                    pairs.Add((Signed(word >> shift, bits), Signed(word >> (shift - bits), bits)));
            }
            return pairs;
        }

        public static int Signed(ulong value, int bits)
        {
            int x = (int)(value & ((1UL << bits) - 1));
            return x >= 1 << (bits - 1) ? x - (1 << bits) : x;
        }

        /// <summary>Mean phase step between successive samples, in radians: a tone's frequency over the sample rate times 2 pi.</summary>
        public static double MeanPhaseStep(IList<(int I, int Q)> samples)
        {
            double re = 0, im = 0;
            for (int n = 1; n < samples.Count; n++)
            {
                var (a, b) = samples[n];
                var (c, d) = samples[n - 1];
                re += a * c + b * d;
                im += b * c - a * d;
            }
            return Math.Atan2(im, re);
        }
    }
}
