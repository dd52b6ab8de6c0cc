/*
 * Runs TwinCAT build, library and generate jobs on copies of the twincat test data and checks exit
 * codes, Run.Output and the project's Logfile.txt. The Version element picks the IDE, with tcxae
 * and 2019 accepted and 2005 refused. The error tests break the input first, by an unclosed POU
 * element for the build and a missing Title for the library.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace ElraTec.Tests
{
    public class TwincatIdeTests
    {
        static string Pou(string path)
        {
            return Path.Combine(path, "TcProject", "Plc1", "POUs", "MAIN.TcPOU");
        }

        [Fact]
        public void BuildJob()
        {
            string path = Data.Copy("twincat");
            Assert.Equal(0, Run.Jobs($"<Twincat build=\"1\"><Path>{path}</Path><Version>tcxae</Version></Twincat>"));
            Assert.Contains("Build PLC Plc1.......Done!", Run.Output);
            // The log must be exactly this one line with a CRLF ending.
            Assert.Equal("Build ok, no Errors!\r\n", File.ReadAllText(Path.Combine(path, "Logfile.txt")));
        }

        [Fact]
        public void BuildErrorPaths()
        {
            string path = Data.Copy("twincat");
            // Renaming the closing tag leaves MAIN.TcPOU ill-formed; the log then names the file
            // on its first line and starts its second with 44.
            File.WriteAllText(Pou(path), File.ReadAllText(Pou(path)).Replace("</POU>", "</POUX>"));
            Assert.Equal(-11, Run.Jobs($"<Twincat build=\"1\"><Path>{path}</Path><Version>2019</Version></Twincat>"));
            Assert.Contains("Build PLC Plc1......Failed!", Run.Output);
            string[] log = File.ReadAllLines(Path.Combine(path, "Logfile.txt"));
            Assert.EndsWith("MAIN.TcPOU", log[0]);
            Assert.StartsWith("44 : ", log[1]);

            Assert.Equal(-11, Run.Jobs($"<Twincat build=\"1\"><Path>{path}</Path><Version>2005</Version></Twincat>"));
            Assert.Contains("can not open Version 2005", Run.Output);
        }

        [Fact]
        public void LibraryJob()
        {
            string path = Data.Copy("twincat");
            string export = Data.Temp();
            Assert.Equal(0, Run.Jobs($"<Twincat library=\"1\"><Path>{path}</Path><Export>{export}</Export></Twincat>"));
            // The library is named after the Title CoverageDemo and is a zip archive holding the
            // POU sources.
            using (ZipArchive library = ZipFile.OpenRead(Path.Combine(export, "CoverageDemo_1.2.0.library")))
                Assert.Contains("POUs/MAIN.TcPOU", library.Entries.Select(e => e.FullName));
        }

        [Fact]
        public void LibraryNeedsTitle()
        {
            string path = Data.Copy("twincat");
            string project = Path.Combine(path, "TcProject", "Plc1", "Plc1.plcproj");
            // A second PLC with a title comes after the one without.
            Directory.CreateDirectory(Path.Combine(path, "TcProject", "Plc2"));
            File.Copy(project, Path.Combine(path, "TcProject", "Plc2", "Plc2.plcproj"));
            string system = Path.Combine(path, "TcProject", "TcProject.tsproj");
            File.WriteAllText(system, File.ReadAllText(system).Replace("</Plc>", "<Project Name=\"Plc2\" PrjFilePath=\"Plc2\\Plc2.plcproj\" AmsPort=\"852\"/></Plc>"));
            // Plc1 loses its Title, so the library job fails with -13 even though Plc2 has one.
            File.WriteAllText(project, File.ReadAllText(project).Replace("<Title>CoverageDemo</Title>", ""));
            Assert.Equal(-13, Run.Jobs($"<Twincat library=\"1\"><Path>{path}</Path><Export>{Data.Temp()}</Export></Twincat>"));
            Assert.Contains("......Failed!", Run.Output);
        }

        [Fact]
        public void GenerateJob()
        {
            // The generate step is not implemented for TwinCAT and returns -10.
            Assert.Equal(-10, Run.Jobs($"<Twincat generate=\"1\"><Path>{Data.Copy("twincat")}</Path></Twincat>"));
            Assert.Contains("CreateApplication is not implemented yet, sorry!", Run.Output);
        }
    }
}
