using System.IO;
using Xunit;

namespace LS4AddChannelName.Tests
{
    public class AssociatedFileCopierTests
    {
        [Fact]
        public void CopiesTheAssociatedFilesThatExistUnderTheOutputName()
        {
            string scenario = Scenario.Write();
            File.WriteAllText(scenario + ".LS4D", "digital");
            File.WriteAllText(scenario + ".txt", "notes");
            string outputDir = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(scenario), "out")).FullName;

            // Only extensions found beside the scenario are listed, in this order; the scenario's
            // own .ini and .LS4 are not among them, though the path given ends in lower-case .ls4.
            Assert.Equal(new[] { ".LS4D", ".txt" }, AssociatedFileCopier.GetExistingAssociatedFiles(scenario + ".ls4"));
            Assert.Equal(new[] { ".LS4D", ".txt" }, AssociatedFileCopier.CopyAssociatedFiles(scenario + ".ls4", outputDir, "jammed"));
            Assert.Equal("digital", File.ReadAllText(Path.Combine(outputDir, "jammed.LS4D")));
            Assert.Equal("notes", File.ReadAllText(Path.Combine(outputDir, "jammed.txt")));
            // An extension with no source file is not created at the destination.
            Assert.False(File.Exists(Path.Combine(outputDir, "jammed.ser")));
        }
    }
}
