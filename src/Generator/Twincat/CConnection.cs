/*
 * Connects to a TwinCAT PLC over ADS to read and write PLC variables, and runs PowerShell commands
 * against the same target to copy files, query or change the ADS state, and read target
 * information. ConnectPlc must run first, because it stores the full AMS Net ID that every
 * PowerShell command has substituted for its $NetId placeholder. Variable access goes through
 * getHandle, which creates a symbol handle once per variable name and caches it in m_VarHandle.
 * The typed read and write methods treat a handle of 0 as failure. The state, version and target
 * queries each run one command and read named members from the returned PowerShell objects.
 */
using System;

using TwinCAT.Ads;

using ElraTec.Generator.Base;

using ElraTec.VisualStudio;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Language;


namespace ElraTec.Generator.Twincat
{
    /// <summary>
    /// Reaches the same target through two channels: the AdsClient for variable access and the
    /// CPowershell instance for management commands.
    /// </summary>
    class CConnection : CConnectionBase
    {
        /// <summary>
        /// The full six-part Net ID that ConnectPlc builds; it stays unset until a connect attempt
        /// passes the early return for an existing connection.
        /// </summary>
        string      m_strNetId;

        AdsClient   m_Client        = null;
        AmsNetId    m_AmsNetId      = null;

        CPowershell m_Shell         = null;

        /// <summary>
        /// The default runtime port used by Connect; setAdsPort may replace it only with a key of
        /// m_AdsPortMap.
        /// </summary>
        int         m_AdsPort       = (int)AmsPort.PlcRuntime_851;

        /// <summary>
        /// Each template holds placeholders that are replaced with single-quoted values before
        /// execution. ReadFile treats any object the copy command returns as a failure.
        /// </summary>
        readonly string                     strCopyFileTemplate = @"try  {Copy-AdsFile  -Address $NetId -Path $src -Destination $dst -Directory Generic -Force}catch{Write-Error ""File not found""}";
        readonly string                     strGetAdsState      = @"Get-AdsState  -Force -Address $NetId";
        readonly string                     strGetTargetInfo    = @"Get-TcTargetInfo -Address $NetId";
        readonly string                     strGetTargetVersion = @"Get-TcVersion -Address $NetId";
        /// <summary>
        /// Translates the State text returned by Get-AdsState into the enum; GetState reports
        /// Invalid for any text not listed here.
        /// </summary>
        Dictionary<string, AdsState>        m_GetAdsState = new Dictionary<string, AdsState>()
                                            { {"Invalid",       AdsState.Invalid       },
                                              {"Idle",          AdsState.Idle          },
                                              {"Reset",         AdsState.Reset         },
                                              {"Init",          AdsState.Init          },
                                              {"Start",         AdsState.Start         },
                                              {"Run",           AdsState.Run           },
                                              {"Stop",          AdsState.Stop          },
                                              {"SaveConfig",    AdsState.SaveConfig    },
                                              {"LoadConfig",    AdsState.LoadConfig    },
                                              {"PowerFailure",  AdsState.PowerFailure  },
                                              {"PowerGood",     AdsState.PowerGood     },
                                              {"Error",         AdsState.Error         },
                                              {"Shutdown",      AdsState.Shutdown      },
                                              {"Suspend",       AdsState.Suspend       },
                                              {"Resume",        AdsState.Resume        },
                                              {"Config",        AdsState.Config        },
                                              {"Reconfig",      AdsState.Reconfig      },
                                              {"Stopping",      AdsState.Stopping      },
                                              {"Incompatible",  AdsState.Incompatible  },
                                              {"Exception",     AdsState.Exception     } };

        /// <summary>
        /// Only Run and Config can be requested; SetState returns false for every other state.
        /// </summary>
        Dictionary<AdsState, string>        m_SetAdsState = new Dictionary<AdsState, string>()
                                            { {AdsState.Run,     "Set-AdsState -Force -Address $NetId -State Run" },
                                              {AdsState.Config,  "Set-AdsState -Force -Address $NetId -State Config" }
                                            };

        /// <summary>
        /// The runtime ports accepted by setAdsPort and ConnectPlc; any other number is rejected or
        /// falls back to 851.
        /// </summary>
        Dictionary<int, AmsPort>            m_AdsPortMap = new Dictionary<int, AmsPort>()
                                            { {851, AmsPort.PlcRuntime_851 },
                                              {852, AmsPort.PlcRuntime_852 },
                                              {853, AmsPort.PlcRuntime_853 },
                                              {854, AmsPort.PlcRuntime_854 }};


        /// <summary>
        /// Holds only nonzero handles, so a variable whose handle creation failed is tried again on
        /// its next access.
        /// </summary>
        private Dictionary<string, uint>    m_VarHandle = new Dictionary<string, uint>();

        public CConnection() : base()
        {
            m_Client = new AdsClient();
            m_Shell = new CPowershell();

            m_AdsPort = (int)AmsPort.PlcRuntime_851;
        }

