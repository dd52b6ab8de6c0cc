/*
 * Runs the Lasal stages of a test job: building, generating the application, preparing an
 * instrumented test object, running the application and the tests, and collecting results. Each
 * stage that drives the IDE first calls ConfigFile, which fills a Python template from the install
 * directory by replacing %…% placeholders with job values and writes it as tmp<process id>.py into
 * the job's temporary path. ExecuteScript then starts Lasal2.exe with a /script argument pointing
 * at that same file, waits for it to exit, and deletes the script. RunTest and CreateResult use
 * m_Connection instead: they start the test through TestLib.Command, poll TestLib.eState until the
 * run ends, then download the coverage and jUnit files and delete them on the controller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ElraTec.Generator.Base;
using ElraTec.Result.Cobertura;
using ElraTec.License;
namespace ElraTec.Generator.Lasal
{
    class CGenerator : CGeneratorBase
    {
        /// <summary>
        /// Result directory on the controller that fills any %PATH% left in the result paths once
        /// the job's Result value has been applied.
        /// </summary>
        const String strDefaultPath = "C:\\testrun";

        /// <summary>
        /// Placeholder replaced by the job's temporary path in the script paths and by a result
        /// directory in the controller file paths.
        /// </summary>
        const String strKeyPath = "%PATH%";

        const String strKeyBuild = "%BUILD%";

        const String strKeyProject = "%PROJECT%";

        const String strKeyExport = "%EXPORT%";

        const String strKeyConfig = "%CONFIG%";

        const String strKeyConnection = "%CONNECTION%";

        /// <summary>
        /// CreateResult replaces %PATH% in this field itself, so after the first call it keeps the
        /// resolved path for the rest of the object's life.
        /// </summary>
        private String m_strJUnitPath = strKeyPath + "\\junit.xml";

        private String m_strCoveragePath = strKeyPath + "\\coverage.xml";

        /* Path to default LASAL executable */
        private readonly String m_strDefaultToolPath = @"C:\Program Files (x86)\Sigmatek\Lasal\Class2\Bin\Lasal2.exe";

        /* Startup parameter */
        private readonly String m_strScript = "/script:\"" + strKeyPath + "\\tmp.py\"";
        /* Template Locations inside Install Directory */
        private readonly String m_strTemplateBuild = "\\Generator\\template\\tmpBuild.py";

        /// <summary>
        /// Template paths are relative to GetInstallPath and are appended to it in ConfigFile.
        /// </summary>
        private readonly String m_strTemplateRun = "\\Generator\\template\\tmpBuildAndRun.py";

        private readonly String m_strTemplateGenerate = @"\Generator\template\tmpGenerator.py";

        private readonly String m_strTemplateTestobject = @"\Generator\template\tmpTestobject.py";

        /// <summary>
        /// Both "tmp.py" and %PATH% are substituted at use time, which gives the per-process file
        /// that ConfigFile writes and ExecuteScript deletes.
        /// </summary>
        private readonly String m_strDestination = strKeyPath + "\\tmp.py";

        /// <summary>
        /// Includes the process id, so process 4711 gets tmp4711.py; ConfigFile and ExecuteScript
        /// each call this method, so both resolve to the same file name.
        /// </summary>
        private String getTmpFileName()
        {
            return string.Format("tmp{0}.py", Process.GetCurrentProcess().Id);
        }



        /// <summary>
        /// Maps each enum member to the number the controller reports, one lower than the enum
        /// value: eIdle is 1 in the enum but 0 on the controller. Only these five members are
        /// mapped, so a reading can only resolve to one of them.
        /// </summary>
        Dictionary<ETestLibState_t, int> m_StateMap = new Dictionary<ETestLibState_t, int>{
                {ETestLibState_t.eUnknown, -1},
                {ETestLibState_t.eIdle, 0},
                {ETestLibState_t.eExecute, 1},
                {ETestLibState_t.eNextSuite, 2},
                {ETestLibState_t.eError, 3}
           };

        /// <summary>
        /// Text for the %BUILD% placeholder: frw.build() when a build is requested, an empty string
        /// otherwise.
        /// </summary>
        Dictionary<Boolean, String> m_SelectBuild = new Dictionary<Boolean, String>{
                {true, "frw.build()"},
                {false,""}
           };

        /// <summary>
        /// The numbers here are not the controller's numbers; values read from the controller are
        /// converted only through m_StateMap.
        /// </summary>
        public enum ETestLibState_t
        {
            eUnknown = 0,
            eIdle = 1,
            eExecute = 2,
            eNextSuite = 3,
            eError = 4,
            eCreateJunit = 5,
            eCreateCoverage = 6,
            eCreateReport = 7,
            eNextReport = 8
        }

        /// <summary>
        /// Needs an existing solution directory. Success also requires that the Lasal run exits
        /// with code 0 and that logfile.txt in the solution directory has no rebuild failure line.
        /// A SystemException from ExecuteScript is logged and turned into eError.
        /// </summary>
        protected override EState_t Build()
        {
            if (m_Job.SolutionPath() == null)
            {
                CDebug.Error("Invalid <Path> Entry!");
                return EState_t.eError;
            }

            if (Directory.Exists(m_Job.SolutionPath()) == false)
            {
                CDebug.Error("Can not build invalid solution path!");
                return EState_t.eError;
            }

            CDebug.Log("Build " + m_Job.SolutionPath());

            ConfigFile(m_strTemplateBuild);

            try
            {
                ExecuteScript();
                if(CheckLogFile(m_Job.SolutionPath()) == false)
                {
                    return EState_t.eError;
                } 
            }
            catch (SystemException e)
            {
                CDebug.Error(e.Message);

                return EState_t.eError;
            }

            return EState_t.eDone;
        }

        /// <summary>
        /// Does not validate the job or catch exceptions, so a failing script run propagates out of
        /// this stage; the build flag only decides the %BUILD% text.
        /// </summary>
        protected override EState_t CreateApplication(Boolean build)
        {      
            CDebug.Log("Generate Application " + m_Job.ExportPath());

            ConfigFile(m_strTemplateGenerate, build);
            ExecuteScript();

            return EState_t.eDone;
        }

        /// <summary>
        /// Replaces the export directory with a copy of the solution. When a project file is found
        /// in the copy, PrepareTest is called on each source file and the project info is written
        /// to info.dat for CreateResult. The testobject script then runs whether or not a project
        /// file was found.
        /// </summary>
        protected override EState_t CreateTestObject()
        {
            if (m_Job.SolutionPath() == null)
            {
                CDebug.Error("Invalid <Path> Entry!");
                return EState_t.eError;
            }

            if (m_Job.ExportPath() == null)
            {
                CDebug.Error("Invalid <Export> Entry!");
                return EState_t.eError;
            }

            CDebug.Log("Generate Testobject...");

            // Stops before copying if the old export directory cannot be removed, so the copy is
            // never merged into stale files.
            if(RemoveDirectory(m_Job.ExportPath()) == false)
            {
                return EState_t.eError;
            }

            try
            {
                CopyDirectory(m_Job.SolutionPath(), m_Job.ExportPath(), true);
            }
            catch (DirectoryNotFoundException e)
            {
                CDebug.Error(e.Message);            
                return EState_t.eError;
            }

                
            CProjectFile projectFile = new CProjectFile(m_Job.ExportPath());
            if(projectFile != null)
            {
                // SearchFile locates the .lcp in the export copy; when Exists is false the source
                // preparation and info.dat are skipped.
                projectFile.SearchFile();
                if(projectFile.Exists())
                {
                    CProject project = new CProject();
                    project.SetJob(m_Job);
                    project.SetProjectFile(projectFile);

                    foreach (CSourceFileBase file in project.GetSourceFiles())
                    {
                        file.PrepareTest();
                    }

                    // Stored in the export directory, where CreateResult picks up info.dat again
                    // and hands it to CExport together with the downloaded coverage data.
                    CAesFile aesFile = new CAesFile(m_Job.ExportPath() + "\\info.dat");
                    aesFile.SetData(project.ExportInfo());

                }
                
            }
            
            
            // Runs after the copied sources have been prepared, so the script works on the changed
            // copy in the export directory.
            ConfigFile(m_strTemplateTestobject);
            ExecuteScript();

            return EState_t.eDone;
        }

        protected override EState_t RunApplication()
        {
            CDebug.Log("Run Application ");
            ConfigFile(m_strTemplateRun);
            ExecuteScript();

            return EState_t.eDone;
        }

        /// <summary>
        /// Connects, waits for Run, starts the test, waits for it to finish, and disconnects; every
        /// error path after a successful Connect disconnects before returning eError.
        /// </summary>
        protected override EState_t RunTest()
        {
            if (m_Job.Connection() == null)
            {
                CDebug.Error("Invalid <Connection> Entry!");
                return EState_t.eError;
            }

            if (m_Connection.Connect(m_Job.Connection()))
            {
                // Polls every 100 ms with no upper limit, so a controller that never reaches Run
                // keeps this loop waiting.
                while (m_Connection.isRunning() == false)
                {
                    CDebug.Log("Wait for RUN State...");
                    Wait(100);
                }
                CDebug.Log("Startup finished!");
              
                // Writing 1 to TestLib.Command is what starts the test; if the write fails, the
                // connection is closed and the stage fails.
                if(m_Connection.WriteValue("TestLib.Command", "1"))
                {
                    CDebug.Info("Wait for Test Start");
                    ETestLibState_t TestState = getTestLibState(m_Connection.ReadValue("TestLib.eState"));
                  
                    // Polls with no delay while the controller still reports 0 (eIdle); an INVALID
                    // or unmapped reading gives eUnknown and also ends this wait.
                    while(TestState == ETestLibState_t.eIdle)
                    {
                        TestState = getTestLibState(m_Connection.ReadValue("TestLib.eState"));
                    }
                    CDebug.Log("Test is Running");
                

                    TestState = getTestLibState(m_Connection.ReadValue("TestLib.eState"));
                    // Loops until the state is eIdle or eError, sleeping one second per pass and
                    // aborting with eError as soon as the CPU leaves Run.
                    while ( TestState != ETestLibState_t.eIdle & TestState != ETestLibState_t.eError)
                    {
                        TestState = getTestLibState(m_Connection.ReadValue("TestLib.eState"));
                        
                        CDebug.Info("Test is active.... please wait!");
                        Wait(1000);

                        if(m_Connection.CheckEception())
                        {
                            m_Connection.Disconnect();
                            CDebug.Error(".....Exception detected!");
                            return EState_t.eError;
                        }
                            
                    }
                    if(TestState == ETestLibState_t.eError)
                    {
                        CDebug.Error("Testlib error during Testrun!");
                        m_Connection.Disconnect();
                        return EState_t.eError;
                    }


                    // Once the test has finished, a CPU that is no longer in Run only produces a
                    // warning and the stage still returns eDone.
                    if(m_Connection.CheckEception())
                    {
                        CDebug.Warn(".....Exception detected!");
                    } 
                }
                else
                {
                    m_Connection.Disconnect();
                    return EState_t.eError;
                }
                m_Connection.Disconnect();
            }
            else
            {
                CDebug.Error("Connection Failed!");
                return EState_t.eError;
            } 

            return EState_t.eDone;

        }

        /// <summary>
        /// Needs at least one of the solution and export paths (only both null fails) plus a
        /// connection; the export path is preferred as the local directory. The coverage file is
        /// downloaded as temp.xml and converted by CExport into coverage.xml using info.dat, then
        /// the jUnit file is downloaded as junit.xml.
        /// </summary>
        protected override EState_t CreateResult()
        {
            EState_t eStatus = EState_t.eDone;

            if ((m_Job.SolutionPath() == null) && (m_Job.ExportPath() == null))
            {
                CDebug.Error("Invalid <Path> or <Export> Entry!");
                return EState_t.eError;
            }


            if (m_Job.Connection() == null)
            {
                CDebug.Error("Invalid <Connection> Entry!");
                return EState_t.eError;
            }

            String strExportDir = m_Job.SolutionPath();
            if(m_Job.ExportPath() != null)
            {
                strExportDir = m_Job.ExportPath();
            }

            String strLocalFile = strExportDir + "\\temp.xml";

            String strLocalCoverage = strExportDir + "\\coverage.xml";

            String strLocalInfo = strExportDir + "\\info.dat";

            if(m_Connection.Connect(m_Job.Connection()) == true)
            {
                /* Load file from Controller */
                CDebug.Log("Download File from " + m_Job.Connection());

                // The job's Result directory is applied first; the default replacement after it
                // only changes a path that still contains %PATH%. With Result "D:\res" the
                // coverage path becomes "D:\res\coverage.xml".
                if (m_Job.Result() != null)
                {
                    m_strCoveragePath = m_strCoveragePath.Replace(strKeyPath, m_Job.Result());
                    m_strJUnitPath = m_strJUnitPath.Replace(strKeyPath, m_Job.Result());
                }

                /* Default Result Path */
                m_strCoveragePath = m_strCoveragePath.Replace(strKeyPath, strDefaultPath);
                m_strJUnitPath = m_strJUnitPath.Replace(strKeyPath, strDefaultPath);

                // A failed coverage download returns right away, before the controller files are
                // deleted at the end.
                if (m_Connection.ReadFile(m_strCoveragePath, strLocalFile) == false)
                {
                    CDebug.Error("Failed to get coverage File " + m_strCoveragePath);
                    m_Connection.Disconnect();
                    return EState_t.eError;
                }

                
                CExport result = new CExport(strLocalCoverage);
                result.setInfoFile(strLocalInfo);
                result.setResultFile(strLocalFile);

                if (result.Create() == false)
                {
                    eStatus = EState_t.eError;
                }

                // A failed jUnit download marks the stage as failed but still reaches the deletes
                // and the disconnect below.
                strLocalFile = strExportDir + "\\junit.xml";
                if (m_Connection.ReadFile(m_strJUnitPath, strLocalFile) == false)
                {
                    CDebug.Error("Failed to get jUnit File " + m_strJUnitPath);
                    eStatus = EState_t.eError;
                }

                

            }
            else
            {
                // The controller files are still deleted and Disconnect is still called below when
                // the connection fails.
                eStatus = EState_t.eError;
            }

            m_Connection.DeleteFile(m_strJUnitPath);
            m_Connection.DeleteFile(m_strCoveragePath);
            m_Connection.Disconnect();
            return eStatus;
        }

        /// <summary>
        /// Uses false for the build flag, so any %BUILD% placeholder in the template is replaced by
        /// an empty string.
        /// </summary>
        private Boolean ConfigFile(String strTemplate)
        {
            return ConfigFile(strTemplate, false);
        }

        private Boolean ConfigFile(String strTemplate, Boolean bBuild)
        {
            /* Write execution script */

            String strInputTemplate = GetInstallPath() + strTemplate;


            // Resolves to the same per-process path that ExecuteScript later passes as the script
            // and deletes, for example <temp>\tmp4711.py.
            String strDestination = m_strDestination.Replace("tmp.py", getTmpFileName());
            strDestination = strDestination.Replace(strKeyPath, m_Job.TemporaryPath());

            CDebug.Info("Read template : " + strInputTemplate);

            String strRawScript = System.IO.File.ReadAllText(strInputTemplate);
            if (strRawScript == null)
            {
                CDebug.Error("Failed to read Template " + strInputTemplate);
                return false;
            }

            // %EXPORT% is only replaced when an export path is set; otherwise the placeholder
            // stays in the script text.
            if ((m_Job.ExportPath() != null) && strRawScript.Contains(strKeyExport))
            {
                strRawScript = strRawScript.Replace(strKeyExport, m_Job.ExportPath());
            }
            if (strRawScript.Contains(strKeyProject))
            {
                strRawScript = strRawScript.Replace(strKeyProject, m_Job.SolutionPath());
            }

            if (strRawScript.Contains(strKeyConfig))
            {
                strRawScript = strRawScript.Replace(strKeyConfig, m_Job.Config());
            }

            if (strRawScript.Contains(strKeyBuild))
            {

                strRawScript = strRawScript.Replace(strKeyBuild, m_SelectBuild[bBuild]);
            }

            if (strRawScript.Contains(strKeyConnection))
            {
                CDebug.Log("Connect to : " + m_Job.Connection());
                strRawScript = strRawScript.Replace(strKeyConnection, m_Job.Connection());
            }

            // %CLASSES% and %LINES% take the static CSourceFileBase counters as they stand when
            // this method runs.
            if (strRawScript.Contains("%CLASSES%"))
            {

                strRawScript = strRawScript.Replace("%CLASSES%", CSourceFileBase.m_s32Id.ToString());
            }

            if (strRawScript.Contains("%LINES%"))
            {

                strRawScript = strRawScript.Replace("%LINES%", CSourceFileBase.m_s32MaxLines.ToString());
            }


            CDebug.Info("Safe temporary file : " + strDestination);
            // Overwrites any existing script of the same name.
            System.IO.File.WriteAllText(strDestination, strRawScript);

            return true;
        }

        /// <summary>
        /// Parses the read value as an integer and finds the enum member whose map value matches,
        /// so "2" gives eNextSuite and "7" gives eUnknown. Text that is not a number counts as -1;
        /// the error is only logged when the text differs from INVALID, which keeps polling loops
        /// quiet while reads fail.
        /// </summary>
        private ETestLibState_t getTestLibState(String strValue)
        {
            int iState;

            try
            {
                iState = Int32.Parse(strValue);
            }
            catch (FormatException e)
            {
                if(strValue.Equals(m_Connection.INVALID) == false)
                {
                    /* Filter default value to break while waiting */
                    CDebug.Error("Wrong Format : " + strValue);
                    CDebug.Error(e.Message);
                    CDebug.Error("Using Default Value -1.");
                }
                
                iState = -1;
            }

            // Reverse lookup by value: a linear scan over the keys returns the first member whose
            // mapped number equals iState.
            if (m_StateMap.ContainsValue(iState))
            {
                foreach (ETestLibState_t key in m_StateMap.Keys)
                {
                    if (m_StateMap[key] == iState)
                    {
                        return key;
                    }
                }
                
            }

            return ETestLibState_t.eUnknown;
        }

        /// <summary>
        /// Converts in the other direction and returns -1 for members that have no entry, such as
        /// eCreateJunit.
        /// </summary>
        private int getTestLibState(ETestLibState_t eState)
        {
            if(m_StateMap.ContainsKey(eState))
            {
                return m_StateMap[eState];
            }
            
            return -1;
        }

        /// <summary>
        /// Starts Lasal2.exe, or the path in the job's Version with the executable name added when
        /// it does not already end with it. The working directory is the solution path and the
        /// argument is the /script option for this process's script. A non-zero exit code is logged
        /// and rethrown as SystemException; the temporary script is only deleted after a successful
        /// run.
        /// </summary>
        private void ExecuteScript()
        {
            m_Info = new ProcessStartInfo
            {
                CreateNoWindow = false,
                UseShellExecute = false,
                FileName = m_strDefaultToolPath,                   
            };

            if(m_Job.Version() != null)
            {
                m_Info.FileName = m_Job.Version();
                if (m_Info.FileName.EndsWith("Lasal2.exe") == false)
                {
                    m_Info.FileName += "\\\\Lasal2.exe";
                }

            }

            String strScript = m_strScript.Replace("tmp.py", getTmpFileName());
            strScript = strScript.Replace(strKeyPath, m_Job.TemporaryPath());

            CDebug.Info("Open: " + m_Info.FileName);

            /* Working Directory */
            m_Info.WorkingDirectory = m_Job.SolutionPath();
            
            m_Info.WindowStyle = ProcessWindowStyle.Normal;
            m_Info.Arguments = strScript;

            try
            {
                using (m_Process = Process.Start(m_Info))
                {
                    // Blocks until the IDE exits, with no timeout.
                    m_Process.WaitForExit();

                    if (m_Process.ExitCode != 0)
                    {
                        throw new SystemException("Execute Script Failed. Return " + m_Process.ExitCode.ToString());
                    }
                    
                    CDebug.Log(".......Done!");

                }

            }
            catch (SystemException e)
            {
                CDebug.Error("Execute Script Failed.");
                throw e;
            }

            /* Clean up template script*/
            strScript = m_strDestination.Replace("tmp.py", getTmpFileName());
            strScript = strScript.Replace(strKeyPath, m_Job.TemporaryPath());
            System.IO.File.Delete(strScript);
        }

        /// <summary>
        /// Returns true only when logfile.txt exists in strPath and has no 'Rebuild project'
        /// failure line; a missing file is logged and gives false, and other I/O exceptions reach
        /// the caller.
        /// </summary>
        private Boolean CheckLogFile(String strPath)
        {
            try
            {
                String strLogFile = System.IO.File.ReadAllText(strPath + "\\logfile.txt");
           
                if (strLogFile.Contains("Command 'Rebuild project' failed."))
                {
                    return false;
                }

                return true;
            }
            catch (FileNotFoundException)
            {
                CDebug.Error("Logfile not found!");
                
            }

            return false;
        }
    }
}
