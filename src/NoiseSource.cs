/*
 * Generates complex baseband samples (parallel real and imaginary arrays) for one signal inside a
 * channel set by ChannelCentre_Hz and ChannelSampleRate_Hz, and builds a model spectrum of that
 * signal for display. GetSamples picks the path from NoiseWidth_Hz and WidebandIsModulatedData: a
 * single tone through getNextCWSample, random QPSK symbols mixed onto a carrier through
 * WideSignal, or band-limited noise made by inverse FFT of random-phase bins in FreqBlock. These
 * paths share samplesGenerated, which sets the sweep position, and accumulatedPhase, which keeps
 * the carrier continuous, and both persist across calls until ResetTime. The channel setters
 * derive the 95% band (_minFreq/_maxFreq) that gates every output, so the channel should be
 * configured before samples are requested.
 */
using System;
using System.Linq;
using System.Text;

using MathNet.Numerics.IntegralTransforms;


namespace LS4AddChannelName
{
    public class NoiseSource
    {
        // xorshift random number generator
        private static uint randomSeed = 0xDEADBEEF;
        /// <summary>
        /// Three shift-xor steps update the static seed in place, so every instance draws from one
        /// shared sequence that starts from the same fixed seed in each process; a nonzero state
        /// never becomes zero under these steps.
        /// </summary>
        private static uint nextRandom()
        {
            randomSeed ^= randomSeed << 13;
            randomSeed ^= randomSeed >> 17;
            randomSeed ^= randomSeed << 5;
            return randomSeed;
        }
        /// <summary>
        /// Reduces the next value modulo max, giving 0 to max-1 (max 2 gives 0 or 1); max 0 throws
        /// DivideByZeroException.
        /// </summary>
        private static int nextRandom(uint max)
        {
            return (int)(nextRandom() % max);
        }

        /// <summary>
        /// Absolute frequency in Hz; every path subtracts ChannelCentre_Hz from it, so a signal
        /// here at the channel centre comes out at DC.
        /// </summary>
        public long NoiseCentreFrequency_Hz;
        /// <summary>
        /// WideSignal also uses this value as the symbol rate, and FreqBlock uses it as the width
        /// of the occupied band.
        /// </summary>
        public long NoiseWidth_Hz;           /* 0 for a CW signal, else the noise/data is this wide */
        /// <summary>
        /// When nonzero, the frequency moves as a sawtooth from centre minus half this range up to
        /// centre plus half, then wraps to the lower edge.
        /// </summary>
        public long FrequencySweepRange_Hz;  /* 0 for no sweep */
        /// <summary>
        /// A negative rate sweeps downward, and the wrap logic still keeps the offset within the
        /// range.
        /// </summary>
        public double FrequencySweepRate_HzPerSec;  /*if no sweep, this is ignored*/

        /// <summary>
        /// Linear scale factor; ToString reports it as 10*log10, so 1 is 0 dB and 100 is 20 dB.
        /// </summary>
        public double Amplitude = 1;

        /// <summary>
        /// When NoiseWidth_Hz is nonzero, true routes GetSamples to WideSignal and false to
        /// FreqBlock; it also selects the spectrum model used by getApproximateSpectrumAtFreq.
        /// </summary>
        public bool WidebandIsModulatedData = true;

        /// <summary>
        /// Spectrum-model scales: this one for the single tone, fiddleFactorNoise for the
        /// modulated-data model, and fiddleFactorWide for the flat noise model.
        /// </summary>
        private float fiddleFactorNarrowAmp = 1;
        private float fiddleFactorNoise = 0.05f;
        private float fiddleFactorWide = 0.025f;

        private int FFTScale = 100;

        /// <summary>
        /// Largest positive real or imaginary value seen after any inverse FFT, used as the
        /// normalising divisor; it starts at 1, only grows, and ResetTime does not clear it, so a
        /// block can be scaled by an earlier block's peak.
        /// </summary>
        private double maxFFTMag = 1;

        /* for a fixed, static noise source, we only need to generate the spectrum once, then we can just output
         * the spectrum as many times as we need throughout the simulation
         * this applies when there is a fixed noise center and width, and no sweep
         * so i need to store the previous spectrum
         */
        double[] staticSpectrum_real;
        /// <summary>
        /// After the first static FreqBlock call these hold time-domain samples of one normalised
        /// 2048-sample block, despite the names, and they are replayed on later calls.
        /// </summary>
        double[] staticSpectrum_imag;

        // cached FFT object and working buffers to avoid re-creation every FFTBlockSize samples
        private NWaves.Transforms.Fft cachedFft;
        /// <summary>
        /// Bin spacing is ChannelSampleRate_Hz / 2048, so for example 2.048 MHz gives 1 kHz per
        /// bin; the swept FreqBlock path also emits output in chunks of this size.
        /// </summary>
        private const int FFTBlockSize = 2048;
        /// <summary>
        /// Reused for each block: filled with the spectrum, then overwritten in place with time
        /// samples by the inverse FFT.
        /// </summary>
        private float[] workingBuffer_real_cached;
        private float[] workingBuffer_imag_cached;

