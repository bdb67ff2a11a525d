using System;
using System.Collections.Generic;

namespace LS4AddChannelName
{
    //Specifications for digantised samples in time domain 
    internal class RFDataGen
    {
        /// <summary>
        /// Mixes NoiseSources into IQ blocks and packs each component at BitsPerSample bits. Set
        /// the fields and NoiseSources before the first CreateNextIQSampleBlock call, because block
        /// 0 sizes every buffer.
        /// </summary>
        public int CentreFrequency;                                 //The centre frequency for capturing narrow-band data set using the buffer
        public int SampleRate;                                      //The sample rate for capturing the narrow-band data set using the buffer
        public long SamplesPerBlock;
        public int CurrentBlock;                                    //What block are we up to (making the data
        public int CurrentSampleInBlock;                            //What sample are we up to in the block
        public int BitsPerSample;

        //HELPER ARRARYS FOR HOLDING DATA
        //Holders for bytes
        private byte[] dataBytesFor32Samples;
        private byte[] dataBytesForFullBlock;

        //Buffers where the I and Q sample values are holdeds
        private double[] sampleValuesFullBlock_new_real;
        private double[] sampleValuesFullBlock_new_imag;

        private ulong[] U64BufferFor32Samples;
        private ulong[] U64BufferFor12BitSamples;
        private double[][] reals;
        private double[][] imags;

        //SAMPLE VALUE QUANTIEST
        //Encoded samples will be quantized at 8, 12, or 16 bits
        private double quantScale;
        private int quantMax;
        private int quantMask;

        public List<NoiseSource> NoiseSources = new List<NoiseSource>();

        public RFDataGen()
        {
        }

        /// <summary>
        /// Two components per sample: 2048 samples at 4 bits gives 2048 bytes, and at 12 bits gives
        /// 6144.
        /// </summary>
        public int BytesPerBlock { get { return (int)(2 * SamplesPerBlock * BitsPerSample / 8); } }
        public long TotalSamples
        {
            get => (SamplesPerBlock * CurrentBlock) + CurrentSampleInBlock;
        }

        private void InitNoiseSources()
        {
            //Remove noise sources which fall completely outside the buffer range
            for (int i = NoiseSources.Count - 1; i >= 0; i--)
            {
                //This isn't centre frequency as the noise source might have a bandwidth
                long minFreqOfNoise = NoiseSources[i].NoiseCentreFrequency_Hz - (NoiseSources[i].FrequencySweepRange_Hz / 2);
                // The loop runs backwards, so RemoveAt does not skip the next source. Only the
                // sweep range is tested. With centre 1,575,420,000 and rate 10,000,000, a source
                // is kept if any part of its sweep lies within 1,570,420,000 to 1,580,420,000.
                if (NoiseSources[i].NoiseCentreFrequency_Hz + (NoiseSources[i].FrequencySweepRange_Hz / 2) < CentreFrequency - (SampleRate / 2) || minFreqOfNoise > CentreFrequency + (SampleRate / 2))
                {
                    //This noise source falls completely outside the buffer frequency range
                    NoiseSources.RemoveAt(i);
                }
                else
                {
                    //Reset noisesource time and update it's various attributes
                    NoiseSources[i].ChannelCentre_Hz = CentreFrequency;
                    NoiseSources[i].ChannelSampleRate_Hz = SampleRate;
                    // The time is reset only here, which happens at block 0.
                    NoiseSources[i].ResetTime();
                }
            }
        }

        private void InitBuffers()
        {
            //BUFFERS
            //Initialise memory for all noise sources
            int bytesPer32Samples = BitsPerSample * 32 * 2 / 8; //(We need two samples, the I and Q, for each point in the sample sin the time domain)
            dataBytesFor32Samples = new byte[bytesPer32Samples];
            dataBytesForFullBlock = new byte[BytesPerBlock];

            sampleValuesFullBlock_new_real = new double[SamplesPerBlock];
            sampleValuesFullBlock_new_imag = new double[SamplesPerBlock];

            // 8 bits gives 8 words and 1 bit gives 1. The 12-bit path uses its own 12-word array
            // instead.
            int U64_BufferSize_For32Samples = 32 * 2 * BitsPerSample / 64;
            U64BufferFor32Samples = new ulong[U64_BufferSize_For32Samples];
            U64BufferFor12BitSamples = new ulong[12];

            //SET QUANTISATION
            quantScale = (1 << (BitsPerSample - 1));
            quantMax = (1 << (BitsPerSample - 1)) - 1;
            quantMask = (1 << BitsPerSample) - 1;

            reals = new double[NoiseSources.Count][];
            imags = new double[NoiseSources.Count][];
            for (int i = 0; i < NoiseSources.Count; i++)
            {
                reals[i] = new double[SamplesPerBlock];
                imags[i] = new double[SamplesPerBlock];
            }
        }

