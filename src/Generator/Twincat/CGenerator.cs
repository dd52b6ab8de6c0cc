/*
 * Runs a TwinCAT PLC solution through the generator's build, library export, test-object
 * preparation, runtime start, test run and result download steps, each returning eDone, eError or
 * eBusy. Steps that need the IDE start a fresh Visual Studio instance with OpenSolution, build one
 * CPlcProject per PLC with GetPlcList, act on each PLC, and close the IDE again with
 * CloseSolution. The runtime-facing steps reach the target over ADS through CConnection, using the
 * job's connection value, and poll PLC variables at fixed intervals bounded by the timeout
 * constants. CreateResult reads the info.dat that CreateTestObject writes into the export folder
 * and drives the PRG_SccX program that CreateTestObject adds to the first task.
 */
using ElraTec.Generator.Base;
using ElraTec.License;
using System.IO;
using TCatSysManagerLib;
using ElraTec.VisualStudio;
using EnvDTE;
using System.Collections.Generic;
using ElraTec.Result.Cobertura;
using TwinCAT.Ads;

namespace ElraTec.Generator.Twincat
{
    /// <summary>
    /// Keeps one IDE instance and its solution in tool and solution between OpenSolution and
    /// CloseSolution, so at most one IDE is open per generator at a time.
    /// </summary>
    internal class CGenerator : CGeneratorBase
    {
        /// <summary>
        /// Path of the jUnit file on the target that ReadFile downloads; %PATH% is replaced once in
        /// CreateResult, and the field keeps the replaced text afterwards.
        /// </summary>
        private string strJunitResult = "%PATH%\\Unittest.xml";
        private string strCoverageResult = "%PATH%\\coverage.xml";

        /// <summary>
        /// Set by OpenSolution or NewSolution and cleared by CloseSolution; GetPlcList attaches the
        /// IDE project to each PLC only while this is not null.
        /// </summary>
        private CVisualStudio tool;
        private Solution solution;
        /// <summary>
        /// Rebuilt on every GetPlcList call.
        /// </summary>
        private List<CPlcProject> plcList = null;
        /// <summary>
        /// Cache for GetTwincatVersion; a value longer than two characters is returned without
        /// asking the target again.
        /// </summary>
        private string strTcVersion = "";
        private const string strDefaultPath = "C:\\testresult";
        /// <summary>
        /// Longest waits in ms: for a runtime state, a login or the coverage file, and for the
        /// test run.
        /// </summary>
        private const int s32StateTimeout = 120000;
        private const int s32TestTimeout = 1800000;

        /// <summary>
        /// Reads the target version first, but only when a connection is configured, then checks
        /// every PLC project of the solution. A failing PLC sets eError but the remaining PLCs are
        /// still checked. When all pass the state stays eBusy. The IDE error list is written to
        /// Logfile.txt in the solution path before the IDE closes.
        /// </summary>
        protected override EState_t Build()
        {
            if (m_Job.Connection() != null)
            {
                strTcVersion = GetTwincatVersion();
                CDebug.Info("Twincat XAR Version : " + strTcVersion);
            }
            EState_t state = EState_t.eBusy;
            if (m_Job.SolutionPath() == null)
            {
                return EState_t.eError;
            }
            // OpenSolution already closes the IDE when it fails, so this branch returns without
            // CloseSolution.
            if (OpenSolution(m_Job.SolutionPath()))
            {
                // Clean the Log Window
                tool.Clean(solution);

                // Muss allerdings jedes PLC Projekt gebuildet werden
                CPlcProject[] plc = GetPlcList(m_Job.SolutionPath());
                if (plc != null)
                {
                    foreach (CPlcProject element in plc)
                    {
                        CDebug.Log("Build PLC " + element.GetName(), System.ConsoleColor.Gray, true);
                        if (!element.Build())
                        {
                            CDebug.Log("......Failed!", System.ConsoleColor.Red);
                            state = EState_t.eError;
                        }
                        else
                        {
                            CDebug.Log(".......Done!", System.ConsoleColor.Green);
                        }
                    }
                }

                // Example: SolutionPath P gives P\Logfile.txt; it is written whether or not a PLC
                // failed.
                tool.GetErrors().SaveItems(m_Job.SolutionPath() + "\\Logfile.txt");

                CloseSolution();
            }
            else
            {
                return EState_t.eError;
            }
            return state;
        }

