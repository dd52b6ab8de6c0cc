/*
 * Drives a hidden Visual Studio or automation shell instance over COM. It picks an installed
 * version, starts it by ProgID, opens or creates a solution, cleans or builds it, collects the
 * Error List and sets the target platform through the first project's system manager. The
 * constructor registers the COM message filter and Close revokes it. GetSolution, GetProject,
 * Close and the target platform calls use m_instance without a null check, so Start must have
 * succeeded first.
 */
using EnvDTE;
using EnvDTE80;
using System;
using System.Collections.Generic;
using System.IO;
using TCatSysManagerLib;

namespace ElraTec.VisualStudio
{
    class CVisualStudio
    {
        public enum ETargetPlatform_t
        { 
            /// <summary>
            /// Only eTargetx64 has an explicit value, and the rest follow as 1 to 4. eTargetAnyCPU
            /// has no name in m_TargetConfig, so only the enum overload can receive it, and
            /// m_Target maps it to the x64 platform string.
            /// </summary>
            eTargetx64  = 0,
            eTargetx86,
            eTargetARMV7,
            eTargetARMT2,
            eTargetAnyCPU,
            
        }
        private EnvDTE80.DTE2         m_instance                            = null;
        private Solution              m_solution                            = null;
        private string                m_strPath;
        private string                m_strBasePath                         = @"C:\Program Files (x86)\Microsoft Visual Studio";
        private string                m_strTcXaePath                        = @"C:\Program Files (x86)\Beckhoff\TcXaeShell";
        private CEventHandler         EvtHandler                            = null;

        /// <summary>
        /// Accepts both full platform names and short forms. For example, "x86" becomes eTargetx86,
        /// which m_Target turns into "TwinCAT RT (x86)". Lookups here are case-sensitive.
        /// </summary>
        private Dictionary<string, ETargetPlatform_t> m_TargetConfig
                                                    = new Dictionary<string, ETargetPlatform_t>()
                                                    {
                                                        {"TwinCAT RT (x64)", ETargetPlatform_t.eTargetx64 },
                                                        {"TwinCAT RT (x86)", ETargetPlatform_t.eTargetx86 },
                                                        {"TwinCAT CE7 (ARMV7)", ETargetPlatform_t.eTargetARMV7 },
                                                        {"TwinCAT OS (ARMT2)", ETargetPlatform_t.eTargetARMT2 },
                                                        {"x64", ETargetPlatform_t.eTargetx64 },
                                                        {"x86", ETargetPlatform_t.eTargetx86 },
                                                        {"ARMV7", ETargetPlatform_t.eTargetARMV7 },
                                                        {"ARMT2", ETargetPlatform_t.eTargetARMT2}
                                                    };

        private Dictionary<ETargetPlatform_t, string> m_Target
                                                    = new Dictionary<ETargetPlatform_t, string>()
                                                    {
                                                        {ETargetPlatform_t.eTargetx64, "TwinCAT RT (x64)"},
                                                        {ETargetPlatform_t.eTargetx86, "TwinCAT RT (x86)"},
                                                        {ETargetPlatform_t.eTargetARMV7, "TwinCAT CE7 (ARMV7)"},
                                                        {ETargetPlatform_t.eTargetARMT2, "TwinCAT OS (ARMT2)"},
                                                        {ETargetPlatform_t.eTargetAnyCPU, "TwinCAT RT (x64)"}
                                                    };

        /// <summary>
        /// Maps version keys to COM ProgIDs for CreateObject. The keys are lower case because Start
        /// lowercases its argument, so "TcXae64" opens TcXaeShell.DTE.17.0.
        /// </summary>
        private Dictionary<string, string> m_Versions 
                                                    = new Dictionary<string, string>()
                                                    {
                                                        {"2013", "VisualStudio.DTE.12.0"},
                                                        {"2015", "VisualStudio.DTE.14.0"},
                                                        {"2017", "VisualStudio.DTE.15.0"},                                                        
                                                        {"2019", "VisualStudio.DTE.16.0"},
                                                        {"tcxae", "TcXaeShell.DTE.15.0"},
                                                        {"tcxaeshell", "TcXaeShell.DTE.15.0"},
                                                        {"tcxae64", "TcXaeShell.DTE.17.0"},
                                                        {"tcxaeshell64", "TcXaeShell.DTE.17.0"} 
                                                        
                                                    };