        // pre-computed sin/cos lookup tables to avoid expensive Math.Sin/Cos calls
        // Table has 8192 entries (2^13) covering 0 to 2*PI, giving ~0.05 degree resolution
        private const int SinCosTableSize = 8192;
        /// <summary>
        /// Shared by all instances and filled once by InitSinCosTable from the constructor.
        /// </summary>
        private static double[] sinTable;
        private static double[] cosTable;
        private static bool sinCosInitialized = false;
        /// <summary>
        /// Radians to table index: 8192 / 2π ≈ 1303.8 entries per radian.
        /// </summary>
        private const double SinCosScale = SinCosTableSize / (2.0 * Math.PI);

        /// <summary>
        /// The flag makes only the first constructor call build the tables; later instances reuse
        /// them.
        /// </summary>
        private static void InitSinCosTable()
        {
            if (sinCosInitialized)
                return;
            sinTable = new double[SinCosTableSize];
            cosTable = new double[SinCosTableSize];
            for (int i = 0; i < SinCosTableSize; i++)
            {
                double angle = (2.0 * Math.PI * i) / SinCosTableSize;
                sinTable[i] = Math.Sin(angle);
                cosTable[i] = Math.Cos(angle);
            }
            sinCosInitialized = true;
        }

        // fast sin using the lookup table
        private double FastSin(double angle)
        {
            // Normalize angle to [0, 2*PI]
            double normalized = angle % (2.0 * Math.PI);
            // C# % keeps the sign of the dividend, so a negative angle leaves a negative remainder
            // that is shifted up by 2π here.
            if (normalized < 0) normalized += 2.0 * Math.PI;

            // Get table index
            int index = (int)(normalized * SinCosScale) & (SinCosTableSize - 1);
            return sinTable[index];
        }

        // fast cos using the lookup table
        private double FastCos(double angle)
        {
            // Normalize angle to [0, 2*PI]
            double normalized = angle % (2.0 * Math.PI);
            if (normalized < 0) normalized += 2.0 * Math.PI;

            // Get table index
            int index = (int)(normalized * SinCosScale) & (SinCosTableSize - 1);
            return cosTable[index];
        }

        /// <summary>
        /// Each setter recomputes the band edges as centre ± 0.95 × rate / 2 using the other
        /// property's current value, so the two can be set in either order; centre 100 MHz and rate
        /// 10 MHz give 95.25 to 104.75 MHz.
        /// </summary>
        public long ChannelSampleRate_Hz
        {
            get { return _sampleRate; }
            set
            {
                _sampleRate = value;
                _maxFreq = ChannelCentre_Hz + 0.95 * _sampleRate / 2;
                _minFreq = ChannelCentre_Hz - 0.95 * _sampleRate / 2;
            }
        }
        public long ChannelCentre_Hz
        {
            get { return _centreFreq; }
            set
            {
                _centreFreq = value;
                _maxFreq = _centreFreq + 0.95 * ChannelSampleRate_Hz / 2;
                _minFreq = _centreFreq - 0.95 * ChannelSampleRate_Hz / 2;
            }
        }



        /* PRIVATE member variables */

        private long _sampleRate;
        private long _centreFreq;
        /// <summary>
        /// Exclusive limits: tones or carriers outside them output zeros, and FreqBlock clips its
        /// noise band to them.
        /// </summary>
        private double _maxFreq;
        private double _minFreq;

        /* sampleGenerated is the number of samples generated over the history of this noise generator,
         * and is used to calculate frequency sweeps
         * it is NOT reset by time of day changes...
         */
        private long samplesGenerated;

        /* accumulatedPhase allows us to do a smooth transition when we change frequencies
         * it measures the total phase accumulated, (just what the 'phase' of an osciallator would be
         * if the frequencey were constant)
         */
        private double accumulatedPhase;

        private double[] CosineFilter;

        public NoiseSource()
        {
            samplesGenerated = 0;
            accumulatedPhase = 0;

            staticSpectrum_real = null;
            staticSpectrum_imag = null;
            CosineFilter = null;

            // initialize sin/cos lookup tables (shared across all instances)
            InitSinCosTable();
        }

        /// <summary>
        /// Restarts the sweep at its lower edge with zero phase, and drops the cached static block
        /// and FFT buffers so the next FreqBlock call rebuilds them with fresh random phases;
        /// maxFFTMag is kept.
        /// </summary>
        public void ResetTime()
        {
            samplesGenerated = 0;
            accumulatedPhase = 0;
            CosineFilter = null;

            staticSpectrum_real = null;
            staticSpectrum_imag = null;
            
            // reset cached FFT resources
            cachedFft = null;
            workingBuffer_real_cached = null;
            workingBuffer_imag_cached = null;
        }

