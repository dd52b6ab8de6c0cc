/*
 * Tests a TwinCAT test-object job that inserts coverage calls into PLC source and writes an info
 * file to an export folder, plus the line and branch analysis of single POU files. TestObject
 * copies the sample solution, resets the static POU and line counters on CSourceFileBase, runs the
 * job and returns the export folder. Info reads info.dat through CAesFile, and Classes turns it
 * into a sorted list of class names. Prepare writes one POU file into the temp folder and runs
 * PrepareTest on it, and Lines renders the result as text so one string comparison checks it.
 */
using System.IO;
using System.Linq;
using System.Xml;
using ElraTec.Generator.Base;
using ElraTec.Generator.Twincat;
using ElraTec.License;
using Xunit;

namespace ElraTec.Tests
{
    public class TwincatTestObjectTests
    {
        /// <summary>Runs a TwinCAT test-object job on a copy of the test solution; returns Export.</summary>
        public static string TestObject(string lists = "")
        {
            string path = Data.Copy("twincat");
            string export = Path.Combine(Data.Temp(), "Export");
            // The counters are static and so outlive a single test; TestObjectJob later compares
            // the project's U16MAXLINEIDX with m_s32MaxLines, which only holds if the run started
            // from zero.
            CSourceFileBase.m_s32MaxPou = 0;
            CSourceFileBase.m_s32MaxLines = 0;
            // A zero result means the job succeeded; the lists argument goes before the Twincat
            // element, so include or exclude lists reach the same Run.Jobs call.
            Assert.Equal(0, Run.Jobs(lists + $"<Twincat testobject=\"1\"><Path>{path}</Path><Export>{export}</Export></Twincat>"));
            return export;
        }

        public static XmlDocument Info(string export)
        {
            var info = new XmlDocument();
            info.LoadXml(new CAesFile(Path.Combine(export, "info.dat")).GetData());
            return info;
        }