        /// <summary>
        /// Suffixes appended to m_strBasePath to probe install folders. "2019" checks
        /// "...\Microsoft Visual Studio\2019" and "2015" checks "...\Microsoft Visual Studio 14.0".
        /// Keys 2012, 2010 and 2008 have no entry in m_Versions, so Start rejects them.
        /// </summary>
        private Dictionary<string, string> m_search
                                                    = new Dictionary<string, string>()
                                                    {
                                                        {"2019",  @"\2019" },
                                                        {"2017",  @"\2017" },
                                                        {"2015",  " 14.0"  },
                                                        {"2013",  " 12.0"  },
                                                        {"2012",  " 11.0"  },
                                                        {"2010",  " 10.0"  },
                                                        {"2008",  " 9.0"   }
                                                    };



        public CVisualStudio() 
        {
            // The filter is registered before any instance exists, so rejected calls to the
            // started instance are retried.
            CMessageFilter.Register();
            EvtHandler = new CEventHandler();
        }

        public string getLatestVersion()
        {
            // This is the result when the shell folder exists, and also when none of the probed
            // folders exists.
            string strVersion = "tcxae";

            if (!Directory.Exists(m_strTcXaePath))
            {
                // The first existing folder in the dictionary's enumeration order wins and ends
                // the search.
                foreach (var item in m_search)
                {
                    if (Directory.Exists(m_strBasePath + item.Value))
                    {
                        strVersion = item.Key;
                        break;
                    }
                }
            }

            return strVersion;
        }

        public bool Start()
        {
            return Start( getLatestVersion() );
        }

        public bool Start( string strVersion )
        {
            string strVsAppDTE = null;

            // Null means auto-detect, the same as the parameterless overload.
            if (strVersion == null)
                strVersion = getLatestVersion();

            if (m_Versions.ContainsKey(strVersion.ToLower()))
            {
                strVsAppDTE = m_Versions[strVersion.ToLower()];
                CDebug.Info("CVisualStudio::Start : Open " + strVsAppDTE );

                if (strVsAppDTE != null)
                {
                    try
                    {
                        // CreateObject makes a new COM instance for the ProgID. If the object is
                        // not a DTE2, the cast throws, and the general catch below returns false.
                        m_instance = (DTE2)Microsoft.VisualBasic.Interaction.CreateObject(strVsAppDTE);
                        if (m_instance != null)
                        {
                            // Prompts and the main window are suppressed for unattended use.
                            // Events are attached only once an instance exists.
                            m_instance.SuppressUI = true;
                            m_instance.MainWindow.Visible = false;
                            EvtHandler.AttachEvents(m_instance);
                        }
                        else
                        {
                            CDebug.Error("CVisualStudio::Start : can not open Version " + strVersion );
                            CDebug.Error("Please check your Installation");
                            return false;
                        }
                    }
                    catch (System.Runtime.InteropServices.COMException ex)
                    {
                        CDebug.Error("CVisualStudio::Start : can not open Version " + strVersion);
                        CDebug.Error(ex.Message);
                        return false;
                    }
                    catch (Exception ex)
                    {
                        CDebug.Error("CVisualStudio::Start : can not open Version " + strVersion);
                        CDebug.Error(ex.Message);
                        return false;
                    }
                    return true;
                }
            }
            else
            {
                CDebug.Error("CVisualStudio::Start : can not open Version " + strVersion);
            }
            return false;
        }

        public bool Close()
        {
            // Precondition: Start succeeded. With m_instance null this throws before the filter is
            // revoked.
            m_instance.Quit();
            m_instance = null;
            m_strPath = "";
            CMessageFilter.Revoke();
            CDebug.Info("CVisualStudio::Close : Close Instance... ");
            return true;
        }

        public string getSolutionPath()
        {
            return m_strPath;
        }

        public bool isOpen()
        {
            if (m_instance != null) 
                return true;
            return false;
        }

        public bool OpenSolution( string strPath )
        {
            // A path not ending in .sln is treated as a directory and searched recursively. With
            // several solutions the last one enumerated is opened; with none, strPath stays empty
            // and the method returns false. Only this branch sets m_strPath, and it stores the
            // directory.
            if (strPath.EndsWith(".sln") == false)
            {
                DirectoryInfo dir = new DirectoryInfo(strPath);    
                FileInfo[] files = dir.GetFiles("*.sln", SearchOption.AllDirectories);
                m_strPath = strPath;
                strPath = "";
                foreach (FileInfo file in files)
                {
                    strPath = file.FullName;
                }
            }

            if (strPath != "")
            {
                CDebug.Info("CVisualStudio::OpenSolution : " + strPath);
                if (isOpen())
                {
                    m_instance.Solution.Open(strPath);
                    m_solution = m_instance.Solution;                    

                    if (m_solution != null)
                        return true;
                }
            }
            return false;
        }

