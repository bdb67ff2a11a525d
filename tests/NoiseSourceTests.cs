using System;
using System.Linq;
using Xunit;

namespace LS4AddChannelName.Tests
{
    public class NoiseSourceTests
    {
        private const long Centre = 1575420000;
        private const double SampleRate = 10e6;

        /// <summary>
        /// The offset of each jammer is taken from Centre, as set here.
        /// </summary>
        private static NoiseSource Jammer(string definition)
        {
            var noise = CommandLineProcessor.CreateNoiseSource(CommandLineProcessor.ParseJammer(definition));
            noise.ChannelCentre_Hz = Centre;
            noise.ChannelSampleRate_Hz = (long)SampleRate;
            return noise;
        }

        private static (double[] Re, double[] Im) Samples(NoiseSource noise, int count)
        {
            var re = new double[count];
            var im = new double[count];
            noise.GetSamples(count, ref re, ref im);
            return (re, im);
        }

        private static double MeanPower((double Hz, double Power)[] spectrum, double fromHz, double toHz)
        {
            // The bounds are exclusive, so bins at the band edges are left out.
            return spectrum.Where(p => p.Hz > fromHz && p.Hz < toHz).Average(p => p.Power);
        }

        [Fact]
        public void NarrowbandIsAToneAtItsOffset()
        {
            var (re, im) = Samples(Jammer("1576.42,narrow,0,1.0"), 2048);

            // 1 MHz above 1575.42 MHz; 5 kHz is about one bin of 10 MHz / 2048 ≈ 4.9 kHz.
            Assert.Equal(1e6, Scenario.PeakHz(re, im, SampleRate), 5000.0);
        }

        [Fact]
        public void WidebandNoiseStaysInItsBand()
        {
            var (re, im) = Samples(Jammer("1576.42,wide,2,1.0"), 2048);
            var spectrum = Scenario.Spectrum(re, im, SampleRate);

            // In-band power must be a million times (60 dB) that on either side; the 0.1 MHz
            // margins keep the band edges out of both.
            Assert.True(MeanPower(spectrum, 0.1e6, 1.9e6) > 1e6 * MeanPower(spectrum, -4e6, -0.1e6));
            Assert.True(MeanPower(spectrum, 0.1e6, 1.9e6) > 1e6 * MeanPower(spectrum, 2.1e6, 4e6));
        }

        [Fact]
        public void ModulatedDataHasAConstantEnvelopeAndItsMainLobeAtItsOffset()
        {
            var (re, im) = Samples(Jammer("1576.42,modulated,1,1.0"), 8192);
            var spectrum = Scenario.Spectrum(re, im, SampleRate);

            // Every sample has magnitude 1.0 to six places, the amplitude given in the definition.
            Assert.All(Enumerable.Range(0, 8192), i => Assert.Equal(1.0, Math.Sqrt(re[i] * re[i] + im[i] * im[i]), 6));
            // The main lobe 0.5 to 1.5 MHz is compared with a stretch 3 MHz and more below it.
            Assert.True(MeanPower(spectrum, 0.5e6, 1.5e6) > 20 * MeanPower(spectrum, -4e6, -2e6));
        }

        [Fact]
        public void SweptJammerMovesAcrossItsRange()
        {
            // 1000 MHz/s over 4 MHz: from 2 MHz below the centre, 1 kHz higher each 10 MHz sample
            var (re, im) = Samples(Jammer("1575.42,narrow,0,1.0,sweep,1000,4"), 20480);

            // 256-sample windows have bins of about 39 kHz, within the 50 kHz tolerance.
            Assert.Equal(-2e6, Scenario.PeakHz(re.Take(256).ToArray(), im.Take(256).ToArray(), SampleRate), 50000.0);
            // 10240 samples are 1.024 ms, at 1000 MHz/s a rise of 1.024 MHz: −2 + 1.024 = −0.976
            // MHz.
            Assert.Equal(-0.976e6, Scenario.PeakHz(re.Skip(10240).Take(256).ToArray(), im.Skip(10240).Take(256).ToArray(), SampleRate), 50000.0);

            // Wideband noise sweeps alike, 1 MHz wide from 2 MHz below the centre, whatever the count asked for
            var (wideRe, wideIm) = Samples(Jammer("1575.42,wide,1,1.0,sweep,1000,4"), 2052);
            // 500 kHz is half the 1 MHz width, so any peak inside the band at its start passes.
            Assert.Equal(-2e6, Scenario.PeakHz(wideRe.Take(2048).ToArray(), wideIm.Take(2048).ToArray(), SampleRate), 500000.0);
        }

        [Fact]
        public void ApproximateSpectrumMarksTheCentreAndTheSweptBand()
        {
            // 100 points of 100 kHz from 5 MHz below the channel's centre
            float[] fixedLine = Jammer("1576.42,narrow,0,1.0").getApproximateSpectrum(Centre - 5e6, Centre + 5e6, 100, out float[] fixedBand);
            // An unswept jammer gives no band array.
            Assert.Null(fixedBand);
            Assert.Equal(new[] { 60 }, Enumerable.Range(0, 100).Where(i => fixedLine[i] > 0));
            Assert.Equal(1f, fixedLine[60]);

            Jammer("1576.42,narrow,0,1.0,sweep,5,4").getApproximateSpectrum(Centre - 5e6, Centre + 5e6, 100, out float[] sweptBand);
            // The 4 MHz sweep runs 1574.42 to 1578.42 MHz, whose ends and centre fall at 40, 80
            // and 60.
            Assert.Equal(new[] { 40, 60, 80 }, Enumerable.Range(0, 100).Where(i => sweptBand[i] > 0));
        }
    }
}
