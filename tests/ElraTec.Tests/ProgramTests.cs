/*
 * Tests Program's entry point and job-file reading through the Run helper: argument checks,
 * missing and malformed job files, the order and settings of created jobs, and the licence check
 * in a pipeline. Parallel test runs are turned off for the assembly because tests change
 * process-wide state such as environment variables and Console.Out. Job() reaches a generator's
 * CJobItem through the non-public m_Job field.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ElraTec.config;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElraTec.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void ArgumentsAndMissingJobFile()
        {
            // No argument and two arguments both give -1; a job file that does not exist gives -2.
            Assert.Equal(-1, Run.Main());
            Assert.Contains("Start without config", Run.Output);
            Assert.Equal(-1, Run.Main("a.xml", "b.xml"));
            Assert.Contains("To many argmuents", Run.Output);
            Assert.Equal(-2, Run.Main(Path.Combine(Data.Temp(), "missing.xml")));
        }

        [Fact]
        public void JobFileOrderListsAndWorkspace()
        {
            string workspace = Data.Temp();
            Environment.SetEnvironmentVariable("WORKSPACE", workspace);
            string file = Run.JobFile(
                "<includes><file>POUs/MAIN.TcPOU</file></includes>\n" +
                "<Lasal><Path>$WORKSPACE/lasal</Path></Lasal>\n<BuR build=\"1\"/>\n" +
                "<Twincat library=\"true\" build=\"1\"><Path>/prj</Path><Export>$WORKSPACE/out</Export></Twincat>");
            var jobs = Run.JobList(file);

            // Jobs come out as Twincat then Lasal although the file lists Lasal first, and BuR,
            // having no registered generator, is only reported.
            Assert.Equal(new[] { "Twincat", "Lasal" }, jobs.Select(j => Job(j).ToolChain()));
            Assert.Contains("Kein Generator für BuR gefunden!", Run.Output);
            CJobItem twincat = Job(jobs[0]);
            Assert.True(twincat.Build());
            // library="true" does not switch on the library step; the library tests use "1".
            Assert.False(twincat.Library());
            // $WORKSPACE is replaced from the environment and the export folder is created while
            // reading.
            Assert.Equal(workspace + "/out", twincat.ExportPath());
            Assert.True(Directory.Exists(workspace + "/out"));
            Assert.Equal(workspace + "/lasal", Job(jobs[1]).SolutionPath());
            // The file-wide include list reaches the Twincat job lower-cased; with no excludes the
            // exclude list is null, not empty.
            Assert.Equal(new[] { "pous/main.tcpou" }, twincat.GetIncludeList());
            Assert.Null(twincat.GetExcludeList());
        }

        [Fact]
        public void ExcludeListsMerge()
        {
            var jobs = Run.JobList(Run.JobFile(
                "<excludes><file>Skip.TcPOU</file></excludes><Exceptions><Exception>Legacy</Exception></Exceptions><Twincat/>"));
            // Excludes and Exceptions entries end up in one lower-cased list.
            Assert.Equal(new[] { "legacy", "skip.tcpou" }, Job(jobs[0]).GetExcludeList());
        }

        [Fact]
        public void MalformedJobFileIsReported()
        {
            string file = Path.Combine(Data.Temp(), "bad.xml");
            File.WriteAllText(file, "<Build><Twincat>");
            Assert.Empty(Run.JobList(file));
            Assert.Contains("Invalid config file", Run.Output);
            // A valid file read afterwards still yields its job.
            Assert.Single(Run.JobList(Run.JobFile("<Twincat/>")));
        }

        [Fact]
        public void PipelineNeedsLicence()
        {
            string ci = Environment.GetEnvironmentVariable("CI");
            // CI=true makes Main require a licence file; the old value is put back in finally so
            // later tests run without it.
            Environment.SetEnvironmentVariable("CI", "true");
            try
            {
                Assert.Equal(-1, Run.Main(Run.JobFile("<Twincat/>")));
                Assert.Contains("Check Licence : No File found", Run.Output);
                Assert.Contains("Invalid License : Can not run in Pipeline!", Run.Output);
            }
            finally
            {
                Environment.SetEnvironmentVariable("CI", ci);
            }
        }

        static CJobItem Job(object generator)
        {
            return (CJobItem)typeof(ElraTec.Generator.Base.CGeneratorBase).GetField("m_Job", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(generator);
        }
    }
}
