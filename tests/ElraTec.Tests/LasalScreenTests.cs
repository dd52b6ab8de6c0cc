/*
 * Checks the LasalScreen build job: with a Screen.lpr project it returns 0, prints Done and
 * removes the Bak folder; with an empty project file it returns -11 and prints Failed, and
 * CProjectFile finds no project in an empty folder.
 */
using System.IO;
using Xunit;

namespace ElraTec.Tests
{
    public class LasalScreenTests
    {
        [Fact]
        public void BuildJob()
        {
            string path = Data.Temp();
            Directory.CreateDirectory(Path.Combine(path, "Bak"));
            File.WriteAllText(Path.Combine(path, "Screen.lpr"), "<Project Name=\"Screen\"/>");
            string job = $"<LasalScreen build=\"1\"><Path>{path}</Path></LasalScreen>";
            Assert.Equal(0, Run.Jobs(job));
            Assert.Contains("Build " + path, Run.Output);
            Assert.Contains(".......Done!", Run.Output);
            Assert.False(Directory.Exists(Path.Combine(path, "Bak")));

            File.WriteAllText(Path.Combine(path, "Screen.lpr"), "");
            Assert.Equal(-11, Run.Jobs(job));
            Assert.Contains(".......Failed!", Run.Output);
            Assert.False(new ElraTec.Generator.LasalScreen.CProjectFile(Data.Temp()).SearchFile());
        }
    }
}