        /// <summary>
        /// For example, a width of 2e6 with noise, a centre of 433.92e6, a range of 1e6 at 2e5 Hz/s
        /// and amplitude 10 gives "2.000 MHz wide noise centered at 433.920 MHz +/- 0.500 MHz at
        /// 0.200 MHz/s at 10 dB"; the sweep is shown as half the range.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            if(NoiseWidth_Hz > 0)
            {
                sb.AppendFormat("{0} MHz wide {1}", (NoiseWidth_Hz / 1e6).ToString("F3"), WidebandIsModulatedData ? "data" : "noise");
            }
            else
            {
                sb.Append("Narrowband signal");                
            }
            sb.AppendFormat(" centered at {0} MHz", (NoiseCentreFrequency_Hz / 1e6).ToString("F3"));

            if(FrequencySweepRange_Hz > 0 && FrequencySweepRate_HzPerSec != 0)
            {
                sb.AppendFormat(" +/- {0} MHz at {1} MHz/s", (FrequencySweepRange_Hz / 2e6).ToString("F3"), (FrequencySweepRate_HzPerSec / 1e6).ToString("F3"));
            }

            // Amplitude 0 gives negative infinity and a negative amplitude gives NaN.
            double dB = 10 * Math.Log10(Amplitude);
            sb.AppendFormat(" at {0:F0} dB", dB);

            return sb.ToString();
        }

        /// <summary>
        /// to avoid discontinuities in the phase, we should accumulate each phase step that we output for all frequencies, not just the current one
        /// so this allows a smooth transition from one frequency to another
        /// </summary>
        /// <param name="real"></param>
        /// <param name="imag"></param>
        private void getNextCWSample(out double real, out double imag)
        {
            double freq;
            double sweepStep = 0;
            // Elapsed time in seconds (samplesGenerated / rate) times the sweep rate, reduced
            // modulo the range; for example 100 kHz/s at 1 MHz after 2,500,000 samples gives 250
            // kHz, and the int cast removes 2 × 100 kHz, leaving 50 kHz.
            if (FrequencySweepRange_Hz != 0)
            {
                sweepStep = FrequencySweepRate_HzPerSec * samplesGenerated / ChannelSampleRate_Hz;
                int sweepOffset = (int)(sweepStep / FrequencySweepRange_Hz);
                // The cast truncates toward zero, so a negative rate leaves a negative remainder,
                // which the next line lifts into 0 to range.
                sweepStep -= sweepOffset * FrequencySweepRange_Hz;

                if (sweepStep < 0)
                    sweepStep += FrequencySweepRange_Hz;
            }
            // The range is halved by integer division, so an odd range loses half a hertz; with no
            // sweep this is just the centre.
            freq = NoiseCentreFrequency_Hz + sweepStep - FrequencySweepRange_Hz / 2L;
            // Phase step relative to the channel centre; an offset of 250 kHz at 1 MHz sampling is
            // π/2, a quarter turn per sample.
            double radiansPerSample = (freq - ChannelCentre_Hz) * 2.0 * Math.PI / ChannelSampleRate_Hz;
            // Advanced even when the tone is out of band, so the carrier resumes later with no
            // phase jump.
            accumulatedPhase += radiansPerSample;
            if (freq > _minFreq && freq < _maxFreq)
            {
                // use fast lookup tables instead of Math.Sin/Cos
                real = Amplitude * FastCos(accumulatedPhase);
                imag = Amplitude * FastSin(accumulatedPhase);
            }
            else
            {
                real = 0;
                imag = 0;
            }
        }

        /// <summary>
        /// Writes indexes 0 to count-1 of both arrays, which must already hold at least count
        /// elements; every branch advances samplesGenerated by exactly count.
        /// </summary>
        public void GetSamples(int count, ref double[] real, ref double[] imag)
        {
            if (NoiseWidth_Hz == 0)
            {
                for (int i = 0; i < count; i++)
                {
                    // Incremented per sample because getNextCWSample reads samplesGenerated for
                    // its sweep position.
                    getNextCWSample(out real[i], out imag[i]);
                    ++samplesGenerated;

                }
            }
            else
            {
                if (WidebandIsModulatedData)
                    WideSignal(count, ref real, ref imag);
                else
                    FreqBlock(count, ref real, ref imag);

                // The wideband paths read samplesGenerated + i internally, so the counter is
                // advanced only after they finish.
                samplesGenerated += count;
            }

            // Keeps the phase small so long runs don't lose double precision; a negative result is
            // handled by FastSin/FastCos.
            accumulatedPhase %= 2.0 * Math.PI;
        }

