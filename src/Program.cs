/*
 * Runs the generator as a console tool that takes exactly one configuration XML path and returns
 * an exit code. Main parses the arguments, processes the license file and checks that the license
 * is valid. It then fills the factory with builders for each toolchain key, turns the configured
 * jobs into generator objects and executes them in order. Exit codes are 0 on success, -1 for
 * argument, license or COM failures, -2 for a missing file, and a job's own code when it raises
 * JobFailedException.
 */
using ElraTec.config;
using ElraTec.Generator;
using ElraTec.Generator.Base;
using ElraTec.Generator.Lasal;
using ElraTec.Generator.Twincat;
using ElraTec.License;
using ElraTec.VisualStudio;
using EnvDTE;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;
using ElraTec.Factory;

namespace ElraTec
{
    class Program
    {
        static readonly string VERSION = "1.1.5";
        static int ReturnValue = 0;

        static void RegisterElements()
        {
            // Registration must happen before CreateJobList, because the factory builds generators
            // from these entries. "LasalScreen" reuses the Lasal connection and has no project
            // builder of its own.
            CFactory.Instance().RegisterGenerator("Lasal", new CBuilder<Generator.Lasal.CGenerator>());
            CFactory.Instance().RegisterGenerator("LasalScreen", new CBuilder<Generator.LasalScreen.CGenerator>());
            CFactory.Instance().RegisterGenerator("Twincat", new CBuilder<Generator.Twincat.CGenerator>());

            CFactory.Instance().RegisterConnection("Lasal", new CBuilder<Generator.Lasal.CConnection>());
            CFactory.Instance().RegisterConnection("LasalScreen", new CBuilder<Generator.Lasal.CConnection>());
            CFactory.Instance().RegisterConnection("Twincat", new CBuilder<Generator.Twincat.CConnection>());

            CFactory.Instance().RegisterProject("Lasal", new CBuilder<Generator.Lasal.CProject>());
            CFactory.Instance().RegisterProject("Twincat", new CBuilder<Generator.Twincat.CProject>());

        }

        [STAThread]
        static int Main(string[] args)
        {
            ReturnValue = 0;

            CDebug.Log("Start Generator " + VERSION);

            try
            {
                // A wrong argument count throws ArgumentException here, which the catch below
                // turns into -1. A FileNotFoundException from reading the config becomes -2.
                CConfig config = ParseArguments(args);

                if (config != null)
                {
                    CheckLicense();

                    if (CLicense.Instance() != null)
                    {
                        if (CLicense.Instance().IsValid())
                        {
                            RegisterElements();

                            ReturnValue = ExecuteJobs(CreateJobList(config));
                        }
                        else
                        {
                            CDebug.Error("Invalid License : Can not run in Pipeline!");
                            ReturnValue = -1;
                        }

                    }
                }
            }
            catch (ArgumentException ex)
            {
                CDebug.Error(ex.Message);
                ReturnValue = -1;
            }
            catch (FileNotFoundException ex)
            {
                CDebug.Error(ex.Message);
                ReturnValue = -2;
            }

            return ReturnValue;
        }

        /// <summary>
        /// Zero arguments and more than one argument are both rejected, with the error logged
        /// before the throw. A single argument is read as the config file immediately.
        /// </summary>
        static CConfig ParseArguments(string[] args)
        {
            switch (args.Length)
            {
                case 0:
                    CDebug.Error("Start without config is not very clever!");
                    throw new System.ArgumentException("Start without config is not very clever!");

                case 1:
                    CConfig config = new CConfig(args[0]);
                    config.Read();
                    return config;

                default:
                    CDebug.Error("To many argmuents, expecting just one xml");
                    throw new System.ArgumentException("To many argmuents, expecting just one xml");
            }
        }

        static void CheckLicense()
        {
            string BaseDirectory = AppContext.BaseDirectory;
            // The license is looked up as license.lic in the application's base directory, not in
            // the working directory. It is processed only when CLicense.Instance yields an object
            // for that path.
            string LicenseName = Alphaleonis.Win32.Filesystem.Path.Combine(BaseDirectory, "license.lic");
            if (CLicense.Instance(LicenseName) != null)
                CLicense.Instance().ProcessFile();
        }

        static List<CGeneratorBase> CreateJobList(CConfig config)
        {
            List<CGeneratorBase> JobList = new List<CGeneratorBase>();

            if (config == null)
                return JobList;

            // A job with no registered generator for its toolchain is logged and skipped, so the
            // remaining jobs keep their config order.
            foreach (CJobItem jobItem in config.GetJobList())
            {
                CGeneratorBase generator = CFactory.Instance().CreateGenerator(jobItem);

                if (generator == null)
                {
                    CDebug.Error("Kein Generator für " + jobItem.ToolChain() + " gefunden!");
                    CDebug.Error("Anfragen unter info@toolvendor.example!");
                    continue;
                }

                JobList.Add(generator);
            }
            return JobList;
        }

        /// <summary>
        /// Runs the jobs in list order and stops at the first failure, so later jobs do not run. It
        /// returns 0 when every job succeeds or the list is empty.
        /// </summary>
        static int ExecuteJobs(List<CGeneratorBase> JobList)
        {

            foreach (CGeneratorBase generator in JobList)
            {
                try
                {
                    CDebug.Info("- - - - - - - - - - - - - - - - - - - - - - - ");
                    generator.Execute();
                }
                catch (JobFailedException ex)
                {
                    CDebug.Error(ex.Message);
                    // The exception supplies the exit code, so each job decides what the pipeline
                    // sees.
                    return ex.GetReturncode();
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    CDebug.Error("COMException occured");
                    CDebug.Error(ex.Message);
                    CDebug.Error(ex.StackTrace);
                    return -1;
                }
            }
            return 0;
        }
    }
}