        /// <summary>
        /// Starts a new IDE for the job's version and opens the solution. If start succeeds but
        /// opening does not, the IDE is closed again here, so a caller needs CloseSolution only
        /// after a true result.
        /// </summary>
        private bool OpenSolution(string strSolution)
        {
            CDebug.Log("Start Visualstudio... please wait");
            tool = new CVisualStudio();
            if (tool.Start(m_Job.Version()))
            {
                if (tool.OpenSolution(strSolution))
                {
                    solution = tool.GetSolution();
                    if (solution != null)
                    {
                        return true;
                    }
                }
                tool.Close();
            }
            return false;
        }

        /// <summary>
        /// Closes any IDE that is still open, then starts one for the job's version, or the newest
        /// installed one when the job names none, and creates a solution from the template under
        /// the solution path.
        /// </summary>
        private bool NewSolution(string strTemplate)
        {
            // An IDE that is still open is closed before the new one starts.
            if (tool != null)
            {
                CloseSolution();
            }
            tool = new CVisualStudio();
            string version = m_Job.Version();
            if (version == null)
            {
                version = tool.getLatestVersion();
            }
            if (tool.Start(version))
            {
                if (tool.CreateSolution(m_Job.SolutionPath(), strTemplate,m_Job.PlcName()))
                {
                    solution = tool.GetSolution();
                }
            }
            return (solution != null);
        }

        /// <summary>
        /// Needs tool and solution from an earlier successful open. Closes the solution without
        /// saving, then the IDE, and clears tool so that GetPlcList and NewSolution see no open
        /// IDE.
        /// </summary>
        private bool CloseSolution()
        {
            solution.Close(false);
            tool.Close();
            tool = null;
            return true;
        }

        /// <summary>
        /// Locates the solution file below strPath, reads the PLC names from it through CProject,
        /// and builds one CPlcProject per name with version, title, folder and AMS port from the
        /// project file. The IDE project and language are attached only while an IDE is open;
        /// without them the PLC objects cannot build or send commands, but their file-based methods
        /// still work. The result is a new array, empty when no PLC is listed.
        /// </summary>
        private CPlcProject[] GetPlcList(string strPath)
        {
            string[] plc = null;
            CProject project = null;

            CProjectFile sln = new CProjectFile(strPath);
            sln.SearchFile();

            project = new CProject();
            project.SetJob(m_Job);
            project.SetProjectFile(sln);

            plcList = new List<CPlcProject>();

            if (project != null)
            {
                plc = project.GetPlcList();
                if (plc != null)
                {
                    foreach (string strPlc in plc)
                    {
                        CPlcProject element = new CPlcProject(strPlc);
                        if (project != null)
                        {
                            element.SetVersion(project.GetPlcVersion(strPlc));
                            element.SetTitle(project.GetPlcTitle(strPlc));
                            // SetPath appends the PLC name, so the PLC folder becomes the solution
                            // folder followed by the PLC name.
                            element.SetPath(sln.GetPath());
                            element.SetAmsPort(project.GetPlcPort(strPlc));
                            if (tool != null)
                            {
                                element.SetProject(tool.GetFirstProject());
                                element.SetLanguage(tool.GetLanguage());
                            }
                            plcList.Add(element);
                        }
                    }
                }
            }

            return plcList.ToArray();
        }

