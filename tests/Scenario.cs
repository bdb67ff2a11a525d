using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using MathNet.Numerics.IntegralTransforms;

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
            // Each scenario gets its own folder, so tests never share files.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "scenario");
            File.WriteAllText(path + ".ini", ini);
            var data = new byte[dataBytes];
            // A fixed seed makes the input data the same on every run.
            new Random(1).NextBytes(data);
            File.WriteAllBytes(path + ".LS4", data);
            return path;
        }

        /// <summary>
        /// I/Q pairs packed as the program packs them: the little-endian 64-bit words hold one
        /// stream of bit fields, read from each word's top bit down, I then Q.
        /// </summary>
        public static List<(int I, int Q)> Unpack(byte[] data, int offset, int length, int bits)
        {
            var values = new List<int>();
            // Trailing bits too few for a whole field are ignored.
            for (int start = 0; start + bits <= length * 8; start += bits)
            {
                int value = 0;
                for (int bit = start; bit < start + bits; bit++)
                    value = value << 1 | (int)(BitConverter.ToUInt64(data, offset + bit / 64 * 8) >> (63 - bit % 64) & 1);
                // Two's-complement sign extension: at 2 bits, 3 becomes −1.
                values.Add(value >= 1 << (bits - 1) ? value - (1 << bits) : value);
            }
            // An unpaired last value is dropped.
            return Enumerable.Range(0, values.Count / 2).Select(i => (values[2 * i], values[2 * i + 1])).ToList();
        }

        /// <summary>Power at each frequency, in Hz from the channel's centre.</summary>
        public static (double Hz, double Power)[] Spectrum(double[] re, double[] im, double sampleRate)
        {
            var x = re.Select((r, i) => new Complex(r, im[i])).ToArray();
            // Without scaling, powers are only comparable within one transform.
            Fourier.Forward(x, FourierOptions.NoScaling);
            int n = x.Length;
            // Bins past n / 2 wrap to negative frequencies; each is sampleRate / n wide, 10 MHz /
            // 2048 ≈ 4.9 kHz.
            return x.Select((c, k) => ((k <= n / 2 ? k : k - n) * sampleRate / n, c.Magnitude * c.Magnitude)).ToArray();
        }

        public static double PeakHz(double[] re, double[] im, double sampleRate)
        {
            return Spectrum(re, im, sampleRate).OrderByDescending(p => p.Power).First().Hz;
        }
    }
}