        /// <summary>
        /// Random QPSK symbols at NoiseWidth_Hz symbols per second, held for about
        /// ChannelSampleRate_Hz / NoiseWidth_Hz samples each and rotated by the swept carrier;
        /// symbols are drawn fresh on each call, so nothing carries over between calls except the
        /// phase.
        /// </summary>
        public void WideSignal(int count, ref double[] real, ref double[] imag)
        {
            int symbolRate = (int)NoiseWidth_Hz;
            double oversampling = (double)ChannelSampleRate_Hz / symbolRate;
            // At 10 MHz sampling and 2 MHz symbols, oversampling is 5; 100 samples need symbols 0
            // to 20 after rounding, and count/5 + 2 = 22 leaves margin.
            int numData = (int)(count / oversampling) + 2;
            double[] bitsQ = new double[numData];
            double[] bitsI = new double[numData];

            for (int i = 0; i < numData; i++)
            {
                // nextRandom(2) gives 0 or 1, which becomes -1 or +1 after the shift and doubling;
                // dividing by √2 makes |I + jQ| equal Amplitude.
                bitsI[i] = Amplitude * 2 * (nextRandom(2) - 0.5) / Math.Sqrt(2);
                bitsQ[i] = Amplitude * 2 * (nextRandom(2) - 0.5) / Math.Sqrt(2);
            }

            for (int i = 0; i < count; i++)
            {
                // Rounds to the nearest symbol: sample 3 with oversampling 5 gives 0.6 + 0.5, so
                // symbol 1.
                int dataPoint = (int)(i / oversampling + .5);

                double sweepStep = 0;
                if (FrequencySweepRange_Hz != 0)
                {
                    // Uses samplesGenerated + i because the counter is advanced only after the
                    // whole call.
                    sweepStep = FrequencySweepRate_HzPerSec * (samplesGenerated + i) / ChannelSampleRate_Hz;
                    int sweepOffset = (int)(sweepStep / FrequencySweepRange_Hz);
                    sweepStep -= sweepOffset * FrequencySweepRange_Hz;

                    if (sweepStep < 0)
                        sweepStep += FrequencySweepRange_Hz;
                }
                double freq = NoiseCentreFrequency_Hz + sweepStep - FrequencySweepRange_Hz / 2L;

                double radiansPerSample = (freq - ChannelCentre_Hz) * 2.0 * Math.PI / ChannelSampleRate_Hz;
                accumulatedPhase += radiansPerSample;

                if (freq > _minFreq && freq < _maxFreq)
                    {

                    // use fast lookup tables instead of Math.Sin/Cos
                    double cosPhase = FastCos(accumulatedPhase);
                    double sinPhase = FastSin(accumulatedPhase);
                    // Complex product (I + jQ)·(cos φ + j sin φ), which places the symbol on the
                    // carrier.
                    real[i] = cosPhase * bitsI[dataPoint] - sinPhase * bitsQ[dataPoint];
                    imag[i] = cosPhase * bitsQ[dataPoint] + sinPhase * bitsI[dataPoint];
                }
                else
                    {
                    real[i] = 0;
                    imag[i] = 0;
                }
            }
        }

        /// <summary>
        /// Samples a root-raised-cosine pulse at offsets (i - center) / samplesPerSymbol symbols
        /// around the middle tap, with separate expressions for t = 0, for the point tested in the
        /// second branch, and the general closed form otherwise.
        /// </summary>
        private double[] GenerateRootRaisedCosine(int samplesPerSymbol, double rolloff, int filterLength)
        {
            double[] filter = new double[filterLength];
            double T = samplesPerSymbol; // Assuming symbol duration is 1, so T = 1 / rate
            int center = filterLength / 2;

            for (int i = 0; i < filterLength; i++)
            {
                double t = (i - center) / T;
                if (t == 0)
                {
                    filter[i] = (1 - rolloff) + (4 * rolloff / Math.PI);
                }
                else if (Math.Abs(t) == T / (4 * rolloff))
                {
                    filter[i] = (rolloff / Math.Sqrt(2)) * (((1 + 2 / Math.PI) * Math.Sin(Math.PI / (4 * rolloff))) + ((1 - 2 / Math.PI) * Math.Cos(Math.PI / (4 * rolloff))));
                }
                else
                {
                    double numerator = Math.Sin(Math.PI * t * (1 - rolloff)) + 4 * rolloff * t * Math.Cos(Math.PI * t * (1 + rolloff));
                    double denominator = Math.PI * t * (1 - 4 * rolloff * t * (4 * rolloff * t));
                    filter[i] = numerator / denominator;
                }
            }

            return filter;
        }


