using System.IO;
using System.Threading.Tasks;
using System.Xml;
using ElraTec.Generator.Twincat;
using ElraTec.License;
using ElraTec.Result.Cobertura;
using TwinCAT.Ads;
using Xunit;

namespace ElraTec.Tests
{
    public class TwincatRunTests
    {
        const string Address = "127.0.0.1.1.1";

        static string Controller(string testLibState = "1")
        {
            // PRG_TestLib.o_eState defaults to 1, and 0 stops the analyse job with Testlib not
            // initialized; the flags start FALSE so only the stub's reactions to bStart and
            // i_bStart set bReady and o_eState.
            return Data.Controller(Address, "Run", "PRG_TestLib.o_eState=" + testLibState, "GVL_Test.bStart=FALSE",
                "GVL_Test.bReady=FALSE", "PRG_SccX.i_bStart=FALSE", "PRG_SccX.o_eState=0");
        }

        static XmlDocument Load(string file)
        {
            var doc = new XmlDocument { XmlResolver = null };
            doc.Load(file);
            return doc;
        }

        [Fact]
        public void RunJob()
        {
            string controller = Controller();
            // x64 is an accepted Target; x65 makes setting the platform fail.
            Assert.Equal(0, Run.Jobs($"<Twincat run=\"1\"><Path>{Data.Copy("twincat")}</Path><Connection>127.0.0.1</Connection><Target>x64</Target></Twincat>"));
            Assert.Contains("Runtime started.", Run.Output);
            Assert.Equal("Run", File.ReadAllText(Path.Combine(controller, "state")).Trim());
        }

        [Fact]
        public void RunErrorPaths()
        {
            Controller();
            string path = Data.Copy("twincat");
            Assert.Equal(-12, Run.Jobs($"<Twincat run=\"1\"><Path>{path}</Path><Connection>127.0.0.9</Connection></Twincat>"));
            Assert.Contains("Runtime : Twincat not started!", Run.Output);
            Assert.Equal(-12, Run.Jobs($"<Twincat run=\"1\"><Path>{path}</Path><Connection>127.0.0.1</Connection><Target>x65</Target></Twincat>"));
            Assert.Contains("Failed to set Targetplatform!", Run.Output);

            string solution = Path.Combine(path, "TcSolution.sln");
            // Adding a Lib.csproj project entry ahead of the TwinCAT ones makes the run step fail
            // to start the runtime.
            File.WriteAllText(solution, "Project(\"{FAE04EC0}\") = \"Lib\", \"Lib\\Lib.csproj\", \"{1}\"\nEndProject\n" + File.ReadAllText(solution));
            Assert.Equal(-12, Run.Jobs($"<Twincat run=\"1\"><Path>{path}</Path><Connection>127.0.0.1</Connection></Twincat>"));
            Assert.Contains("Runtime : Twincat not started!", Run.Output);
        }

        [Fact]
        public void AnalyseJob()
        {
            string export = TwincatTestObjectTests.TestObject();
            // The coverage result must use the Id that info.dat gives MAIN so its lines are
            // matched to that class.
            string main = ((XmlElement)TwincatTestObjectTests.Info(export).SelectSingleNode("Info/Class[@Name='MAIN']")).GetAttribute("Id");
            string controller = Controller();
            string junit = "<testsuites><testsuite name=\"Plc1\" tests=\"1\"/></testsuites>";
            Data.Disk(controller, @"C:\testresult\coverage.xml", $"<Result><POU Id=\"{main}\"><Line Nb=\"15\" Count=\"3\"/><Line Nb=\"17\" Count=\"1\"/></POU></Result>");
            Data.Disk(controller, @"C:\testresult\Unittest.xml", junit);

            string job = $"<Twincat analyse=\"1\"><Path>{export}</Path><Export>{export}</Export><Connection>127.0.0.1</Connection>%</Twincat>";
            Assert.Equal(0, Run.Jobs(job.Replace("%", "")));
            XmlElement coverage = Load(Path.Combine(export, "coverage.xml")).DocumentElement;
            Assert.Equal("24", coverage.GetAttribute("lines-valid"));
            Assert.Equal("2", coverage.GetAttribute("lines-covered"));
            Assert.Equal("1", coverage.GetAttribute("branches-covered"));
            Assert.Equal(junit, File.ReadAllText(Path.Combine(export, "junit.xml")));
            // bReady can only turn TRUE through the stub's reaction to bStart, so this shows the
            // job started the test.
            Assert.Equal("TRUE", Data.Symbol(controller, "GVL_Test.bReady"));

            // Deleting junit.xml first shows the second run fetches it anew from C:\results\.
            File.Delete(Path.Combine(export, "junit.xml"));
            Data.Disk(controller, @"C:\results\Unittest.xml", junit);
            Data.Disk(controller, @"C:\results\coverage.xml", "<Result/>");
            Assert.Equal(0, Run.Jobs(job.Replace("%", @"<Result>C:\results\</Result>")));
            // An empty Result element gives no covered lines.
            Assert.Equal("0", Load(Path.Combine(export, "coverage.xml")).DocumentElement.GetAttribute("lines-covered"));
            Assert.True(File.Exists(Path.Combine(export, "junit.xml")));
        }