        /// <summary>
        /// Escapes the content and wraps it in single quotes, so PowerShell receives the whole
        /// value as one literal argument even when it contains spaces. A null value is quoted as if
        /// it had no text.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "'" + CodeGeneration.EscapeSingleQuotedStringContent(value ?? "") + "'";
        }

        /// <summary>
        /// Uses m_AdsPort, which starts at 851 unless setAdsPort changed it.
        /// </summary>
        override public bool Connect(string strIp)
        {
            // Use Default Port
            return ConnectPlc(strIp, m_AdsPort);
        }

        /// <summary>
        /// An unsupported port is logged as an error and leaves the previous port in place; for
        /// example, 852 is accepted and 900 is not.
        /// </summary>
        public void setAdsPort(int AdsPort)
        {
            if(m_AdsPortMap.ContainsKey(AdsPort))
            {
                CDebug.Info("Set ADSPort : " + AdsPort.ToString());
                m_AdsPort = AdsPort;
            }
            else
            {
                CDebug.Error("ADS Port not supported! (" + AdsPort.ToString() + ")");
            }                
        }

        /// <summary>
        /// Returns true at once when the client is already connected, so a different address or
        /// port on a later call is ignored and m_strNetId keeps its earlier value.
        /// </summary>
        public bool ConnectPlc(string strIp, int PlcPort)
        {
            if (m_Client.IsConnected)
                return true;

            var newPort = AmsPort.PlcRuntime_851;
            if (m_AdsPortMap.ContainsKey(PlcPort))
            {
                newPort = m_AdsPortMap[PlcPort];
            }

            m_strNetId = strIp;

            // is it only the ip
            string[] strNetIdParts = m_strNetId.Split('.');
            // A bare IPv4 address splits into four parts, so ".1.1" is appended to form a six-part
            // Net ID (a.b.c.d becomes a.b.c.d.1.1). Any input with five or more parts is used as
            // given.
            if (strNetIdParts.Length < 5)
            {
                m_strNetId = strIp + @".1.1";
            }          

            m_AmsNetId = new AmsNetId(m_strNetId);
            CDebug.Info("Connect : " + m_strNetId);

            m_Client.Connect(m_AmsNetId, newPort);

            // The result reflects the client's state after the connect call rather than a separate
            // check.
            return m_Client.IsConnected;
        }

        /// <summary>
        /// Returns the cached handle when one exists. Otherwise it asks the PLC for a handle, turns
        /// an ADS error into 0 and logs it, and caches only nonzero results.
        /// </summary>
        private uint getHandle(string strVarName)
        {
            uint handle;

            if (m_VarHandle.ContainsKey(strVarName))
            {
                handle = m_VarHandle[strVarName];
            }
            else
            {
                CDebug.Info("Connect : " + strVarName);

                try
                {
                    handle = m_Client.CreateVariableHandle(strVarName);
                }
                catch (AdsErrorException ex)
                {
                    handle = 0;
                    CDebug.Error(ex.Message);
                }

                if (handle != 0)
                {
                    m_VarHandle[strVarName] = handle;
                }
                else
                {
                    CDebug.Error("Connection failed to " + strVarName);
                }
            }

            return handle;
        }

        /// <summary>
        /// The generic read always yields INVALID; values are read through ReadBool or ReadInteger,
        /// which choose the ADS data type.
        /// </summary>
        override public string ReadValue(string strVarName)
        {
            return INVALID;
        }

        /// <summary>
        /// Returns INVALID without an ADS call when no handle is available; otherwise it returns
        /// the boolean's text form, "True" or "False".
        /// </summary>
        public string ReadBool(string strVarName)
        {    		
            uint  hdlVar  = getHandle(strVarName);
            string result = INVALID;

            if (hdlVar == 0)
                return result;

            CDebug.Info2("Read : " + strVarName);
            
            result = m_Client.ReadAny(hdlVar, typeof(bool)).ToString();

            CDebug.Info2("Value = " + result);

            return result;
        }

        /// <summary>
        /// Reads the variable as a 32-bit signed integer and returns its decimal text, or INVALID
        /// when no handle is available.
        /// </summary>
        public string ReadInteger(string strVarName)
        {             
            uint hdlVar      = getHandle(strVarName);
            string result    = INVALID;

            if (hdlVar == 0)
                return result;
           
            CDebug.Info2("Read : " + strVarName);
            
            result = m_Client.ReadAny(hdlVar, typeof(int)).ToString();

            CDebug.Info2("Value = " + result);

            return result;
        }

        /// <summary>
        /// The generic write always reports failure; values are written through the typed WriteAny
        /// overloads.
        /// </summary>
        override public Boolean WriteValue(string strVarName, string strValue)
        {
            return false;
        }