        protected override EState_t CreateApplication(bool build)
        {
            EState_t state = EState_t.eBusy;

            if (m_Job.SolutionPath() == null)
            {
                return EState_t.eError;
            }

            if (OpenSolution(m_Job.SolutionPath()))
            {
                if (NewSolution("Templatepfad"))
                {
                    CDebug.Error("CreateApplication is not implemented yet, sorry! ");
                    state = EState_t.eError;
                }
                CloseSolution();
            }
            return state;
        }

        /// <summary>
        /// Exports every PLC of the solution as a .library file into the job's export path. The
        /// result is eDone only if at least one PLC succeeded and none failed, eError after any
        /// failure, and stays eBusy when the solution lists no PLC.
        /// </summary>
        protected override EState_t CreateLibrary()
        {
            EState_t state = EState_t.eBusy;
            if (m_Job.SolutionPath() == null)
            {
                return EState_t.eError;
            }
            if (OpenSolution(m_Job.SolutionPath()))
            {
                CPlcProject[] plc = GetPlcList(m_Job.SolutionPath());
                if (plc != null)
                {
                    foreach (CPlcProject element in plc)
                    {
                        CDebug.Log("Install Library " + element.GetName());
                        if (!element.SaveAsLibrary(m_Job.ExportPath()))
                        {
                            CDebug.Error("......Failed!");
                            state = EState_t.eError;
                        }
                        else
                        {
                            CDebug.Log(".......Done!");
                            // A later success does not overwrite an earlier error.
                            if (state != EState_t.eError)
                            {
                                state = EState_t.eDone;
                            }
                        }
                    }
                }

                    CloseSolution();
            }
            return state;
        }

        /// <summary>
        /// Builds an instrumented copy of the solution in the export folder: the folder is emptied,
        /// the source tree copied, each existing source file of the copy prepared for test, and
        /// project information written to info.dat for CreateResult. Each PLC of the copy then gets
        /// the Codecoverage library parameters and a call of PRG_SccX in its first task. No IDE is
        /// opened here; SetLibraryParameter and the task AddElement edit the .plcproj and .TcTTO
        /// files directly.
        /// </summary>
        protected override EState_t CreateTestObject()
        {
            if (m_Job.SolutionPath() == null)
            {
                CDebug.Error("Missing path to Solution <Path>!");
                return EState_t.eError;
            }
            if (m_Job.ExportPath() == null)
            {
                CDebug.Error("Missing path to export <Export>!");
                return EState_t.eError;
            }

            // The export folder is removed first so that no files of an earlier copy remain; if
            // removal fails the step stops.
            if (!RemoveDirectory(m_Job.ExportPath()))
            {
                return EState_t.eError;
            }

            try
            {
                if (!CopyDirectory(m_Job.SolutionPath(), m_Job.ExportPath(), true))
                {
                    return EState_t.eError;
                }
            }
            catch (DirectoryNotFoundException e)
            {
                CDebug.Error("Can not copy Source");
                CDebug.Error(e.Message);
                return EState_t.eError;
            }

            CDebug.Log("Generate Testobject... please wait");

            // Source Files einlesen
            CProjectFile proj = new CProjectFile(m_Job.SolutionPath());
            // The original solution supplies only the copy-source path; all changes go to the copy
            // found in the export folder.
            proj.SearchFile();

            CProjectFile sln = new CProjectFile(m_Job.ExportPath());
            sln.SearchFile();

            CProject project = new CProject();
            if (sln != null)
            {
                project.SetJob(m_Job);
                project.SetProjectFile(sln);
                project.SetCopySource(proj.GetPath());
                foreach (var item in project.GetSourceFiles())
                {
                    if (item.Exists())
                    {
                        item.PrepareTest();
                    }
                }

                // info.dat is written next to the copied solution, which is the same file
                // CreateResult reads when an export path is set.
                CAesFile aesFile = new CAesFile(m_Job.ExportPath() + "\\info.dat");
                aesFile.SetData(project.ExportInfo());
            }

            CDebug.Log("Prepare Testobject for download!");
            CPlcProject[] plc = GetPlcList(m_Job.ExportPath());
            if (plc != null)
            {
                foreach (CPlcProject element in plc)
                {
                    try
                    {
                        // The limits are read from static fields of CSourceFileBase after the
                        // preparation loop and stored as text values of the library parameters in
                        // the .plcproj.
                        element.SetLibraryParameter("Codecoverage", "U16MAXPOUIDX", CSourceFileBase.m_s32MaxPou.ToString());
                        element.SetLibraryParameter("Codecoverage", "U16MAXLINEIDX", CSourceFileBase.m_s32MaxLines.ToString());

                        // The call is inserted into the .TcTTO file of the task named by
                        // GetFirstTask; a missing task file ends the whole step with eError, even
                        // if earlier PLCs were already changed.
                        if (!element.AddElement("PRG_SccX", project.GetFirstTask()))
                        {
                            return EState_t.eError;
                        }
                    }
                    catch (System.NullReferenceException exp)
                    {
                        CDebug.Error("CreateTestObject : Exception occured!");
                        CDebug.Error(exp.Message);
                        CDebug.Error(exp.StackTrace);
                        CDebug.Error(exp.Source);
                        CDebug.Error(exp.HelpLink);
                        return EState_t.eError;
                    }
                }
            }
            return EState_t.eDone;
        }

