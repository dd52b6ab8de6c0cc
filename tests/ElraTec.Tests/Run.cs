using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using ElraTec.config;
using ElraTec.Generator.Base;

namespace ElraTec.Tests
{
    /// <summary>
    /// Runs the program's own steps: Main, or, behind the licence check, the generators registered
    /// as Program.RegisterElements does and the jobs through Program's job list and runner.
    /// </summary>
    static class Run
    {
        static bool s_bRegistered;

        /// <summary>What the last call printed.</summary>
        public static string Output = "";

        static object Call(string name, params object[] args)
        {
            return typeof(Program).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        static T Capture<T>(Func<T> action)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                return action();
            }
            finally
            {
                Console.SetOut(console);
                Output = output.ToString();
                console.Write(Output);
            }
        }

        public static int Main(params string[] args)
        {
            return Capture(() => (int)Call("Main", new object[] { args }));
        }

        /// <summary>Writes a job file with these elements in its Build root and returns its path.</summary>
        public static string JobFile(string elements, string folder = null)
        {
            string path = Path.Combine(folder ?? Data.Temp(), "job.xml");
            File.WriteAllText(path, "<?xml version=\"1.0\"?>\n<Build xmlns=\"https://schema.example\" Debug=\"3\">\n" + elements + "\n</Build>\n");
            return path;
        }

        public static List<CGeneratorBase> JobList(string jobFile)
        {
            if (!s_bRegistered)
                Call("RegisterElements");
            s_bRegistered = true;
            return Capture(() =>
            {
                var config = new CConfig(jobFile);
                config.Read();
                return (List<CGeneratorBase>)Call("CreateJobList", config);
            });
        }

        /// <summary>Runs the jobs of the file and returns the exit code they give; a finished task
        /// makes their waits return at once.</summary>
        public static int Jobs(string elements, Task task = null)
        {
            var list = JobList(JobFile(elements));
            list.ForEach(generator => generator.SetTask(task));
            string parsed = Output;
            int code = Capture(() => (int)Call("ExecuteJobs", list));
            Output = parsed + Output;
            return code;
        }
    }

    static class Data
    {
        /// <summary>A new empty folder.</summary>
        public static string Temp()
        {
            string path = Path.Combine(Path.GetTempPath(), "elratec-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(path);
            return path;
        }

        static string s_strTargets;

        /// <summary>A new controller folder under STUB_TARGETS (see stubs/Controller); returns it.</summary>
        public static string Controller(string address, string state, params string[] symbols)
        {
            if (s_strTargets == null)
                Environment.SetEnvironmentVariable("STUB_TARGETS", s_strTargets = Temp());
            string folder = Path.Combine(s_strTargets, address);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "state"), state);
            File.WriteAllLines(Path.Combine(folder, "symbols"), symbols);
            return folder;
        }

        /// <summary>Writes a file on a controller's disk, "C:\\a\\b.xml" being C/a/b.xml.</summary>
        public static void Disk(string controller, string path, string text)
        {
            string file = Path.Combine(controller, path.Replace(":", "").Replace('\\', '/'));
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        /// <summary>The value of a controller's variable.</summary>
        public static string Symbol(string controller, string name)
        {
            foreach (string line in File.ReadAllLines(Path.Combine(controller, "symbols")))
                if (line.StartsWith(name + "="))
                    return line.Substring(name.Length + 1);
            return null;
        }

        /// <summary>A fresh copy of a test-data folder.</summary>
        public static string Copy(string name)
        {
            string target = Path.Combine(Temp(), name);
            Alphaleonis.Win32.Filesystem.Directory.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name), target, true);
            return target;
        }
    }
}