        [Fact]
        public void AnalyseErrorPaths()
        {
            Controller("0");
            string path = Data.Copy("twincat");
            string job = $"<Twincat analyse=\"1\"><Path>{path}</Path><Connection>127.0.0.1</Connection></Twincat>";
            Assert.Equal(-15, Run.Jobs(job));
            Assert.Contains("Testlib not initialized!", Run.Output);

            // A test that never reports ready and a coverage file that is never written end with
            // their codes; the finished task makes the waits return at once.
            Data.Controller(Address, "Run", "PRG_TestLib.o_eState=1", "GVL_Test.bStart=FALSE");
            // Without GVL_Test.bReady on the controller the ready wait ends with -15.
            Assert.Equal(-15, Run.Jobs(job, Task.CompletedTask));
            Assert.Contains("Test not ready in time!", Run.Output);
            Data.Controller(Address, "Run", "PRG_TestLib.o_eState=1", "GVL_Test.bStart=FALSE", "GVL_Test.bReady=FALSE", "PRG_SccX.i_bStart=FALSE");
            // With bReady and i_bStart present but no coverage file on the disk, the wait for the
            // coverage file ends with -16.
            Assert.Equal(-16, Run.Jobs(job, Task.CompletedTask));
            Assert.Contains("Coverage file not written in time!", Run.Output);
        }

        [Fact]
        public void JUnitSkeletonIsWellFormed()
        {
            var text = new StringWriter();
            using (var xml = new XmlTextWriter(text))
                new ElraTec.Result.JUnit.CExport("0").AddStatistic(xml);
            // Loading the written text fails if AddStatistic leaves the XML ill-formed, so
            // reaching the end is the check.
            new XmlDocument().LoadXml(text.ToString());
        }

        [Fact]
        public void ConnectionStateMapping()
        {
            string state = Path.Combine(Controller(), "state");
            var connection = new CConnection();
            Assert.True(connection.Connect("127.0.0.1"));
            // The state file's text is read back as the matching AdsState, and text naming none,
            // such as Bogus, gives Invalid.
            Assert.Equal(AdsState.Run, connection.GetState());
            File.WriteAllText(state, "Exception");
            Assert.True(connection.CheckEception());
            File.WriteAllText(state, "Bogus");
            Assert.Equal(AdsState.Invalid, connection.GetState());
            // From that state Stop is refused while Config is accepted and then read back.
            Assert.False(connection.SetState(AdsState.Stop));
            Assert.True(connection.SetState(AdsState.Config));
            Assert.Equal(AdsState.Config, connection.GetState());

            var absent = new CConnection();
            // Connect succeeds for an address with no controller, since the stub only records the
            // NetId; the failure shows only on reading, as Invalid state and the INVALID integer.
            Assert.True(absent.Connect("127.0.0.9"));
            Assert.Equal(AdsState.Invalid, absent.GetState());
            Assert.Equal(absent.INVALID, absent.ReadInteger("PRG_TestLib.o_eState"));
        }

        [Fact]
        public void CoberturaRates()
        {
            string folder = Data.Temp();
            new CAesFile(Path.Combine(folder, "info.dat")).SetData(
                "<Info Name=\"P\" Path=\"/src\" Lines-Valid=\"5\" Branches-Valid=\"2\">" +
                "<Class Id=\"1\" Name=\"A\" Path=\"A.TcPOU\" Lines-Valid=\"4\" Branches-Valid=\"2\">" +
                "<method name=\"M1\"><lines><line number=\"1\" branch=\"False\"/><line number=\"2\" branch=\"True\"/></lines></method>" +
                "<method name=\"M2\"><lines><line number=\"3\" branch=\"True\"/><line number=\"4\" branch=\"False\"/></lines></method></Class>" +
                "<Class Id=\"2\" Name=\"B\" Path=\"B.TcPOU\" Lines-Valid=\"1\" Branches-Valid=\"0\">" +
                "<method name=\"M3\"><lines><line number=\"1\" branch=\"False\"/></lines></method></Class></Info>");
            File.WriteAllText(Path.Combine(folder, "temp.xml"),
                "<Result><POU Id=\"1\"><Line Nb=\"1\" Count=\"5\"/><Line Nb=\"2\" Count=\"2\"/><Line Nb=\"3\" Count=\"0\"/></POU></Result>");

            var export = new CExport(Path.Combine(folder, "coverage.xml"));
            export.setInfoFile(Path.Combine(folder, "info.dat"));
            export.setResultFile(Path.Combine(folder, "temp.xml"));
            Assert.True(export.Create());
            Assert.False(File.Exists(Path.Combine(folder, "temp.xml")));

            XmlDocument doc = Load(Path.Combine(folder, "coverage.xml"));
            string Attr(string xpath) => doc.SelectSingleNode(xpath).Value;
            Assert.Equal("/src", doc.SelectSingleNode("coverage/sources/source").InnerText);
            Assert.Equal("0.4", Attr("coverage/@line-rate"));
            Assert.Equal("2", Attr("coverage/@lines-covered"));
            Assert.Equal("0.5", Attr("coverage/@branch-rate"));
            // Class A covers 2 of 4 lines and 1 of 2 branches, 0.5 each; M1 has both lines hit,
            // 1.0, and M2's only branch line has no hits, 0.0.
            Assert.Equal("0.5", Attr("//class[@name='A']/@line-rate"));
            Assert.Equal("0.5", Attr("//class[@name='A']/@branch-rate"));
            Assert.Equal("1.0", Attr("//method[@name='M1']/@line-rate"));
            Assert.Equal("0.0", Attr("//method[@name='M2']/@branch-rate"));
            Assert.Equal("100% (1/1)", Attr("//method[@name='M1']//line[@number='2']/@condition-coverage"));
            Assert.Equal("0% (0/1)", Attr("//method[@name='M2']//line[@number='3']/@condition-coverage"));
            // A line missing from the result gets 0 hits, and class B, with no POU entry, has rate
            // 0.0.
            Assert.Equal("0", Attr("//method[@name='M2']//line[@number='4']/@hits"));
            Assert.Equal("0.0", Attr("//class[@name='B']/@line-rate"));
            Assert.Equal("0", Attr("//class[@name='B']//line/@hits"));
        }
    }
}