        /// <summary>
        /// Downloads and starts the solution on the target: selects the platform, sets the target
        /// AMS net id, connects over ADS and, only when TwinCAT is already started there, restarts
        /// it with the new configuration and then logs each PLC in, starts it and logs out. When
        /// TwinCAT is not started the step fails. Every exit after the solution opens closes it
        /// first.
        /// </summary>
        protected override EState_t RunApplication()
        {
            EState_t state = EState_t.eBusy;
            string strConnection = m_Job.Connection();
            if (m_Job.Connection() == null)
            {
                CDebug.Error("Missing Connection <Connection>!");
                return EState_t.eError;
            }
            if (m_Job.SolutionPath() == null)
            {
                CDebug.Error("Missing path to Solution <Path>!");
                return EState_t.eError;
            }

            CConnection twincat = new CConnection();
            if (OpenSolution(m_Job.SolutionPath()))
            {
                CDebug.Log("Starte Applikation.");
                // Plattform wählen (X86/X64/ARM)
                if (!tool.SetTargetPlatform(m_Job.Target()))
                {
                    CDebug.Error("Failed to set Targetplatform!");
                    CloseSolution();
                    return EState_t.eError; 
                }

                // Verbindung zum Controller herstellen
                ITcSysManager7 sysManager = tool.GetSysManager();
                if (sysManager != null)
                {
                    CDebug.Info("Net Id : "+strConnection+".1.1");
                    // The AMS net id is the job's connection value with .1.1 appended.
                    sysManager.SetTargetNetId(strConnection + ".1.1");
                }
                
                if (!twincat.Connect(m_Job.Connection()))
                {
                    CDebug.Error("No Connection possible!");
                    CloseSolution();
                    return EState_t.eError;
                }


                // Wenn im Run ist muss neu gestartet werden, denn der Build erzeugt neue Speicherstellen hierauf können wir uns dann nicht verbinden.
                if (sysManager != null && sysManager.IsTwinCATStarted())
                {
                    if (!restartTwincat(twincat,sysManager))
                    {
                        CloseSolution();
                        return EState_t.eError;
                    }

                    // Daten packen und starten (muss für jedes PLC Projekt ermittelt werden)
                    CPlcProject[] plc = GetPlcList(m_Job.SolutionPath());
                    // The IDE is open at this point, so each PLC has its tree item and can receive
                    // the login, start and logout commands.
                    foreach (CPlcProject element in plc)
                    {
                        CDebug.Info("Start PLC Projekt " + element.GetName());
                        CDebug.Info("Login");
                        element.Command(CPlcProject.ECommandType_t.eLogIn);
                        // The first login gets one second before polling starts; the loop then
                        // resends login each second, so the worst case is about one second plus
                        // s32StateTimeout.
                        Wait(1000);
                        // Repeats login every second until the runtime reports it, at most for
                        // s32StateTimeout.
                        int s32Waited = 0;
                        while (!twincat.IsLoggedIn(element.GetAmsPort()))
                        {
                            if (s32Waited >= s32StateTimeout)
                            {
                                CDebug.Error("Login failed!");
                                CloseSolution();
                                return EState_t.eError;
                            }
                            element.Command(CPlcProject.ECommandType_t.eLogIn);
                            Wait(1000);
                            s32Waited += 1000;
                        }
                        CDebug.Info("Start");               
                        // Command reports no completion, so fixed waits separate start from logout
                        // and logout from the next PLC.
                        element.Command(CPlcProject.ECommandType_t.eStart);
                        Wait(2000);
                        CDebug.Info("Logout");
                        element.Command(CPlcProject.ECommandType_t.eLogOut);
                        Wait(1000);
                    }

                    CDebug.Log("Runtime started.");


                    CloseSolution();
                    state = EState_t.eDone;
                }
                else
                {
                    CDebug.Error("Runtime : Twincat not started!");
                    CloseSolution();
                    return EState_t.eError;
                }
            }
            else
            {
                CDebug.Error("Solution can not be opened!");
                return EState_t.eError;
            }
            return state;
        }

