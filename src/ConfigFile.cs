using System;
using System.Text;

namespace LS4AddChannel;
class ConfigFile
{
    /// <summary>
    /// These enum values are not the codes stored in the .ini. File code 1 means PPS, but PPS is 0
    /// here. Convert only through digiCodeToDataType and DataTypeToValue, never by casting.
    /// </summary>
    public enum digitalType : int
    {
        PPS = 0,
        CAN1,
        CAN2,
        RS232,
        DIGI,
        DIGI2,
        OFF
    }

    /// <summary>
    /// Both extensions are appended to a base path that has no extension. A scenario is the pair of
    /// files that share that base path.
    /// </summary>
    public const string configFileExtension = ".ini";
    public const string dataFileExtension = ".LS4";

    /// <summary>
    /// ParsedOK stays false until ParseFile reaches its end. After any failure, Description holds
    /// the reason instead of the summary.
    /// </summary>
    public bool ParsedOK { get; private set; }

    public int channels;
    public long samples;
    public long[] frequencies;
    public int sampleRate;
    public bool digiUsed;
    public int headerLength;
    public digitalType[] digi;

    public int[] ChannelBits;
    public int[] ChannelDividers;
    public long[] ChannelBlockSize;
    public int DigiRateDivider;
    public int MaxBandwidth;
    public long ChannelBlockRepeats;
    public float SecondsPerBlock;
    public long ChannelBlockTotalSize;

    public string Description { get; private set; }

    public ulong fileLengthSeconds;
    public ulong fileLengthBlocks;
    public ulong blocksPerSecond;
    public int fileCount;

    // Copy constructor
    public ConfigFile(ConfigFile copyFrom)
    {
        // The arrays are assigned by reference. frequencies, digi and the Channel arrays are
        // therefore shared with copyFrom, and writing an element through either object changes
        // both.
        this.channels = copyFrom.channels;
        this.samples = copyFrom.samples;
        this.frequencies = copyFrom.frequencies;
        this.sampleRate = copyFrom.sampleRate;
        this.digiUsed = copyFrom.digiUsed;
        this.headerLength = copyFrom.headerLength;
        this.fileLengthSeconds = copyFrom.fileLengthSeconds;
        this.blocksPerSecond = copyFrom.blocksPerSecond;
        this.digi = copyFrom.digi;
        this.fileLengthBlocks = copyFrom.fileLengthBlocks;
        this.fileCount = copyFrom.fileCount;
        this.ChannelBits = copyFrom.ChannelBits;
        this.ChannelDividers = copyFrom.ChannelDividers;
        this.ChannelBlockSize = copyFrom.ChannelBlockSize;
        this.ChannelBlockRepeats = copyFrom.ChannelBlockRepeats;
        this.DigiRateDivider = copyFrom.DigiRateDivider;
        this.MaxBandwidth = copyFrom.MaxBandwidth;
        this.SecondsPerBlock = copyFrom.SecondsPerBlock;
        this.ChannelBlockTotalSize = copyFrom.ChannelBlockTotalSize;
        this.ParsedOK = copyFrom.ParsedOK;
        this.Description = copyFrom.Description;         
    }


    /// <summary>
    /// Resets every field so that ParseFile can reuse an object. It leaves ParsedOK false, so every
    /// early return in ParseFile reports failure.
    /// </summary>
    private void initDefaults()
    {
        channels = 0;
        samples = 0;
        frequencies = null;
        sampleRate = 1;
        digiUsed = false;
        headerLength = 0;
        fileLengthSeconds = 0;
        blocksPerSecond = 1;
        digi = null;
        fileLengthBlocks = 0;
        fileCount = 1;
        ChannelBits = null;
        ChannelDividers = null;
        ChannelBlockSize = null;
        ChannelBlockRepeats = 0;
        DigiRateDivider = 0;
        MaxBandwidth = 0;
        SecondsPerBlock = 0;
        ChannelBlockTotalSize = 0;
        Description = "";
        ParsedOK = false;
    }

    public ConfigFile() { initDefaults(); }