        /// <summary>
        /// The overload's parameter type sets the data written to the PLC. True only means that a
        /// handle existed and the write call returned.
        /// </summary>
        public bool WriteAny(string strVarName, bool value)
        {
            // An unknown variable gives handle 0 and no write.
            uint handle = getHandle(strVarName);
            if (handle == 0)
                return false;

            CDebug.Info2("Write : " + strVarName + " Value = " + value.ToString());

            m_Client.WriteAny(handle, value);

            return true;
        }

        /// <summary>
        /// Same flow as the bool overload, but it logs at Info level instead of Info2.
        /// </summary>
        public bool WriteAny(string strVarName, Int32 value)
        {
            uint handle = getHandle(strVarName);
            if (handle == 0)
                return false;

            CDebug.Info("Write : " + strVarName + " Value = " + value.ToString());

            m_Client.WriteAny(handle, value);

            return true;
        }

        /// <summary>
        /// Substitutes the Net ID and both paths into the copy template and runs it. No output
        /// means success; the first returned object is logged as an error and makes the result
        /// false.
        /// </summary>
        public override bool ReadFile(string strFileToLoad, string strFileToSave)
        {                       
            string strCommand = strCopyFileTemplate;
			
			strCommand        = strCommand.Replace("$NetId", QuoteArgument(m_strNetId));
			strCommand        = strCommand.Replace("$src", QuoteArgument(strFileToLoad));
			strCommand        = strCommand.Replace("$dst", QuoteArgument(strFileToSave));

			Collection<PSObject> results = m_Shell.Execute(strCommand);

			// Returns on the first object, so any later objects are neither logged nor examined.
			foreach (PSObject result in results)
			{
				CDebug.Error(result.ToString());

				return false;
			}

			return true;
        }

        /// <summary>
        /// Runs a fresh Get-AdsState query on each call; nothing is cached.
        /// </summary>
        public override bool CheckEception()
        {            
            return (GetState() == AdsState.Exception);
        }

        /// <summary>
        /// Returns the mapped state of the first result whose State text is listed in
        /// m_GetAdsState. When no result matches or the command returns nothing, it logs a warning
        /// and returns Invalid.
        /// </summary>
        public AdsState GetState()
        {
            string strCommand = strGetAdsState;

            strCommand = strCommand.Replace("$NetId", QuoteArgument(m_strNetId));

            Collection<PSObject> results = m_Shell.Execute(strCommand);

            foreach (PSObject result in results)
            {
                string strState = result.Members["State"].Value.ToString();
                CDebug.Info("AdsState : " + strState);

                if (m_GetAdsState.ContainsKey(strState))
                {
                    return m_GetAdsState[strState];
                }                
            }

            CDebug.Warn("AdsState : Invalid");

            return AdsState.Invalid;
        }

        /// <summary>
        /// The command's output is discarded, so true confirms only that a command was issued, not
        /// that the target changed state.
        /// </summary>
        public bool SetState(AdsState state)
        {
            if (!m_SetAdsState.ContainsKey(state))
            {
                return false;
            }

            string strCommand = m_SetAdsState[state];

            strCommand = strCommand.Replace("$NetId", QuoteArgument(m_strNetId));

            m_Shell.Execute(strCommand);

            return true;
        }

        /// <summary>
        /// Connects the shared client by port number alone, without the stored Net ID, and reports
        /// an ADS error as not connected after logging it at Info level.
        /// </summary>
        public bool IsLoggedIn(int s32Port)
        {         
            try
            {
                m_Client.Connect(s32Port);
                return m_Client.IsConnected;
            }
            catch (AdsErrorException ex)
            {
                CDebug.Info(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The TargetHardware value of each result is only logged; the returned platform is
        /// eTargetAnyCPU in every case.
        /// </summary>
        public CVisualStudio.ETargetPlatform_t GetTargetInfo()
        {
            string strCommand = strGetTargetInfo;
            CVisualStudio.ETargetPlatform_t targetInfo = CVisualStudio.ETargetPlatform_t.eTargetAnyCPU;

            strCommand = strCommand.Replace("$NetId", QuoteArgument(m_strNetId));

            Collection<PSObject> results = m_Shell.Execute(strCommand);

            foreach (PSObject result in results)
            {
                string strTargetPlatform = result.Members["TargetHardware"].Value.ToString();
                CDebug.Info("Targetinfo : " + strTargetPlatform);
            }

            return targetInfo;
        }

        /// <summary>
        /// The Build member of the last returned object wins; the result stays "Unknown" when the
        /// command returns nothing.
        /// </summary>
        public string GetTargetVersion()
        {
            string strCommand = strGetTargetVersion;
            string strVersion = "Unknown";

            strCommand = strCommand.Replace("$NetId", QuoteArgument(m_strNetId));

            Collection<PSObject> results = m_Shell.Execute(strCommand);

            foreach (PSObject result in results)
            {
               strVersion = result.Members["Build"].Value.ToString();
            }

            return strVersion;
        }
    }
}
