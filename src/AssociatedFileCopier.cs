using System;
using System.Collections.Generic;
using System.IO;

namespace LS4AddChannelName
{
    internal static class AssociatedFileCopier
    {
        internal static readonly string[] AssociatedExtensions = new[] { ".LS4D", ".txt", ".ser" };

        /// <summary>
        /// Result follows AssociatedExtensions order; empty when any argument is null or empty.
        /// </summary>
        internal static List<string> CopyAssociatedFiles(string inputFilePath, string outputDirectory, string outputBaseName)
        {
            var copiedExtensions = new List<string>();
            
            if (string.IsNullOrEmpty(inputFilePath) || string.IsNullOrEmpty(outputDirectory) || string.IsNullOrEmpty(outputBaseName))
                return copiedExtensions;

            string inputDirectory = Path.GetDirectoryName(inputFilePath);
            string inputBaseName = Path.GetFileNameWithoutExtension(inputFilePath);
            
            // A bare file name has an empty directory part and a root path gives null, so neither
            // looks for associated files.
            if (string.IsNullOrEmpty(inputDirectory))
                return copiedExtensions;

            foreach (string extension in AssociatedExtensions)
            {
                // The input's own extension is dropped: "C:\data\run1.xyz" checks
                // "C:\data\run1.LS4D", then ".txt" and ".ser".
                string inputAssociatedFile = Path.Combine(inputDirectory, inputBaseName + extension);
                
                if (File.Exists(inputAssociatedFile))
                {
                    string outputAssociatedFile = Path.Combine(outputDirectory, outputBaseName + extension);
                    
                    try
                    {
                        // Existing output files are overwritten.
                        File.Copy(inputAssociatedFile, outputAssociatedFile, true);
                        // Added only after the copy succeeds, so the result lists just the
                        // extensions actually copied; a failed copy is skipped silently.
                        copiedExtensions.Add(extension);
                    }
                    catch (Exception)
                    {
                        // Continue with other files if one fails
                        continue;
                    }
                }
            }
            
            return copiedExtensions;
        }

        /// <summary>
        /// Same naming rule as CopyAssociatedFiles, without copying.
        /// </summary>
        internal static List<string> GetExistingAssociatedFiles(string inputFilePath)
        {
            var existingFiles = new List<string>();
            
            if (string.IsNullOrEmpty(inputFilePath))
                return existingFiles;

            string inputDirectory = Path.GetDirectoryName(inputFilePath);
            string inputBaseName = Path.GetFileNameWithoutExtension(inputFilePath);
            
            if (string.IsNullOrEmpty(inputDirectory))
                return existingFiles;

            foreach (string extension in AssociatedExtensions)
            {
                string associatedFile = Path.Combine(inputDirectory, inputBaseName + extension);
                
                if (File.Exists(associatedFile))
                {
                    existingFiles.Add(extension);
                }
            }
            
            return existingFiles;
        }
    }
}