    /// <summary>
    /// Rewrites only the .ini of sourceFile into the .ini of destinationFile. The .LS4 data is not
    /// opened. ChangedChannel 0, 1 and 2 select channels A, B and C; any other value changes
    /// nothing except CHN. Returns false if the source does not parse or either file cannot be
    /// opened.
    /// </summary>
    public static bool CopyWithChanges(string sourceFile, string destinationFile,
        bool addingAChannel, int ChangedChannel, int ChangedQuant, int ChangedDivider, long changedCentre)
    {
        //Make sure we can parse the source file
        ConfigFile cfSource = new ConfigFile(sourceFile);
        if (cfSource == null) return false;
        if (!cfSource.ParsedOK) return false;

        //Open the source for reading and a new file for writing
        System.IO.StreamReader si;
        try { si = new System.IO.StreamReader(sourceFile + ConfigFile.configFileExtension, false); }
        catch { return false; }
        System.IO.StreamWriter so;
        try { so = new System.IO.StreamWriter(destinationFile + ConfigFile.configFileExtension, false); }
        catch { si.Close(); return false; }

        //If we are at 3 channels, then we will not add a fourth
        if (cfSource.channels == 3) addingAChannel = false;

        string line;
        int newchanCount = 0;
        // Channel A's samples per block (bytes * 8 / (bits * 2) * divider, as in ParseFile) are
        // expressed again as bytes for the changed channel. Example: A at 4096 bytes, 8 bits and
        // divider 1 gives 2048 samples; at 4 bits and divider 2 that becomes 2048 / 2 * 2 * 4 / 8
        // = 1024 bytes. The division is integer and runs left to right. ChangedDivider must be
        // non-zero, because it also divides MaxBandwidth below.
        long newPacketSize = cfSource.ChannelBlockSize[0] * 8 * cfSource.ChannelDividers[0] / (cfSource.ChannelBits[0] * 2) * 2 * ChangedQuant / (ChangedDivider * 8);
            
        while ((line = si.ReadLine()) != null)
        {
            if (line.Length > 0)
            {
                string[] tmp = line.Split('=');
                // Only single key=value lines are handled here. BUF_SIZE lines, blank lines and
                // lines with no '=' or several '=' drop to the block below, which writes them as
                // read, except for the selected BUF_SIZE.
                if (tmp.Length == 2 && !tmp[0].StartsWith("BUF_SIZE"))
                { 
                    // Key matching here ignores case, while ParseFile accepts only exact keys.
                    // CHN1 to CHN4 are not equal to CHN, so they reach the final else and are
                    // copied unchanged.
                    if (tmp[0].Trim().ToUpper() == "CHN")
                    {
                        // A CHN value that does not parse is copied verbatim. The count rises by
                        // at most one and never past 3.
                        if (int.TryParse(tmp[1], out newchanCount))
                        {
                            if (addingAChannel)
                                if (newchanCount < 3)
                                    newchanCount += 1;
                            // The key is kept as written, including any spacing, and only the
                            // value is replaced.
                            so.WriteLine(string.Format("{0}={1}", tmp[0], newchanCount.ToString()));
                        }
                        else
                        {
                            so.WriteLine(line);
                        }
                    }
                    else if (tmp[0].ToUpper().StartsWith("QUAN"))
                    {
                        // QUAN_A, QUAN_B and QUAN_C are told apart by their last letter.
                        if (tmp[0].ToUpper().EndsWith("A"))
                        {
                            if (ChangedChannel == 0)
                                so.WriteLine(string.Format("{0}={1}", tmp[0], ChangedQuant.ToString()));
                            else
                                so.WriteLine(line);
                        }
                        if (tmp[0].ToUpper().EndsWith("B"))
                        {
                            if (ChangedChannel == 1)
                                so.WriteLine(string.Format("{0}={1}", tmp[0], ChangedQuant.ToString()));
                            else
                                so.WriteLine(line);
                        }
                        if (tmp[0].ToUpper().EndsWith("C"))
                        {
                            if (ChangedChannel == 2)
                                so.WriteLine(string.Format("{0}={1}", tmp[0], ChangedQuant.ToString()));
                            else
                                so.WriteLine(line);
                        }
                    }
                    else if (tmp[0].ToUpper().StartsWith("CFA"))
                    {
                        if (ChangedChannel == 0)
                            so.WriteLine(string.Format("{0}={1}", tmp[0], changedCentre.ToString()));
                        else
                            so.WriteLine(line);
                    }
                    else if (tmp[0].ToUpper().StartsWith("CFB"))
                    {
                        if (ChangedChannel == 1)
                            so.WriteLine(string.Format("{0}={1}", tmp[0], changedCentre.ToString()));
                        else
                            so.WriteLine(line);
                    }
                    else if (tmp[0].ToUpper().StartsWith("CFC"))
                    {
                        if (ChangedChannel == 2)
                            so.WriteLine(string.Format("{0}={1}", tmp[0], changedCentre.ToString()));
                        else
                            so.WriteLine(line);
                    }
                    else if (tmp[0].ToUpper().StartsWith("BWA"))
                    {
                        // The new bandwidth is MaxBandwidth divided by the new divider, using
                        // integer division: 56,000,000 / 3 writes 18666666.
                        if (ChangedChannel == 0)
                            so.WriteLine(string.Format("{0}={1}", tmp[0], (cfSource.MaxBandwidth / ChangedDivider).ToString()));
                        else
                            so.WriteLine(line);
                    }
                    else if (tmp[0].ToUpper().StartsWith("BWB"))
                    {
                        if (ChangedChannel == 1)
                            so.WriteLine(string.Format("{0}={1}", tmp[0], (cfSource.MaxBandwidth / ChangedDivider).ToString()));
                        else
                            so.WriteLine(line);
                    }
                    else if (tmp[0].ToUpper().StartsWith("BWC"))
                    {
                        if (ChangedChannel == 2)
                            so.WriteLine(string.Format("{0}={1}", tmp[0], (cfSource.MaxBandwidth / ChangedDivider).ToString()));
                        else
                            so.WriteLine(line);
                    }
                    else if (tmp[0].ToUpper().StartsWith("BW_DIV"))
                    {
                        if (tmp[0].ToUpper().EndsWith("A"))
                        {
                            if (ChangedChannel == 0)
                                so.WriteLine(string.Format("{0}={1}", tmp[0], ChangedDivider.ToString()));
                            else
                                so.WriteLine(line);
                        }
                        if (tmp[0].ToUpper().EndsWith("B"))
                        {
                            if (ChangedChannel == 1)
                                so.WriteLine(string.Format("{0}={1}", tmp[0], ChangedDivider.ToString()));
                            else
                                so.WriteLine(line);
                        }
                        if (tmp[0].ToUpper().EndsWith("C"))
                        {
                            if (ChangedChannel == 2)
                                so.WriteLine(string.Format("{0}={1}", tmp[0], ChangedDivider.ToString()));
                            else
                                so.WriteLine(line);
                        }
                    }
                    else
                        so.WriteLine(line);
                    // The line has already been written, so both the BUF_SIZE handling and the
                    // final write are skipped.
                    continue;
                }
            }
            // Only the changed channel's buffer size is replaced. The new value is written under
            // the bare key, without the original spacing.
            if (line.StartsWith("BUF_SIZE_A"))
            {
                if (ChangedChannel == 0)
                    line = string.Format("BUF_SIZE_A={0}", newPacketSize.ToString());
            }
            if (line.StartsWith("BUF_SIZE_B"))
            {
                if (ChangedChannel == 1)
                    line = string.Format("BUF_SIZE_B={0}", newPacketSize.ToString());
            }
            if (line.StartsWith("BUF_SIZE_C"))
            {
                if (ChangedChannel == 2)
                    line = string.Format("BUF_SIZE_C={0}", newPacketSize.ToString());
            }

            so.WriteLine(line);
        }
        so.Close();
        si.Close();
        return true;
    }