        static string[] Classes(string export)
        {
            // Sorting makes the assertions independent of the order in which classes appear in
            // info.dat.
            return Info(export).SelectNodes("Info/Class/@Name").Cast<XmlNode>().Select(n => n.Value).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void TestObjectJob()
        {
            string export = TestObject();
            string plc = Path.Combine(export, "TcProject", "Plc1");

            XmlElement main = (XmlElement)Info(export).SelectSingleNode("Info/Class[@Name='MAIN']");
            Assert.Equal("Plc1/POUs/MAIN.TcPOU", main.GetAttribute("Path"));
            Assert.Equal("14", main.GetAttribute("Lines-Valid"));
            Assert.Equal("9", main.GetAttribute("Branches-Valid"));
            Assert.Equal(new[] { "FB_Base", "FB_Motor", "MAIN" }, Classes(export));

            string id = main.GetAttribute("Id");
            string code = File.ReadAllText(Path.Combine(plc, "POUs", "MAIN.TcPOU"));
            // Each inserted call passes the class Id read from info.dat and a number; the expected
            // fragments show calls placed right after the opening of the ST body, after an ELSIF
            // condition and after END_CASE.
            Assert.Contains($"<ST><![CDATA[ \n coverage({id},15); fbMotor(bEnable := TRUE);", code);
            Assert.Contains($"ELSIF nCount > 5 THEN \n coverage({id},19); ", code);
            Assert.Contains($"END_CASE \n coverage({id},39); ", code);

            var project = new XmlDocument();
            project.Load(Path.Combine(plc, "Plc1.plcproj"));
            var ns = new XmlNamespaceManager(project.NameTable);
            ns.AddNamespace("ns", "http://schemas.microsoft.com/developer/msbuild/2003");
            string coverage = "//ns:PlaceholderReference[@Include='Codecoverage']//ns:Parameter[ns:Key='%']/ns:Value";
            // Three POUs are counted, matching the three classes listed in info.dat.
            Assert.Equal("3", project.SelectSingleNode(coverage.Replace("%", "U16MAXPOUIDX"), ns).InnerText);
            Assert.Equal(CSourceFileBase.m_s32MaxLines.ToString(), project.SelectSingleNode(coverage.Replace("%", "U16MAXLINEIDX"), ns).InnerText);
            Assert.Equal("77", project.SelectSingleNode("//ns:LibraryReference//ns:Value", ns).InnerText);

            var task = new XmlDocument();
            task.Load(Path.Combine(plc, "PlcTask.TcTTO"));
            // The task must call MAIN first, followed by PRG_SccX and then PRG_Diag.
            Assert.Equal(new[] { "MAIN", "PRG_SccX", "PRG_Diag" }, task.SelectNodes("//PouCall/Name").Cast<XmlNode>().Select(n => n.InnerText));
        }

        [Fact]
        public void TestObjectNeedsTask()
        {
            string path = Data.Copy("twincat");
            File.Delete(Path.Combine(path, "TcProject", "Plc1", "PlcTask.TcTTO"));
            // Without the task file the job fails with -14 instead of 0.
            Assert.Equal(-14, Run.Jobs($"<Twincat testobject=\"1\"><Path>{path}</Path><Export>{Path.Combine(Data.Temp(), "Export")}</Export></Twincat>"));
        }

        [Fact]
        public void IncludeListWinsOverMarker()
        {
            // An include list can name a file case-insensitively or by POU name, and it adds
            // FB_Legacy while dropping others; an exclude list removes only FB_Motor.
            Assert.Equal(new[] { "FB_Legacy", "MAIN" }, Classes(TestObject("<includes><file>main.tcpou</file><file>FB_Legacy</file></includes>")));
            Assert.Equal(new[] { "FB_Base", "MAIN" }, Classes(TestObject("<excludes><file>FB_Motor</file></excludes>")));
        }

        static CSourceFile Prepare(string implementation, string declaration = "FUNCTION_BLOCK FB_Test", string members = "")
        {
            string file = Path.Combine(Data.Temp(), "FB_Test.TcPOU");
            // The wrapper keeps the declaration and the ST body at fixed positions, so the line
            // numbers in the expected strings stay the same for every test.
            File.WriteAllText(file, "<POU Name=\"FB_Test\" Id=\"{1}\">\n<Declaration><![CDATA[" + declaration + "\n]]></Declaration>\n" +
                "<Implementation>\n<ST><![CDATA[" + implementation + "]]></ST>\n</Implementation>\n" + members + "</POU>\n");
            var source = new CSourceFile(file);
            source.PrepareTest();
            return source;
        }

        static string Lines(CSourceFile source)
        {
            // Each entry is the member name, a colon and the comma-separated keys from
            // GetBranchInfo, where a trailing "b" marks a true value; for example "FB_Test:6,7b".
            return string.Join(" ", source.GetCodeInfo().Select(m => m.GetName() + ":" + string.Join(",", m.GetBranchInfo().Select(l => l.Key + (l.Value ? "b" : "")))));
        }

        [Fact]
        public void BranchAndEndLines()
        {
            var source = Prepare("x := 1;\nIF a THEN\n  x := 2;\nELSE\n  x := 3;\nEND_IF;\nWHILE b DO\nEND_WHILE\nCASE x OF\n  1, 2:\n  3..5 :\nEND_CASE\n");
            Assert.Equal("FB_Test:6,7b,9b,11,12b,13,15b,16b,17", Lines(source));
        }

        [Fact]
        public void CommentsAndStringsAreNotBranches()
        {
            var source = Prepare("x := 1;\ns := 'a THEN b'; // IF c THEN\n(* ELSE *) y := 2;\n(* IF\n  THEN *)\nIF c AND_THEN d OR_ELSE e THEN\nEND_IF\n");
            // Keywords inside strings and comments add no branch, and AND_THEN or OR_ELSE do not
            // count as THEN or ELSE, so only the one IF line is marked.
            Assert.Equal("FB_Test:6,11b,12", Lines(source));
            string code = File.ReadAllText(source.GetFullName());
            // The line comment is removed and its leading space is kept, while the string itself
            // stays intact.
            Assert.Contains("s := 'a THEN b'; \n", code);
            Assert.Contains("(* IF\n  THEN *)\n", code);
            Assert.Contains("IF c AND_THEN d OR_ELSE e THEN \n coverage(", code);

            source = Prepare("x := 1;\nIF s = 'a' OR s = 'b' OR s = 'c' THEN\n  s := 'http://h'; (* a *) y := 2; (* b *)\nEND_IF\nbUndo := TRUE;\n");
            Assert.Equal("FB_Test:6,7b,9", Lines(source));
            code = File.ReadAllText(source.GetFullName());
            Assert.Contains("OR s = 'c' THEN \n coverage(", code);
            // One-line block comments are removed, while the "//" inside the string literal is not
            // treated as a comment.
            Assert.Contains("s := 'http://h';  y := 2; \n", code);
        }

        [Fact]
        public void AbstractMembersAndProperties()
        {
            var source = Prepare("IF a THEN\nEND_IF\n", "FUNCTION_BLOCK ABSTRACT FB_Test",
                "<Method Name=\"M1\" Id=\"{2}\">\n<Declaration><![CDATA[METHOD ABSTRACT M1 : BOOL\n]]></Declaration>\n<Implementation>\n<ST><![CDATA[]]></ST>\n</Implementation>\n</Method>\n" +
                "<Property Name=\"P1\" Id=\"{3}\">\n<Declaration><![CDATA[PROPERTY ABSTRACT P1 : INT]]></Declaration>\n<Get Name=\"Get\" Id=\"{4}\">\n<Implementation>\n<ST><![CDATA[P1 := 1;]]></ST>\n</Implementation>\n</Get>\n</Property>\n" +
                "<Property Name=\"P2\" Id=\"{5}\">\n<Declaration><![CDATA[PROPERTY P2 : INT]]></Declaration>\n<Get Name=\"Get\" Id=\"{6}\">\n<Implementation>\n<ST><![CDATA[P2 := 2;]]></ST>\n</Implementation>\n</Get>\n</Property>\n");
            // The abstract block's own body, the abstract method and the abstract property produce
            // no entries; only P2's getter is listed.
            Assert.Equal("P2:29", Lines(source));
            // Splitting on "coverage(" gives one more piece than there are calls, so this checks
            // that exactly one call was written.
            Assert.Equal(1, File.ReadAllText(source.GetFullName()).Split(new[] { "coverage(" }, System.StringSplitOptions.None).Length - 1);
        }
    }
}
