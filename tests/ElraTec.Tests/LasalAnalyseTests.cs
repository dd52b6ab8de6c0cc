/*
 * Drives the Lasal analyse job through Run.Jobs against a stub controller folder from
 * Data.Controller, then checks CConnection on its own. Result files are put on the controller's
 * disk with Data.Disk, and the job turns them into coverage.xml and junit.xml in the export folder
 * and deletes them on the controller. The result step needs the info.dat that
 * LasalTests.TestObject leaves in its export, as ResultNeedsValidInfoFile shows.
 */
using System.IO;
using System.Reflection;
using System.Xml;
using ElraTec.Generator.Base;
using ElraTec.Generator.Lasal;
using ElraTec.License;
using Xunit;

namespace ElraTec.Tests
{
    public class LasalAnalyseTests
    {
        static string Controller(string testLibState = "0")
        {
            return Data.Controller("127.0.0.1", "Run", "TestLib.Command=0", "TestLib.eState=" + testLibState);
        }

        /// <summary>
        /// The export folder serves as both Path and Export; an empty settings string drops the
        /// Connection element, which gives the invalid connection entry error.
        /// </summary>
        static int Analyse(string export, string settings = "<Connection>127.0.0.1</Connection>")
        {
            return Run.Jobs($"<Lasal analyse=\"1\"><Path>{export}</Path><Export>{export}</Export>{settings}</Lasal>");
        }

        [Fact]
        public void AnalyseJob()
        {
            string export = LasalTests.TestObject();
            string controller = Controller();
            // One POU with one hit line, so the converted coverage reports lines-covered 1.
            Data.Disk(controller, @"C:\testrun\coverage.xml", "<Result><POU Id=\"1\"><Line Nb=\"41\" Count=\"2\"/></POU></Result>");
            Data.Disk(controller, @"C:\testrun\junit.xml", "<testsuites/>");
            Assert.Equal(0, Analyse(export));
            Assert.Contains("Test is Running", Run.Output);
            Assert.Equal("1", Data.Symbol(controller, "TestLib.Command"));
            var coverage = new XmlDocument { XmlResolver = null };
            coverage.Load(Path.Combine(export, "coverage.xml"));
            Assert.Equal("1", coverage.DocumentElement.GetAttribute("lines-covered"));
            Assert.Equal("<testsuites/>", File.ReadAllText(Path.Combine(export, "junit.xml")));
            // The fetched files are deleted from C:\testrun, so the folder is left empty.
            Assert.False(Directory.EnumerateFiles(Path.Combine(controller, "C", "testrun")).GetEnumerator().MoveNext());

            // With a Result element the files come from C:\res instead, and are removed from there
            // too.
            Data.Disk(controller, @"C:\res\coverage.xml", "<Result/>");
            Data.Disk(controller, @"C:\res\junit.xml", "<testsuites/>");
            Assert.Equal(0, Analyse(export, @"<Connection>127.0.0.1</Connection><Result>C:\res</Result>"));
            Assert.False(File.Exists(Path.Combine(controller, "C", "res", "junit.xml")));
        }

        [Fact]
        public void AnalyseErrorPaths()
        {
            // Only the controller folder matters here, so the returned path is dropped.
            Controller("3");
            string export = Data.Temp();
            Assert.Equal(-15, Analyse(export));
            Assert.Contains("Testlib error during Testrun!", Run.Output);
            Assert.Equal(-15, Analyse(export, ""));
            Assert.Contains("Invalid <Connection> Entry!", Run.Output);
            Assert.Equal(-15, Analyse(export, "<Connection>127.0.0.9</Connection>"));
            Assert.Contains("Connection Failed!", Run.Output);

            // Builds the generator without running it and calls the non-public CreateResult
            // through reflection; with no result files fetched it answers eError.
            var generator = Run.JobList(Run.JobFile($"<Lasal analyse=\"1\"><Path>{export}</Path><Connection>127.0.0.9</Connection></Lasal>"))[0];
            Assert.Equal(CGeneratorBase.EState_t.eError, typeof(CGeneratorBase).GetMethod("CreateResult", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(generator, null));
        }

        [Fact]
        public void ResultNeedsValidInfoFile()
        {
            string controller = Controller();
            string export = Data.Temp();
            Data.Disk(controller, @"C:\testrun\coverage.xml", "<Result/>");
            Data.Disk(controller, @"C:\testrun\junit.xml", "<testsuites/>");
            Assert.Equal(-16, Analyse(export));
            Assert.Contains("No valid info file", Run.Output);

            // An info.dat that CAesFile can read but whose content is not XML gives a different
            // message with the same code.
            new CAesFile(Path.Combine(export, "info.dat")).SetData("no xml");
            Data.Disk(controller, @"C:\testrun\coverage.xml", "<Result/>");
            Assert.Equal(-16, Analyse(export));
            Assert.Contains("Info has invalid data", Run.Output);
        }

        [Fact]
        public void ConnectionRules()
        {
            string controller = Controller();
            var connection = new CConnection();
            Assert.False(connection.Connect("127.0.0.9"));
            Assert.True(connection.Connect("127.0.0.1"));
            Assert.True(connection.isRunning());
            Assert.False(connection.CheckEception());
            // Overwriting the state file switches the stub controller to Stop at once, which
            // isRunning and CheckEception both see.
            File.WriteAllText(Path.Combine(controller, "state"), "Stop");
            Assert.False(connection.isRunning());
            Assert.True(connection.CheckEception());

            string local = Path.Combine(Data.Temp(), "copy.xml");
            Assert.False(connection.ReadFile(@"C:\testrun\none.xml", local));
            Data.Disk(controller, @"C:\testrun\a.xml", "<a/>");
            Assert.True(connection.ReadFile(@"C:\testrun\a.xml", local));
            Assert.Equal("<a/>", File.ReadAllText(local));
            Assert.True(connection.DeleteFile(@"C:\testrun\a.xml"));
            Assert.False(connection.DeleteFile(@"C:\testrun\a.xml"));
            Assert.Equal(connection.INVALID, connection.ReadValue("TestLib.Missing"));

            connection.Disconnect();
            Assert.False(connection.isRunning());
        }
    }
}