    /// <summary>
    /// Fills this object from file + ".ini" after checking that file + ".LS4" also exists. Returns
    /// ParsedOK. On failure, Description carries the reason.
    /// </summary>
    public bool ParseFile(string file)
    {
        initDefaults();
        // Sized for three analogue channels (A to C) and four digital slots.
        frequencies = new long[3];
        digi = new digitalType[4];
        ChannelBits = new int[3];
        ChannelDividers = new int[3];
        ChannelBlockSize = new long[3];

        
        for (int i = 0; i < 3; i++)
        {
            // Bits and dividers default to 1, so a channel whose QUAN or BW_DIV key is missing
            // does not divide by zero below.
            ChannelBits[i] = 1;
            ChannelDividers[i] = 1;
        }
        
        //Make sure both files exist
        if (!System.IO.File.Exists(file + dataFileExtension) ||
            !System.IO.File.Exists(file + configFileExtension))
        {
            Description = "Unable to load - Associated .LS4 or .ini not found. Files must be in the same location";
            return ParsedOK;
        }

        // Digital slots not named in the file stay OFF.
        for (int i = 0; i < 4; i++) digi[i] = digitalType.OFF;//default to no data

        //Try to open the file for reading
        System.IO.StreamReader sr;
        try { sr = new System.IO.StreamReader(file + configFileExtension); }
        catch (Exception e) 
        { 
            Description = "Unable to open " + configFileExtension + " file: " + e.Message;
            return ParsedOK;
        }

        string line;
        try
        {
            while ((line = sr.ReadLine()) != null)
            {
                string[] tmp = line.Split('=');
                // Keys are compared case-sensitively and are not trimmed. A later duplicate key
                // overwrites an earlier one.
                if (tmp.Length == 2)
                {
                    if (tmp[0] == "SMP") { sampleRate = int.Parse(tmp[1]); }
                    if (tmp[0] == "BW_MAX") { MaxBandwidth = int.Parse(tmp[1]); }
                    if (tmp[0] == "QUAN_A") { ChannelBits[0] = int.Parse(tmp[1]); }
                    if (tmp[0] == "QUAN_B") { ChannelBits[1] = int.Parse(tmp[1]); }
                    if (tmp[0] == "QUAN_C") { ChannelBits[2] = int.Parse(tmp[1]); }
                    if (tmp[0] == "CHN") { channels = int.Parse(tmp[1]); }
                    if (tmp[0] == "CFA") { frequencies[0] = long.Parse(tmp[1]); }
                    if (tmp[0] == "CFB") { frequencies[1] = long.Parse(tmp[1]); }
                    if (tmp[0] == "CFC") { frequencies[2] = long.Parse(tmp[1]); }
                    if (tmp[0] == "CHN1") 
                    { 
                        digi[0] = digiCodeToDataType(int.Parse(tmp[1]));
                        // digiUsed is set once any slot is not OFF, and it is never cleared again
                        // during the parse.
                        if (digi[0] != digitalType.OFF) { digiUsed = true; }
                    }
                    if (tmp[0] == "CHN2")
                    {
                        digi[1] = digiCodeToDataType(int.Parse(tmp[1]));
                        if (digi[1] != digitalType.OFF) { digiUsed = true; }
                    }
                    if (tmp[0] == "CHN3")
                    {
                        digi[2] = digiCodeToDataType(int.Parse(tmp[1]));
                        if (digi[2] != digitalType.OFF) { digiUsed = true; }
                    }
                    if (tmp[0] == "CHN4")
                    {
                        digi[3] = digiCodeToDataType(int.Parse(tmp[1]));
                        if (digi[3] != digitalType.OFF) { digiUsed = true; }
                    }
                    if (tmp[0] == "BW_DIV_A") { ChannelDividers[0] = int.Parse(tmp[1]); }
                    if (tmp[0] == "BW_DIV_B") { ChannelDividers[1] = int.Parse(tmp[1]); }
                    if (tmp[0] == "BW_DIV_C") { ChannelDividers[2] = int.Parse(tmp[1]); }

                    // Buffer sizes are parsed as int although they are stored as long. A value
                    // above int.MaxValue raises OverflowException, which fails the load.
                    if (tmp[0] == "BUF_SIZE_A") { ChannelBlockSize[0] = int.Parse(tmp[1]); }
                    if (tmp[0] == "BUF_SIZE_B") { ChannelBlockSize[1] = int.Parse(tmp[1]); }
                    if (tmp[0] == "BUF_SIZE_C") { ChannelBlockSize[2] = int.Parse(tmp[1]); }
                }            
            }
        }
        catch (Exception e) when (e is FormatException || e is OverflowException)
        {
            sr.Close();
            Description = "Unable to load - Invalid value in " + configFileExtension + " file: " + e.Message;
            return ParsedOK;
        }
        sr.Close();
        //Check to ensure we have valid data here
        if (channels > 3 || channels < 1 || sampleRate < 1000000) 
        {
            // Reached when CHN is outside 1 to 3 or SMP is below 1,000,000. A missing SMP keeps
            // the default of 1 and fails here.
            Description = $"Unable to load - Invalid configuration: channels={channels}, sampleRate={sampleRate}";
            return ParsedOK;
        }

        //Calculate length of file in seconds/blocks
        long[] ChannelNSamples = new long[3];
        ChannelBlockTotalSize = 0;
        for (int i = 0; i < channels; i++)
        {
            // bytes * 8 / (bits for I + bits for Q) gives IQ pairs, which are then scaled by the
            // divider. Example: 4096 bytes at 8 bits gives 2048, and divider 2 makes it 4096.
            ChannelNSamples[i] = ChannelBlockSize[i] * 8 /
                (ChannelBits[i] * 2);
            ChannelNSamples[i] *= ChannelDividers[i];
            // The total bytes of one round of channel blocks, used below to count how many rounds
            // the data file holds.
            ChannelBlockTotalSize += ChannelBlockSize[i];
        }

        // Channel A alone sets the block duration: 4096 samples at SMP 4,096,000 gives 0.001 s.
        SecondsPerBlock = (float)ChannelNSamples[0] / (float)sampleRate;

        //Try to open the file for reading so we can determine size, then close it again for others to use
        System.IO.BinaryReader br;
        // Opened only to read its length. FileShare.Read lets other readers open the file at the
        // same time.
        try { br = new System.IO.BinaryReader(System.IO.File.Open(file + dataFileExtension, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)); }
        catch (Exception e)
        {
            Description = $"Unable to open {dataFileExtension} file: " + e.Message;
            return ParsedOK;
        }
        long filesize = br.BaseStream.Length;
        br.Close();
        // Integer division drops a trailing partial round: 12,300,000 bytes / 12,288 gives 1000. A
        // zero total gives 0 repeats, so the minimum check below fails.
        ChannelBlockRepeats = ChannelBlockTotalSize > 0 ? filesize / ChannelBlockTotalSize : 0;
        // Samples are counted in channel A only.
        samples = ChannelBlockRepeats * ChannelNSamples[0];
        
        // Enforce minimum of 1024 samples
        if (samples < 1024)
        {
            Description = $"Unable to load - File too small: only {samples} samples found (minimum 1024 required)";
            return ParsedOK;
        }
        
        // Rounds up: 1000 blocks of 0.0015 s gives 1.5, stored as 2.
        fileLengthSeconds = (ulong)Math.Ceiling(ChannelBlockRepeats * SecondsPerBlock);

        // Write out the description of the file
        StringBuilder sb = new StringBuilder();

        if (channels == 1)
        {
            // The bandwidth is divided as integers before conversion: 56,000,000 / 3 prints 18.67
            // MHz.
            sb.AppendLine($"File contains 1 channel {MaxBandwidth / ChannelDividers[0] / 1e6f:F2} MHz wide centered at {frequencies[0] / 1e6f:F2} MHz at {ChannelBits[0]} bit quantization.");
        }
        else
        {
            sb.AppendLine($"File contains {channels} channels.");
            for (int i = 0; i < channels; i++)
            {
                // Index 0, 1 and 2 print as A, B and C, matching the key suffixes.
                sb.AppendLine($"Channel {(i == 0 ? 'A' : (i == 1 ? 'B' : 'C'))} is {MaxBandwidth / ChannelDividers[i] / 1e6f:F2} MHz wide centered at {frequencies[i] / 1e6f:F2} MHz at {ChannelBits[i]} bit quantization.");
            }
        }
        sb.AppendLine($"The recording is {SecondsPerBlock * ChannelBlockRepeats:F2} seconds long.");

        if (digiUsed)
        {
            sb.Append("The file contains digitized data types:");
            // All four slots are listed, including those that are OFF.
            for (int i = 0; i < 4; i++)
                sb.Append(" " + digi[i].ToString());
            sb.AppendLine();
        }

        Description = sb.ToString();

        ParsedOK = true;
        return ParsedOK;
    }

