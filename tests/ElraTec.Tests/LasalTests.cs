using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using ElraTec.Generator.Lasal;
using Xunit;

namespace ElraTec.Tests
{
    public class LasalTests
    {
        /// <summary>The IDE stand-in, named by the job's Version.</summary>
        static readonly string Ide = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/lasal/Lasal2.exe"));

        static LasalTests()
        {
            // Script() passes TMP to Path.Combine, which throws on null, so it is filled in when
            // the environment lacks it.
            if (Environment.GetEnvironmentVariable("TMP") == null)
                Environment.SetEnvironmentVariable("TMP", Path.GetTempPath());
        }

        static string Script()
        {
            return Path.Combine(Environment.GetEnvironmentVariable("TMP"), $"tmp{Process.GetCurrentProcess().Id}.py");
        }

        static int Job(string flags, string path, string settings = "")
        {
            return Run.Jobs($"<Lasal {flags}><Path>{path}</Path>{settings}<Version>{Ide}</Version></Lasal>");
        }

        static string Log(string path)
        {
            return File.ReadAllText(Path.Combine(path, "logfile.txt"));
        }

        [Fact]
        public void BuildJob()
        {
            string path = Data.Copy("lasal");
            Assert.Equal(0, Job("build=\"1\"", path));
            // The whole log must match, so a build runs exactly Open project then Rebuild project.
            Assert.Equal("Command 'Open project' done.\nCommand 'Rebuild project' done.\n", Log(path));
            Assert.False(File.Exists(Script()));
        }

        [Fact]
        public void BuildErrorPaths()
        {
            string path = Data.Copy("lasal");
            // Removing a class source makes the rebuild fail, giving -11 and a failed entry in the
            // log.
            File.Delete(Path.Combine(path, "Class", "Valve", "Valve.st"));
            Assert.Equal(-11, Job("build=\"1\"", path));
            Assert.Contains("Command 'Rebuild project' failed.", Log(path));
            // A path to the Demo.lcp file instead of the project folder is refused as an invalid
            // solution path.
            Assert.Equal(-11, Job("build=\"1\"", Path.Combine(path, "Demo.lcp")));
            Assert.Contains("Can not build invalid solution path!", Run.Output);
        }

        [Fact]
        public void GenerateJob()
        {
            string path = Data.Copy("lasal");
            string config = Path.Combine(Data.Temp(), "app.cfg");
            File.WriteAllText(config, "cfg");
            string settings = $"<Export>{Path.Combine(Data.Temp(), "gen")}</Export><Config>{config}</Config>";
            // With generate and build together the log ends with Build project rather than Rebuild
            // project.
            Assert.Equal(0, Job("generate=\"1\" build=\"1\"", path, settings));
            Assert.EndsWith("Command 'Generate application' done.\nCommand 'Build project' done.\n", Log(path));
            Assert.Equal(0, Job("generate=\"1\"", path, settings));
            Assert.EndsWith("Command 'Generate application' done.\n", Log(path));
            Assert.False(File.Exists(Script()));
        }

        [Fact]
        public void RunJob()
        {
            string controller = Data.Controller("127.0.0.1", "Stop");
            string path = Data.Copy("lasal");
            Assert.Equal(0, Job("run=\"1\"", path, "<Connection>127.0.0.1</Connection>"));
            Assert.EndsWith("Command 'Download' done.\nCommand 'Start' done.\n", Log(path));
            Assert.Equal("Run", File.ReadAllText(Path.Combine(controller, "state")).Trim());
        }

        public static string TestObject(string flags = "")
        {
            string path = Data.Copy("lasal");
            string export = Path.Combine(Data.Temp(), "Export");
            Directory.CreateDirectory(export);
            // stale.txt shows the job empties an existing export folder first.
            File.WriteAllText(Path.Combine(export, "stale.txt"), "");
            Assert.Equal(0, Job("testobject=\"1\"" + flags, path, $"<Export>{export}</Export>"));
            Assert.False(File.Exists(Path.Combine(export, "stale.txt")));
            Assert.Contains("Command 'Set TestLib 3 classes, ", Log(path));
            return export;
        }