        /// <summary>
        /// Brings the target to Config mode, activates the configuration, restarts TwinCAT and then
        /// waits for Run mode. Each mode is requested every 1.5 s; with s32StateTimeout at 120000
        /// that is at most 80 requests per mode. An Invalid ADS state at any check ends with false.
        /// A fixed 5 s pause follows Config mode and the restart, and one more of 10 s when the
        /// state is still Invalid after the restart.
        /// </summary>
        private bool restartTwincat(CConnection connection,ITcSysManager7 manager)
        {
            int timeout = 5000;
            AdsState state = connection.GetState();
            if (state == AdsState.Invalid)
            {
                CDebug.Error("AdsState Invalid : Check Ads Connection!");
                return false;
            }

            if (state != AdsState.Config)
            {
                CDebug.Info("Wait for Config-Mode");
                // Retries the config request every 1.5 s until reached; an invalid state ends the
                // loop early, and it gives up after s32StateTimeout.
                int s32Waited = 0;
                while (state != AdsState.Config)
                {
                    if (s32Waited >= s32StateTimeout)
                    {
                        CDebug.Error("Config-Mode not reached!");
                        return false;
                    }
                    connection.SetState(AdsState.Config);
                    Wait(1500);
                    s32Waited += 1500;
                    state = connection.GetState();
                    if (state == AdsState.Invalid)
                    {
                        CDebug.Error("AdsState Invalid : Check Ads Connection!");
                        return false;
                    }
                }
            }

            Wait(timeout);


            // Twincat muss neu gestartet werden .... für Coverage muss die Config geladen werden
            try
            {
                CDebug.Info("Activate configuration on target");
                // Activation comes before the restart so that the restarted runtime loads the new
                // configuration; a COM failure from either call is logged and returns false.
                manager.ActivateConfiguration();
                CDebug.Info("starting twincat.");
                manager.StartRestartTwinCAT();
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                CDebug.Error("COMException occured! " + e.HResult.ToString());
                CDebug.Error(e.StackTrace);
                CDebug.Error(e.Message);
                if (e.InnerException != null) {
                    CDebug.Error("Inner Exception");
                    CDebug.Error(e.InnerException.Message);
                    CDebug.Error(e.InnerException.StackTrace);
                }
                return false;
            }
            Wait(timeout);
            state = connection.GetState();
            if ((state == AdsState.Invalid)&&(timeout!=0))
            {
                CDebug.Info("Wait for twincat runtime....");
                Wait(timeout*2);
                state = connection.GetState();
            }

            if (state == AdsState.Invalid)
            {
                CDebug.Error("AdsState Invalid : Check Ads Connection!");
                return false;
            }

            if (state != AdsState.Run)
            {
                CDebug.Info("Wait for RUN-State");
                // Retries the run request every 1.5 s until reached; an invalid state ends the
                // loop early, and it gives up after s32StateTimeout.
                int s32Waited = 0;
                while (state != AdsState.Run)
                {
                    if (s32Waited >= s32StateTimeout)
                    {
                        CDebug.Error("RUN-State not reached!");
                        return false;
                    }
                    connection.SetState(AdsState.Run);
                    Wait(1500);
                    s32Waited += 1500;
                    state = connection.GetState();
                    if (state == AdsState.Invalid)
                    {
                        CDebug.Error("AdsState Invalid : Check Ads Connection!");
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Uses the shared m_Connection, switched to the AMS port of the first PLC when the
        /// solution lists one, so only that PLC's test is started. The test library must report
        /// state 1 or invalid. Then bStart is set and bReady polled every 0.5 s, up to 3600 times
        /// with s32TestTimeout at 1800000. bStart is cleared only after bReady; on timeout it stays
        /// set.
        /// </summary>
        protected override EState_t RunTest()
        {
            CConnection connection = (CConnection)m_Connection;
            CPlcProject[] plc =GetPlcList(m_Job.SolutionPath());
            if (plc.Length>0)
            {
                connection.setAdsPort(plc[0].GetAmsPort());
            }

            if (!connection.Connect(m_Job.Connection()))
            {
                return EState_t.eError;
            }

            // ReadInteger returns text, so state and ready flags are compared as strings, such as
            // "1" and "True".
            string strState = connection.ReadInteger("PRG_TestLib.o_eState");
            if ((strState != "1")&(strState.ToLower() != "invalid"))
            {
                CDebug.Error("Testlib not initialized! check exportfolder configuration.");
                CDebug.Error(strState);
                return EState_t.eError;
            }

            CDebug.Log("Run Test : " + m_Job.Connection());
            // hier jetzt den Start Runden
            if (connection.WriteAny("GVL_Test.bStart",true))
            {
                CDebug.Info("Test is Running");
                // Polls every 0.5 s until the PLC reports ready, at most for s32TestTimeout.
                int s32Waited = 0;
                while (connection.ReadBool("GVL_Test.bReady") != "True")
                {
                    if (s32Waited >= s32TestTimeout)
                    {
                        CDebug.Error("Test not ready in time!");
                        return EState_t.eError;
                    }
                    CDebug.Info("Test is active.... please wait!");
                    Wait(500);
                    s32Waited += 500;
                }
                connection.WriteAny("GVL_Test.bStart", false);
                return EState_t.eDone;
            }
            else
            {
                CDebug.Error("Failed to write GVL_Test.bStart! Please check your PLC code ");
                return EState_t.eError;
            }
        }

        /// <summary>
        /// Collects results from the target: triggers PRG_SccX to write the coverage file,
        /// downloads it, converts it together with info.dat into a Cobertura coverage.xml, and then
        /// downloads the jUnit file. Local files go to the export folder when it is set, otherwise
        /// to the solution folder.
        /// </summary>
        protected override EState_t CreateResult()
        {
            CConnection con = (CConnection)m_Connection;
            if (m_Job.Connection() == null)
            {
                CDebug.Error("Missing Connection <Connection>!");
                return EState_t.eError;
            }
            if ((m_Job.SolutionPath()==null)&&(m_Job.ExportPath() == null))
            {
                CDebug.Error("Missing path for download <Path> or <Export>!");
                return EState_t.eError;
            }

            // Daten holen und dann in die Cobertura konvertieren
            if (!m_Connection.Connect(m_Job.Connection()))
            {
                return EState_t.eError;
            }
            string strPath = m_Job.SolutionPath();
            if (m_Job.ExportPath() != null)
            {
                strPath = m_Job.ExportPath();
            }
            // Starting PRG_SccX makes the PLC write its coverage file; state 6 marks completion
            // and is polled at most for s32StateTimeout.
            con.WriteAny("PRG_SccX.i_bStart",true);
            // strData starts empty, so the loop always waits 0.5 s before the first read of the
            // state.
            string strData = "";
            int s32Waited = 0;
            while (strData != "6")
            {
                if (s32Waited >= s32StateTimeout)
                {
                    CDebug.Error("Coverage file not written in time!");
                    return EState_t.eError;
                }
                Wait(500);
                s32Waited += 500;
                strData = con.ReadInteger("PRG_SccX.o_eState");
            }
            // The start request is cleared only after state 6 was seen; on timeout it stays set.
            con.WriteAny("PRG_SccX.i_bStart", false);

            string strResultCoverage = strPath + "\\temp.xml";
            string strCoberturaFile = strPath + "\\coverage.xml";
            string strInfoFile = strPath + "\\info.dat";

            if (con.Connect(m_Job.Connection()))
            {
                CDebug.Log("Download File from " + m_Job.Connection());

                // Example: with Result R the coverage path becomes R\coverage.xml and the default
                // replace below finds no %PATH% and changes nothing; without Result both become
                // C:\testresult\.... A second call on the same instance keeps the paths of the
                // first call.
                if (m_Job.Result() != null)
                {
                    strCoverageResult = strCoverageResult.Replace("%PATH%", m_Job.Result());
                    strJunitResult = strJunitResult.Replace("%PATH%", m_Job.Result());
                }
                strCoverageResult = strCoverageResult.Replace("%PATH%", strDefaultPath);
                strJunitResult = strJunitResult.Replace("%PATH%", strDefaultPath);

                // Dateien holen
                if (!con.ReadFile(strCoverageResult, strResultCoverage))
                {
                    CDebug.Error("Failed to get Read File " + strCoverageResult);
                    return EState_t.eError;
                }

                // CExport combines the downloaded temp.xml with info.dat into coverage.xml in the
                // same local folder.
                CExport cover = new CExport(strCoberturaFile);
                cover.setInfoFile(strInfoFile);
                cover.setResultFile(strResultCoverage);
                if (!cover.Create())
                {
                    return EState_t.eError;
                }

                // The variable is reused as the local target of the jUnit file.
                strResultCoverage = strPath + "\\junit.xml";

                if (!con.ReadFile(strJunitResult, strResultCoverage))
                {
                    CDebug.Error("Failed to get Read jUnit File " + strJunitResult);
                    return EState_t.eError;
                }

            }
            else
            {
                return EState_t.eError;
            }

            return EState_t.eDone;
        }

        /// <summary>
        /// Returns the cached version when it is longer than two characters; otherwise connects to
        /// the target and reads its version into strTcVersion. On connection failure it returns
        /// Unknown without storing it, but Build assigns the result to strTcVersion, so later calls
        /// then return Unknown from the cache.
        /// </summary>
        private string GetTwincatVersion()
        {
            string strVersion = "Unknown";

            CConnection twincat = new CConnection();

            if (strTcVersion.Length>2)
            {
                return strTcVersion;
            }

            if (!twincat.Connect(m_Job.Connection()))
            {
                CDebug.Error("No Connection possible!");
                return (strVersion);
            }

            CDebug.Info("Read Target Version from " + m_Job.Connection());

            strTcVersion = twincat.GetTargetVersion();
            strVersion = strTcVersion;
            
            return (strVersion);
        }

    }
}