        public bool CreateSolution(string strPath, string strTemplate, string strName)
        {
            if (strPath != "")
            {
                CDebug.Info("CVisualStudio::CreateSolution : " + strPath);
                if (isOpen())
                {
                    m_solution = m_instance.Solution;
                    // Exclusive is false, so the project from the template is added to the current
                    // solution instead of closing it first.
                    m_solution.AddFromTemplate(strTemplate, strPath, strName, false);

                    if (m_solution != null)
                        return true;
                }
            }
            return false;
        }

        public Solution GetSolution()
        {
            // The solution is re-read from the instance on each call, so the cached m_solution
            // follows any Open or template add.
            m_solution = m_instance.Solution;
            return m_solution;
        }

        public string GetLanguage()
        {
            if (m_instance == null)
                return null;
            // LocaleID is numeric and is returned as decimal text.
            return m_instance.LocaleID.ToString();
        }

        public ITcSysManager7 GetSysManager()
        {
            Project project = GetProject( 1 );
            if (project != null)
            {
                // The 'as' cast gives null when the first project's automation object is not a
                // system manager, and this case skips the error log below.
                return project.Object as ITcSysManager7;
            }
            CDebug.Error("GetSysManager : no sysmanager found!");
            return null;

        }

        public bool hasProjectElements()
        {
            Solution solution = this.GetSolution();
            if (solution == null)
                return false;
            return (solution.Projects.Count > 0);
        }

        public Project GetFirstProject()
        {
            return GetProject(1);
        }

        /// <summary>
        /// Projects.Item is 1-based, so index 1 is the first project. With no projects the result
        /// is null.
        /// </summary>
        public Project GetProject( int s32Index)
        {
            Solution  solution = this.GetSolution();
            if (solution.Projects.Count > 0)
            {
                CDebug.Info("GetProject : Projects found " + solution.Projects.Count.ToString());
                CDebug.Info("GetProject : Name : " + solution.Projects.Item(1).Name);
                return solution.Projects.Item(s32Index);
            }
            CDebug.Error("GetProject : No Projects in Solution found!");
            return null;
        }

        public bool Clean( Solution solution )
        {       
            if (solution != null)
            {
                CDebug.Info("Clean Solution " + solution.FileName);

                SolutionBuild sb = solution.SolutionBuild;
                // Passing true makes Clean wait for the clean to finish before returning.
                sb.Clean(true);

                return true;
            }
            return false;
        }

        public bool Build( Solution solution )
        {
            if (solution != null)
            {
                // The flag is cleared first so a true value left by an earlier build cannot end
                // the wait at once.
                EvtHandler.Finished(false);

                CDebug.Log("Build Solution " + solution.FileName);
                SolutionBuild sb = solution.SolutionBuild;
                // Build(false) returns without waiting, so the loop below spins until BuildDone in
                // the event handler sets the flag.
                sb.Build(false);
                CDebug.Log("Please Wait... ", true);
                do
                {
                    
                }
                while (false == EvtHandler.HasFinished());

                return true;
            }
            return false;
        }

        public CErrorItemFilter GetErrors()
        {
            if (m_instance != null)
            {
                // ShowMessages includes message-level entries in the Error List before its items
                // are copied into the filter.
                m_instance.ToolWindows.ErrorList.ShowMessages = true;
                return new CErrorItemFilter(m_instance.ToolWindows.ErrorList.ErrorItems);
            }
            return null;
        }

        public bool SetTargetPlatform( string strValue )
        {
            // Null keeps the project's own platform and counts as success. An unknown name returns
            // false without a log, because && stops before the enum overload runs.
            if (strValue == null)
            {
                CDebug.Log("No Target configured, use project settings!");
                return true;
            }

                return (m_TargetConfig.ContainsKey(strValue) && SetTargetPlatform(m_TargetConfig[strValue]));
        }

        public bool SetTargetPlatform(ETargetPlatform_t eValue)
        {
            if (m_Target.ContainsKey(eValue) == false)
            {
                CDebug.Error("SetTargetPlatform : Failed, unknown Target!");
                return false;
            }

            string strValue = m_Target[eValue];
            ITcSysManager7 systemManager = GetSysManager();
            if (systemManager == null)
            {
                CDebug.Error("SetTargetPlatform : Failed, systemManager = NULL");
                return false;
            }

            ITcConfigManager configManager = (ITcConfigManager)systemManager.ConfigurationManager;
            // The platform is written only when it differs, so a project that already matches is
            // left untouched.
            if (configManager.ActiveTargetPlatform != strValue)
            {
                CDebug.Log("Set Target : " + strValue);
                configManager.ActiveTargetPlatform = strValue;
            }
            return true;
        }

    }
}
