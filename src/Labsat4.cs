/*
 * Copies a LabSat 4 recording while replacing one of its channels, or appending one, with
 * generated noise. A ConfigFile parsed from the base path supplies the channel count, bits,
 * dividers, block sizes and frequencies. Callers set the Output* and AddNoise* fields and then
 * call processFile. processFile writes the changed config through ConfigFile.CopyWithChanges, then
 * streams the data file block by block, copying the bytes of untouched channels and writing
 * RFDataGen output in the noise channel's slot. Results and progress go back through the
 * BackgroundWorker and DoWorkEventArgs it is given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.ComponentModel;

namespace LS4AddChannelName
{
    internal class Labsat4
    {
        protected const ulong filePaddingTimeMS = 100;

        /// <summary>
        /// Base path without extension; ConfigFile.dataFileExtension is appended to reach the data
        /// file.
        /// </summary>
        public string inputFilenameFullPath;
        public string OutputPath;
        public string OutputName;
        /// <summary>
        /// A value at or past the file's channel count asks for a new channel; processFile chooses
        /// the actual slot.
        /// </summary>
        public int AddNoiseChannelNumber;
        public long AddNoiseCentreFrequency;
        public int AddNoiseBits;
        public int AddNoiseDivisor;

        /// <summary>
        /// Rebuilt at the start of processFile and then changed in place there, so the properties
        /// below show the modified layout after a run.
        /// </summary>
        private LS4AddChannel.ConfigFile fileConfig;

        public Labsat4(string fileIn)
        {
            this.inputFilenameFullPath = fileIn;
            fileConfig = new LS4AddChannel.ConfigFile(inputFilenameFullPath);
        }

        public Labsat4()
        {
            this.inputFilenameFullPath = "";
            fileConfig = new LS4AddChannel.ConfigFile();
        }

        public bool IsValid { get => fileConfig.ParsedOK; }
        public string Description { get => fileConfig.Description; }
        public int Channels { get => fileConfig.channels; }
        public int MaxBandwidth { get => fileConfig.MaxBandwidth; }
        public long[] Frequencies { get => fileConfig.frequencies; }

        protected string OutputFullName => Path.Combine(OutputPath, OutputName);

        private const int preCalculateSubBlocks = 8;

        public void processFile(object sender, ref DoWorkEventArgs e, List<NoiseSource> jammers)
        {
            var worker = (BackgroundWorker)sender;
            processResults processResult = default;
            bool noiseOnly = false;
            bool newChannel = false;
            int channelIndex = AddNoiseChannelNumber;
            int channelBits = AddNoiseBits;
            int channelDivisor = AddNoiseDivisor;
            long channelFrequency = AddNoiseCentreFrequency;


            //check the config file for sanity
            fileConfig = new LS4AddChannel.ConfigFile(inputFilenameFullPath);

            // A request past the existing channels becomes the next slot, so with 2 channels a
            // request for 2 adds channel 2; with all 3 already in use, C is replaced instead.
            if (AddNoiseChannelNumber >= fileConfig.channels)
                newChannel = true;
            if (newChannel)
            {
                if (fileConfig.channels == 3)
                {
                    newChannel = false;
                    channelIndex = 2;
                }
                else
                    channelIndex = fileConfig.channels;
            }
            else
            {
                if (channelIndex >= fileConfig.channels)
                    channelIndex = fileConfig.channels - 1;
            }


            // The config is written first, and on failure the data file is never opened.
            if (!LS4AddChannel.ConfigFile.CopyWithChanges(inputFilenameFullPath, OutputFullName, newChannel,
                channelIndex, channelBits, channelDivisor, channelFrequency))
            {
                processResult.OK = false;
                processResult.result = "Error copying config file";
                e.Result = processResult;
                return;
            }

            //calculate the block size of the new channel
            long fullRateSamplesPerBlock = fileConfig.ChannelBlockSize[0] * fileConfig.ChannelDividers[0] * 8 / (fileConfig.ChannelBits[0] * 2);
            long oldBlockSize = fileConfig.ChannelBlockSize[channelIndex];

            fileConfig.ChannelBits[channelIndex] = channelBits;
            fileConfig.ChannelDividers[channelIndex] = channelDivisor;
            // At 4 bits and divider 2, 2000 full-rate samples give 2000 × 2 × 4 ÷ (2 × 8) = 1000
            // bytes per block.
            fileConfig.ChannelBlockSize[channelIndex] = fullRateSamplesPerBlock * 2 * channelBits / (channelDivisor * 8);
            fileConfig.frequencies[channelIndex] = channelFrequency;
            // The per-block total gains the new channel's size and, when replacing, loses the old
            // one below; remainingData is used only for progress.
            fileConfig.ChannelBlockTotalSize += fileConfig.ChannelBlockSize[channelIndex];

            //increase the channel count if a new one has been written
            if (newChannel)
                fileConfig.channels++;
            else
                fileConfig.ChannelBlockTotalSize -= oldBlockSize;

            long remainingData = fileConfig.ChannelBlockTotalSize * fileConfig.ChannelBlockRepeats;
            long totalBytes = remainingData;

            if (worker.CancellationPending)
            {
                processResult.OK = false;
                processResult.result = "Canceled by user";
                e.Result = processResult;
                return;
            }

            int channelNumber = 0;


            RFDataGen newData = new RFDataGen();

            newData.NoiseSources.AddRange(jammers);
            newData.CentreFrequency = (int)fileConfig.frequencies[channelIndex];
            newData.BitsPerSample = fileConfig.ChannelBits[channelIndex];
            newData.SampleRate = fileConfig.sampleRate / fileConfig.ChannelDividers[channelIndex];
            // Samples at the noise channel's own rate, so 2000 at divider 2 gives 1000.
            newData.SamplesPerBlock = fullRateSamplesPerBlock / channelDivisor;

            // The box only warns; processing carries on.
            if ((newData.SamplesPerBlock % 32) != 0)
            {
                MessageBox.Show("Samples per block is not a multiple of 32, this will cause problems with the output file. Samples per block = " + newData.SamplesPerBlock.ToString(),
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

            }

            FileStream streamIn = null;
            FileStream streamOut = null;
            try
            {
                // Both data files are read and written strictly in order with 4 MB buffers, and
                // the output is created or truncated.
                streamIn = new FileStream(inputFilenameFullPath + LS4AddChannel.ConfigFile.dataFileExtension, FileMode.Open, FileAccess.Read, FileShare.Read,
                        4 * 1024 * 1024, FileOptions.SequentialScan);
                streamOut = new FileStream(OutputFullName + LS4AddChannel.ConfigFile.dataFileExtension, FileMode.Create, FileAccess.Write, FileShare.None,
                        4 * 1024 * 1024, FileOptions.SequentialScan);

                int blockRepeatCount = 0;
                ulong totalRepeatCount = (ulong)fileConfig.ChannelBlockRepeats;

                double[] doubleSamplesInI = new double[newData.SamplesPerBlock];
                double[] doubleSamplesInQ = new double[newData.SamplesPerBlock];



                // The copy buffer is sized to the largest channel block, including the updated
                // noise channel, so any copied block fits.
                int maxBlockSize = (int)fileConfig.ChannelBlockSize[0];
                for (int i = 1; i < fileConfig.channels; i++)
                {
                    if (fileConfig.ChannelBlockSize[i] > maxBlockSize)
                        maxBlockSize = (int)fileConfig.ChannelBlockSize[i];
                }

                byte[] blockOriginal = new byte[maxBlockSize];


                // Each repeat holds one block per channel in channel order, so channelNumber
                // cycles from 0 up to the channel count and totalRepeatCount drops once per cycle.
                while ((totalRepeatCount > 0) && !worker.CancellationPending)
                {
                    int sizeToRead = (int)fileConfig.ChannelBlockSize[channelNumber];

                    if (channelNumber != channelIndex)
                    {
                        //read the original data and simply copy it
                        streamIn.Read(blockOriginal, 0, sizeToRead);
                        streamOut.Write(blockOriginal, 0, sizeToRead);
                    }
                    else
                    {
                        //first seek past the original data block of the replaced channel
                        if (!noiseOnly)
                            streamIn.Seek(oldBlockSize, SeekOrigin.Current);


                        //otherwise, create a new block with noise in it
                        newData.CreateNextIQSampleBlock(ref doubleSamplesInI, ref doubleSamplesInQ);


                        //convert and write out the IQ samples as bytes
                        byte[] IQsamples_LS4 = newData.IQBlockToBytes(ref doubleSamplesInI, ref doubleSamplesInQ);


                        // Only the generated bytes are written for this slot, so its size follows
                        // the new bits and divider.
                        streamOut.Write(IQsamples_LS4, 0, IQsamples_LS4.Length);
                    }


                    remainingData -= fileConfig.ChannelBlockSize[channelNumber];

                    //move onto the next channel
                    channelNumber += 1;

                    //after processing all channels, goto the next block
                    if (channelNumber == fileConfig.channels)
                    {
                        channelNumber = 0;
                        blockRepeatCount += 1;
                        totalRepeatCount -= 1;


                        // Progress is reported once per full cycle, so 250 of 1000 total bytes
                        // reports 25.
                        worker.ReportProgress((int)(((float)(totalBytes - remainingData) / (float)totalBytes) * 100.0f));
                    }
                }

                if (worker.CancellationPending)
                {
                    streamIn.Close();
                    streamOut.Close();
                    processResult.OK = false;
                    processResult.result = "Canceled by user";
                    e.Result = processResult;
                    return;
                }

                worker.ReportProgress(100);

                streamIn.Close();
                streamOut.Close();
            }
            catch (Exception)
            {
                // Whichever streams were opened are closed; OK keeps its default of false.
                if (streamOut != null)
                    streamOut.Close();
                if (streamIn != null)
                    streamIn.Close();
                processResult.result = "Error copying data file";
                e.Result = processResult;
                return;
            }

            if (worker.CancellationPending)
            {
                processResult.OK = false;
                processResult.result = "Canceled by user";
                e.Result = processResult;
                return;
            }

            worker.ReportProgress(100);

            // OK is set true only at the end of this full path.
            if (!noiseOnly)
            {
                processResult.result = "Copy OK";
                processResult.OK = true;
            }
            e.Result = processResult;
        }

        private struct fileThreadInfo
        {
            public int blockSize;
            public int blockSamples;
            public int totalBlocks;

            public RFDataGen dataGen;
        }


        /// <summary>
        /// Maps a value to one of four levels: above 0.2 to 1, below -0.2 to -1, otherwise ±0.3333
        /// by sign, so 0.1 gives 0.3333 and -0.1 gives -0.3333.
        /// </summary>
        private float sampleQuantiseTo2Bit(float value)
        {
            if (value > 0.2f)
                return 1;
            else if (value < -0.2f)
                return -1;
            else if (value >= 0.0f)
                return 0.3333f;
            else
                return -0.3333f;

        }

        /// <summary>
        /// Carried in DoWorkEventArgs.Result: OK marks success and result holds the message shown
        /// to the user.
        /// </summary>
        public struct processResults
        {
            public bool OK;
            public string result;
        }
    }
}