        public void WideSignal2(int count, ref double[] real, ref double[] imag)
        {

            int symbolRate = (int)NoiseWidth_Hz;
            double oversampling = (double)ChannelSampleRate_Hz / symbolRate;
            int numData = (int)(count / oversampling) + 2;
            double[] bitsQ = new double[numData];
            double[] bitsI = new double[numData];
            // The squares of the eight levels sum to 168, so the divisor is √(168/36) ≈ 2.16.
            double scale = Amplitude / Math.Sqrt((-7 * -7 + -5 * -5 + -3 * -3 + -1 * -1 + 1 * 1 + 3 * 3 + 5 * 5 + 7 * 7) / 36.0);

            for (int i = 0; i < numData; ++i)
            {
                // For example, 45 gives 45 % 8 = 5, so I = 3, and 45 / 8 = 5, so Q = 3.
                int bits = (int)nextRandom(64);
                int B3B2B1 = bits % 8;
                int b6b5b4 = bits / 8;
                int I = 2 * B3B2B1 - 7;
                int Q = 2 * b6b5b4 - 7;
                bitsQ[i] = Q * scale;
                bitsI[i] = I * scale;
            }

            for (int i = 0; i < count; i++)
            {
                int dataPoint = (int)(i / oversampling + .5);
                double sweepStep = 0;
                if (FrequencySweepRange_Hz != 0)
                {
                    sweepStep = FrequencySweepRate_HzPerSec * (samplesGenerated + i) / ChannelSampleRate_Hz;
                    // Double modulo gives the same reduction as the int-cast form in the other
                    // methods.
                    sweepStep = sweepStep % FrequencySweepRange_Hz;
                    if (sweepStep < 0)
                        sweepStep += FrequencySweepRange_Hz;
                }
                double freq = NoiseCentreFrequency_Hz + sweepStep - FrequencySweepRange_Hz / 2L;

                double radiansPerSample = (freq - ChannelCentre_Hz) * 2.0 * Math.PI / ChannelSampleRate_Hz;
                accumulatedPhase += radiansPerSample;

                if (freq > _minFreq && freq < _maxFreq)
                {
                    // use fast lookup tables instead of Math.Sin/Cos
                    double cosPhase = FastCos(accumulatedPhase);
                    double sinPhase = FastSin(accumulatedPhase);
                    real[i] = cosPhase * bitsI[dataPoint] - sinPhase * bitsQ[dataPoint];
                    imag[i] = cosPhase * bitsQ[dataPoint] + sinPhase * bitsI[dataPoint];
                }
                else
                {
                    real[i] = 0;
                    imag[i] = 0;
                }
            }
        }