        static string[] Classes(string export)
        {
            // Class paths from the export's info.dat, sorted so the comparison does not depend on
            // file order.
            return TwincatTestObjectTests.Info(export).SelectNodes("Info/Class/@Path").Cast<XmlNode>().Select(n => n.Value).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void TestObjectJob()
        {
            string export = TestObject();
            Assert.Equal(new[] { "Class/Motor/Motor.st", "Class/Valve/Valve.st" }, Classes(export));
            string motor = File.ReadAllText(Path.Combine(export, "Class", "Motor", "Motor.st"));
            // Instrumented code gets a TestLib_LineCovered call on a new line right after the IF's
            // THEN; the Debug function marked with // --sccx keeps its IF line unchanged.
            Assert.Contains("\tIF nCount > 10 THEN \n TestLib_LineCovered(", motor);
            Assert.Contains("FUNCTION GLOBAL Motor::Debug // --sccx\n\tIF nCount THEN\n", motor);
            Assert.False(File.Exists(Script()));

            Assert.Equal(new[] { "Class/Motor/Motor.st", "Class/SysLib/SysLib.st", "Class/Valve/Valve.st" }, Classes(TestObject(" devmode=\"1\"")));
        }

        static string Lines(string implementation)
        {
            string file = Path.Combine(Data.Temp(), "Test.st");
            // Wraps the implementation in a class declaration named Test ending with the
            // //{{LSL_IMPLEMENTATION marker, and returns each function as name:lines, with b after
            // a branch line.
            File.WriteAllText(file, "TYPE\n\tTest : CLASS\n\tEND_CLASS;\nEND_TYPE\n//{{LSL_IMPLEMENTATION\n" + implementation);
            var source = new CSourceFile(file);
            source.PrepareTest();
            Assert.Equal("Test", source.GetClassName());
            return string.Join(" ", source.GetCodeInfo().Select(m => m.GetName() + ":" + string.Join(",", m.GetBranchInfo().Select(l => l.Key + (l.Value ? "b" : "")))));
        }

        [Fact]
        public void FunctionHeadersAndFirstLines()
        {
            // A nested name such as Test::C::Read is reported as C_Read, and the IF in it marks a
            // branch line.
            Assert.Equal("A:7 B:15 C_Read:20b,22",
                Lines("FUNCTION GLOBAL Test::A\n\tx := 1;\nEND_FUNCTION\n" +
                      "FUNCTION VIRTUAL GLOBAL Test::B\n\tVAR_INPUT\n\t\ti : DINT;\n\tEND_VAR\n\tVAR\n\t\tj : DINT;\n\tEND_VAR\n\tx := i;\nEND_FUNCTION\n" +
                      "FUNCTION GLOBAL Test::C::Read\n\tIF x THEN\n\t\tx := 0;\n\tEND_IF;\nEND_FUNCTION\n"));
        }

        [Fact]
        public void SkippedFunctionsCommentsAndStrings()
        {
            // Only D is reported: the constructor Test::Test without GLOBAL and the function
            // marked // --sccx are skipped, IF or THEN inside a string or comment adds nothing,
            // and the WHILE loop adds the one branch.
            Assert.Equal("D:15,20b,21",
                Lines("FUNCTION Test::Test\n\tIF x THEN\n\tEND_IF;\nEND_FUNCTION\n" +
                      "FUNCTION GLOBAL Test::Skip // --sccx\n\tIF x THEN\n\tEND_IF;\nEND_FUNCTION\n" +
                      "FUNCTION GLOBAL Test::D\n\tx := 1;\n\ts := \"IF THEN\"; // ELSE\n\t(* IF\n\tTHEN *)\n\tWHILE x DO\n\tEND_WHILE;\nEND_FUNCTION\n"));
            // The // inside a string is not taken as a comment, so the IF after it on that line
            // counts, as does an IF between block comments.
            Assert.Equal("E:7,9b,10,11b,12",
                Lines("FUNCTION GLOBAL Test::E\n\tx := 1;\n\ts := \"http://h\"; IF x THEN\n\tEND_IF;\n\t(* a *) IF y THEN (* b *)\n\tEND_IF;\nEND_FUNCTION\n"));
        }

        [Fact]
        public void SigmatekFlag()
        {
            string file = Path.Combine(Data.Temp(), "Lib.st");
            File.WriteAllText(file, "(*!\n<Class Name = \"Lib\" Sigmatek = \"true\">\n*)\n");
            // A header block comment whose Class element has Sigmatek = "true" marks the class; a
            // file without it is not marked.
            Assert.True(new CSourceFile(file).isSigmatekClass());
            File.WriteAllText(file, "// no flag\n");
            Assert.False(new CSourceFile(file).isSigmatekClass());
        }
    }
}