        public void CreateNextIQSampleBlock(ref double[] sampleValuesFullBlock_real, ref double[] sampleValuesFullBlock_imag)
        {
            // reals and imags are sized here from the current source count, so the source list
            // must not grow after the first call.
            if (CurrentBlock == 0)
            {
                InitNoiseSources();
                InitBuffers();
            }

            //Get noise data for this block. Each noise source may have a different frequency offset from the main buffer's frequency
            if (NoiseSources.Count == 1)
                NoiseSources[0].GetSamples((int)SamplesPerBlock, ref sampleValuesFullBlock_real, ref sampleValuesFullBlock_imag);
            else
            {
                // Each source is handed only its own reals and imags pair, so the parallel calls
                // do not share output arrays.
                System.Threading.Tasks.Parallel.For(0, NoiseSources.Count, i =>
                {
                    NoiseSources[i].GetSamples((int)SamplesPerBlock, ref reals[i], ref imags[i]);
                });

                //Reset the values to zero, otherwise the returns from NoiseSources.GetSamples(...) just get added to the existing values
                System.Array.Clear(sampleValuesFullBlock_real, 0, (int)SamplesPerBlock);
                System.Array.Clear(sampleValuesFullBlock_imag, 0, (int)SamplesPerBlock);

                for (int n = 0; n < NoiseSources.Count; n++)
                {
                    for (int i = 0; i < (int)SamplesPerBlock; i++)
                    {
                        sampleValuesFullBlock_real[i] += reals[n][i];
                        sampleValuesFullBlock_imag[i] += imags[n][i];
                    }
                }

                for (int i = 0; NoiseSources.Count > 0 && i < (int)SamplesPerBlock; i++)
                {
                    sampleValuesFullBlock_real[i] = sampleValuesFullBlock_real[i] / NoiseSources.Count;
                    sampleValuesFullBlock_imag[i] = sampleValuesFullBlock_imag[i] / NoiseSources.Count;
                }
            }
            CurrentBlock++;
        }

        /// <summary>
        /// Returns a shared buffer that the next call overwrites. BitConverter follows the host
        /// byte order, whereas IQBlockToBytes always writes the least significant byte first; the
        /// two match on little-endian hosts.
        /// </summary>
        public byte[] IQSamplesToBytes(ref double[] real, ref double[] imag, int startIndex)
        {
            ulong[] buffer = SamplesToBytes(ref real, ref imag, startIndex);
            for (int i = 0; i < buffer.Length; i++)
            {
                Buffer.BlockCopy(BitConverter.GetBytes(buffer[i]), 0, dataBytesFor32Samples, i * 8, 8);
            }
            return dataBytesFor32Samples;
        }

        /// <summary>
        /// SamplesPerBlock must be a multiple of 32, or the last group reads past the arrays. Each
        /// 32 samples give BitsPerSample words: 2048 samples at 8 bits gives 64 * 64 = 4096 bytes,
        /// equal to BytesPerBlock.
        /// </summary>
        public byte[] IQBlockToBytes(ref double[] real, ref double[] imag)
        {
            int index = 0;
            for (int x = 0; x < SamplesPerBlock; x += 32)
            {
                ulong[] buffer = SamplesToBytes(ref real, ref imag, x);
                foreach (ulong b in buffer)
                {
                    dataBytesForFullBlock[index++] = (byte)(b);
                    dataBytesForFullBlock[index++] = (byte)(b >> 8);
                    dataBytesForFullBlock[index++] = (byte)(b >> 16);
                    dataBytesForFullBlock[index++] = (byte)(b >> 24);
                    dataBytesForFullBlock[index++] = (byte)(b >> 32);
                    dataBytesForFullBlock[index++] = (byte)(b >> 40);
                    dataBytesForFullBlock[index++] = (byte)(b >> 48);
                    dataBytesForFullBlock[index++] = (byte)(b >> 56);
                }
            }
            return dataBytesForFullBlock;
        }

        private int floatToBits(double value)
        {
            // The cast truncates toward zero. At 8 bits, 0.5 gives 64, 1.0 gives 128 and is
            // clamped to 127, and -1.0 gives -128.
            int temp = (int)(value * quantScale);
            if (temp > quantMax)
            {
                temp = quantMax;
            }
            else if (temp < (-quantMax - 1))
            {
                temp = -quantMax - 1;
            }
            // The mask keeps the low bits of the two's complement value, so a negative sample fits
            // its field: at 4 bits, -3 becomes 0xD.
            return temp & quantMask;
        }