        /// <summary>
        /// Band-limited noise made by filling FFT bins inside the band with random phases and
        /// inverse transforming. With no sweep, one 2048-sample block is built once and replayed.
        /// With a sweep, a new block is made for each 2048-sample chunk, with the band shifted to
        /// the sweep position at that chunk's start.
        /// </summary>
        public void FreqBlock(int count, ref double[] real, ref double[] imag)
        {
            if (FrequencySweepRange_Hz == 0)
            {
                if (staticSpectrum_real == null)
                {
                    staticSpectrum_real = new double[FFTBlockSize];
                    staticSpectrum_imag = new double[FFTBlockSize];

                    /* generate spectrum once */
                    double start = NoiseCentreFrequency_Hz - NoiseWidth_Hz / 2L;
                    double end = NoiseCentreFrequency_Hz + NoiseWidth_Hz / 2L;
                    if (start < _minFreq)
                        start = _minFreq;
                    if (end > _maxFreq)
                        end = _maxFreq;

                    double delta = ChannelSampleRate_Hz / (double)FFTBlockSize;
                    for (int i = 0; i < FFTBlockSize; i++)
                    {
                        double frequency;
                        // Bins 0 to 1024 are non-negative offsets and the rest are negative; at
                        // 2.048 MHz, bin 10 is +10 kHz and bin 2040 is -8 kHz, both added to the
                        // channel centre.
                        if (i <= FFTBlockSize / 2)
                            frequency = i * delta;
                        else
                            frequency = (i - FFTBlockSize) * delta;

                        frequency += ChannelCentre_Hz;
                        if (frequency > start && frequency < end)
                        {
                            double angle = (((double)nextRandom()) / (uint.MaxValue)) * 2 * Math.PI;
                            staticSpectrum_real[i] = 10000 * Amplitude * Math.Cos(angle);
                            staticSpectrum_imag[i] = 10000 * Amplitude * Math.Sin(angle);
                        }
                        else if (frequency == start || frequency == end)
                        {
                            double angle = (((double)nextRandom()) / (uint.MaxValue)) * 2 * Math.PI;
                            staticSpectrum_real[i] = 1000 * Amplitude * Math.Cos(angle);
                            staticSpectrum_imag[i] = 1000 * Amplitude * Math.Sin(angle);
                        }
                        else
                        {
                            staticSpectrum_real[i] = 0;
                            staticSpectrum_imag[i] = 0;
                        }
                    }

                    // Math.NET inverse transform in place without 1/N scaling; the peak division
                    // below sets the level instead.
                    Fourier.Inverse(staticSpectrum_real, staticSpectrum_imag, FourierOptions.NoScaling);

                    for (int i = 0; i < FFTBlockSize; i++)
                    {
                        if (staticSpectrum_real[i] > maxFFTMag)
                            maxFFTMag = staticSpectrum_real[i];
                        if (staticSpectrum_imag[i] > maxFFTMag)
                            maxFFTMag = staticSpectrum_imag[i];
                    }
                    // Dividing by a peak of at least 1 leaves no positive component above 1, so
                    // Amplitude affects the output only through how it compares with maxFFTMag.
                    for (int i = 0; i < FFTBlockSize; i++)
                    {
                        staticSpectrum_real[i] = staticSpectrum_real[i] / maxFFTMag;
                        staticSpectrum_imag[i] = staticSpectrum_imag[i] / maxFFTMag;
                    }
                }

                /* just output the spectrum however many times we need */
                for (int i = 0; i < count; i += FFTBlockSize)
                {
                    int len = FFTBlockSize;
                    if (count - i < FFTBlockSize)
                        len = count - i;

                    // Each chunk copies from the start of the block, so the output repeats every
                    // 2048 samples, and each call starts again at the block's start.
                    Array.Copy(staticSpectrum_real, 0, real, i, len);
                    Array.Copy(staticSpectrum_imag, 0, imag, i, len);
                }
            }
            else
            {
                if (cachedFft == null)
                {
                    cachedFft = new NWaves.Transforms.Fft(FFTBlockSize);
                    workingBuffer_real_cached = new float[FFTBlockSize];
                    workingBuffer_imag_cached = new float[FFTBlockSize];
                }

                for (int i = 0; i < count; i += FFTBlockSize)
                {
                    int len = FFTBlockSize;
                    if (count - i < FFTBlockSize)
                        len = count - i;

                    double sweepStep = 0;
                    if (FrequencySweepRange_Hz != 0)
                    {
                        sweepStep = FrequencySweepRate_HzPerSec * (samplesGenerated + i) / ChannelSampleRate_Hz;
                        int sweepOffset = (int)(sweepStep / FrequencySweepRange_Hz);
                        sweepStep -= sweepOffset * FrequencySweepRange_Hz;
                        if (sweepStep < 0)
                            sweepStep += FrequencySweepRange_Hz;
                        // Recentres the offset to the range -range/2 to +range/2, so start and end
                        // below can use it directly.
                        sweepStep -= FrequencySweepRange_Hz / 2L;
                    }

                    double start = NoiseCentreFrequency_Hz + sweepStep - NoiseWidth_Hz / 2L;
                    double end = NoiseCentreFrequency_Hz + sweepStep + NoiseWidth_Hz / 2L;
                    if (start < _minFreq)
                        start = _minFreq;
                    if (end > _maxFreq)
                        end = _maxFreq;

                    double delta = ChannelSampleRate_Hz / (double)FFTBlockSize;
                    for (int ii = 0; ii < FFTBlockSize; ii++)
                    {
                        double frequency;
                        if (ii <= FFTBlockSize / 2)
                            frequency = ii * delta;
                        else
                            frequency = (ii - FFTBlockSize) * delta;
                        frequency += ChannelCentre_Hz;

                        // This path includes the upper edge bin and gives edge bins no separate
                        // level.
                        if (frequency > start && frequency <= end)
                        {
                            double angle = ((double)nextRandom() / uint.MaxValue) * 2.0 * Math.PI;
                            workingBuffer_real_cached[ii] = (float)(Amplitude * FastCos(angle));
                            workingBuffer_imag_cached[ii] = (float)(Amplitude * FastSin(angle));
                        }
                        else
                        {
                            workingBuffer_real_cached[ii] = 0;
                            workingBuffer_imag_cached[ii] = 0;
                        }
                    }

                    // inverse FFT using NWaves
                    cachedFft.Inverse(workingBuffer_real_cached, workingBuffer_imag_cached);

                    // Unrolled by 8 to copy the chunk and track the peak; the loop after it
                    // handles the last len % 8 samples.
                    for (int z = 0; z < len - len % 8; z += 8)
                    {
                        real[z + i] = workingBuffer_real_cached[z];
                        imag[z + i] = workingBuffer_imag_cached[z];
                        if (real[z + i + 0] > maxFFTMag)
                            maxFFTMag = real[z + i + 0];
                        if (imag[z + i + 0] > maxFFTMag)
                            maxFFTMag = imag[z + i + 0];

                        real[z + i + 1] = workingBuffer_real_cached[z + 1];
                        imag[z + i + 1] = workingBuffer_imag_cached[z + 1];
                        if (real[z + i + 1] > maxFFTMag)
                            maxFFTMag = real[z + i + 1];
                        if (imag[z + i + 1] > maxFFTMag)
                            maxFFTMag = imag[z + i + 1];

                        real[z + i + 2] = workingBuffer_real_cached[z + 2];
                        imag[z + i + 2] = workingBuffer_imag_cached[z + 2];
                        if (real[z + i + 2] > maxFFTMag)
                            maxFFTMag = real[z + i + 2];
                        if (imag[z + i + 2] > maxFFTMag)
                            maxFFTMag = imag[z + i + 2];

                        real[z + i + 3] = workingBuffer_real_cached[z + 3];
                        imag[z + i + 3] = workingBuffer_imag_cached[z + 3];
                        if (real[z + i + 3] > maxFFTMag)
                            maxFFTMag = real[z + i + 3];
                        if (imag[z + i + 3] > maxFFTMag)
                            maxFFTMag = imag[z + i + 3];

                        real[z + i + 4] = workingBuffer_real_cached[z + 4];
                        imag[z + i + 4] = workingBuffer_imag_cached[z + 4];
                        if (real[z + i + 4] > maxFFTMag)
                            maxFFTMag = real[z + i + 4];
                        if (imag[z + i + 4] > maxFFTMag)
                            maxFFTMag = imag[z + i + 4];

                        real[z + i + 5] = workingBuffer_real_cached[z + 5];
                        imag[z + i + 5] = workingBuffer_imag_cached[z + 5];
                        if (real[z + i + 5] > maxFFTMag)
                            maxFFTMag = real[z + i + 5];
                        if (imag[z + i + 5] > maxFFTMag)
                            maxFFTMag = imag[z + i + 5];

                        real[z + i + 6] = workingBuffer_real_cached[z + 6];
                        imag[z + i + 6] = workingBuffer_imag_cached[z + 6];
                        if (real[z + i + 6] > maxFFTMag)
                            maxFFTMag = real[z + i + 6];
                        if (imag[z + i + 6] > maxFFTMag)
                            maxFFTMag = imag[z + i + 6];

                        real[z + i + 7] = workingBuffer_real_cached[z + 7];
                        imag[z + i + 7] = workingBuffer_imag_cached[z + 7];
                        if (real[z + i + 7] > maxFFTMag)
                            maxFFTMag = real[z + i + 7];
                        if (imag[z + i + 7] > maxFFTMag)
                            maxFFTMag = imag[z + i + 7];
                    }
                    for (int z = len - len % 8; z < len; z++)
                    {
                        real[z + i] = workingBuffer_real_cached[z];
                        imag[z + i] = workingBuffer_imag_cached[z];
                        if (real[z + i] > maxFFTMag)
                            maxFFTMag = real[z + i];
                        if (imag[z + i] > maxFFTMag)
                            maxFFTMag = imag[z + i];
                    }
                }
                // Normalises the whole output by the final peak, which may include peaks from
                // earlier calls; unrolled by 8, with the remainder loop below.
                for (int z = 0; z < count - count % 8; z += 8)
                {
                    real[z] /= maxFFTMag;
                    imag[z] /= maxFFTMag;
                    real[z + 1] /= maxFFTMag;
                    imag[z + 1] /= maxFFTMag;
                    real[z + 2] /= maxFFTMag;
                    imag[z + 2] /= maxFFTMag;
                    real[z + 3] /= maxFFTMag;
                    imag[z + 3] /= maxFFTMag;
                    real[z + 4] /= maxFFTMag;
                    imag[z + 4] /= maxFFTMag;
                    real[z + 5] /= maxFFTMag;
                    imag[z + 5] /= maxFFTMag;
                    real[z + 6] /= maxFFTMag;
                    imag[z + 6] /= maxFFTMag;
                    real[z + 7] /= maxFFTMag;
                    imag[z + 7] /= maxFFTMag;
                }
                for (int z = count - count % 8; z < count; z++)
                {
                    real[z] /= maxFFTMag;
                    imag[z] /= maxFFTMag;
                }
            }
        }