    public ConfigFile(string filename)
    {
        // Missing files and bad numbers are reported through ParsedOK and Description, not by
        // throwing.
        ParseFile(filename);

    }

    /// <summary>
    /// Maps a file code to a type. Codes 0 and 5, and any unknown code, become OFF.
    /// </summary>
    internal digitalType digiCodeToDataType(int code)
    {
        switch (code)
        {
            case 0: return digitalType.OFF;
            case 1: return digitalType.PPS;
            case 2: return digitalType.CAN1;
            case 3: return digitalType.CAN2;
            case 4: return digitalType.RS232;
            case 5: return digitalType.OFF;
            case 6: return digitalType.DIGI;
            case 7: return digitalType.DIGI2;
            default: return digitalType.OFF;
        }
    }

    /// <summary>
    /// The inverse mapping. Code 5 has no type of its own, so a 5 that was read is written back as
    /// "0".
    /// </summary>
    internal string DataTypeToValue(digitalType type)
    {
        switch (type)
        {
            case digitalType.PPS: return "1";
            case digitalType.CAN1: return "2";
            case digitalType.CAN2: return "3";
            case digitalType.RS232: return "4";
            case digitalType.DIGI: return "6";
            case digitalType.DIGI2: return "7";
            case digitalType.OFF: return "0";
            default: return "0";
        }
    }
}