        protected ulong[] SamplesToBytes(ref double[] real, ref double[] imag, int startIndex)
        {
            if (BitsPerSample == 12)
                return SamplesToBytes12Bit(ref real, ref imag, startIndex);

            int U64_BufferSize_For32Samples = 32 * 2 * BitsPerSample / 64;
            // 8 bits gives 4 pairs per word, 4 bits gives 8, and 1 bit gives 32.
            int samplesPerBuffer = (64 / (BitsPerSample * 2));              //Note that we need two BitsPerSamples per 64 as one is for I the other for the Q value
            for (int i = 0; i < U64_BufferSize_For32Samples; i++)
            {
                ulong buffer = 0;
                for (int j = 0; j < samplesPerBuffer; ++j)
                {
                    //Get the first of the two samples, these are the I values
                    int iValue = floatToBits(real[startIndex + i * samplesPerBuffer + j]);
                    buffer |= (ulong)iValue << (64 - BitsPerSample - (j * BitsPerSample * 2));

                    //Get the second of the two samples, these are the Q values
                    int qValue = floatToBits(imag[startIndex + i * samplesPerBuffer + j]);
                    buffer |= (ulong)qValue << (64 - BitsPerSample - (j * BitsPerSample * 2) - BitsPerSample);
                }
                U64BufferFor32Samples[i] = buffer;
            }

            return U64BufferFor32Samples;
        }

        private ulong[] SamplesToBytes12Bit(ref double[] real, ref double[] imag, int startIndex)
        {
            //Interleaved I and Q samples, 8 sample pairs packed into three 64 bit words, the 12 bits for I are packed first, the 12 bits for Q next
            for (int i = 0; i < 4; i++)
            {
                ulong buffer1 = 0;
                ulong buffer2 = 0;
                ulong buffer3 = 0;

                // Word 1 holds I0, Q0, I1, Q1 and I2 from the top (60 bits), then the high 4 bits
                // of Q2. Fields do not overlap, so += acts as OR.
                int iValue = floatToBits(real[startIndex + (i * 8)]);
                int qValue = floatToBits(imag[startIndex + (i * 8)]);
                buffer1 += ((ulong)iValue & 0x0000000000000FFF) << (64 - 12);
                buffer1 += ((ulong)qValue & 0x0000000000000FFF) << (64 - 24);

                iValue = floatToBits(real[startIndex + (i * 8) + 1]);
                qValue = floatToBits(imag[startIndex + (i * 8) + 1]);
                buffer1 += ((ulong)iValue & 0x0000000000000FFF) << (64 - 36);
                buffer1 += ((ulong)qValue & 0x0000000000000FFF) << (64 - 48);

                iValue = floatToBits(real[startIndex + (i * 8) + 2]);
                qValue = floatToBits(imag[startIndex + (i * 8) + 2]);
                buffer1 += ((ulong)iValue & 0x0000000000000FFF) << (64 - 60);

                // The high 4 bits of Q2 fill bits 3 to 0. Its low 8 bits open the second word.
                buffer1 += (((ulong)qValue & 0x0000000000000FFF) >> 8) & 0x0000000000000000F;

                buffer2 = ((ulong)qValue & 0x00000000000000FF) << (64 - 8);

                iValue = floatToBits(real[startIndex + (i * 8) + 3]);
                qValue = floatToBits(imag[startIndex + (i * 8) + 3]);
                buffer2 += ((ulong)iValue & 0x0000000000000FFF) << (64 - 20);
                buffer2 += ((ulong)qValue & 0x0000000000000FFF) << (64 - 32);

                iValue = floatToBits(real[startIndex + (i * 8) + 4]);
                qValue = floatToBits(imag[startIndex + (i * 8) + 4]);
                buffer2 += ((ulong)iValue & 0x0000000000000FFF) << (64 - 44);
                buffer2 += ((ulong)qValue & 0x0000000000000FFF) << (64 - 56);

                iValue = floatToBits(real[startIndex + (i * 8) + 5]);
                qValue = floatToBits(imag[startIndex + (i * 8) + 5]);
                // Word 2 ends with the high 8 bits of I5. Its low 4 bits open word 3, followed by
                // Q5, I6, Q6, I7 and Q7.
                buffer2 += ((ulong)iValue & 0x0000000000000FF0) >> 4; //Only 8 bits of this fit in the 2nd buffer
                buffer3 = ((ulong)iValue & 0x000000000000000F) << (64 - 4); //The remaining 4 bits go into the third buffer
                buffer3 += ((ulong)qValue & 0x0000000000000FFF) << (64 - 16);

                iValue = floatToBits(real[startIndex + (i * 8) + 6]);
                qValue = floatToBits(imag[startIndex + (i * 8) + 6]);
                buffer3 += ((ulong)iValue & 0x0000000000000FFF) << (64 - 28);
                buffer3 += ((ulong)qValue & 0x0000000000000FFF) << (64 - 40);

                iValue = floatToBits(real[startIndex + (i * 8) + 7]);
                qValue = floatToBits(imag[startIndex + (i * 8) + 7]);
                buffer3 += ((ulong)iValue & 0x0000000000000FFF) << (64 - 52);
                buffer3 += ((ulong)qValue & 0x0000000000000FFF);

                // Four groups of 8 pairs fill 12 words, which is exactly 32 samples at 12 bits.
                U64BufferFor12BitSamples[i * 3] = buffer1;
                U64BufferFor12BitSamples[(i * 3) + 1] = buffer2;
                U64BufferFor12BitSamples[(i * 3) + 2] = buffer3;
            }

            return U64BufferFor12BitSamples;
        }
    }
}