        /// <summary>
        /// Returns the largest of three values; on a tie it returns an argument equal to that
        /// maximum.
        /// </summary>
        private float max(float a, float b, float c)
        {
            if (a > b)
            {
                if (a > c)
                    return a;
                else
                    return c;
            }
            else
            {
                if (b > c)
                    return b;
                else
                    return c;
            }
        }




        /// <summary>
        /// Model spectrum over numPoints bins of width (end - start) / numPoints from start, for a
        /// signal centred at noiseFreq; it uses the single-bin tone, flat noise, or sinc-shaped
        /// data model chosen by the same fields as GetSamples.
        /// </summary>
        private float[] getApproximateSpectrumAtFreq(double start, double end, int numPoints, double noiseFreq)
        {
            /* in general, this is an awkward problem - IF we're using the WidebandIsModulatedData option. This is frequecny- and time dependant
             * we should probably use a spectral model of the signal
            */

            double deltaFreq = (end - start) / numPoints;

            float[] spectrum = new float[numPoints];

            if(NoiseWidth_Hz == 0)
            {
                // Nearest bin: with 10 kHz bins from 100 MHz, 100.123 MHz gives 12.3 + 0.5, so bin
                // 12; a tone outside the range matches no index and the spectrum stays zero.
                int centerBin = (int)(((noiseFreq - start) / deltaFreq) + 0.5);
                for(int i = 0; i < numPoints; i++)
                {
                    if(i == centerBin)
                    {
                        spectrum[i] = (float)Amplitude * fiddleFactorNarrowAmp;
                    }
                    else
                    {
                        spectrum[i] = 0;
                    }
                }
            }
            else if (WidebandIsModulatedData == false)
            {
                // Bins startBin to endBin inclusive, truncated toward zero; every bin in this span
                // gets the same level, and others stay zero.
                int startBin = (int)(((noiseFreq - start) - NoiseWidth_Hz / 2L) / deltaFreq);
                int endBin = (int)(((noiseFreq - start) + NoiseWidth_Hz / 2L) / deltaFreq);
                for (int i = 0; i < numPoints; i++)
                {
                    if (i >= startBin && i <= endBin)
                    {
                     /*fiddle factor - the spectrum plotter looks to see if any element in here is over the threshold, not the sum
                     * of the entire array of spectrum. so this gives a good indication of how much power is in the signal, once averaged
                     * into the spectrum. Divide by 1000 to get it in a reasonable power range, relative to noise power, etc.
                     * then divide by noise width to make it not dependent on the bandwidth.
                     */
                        spectrum[i] = (float)Amplitude * fiddleFactorWide / (NoiseWidth_Hz / 1000000.0f);
                    }
                    else
                    {
                        spectrum[i] = 0;
                    }
                }
            }
            else
            {
                // so we're dealing with an idealised attempt to model actual data (in this case I'm using the wideband, BPSK, noise
                // to model the AMF1 backplane0
                // this means we get an ideal square window of spectrum, that can't be represented by the fft of the actual samples
                // the previous approach was flawed as it was the sum of a whole bunch of square, phase coherent, waves
                // this results in massive spectral splatter, that is not how the actual hardware module (DPMod) works

                // the simplist solution was to create a model for the spectrum
                // a cosine filter would be nice, but that's a bit of work to calculate. The below calcs
                // spectrum at a spot frequency using the actual spectral properties of the signal

                for (int i = 0; i < numPoints; i++)
                {

                    // The amplitude is squared to give power and divided by the width in MHz, so
                    // wider signals of the same Amplitude spread to lower per-bin levels.
                    double thisAmp = idealisedQPSKAmplitude(noiseFreq, start + i * deltaFreq);
                    spectrum[i] = (float)(this.Amplitude * thisAmp * thisAmp) * fiddleFactorNoise / (NoiseWidth_Hz / 1000000.0f);
                    if (spectrum[i] < 0)
                        spectrum[i] = 0;
                }
            }

            return spectrum;

        }

        /// <summary>
        /// Returns the spectrum at the centre frequency; with a sweep, FullBand gets the per-bin
        /// maximum of the centre and the two sweep extremes, otherwise it is null and callers must
        /// allow for that.
        /// </summary>
        public float[] getApproximateSpectrum(double start, double end, int numPoints, out float[] FullBand)
        {
            float[] centreLine = getApproximateSpectrumAtFreq(start, end, numPoints, NoiseCentreFrequency_Hz);

            if(FrequencySweepRange_Hz != 0)
            {
                FullBand = new float[numPoints];
                float[] upperLine = getApproximateSpectrumAtFreq(start, end, numPoints, NoiseCentreFrequency_Hz + FrequencySweepRange_Hz/2);
                float[] lowerLine = getApproximateSpectrumAtFreq(start, end, numPoints, NoiseCentreFrequency_Hz - FrequencySweepRange_Hz/2);

                for (int i=0; i<numPoints;i++)
                {
                    FullBand[i] = max(centreLine[i], upperLine[i], lowerLine[i]);
                }
            }
            else
            {
                FullBand = null;
            }



            return centreLine;
        }

        private double sinc(double value)
        {
            // Guards the 0/0 case; this is the normalised sinc, with zeros at nonzero integers.
            if (value == 0)
                return 1;
            else
                return Math.Sin(Math.PI * value) / (Math.PI * value);
        }

        // approximation of the spectrum, not a full fft
        private double idealisedQPSKAmplitude(double noisefreq, double freq)
        {
            // The sinc lobe has its first nulls NoiseWidth_Hz either side of noisefreq; with width
            // 1 MHz and freq 0.5 MHz away, the first term is sinc(0.5) ≈ 0.637. The second term is
            // the mirror image at -noisefreq.
            double period = 1 / (double)(NoiseWidth_Hz);
            return sinc(period * (freq - noisefreq)) + sinc(period * (freq + noisefreq));
        }


    }
}
