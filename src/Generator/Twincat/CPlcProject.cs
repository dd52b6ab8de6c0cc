/*
 * Wraps one PLC project of a TwinCAT solution. Through the IDE's system manager it checks and
 * exports the PLC, sends online commands and adds POUs or libraries; through direct XML edits it
 * inserts a program call into a task file and sets library parameters in the .plcproj. The IDE
 * handles are filled by SetProject followed by SetLanguage, and until then the IDE-backed methods
 * return false or null. SetPath must run before the file-based methods, which read the PLC folder
 * it builds.
 */
using EnvDTE;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using TCatSysManagerLib;


namespace ElraTec.Generator.Twincat
{
    internal class CPlcProject
    {
        public enum ECodeType_t
        {
            eFolder,
            eProgram,
            eFunctionblock,
            eFunction,
            eMethod,
            eAction,
            eProperty,
            eInterface
        }

        public enum ECommandType_t
        {
            eLogIn,
            eLogOut,
            eStart,
            eStop,
        }

        private string m_strName;
        private string m_strPlcPath;
        private string m_strProjectName;
        private string m_strVersion;
        private string m_strLibraryTitle;
        private string m_strAmsPort;


        private Project m_project;
        private ITcSysManager7 m_SysManager;
        private ITcSmTreeItem m_Item;
        private ITcSmTreeItem m_Code;
        private ITcSmTreeItem m_References;
        private ITcPlcLibraryManager m_libManager;
        private ITcPlcIECProject2 m_Plc;

        /// <summary>
        /// Subtype codes passed to CreateChild; only folder, program, function block and function
        /// are listed, so AddElement with any other type throws KeyNotFoundException.
        /// </summary>
        private Dictionary<ECodeType_t, int> m_CodeSubType = new Dictionary<ECodeType_t, int>()
        {
            { ECodeType_t.eFolder, 601 },
            { ECodeType_t.eProgram, 602 },
            { ECodeType_t.eFunctionblock, 604 },
            { ECodeType_t.eFunction, 603 },
        };

        private Dictionary<ECommandType_t, string> m_Command = new Dictionary<ECommandType_t, string>
        {
            { ECommandType_t.eLogIn, "LoginCmd" },
            { ECommandType_t.eLogOut, "LogoutCmd" },
            { ECommandType_t.eStart, "StartCmd" },
            { ECommandType_t.eStop, "StopCmd" },
        };
        /// <summary>
        /// Keyed by the IDE language id; %PlcName is replaced by the PLC name to form the tree path
        /// of the PLC project, whose last segment differs per language.
        /// </summary>
        private Dictionary<string,string> m_PlcTemplate = new Dictionary<string, string>()
        {
            { "1031","TIPC^%PlcName^%PlcName Projekt" },
            { "1033","TIPC^%PlcName^%PlcName Project" }
        };

        /// <summary>
        /// Both %s are replaced by the command element name, so eLogIn gives
        /// &lt;LoginCmd&gt;true&lt;/LoginCmd&gt; inside the online settings.
        /// </summary>
        private readonly string strCommand = @"<TreeItem><IECProjectDef><OnlineSettings><Commands><%s>true</%s></Commands></OnlineSettings></IECProjectDef></TreeItem>";
        /// <summary>
        /// %NAME is replaced by the library name and matched as a substring of the Include
        /// attribute; the placeholder form is tried only when no library reference matches.
        /// </summary>
        private readonly string strXPathLib = "/ns:Project/ns:ItemGroup/ns:LibraryReference[contains(@Include,'%NAME')]";
        private readonly string strXPathPlaceHolder = "/ns:Project/ns:ItemGroup/ns:PlaceholderReference[contains(@Include,'%NAME')]";
        /// <summary>
        /// Matches any element below the library whose text contains the name, so a key that is a
        /// substring of another key can select the wrong parameter.
        /// </summary>
        private readonly string strXPathKey = ".//ns:*[text()[contains(.,'%NAME')]]";

        /// <summary>
        /// Version V0.0.1 is used in the library file name until SetVersion runs; port 0 until
        /// SetAmsPort runs.
        /// </summary>
        public CPlcProject(string strName)
        {
            m_strName = strName;
            m_strVersion = "V0.0.1";
            m_strAmsPort = "0";

        }

        public string GetName()
        {
            return m_strName;
        }

        public bool Build()
        {
            // Returns the result of the IDE's check of all objects, or false when SetLanguage has
            // not set the PLC handle.
            if (m_Plc == null) return false; 
            return m_Plc.CheckAllObjects();
        }

        public bool Command(ECommandType_t eCommand)
        {
            if (m_Item != null)
            {
                // The XML is consumed by the PLC project tree item; true only means the item was
                // present.
                m_Item.ConsumeXml(strCommand.Replace("%s", m_Command[eCommand]));
                return true;
            }
            return false;
        }
        public bool SaveAsLibrary(string strPath, bool bInstall = false)
        {
            if (m_Plc != null)
            {
                if (m_strLibraryTitle == null) return false;
                // Example: title Lib and version 1.2.3 give Lib_1.2.3.library inside strPath.
                string strTarget = strPath + "\\" + m_strLibraryTitle + "_" + m_strVersion + ".library";
                CDebug.Info("Export : " + strTarget);
                m_Plc.SaveAsLibrary(strTarget, bInstall);
            }
            return true;
        }

        public bool AddLibrary(string strLib, string strVersion, string strCompany)
        {
            if (m_libManager != null)
            {
                m_libManager.AddLibrary(strLib, strVersion, strCompany);
                return true;
            }
            return false;
        }

        /// <summary>
        /// On first use creates a Generated folder under the PLC project and keeps it in m_Code, so
        /// all later POUs go into it; when CreateChild returns null the POUs go directly under the
        /// project. Each POU is created in Structured Text.
        /// </summary>
        public ITcPlcPou AddElement(string strName, ECodeType_t eType)
        {
            if (m_SysManager == null) return null;

            if (m_Code == null)
            {
                m_Code = m_SysManager.LookupTreeItem(m_strProjectName);
                ITcSmTreeItem folder = m_Code.CreateChild("Generated", m_CodeSubType[ECodeType_t.eFolder], "", IECLANGUAGETYPES.IECLANGUAGE_NONE);
                if (folder != null) m_Code = m_SysManager.LookupTreeItem(m_strProjectName + "^Generated");
            }
            return (ITcPlcPou)m_Code.CreateChild(strName, m_CodeSubType[eType], "", IECLANGUAGETYPES.IECLANGUAGE_ST);
        }

        public bool AddElement(string strFileName)
        {
            CDebug.Info("Import :" + strFileName);
            if (m_Plc != null)
            {
                // Imports a PLCopen XML file into the PLC project.
                m_Plc.PlcOpenImport(strFileName, 0, "", true);
                return true;
            }
            else
            {
                CDebug.Error("Import fehlgeschlagen, kein PLC gefunden");
            }
            return false;
        }
        public ITcPlcPou GetElement(string strName)
        {
            if (m_SysManager == null) return null;
            // Tree paths use ^ as separator; the name is looked up directly under the project
            // item, not inside the Generated folder.
            return (ITcPlcPou)m_SysManager.LookupTreeItem(m_strProjectName + "^" + strName);
        }
        /// <summary>
        /// Inserts a PouCall with the given name into the task's .TcTTO file in the PLC folder,
        /// directly after the first existing PouCall, or as first child of Task when there is none.
        /// Returns false when the file or its Task element is missing; calling it twice adds the
        /// call twice.
        /// </summary>
        public bool AddElement(string strName, string strTask)
        {
            CDebug.Info("Add " + strName + " to Task " + strTask);
            string strTask_filename = m_strPlcPath + "\\" + strTask + ".TcTTO";
            if (!File.Exists(strTask_filename))
            {
                return false;
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(strTask_filename);

            XmlNode task = doc.SelectSingleNode("TcPlcObject/Task");
            XmlNode precall = doc.SelectSingleNode("TcPlcObject/Task/PouCall");
            if (task == null)
            {
                CDebug.Error("Fehler in " + strTask_filename);
                return false;
            }
            XmlNode newCall = doc.CreateElement("PouCall");
            XmlNode name = doc.CreateElement("Name");
            name.InnerText = strName;
            newCall.AppendChild(name);
            task.InsertAfter(newCall, precall);
            doc.Save(strTask_filename);
            return true;
        }
        public void Save()
        {
            if (m_project == null) return;
            // The project is saved only when the IDE reports unsaved changes.
            if (m_project.Saved) return;
            m_project.Save();
        }

        public void SetVersion(string strValue)
        {
            m_strVersion = strValue;
        }
        public string GetVersion()
        {
            return m_strVersion;
        }

        public void SetTitle(string strValue)
        {
            m_strLibraryTitle = strValue;
        }

        public string GetTitle()
        {
            return m_strLibraryTitle;
        }

        public void SetProject(Project project)
        {
            m_project = project;
            // If the project's automation object is not a system manager, m_SysManager stays null
            // and SetLanguage and the IDE-backed methods do nothing.
            m_SysManager = project.Object as ITcSysManager7;
            if (m_SysManager == null)
            {
                CDebug.Error("No Sysmanager received!");
                return;
            }
        }

        public void SetPath(string strPath)
        {
            m_strPlcPath = strPath + "\\" + GetName();
            CDebug.Info("Plc Path = " + m_strPlcPath);
        }

        public void SetLanguage(string strLanguage)
        {
            CDebug.Info("CPlcProject:SetLanguage : " + strLanguage);
            if (m_SysManager == null)
            {
                CDebug.Error("CPlcProject:SetLanguage : Failed, no Systemmanager found! ");
                return;
            }
            // An unknown language id is logged and replaced by 1033, so the check below always
            // succeeds.
            if (!m_PlcTemplate.ContainsKey(strLanguage))
            {
                CDebug.Error("CPlcProject unsupported LocalId : " + strLanguage);
                CDebug.Log("CPlcProject using default setting english : ");
                strLanguage = "1033";
            }
            if (m_PlcTemplate.ContainsKey(strLanguage))
            {
                m_strProjectName = m_PlcTemplate[strLanguage].Replace("%PlcName",m_strName); // TIPC^%PlcTest^%PlcTest Project
                m_Item = m_SysManager.LookupTreeItem(m_strProjectName);
                m_References = m_SysManager.LookupTreeItem(m_strProjectName + "^References");
                // The same tree item serves as PLC project handle, and the References item as
                // library manager.
                m_Plc = (ITcPlcIECProject2)m_Item;
                m_libManager = (ITcPlcLibraryManager)m_References;
            }
        }

        public void SetAmsPort(string strPort)
        {
            m_strAmsPort = strPort;
        }
        public int GetAmsPort()
        {
            // int.Parse throws on text that is not a number.
            return int.Parse(m_strAmsPort);
        }

        /// <summary>
        /// Edits the .plcproj in the PLC folder: finds the library by LibraryReference, else by
        /// PlaceholderReference, then the element whose text contains the key. An existing key gets
        /// the text of its next sibling set to the value; a missing key is added as a Parameter
        /// with Key and Value under Parameters, which is created when absent. The file is saved
        /// only when a value was written.
        /// </summary>
        public void SetLibraryParameter(string strLibrary,string strParameterName,string strValue)
        {
            string strFilename = m_strPlcPath + "\\" + GetName() + ".plcproj";
            if (!File.Exists(strFilename))
            {
                CDebug.Error("File not found " + strFilename);
                return;
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(strFilename);

            // The namespace comes from the first node, or from the next one when the first has
            // none, such as an XML declaration; the XPath queries need the prefix ns bound to it.
            string strXmlns = doc.FirstChild.NamespaceURI;
            if ((strXmlns == null) || (strXmlns == ""))
            {
                strXmlns = doc.FirstChild.NextSibling.NamespaceURI;
            }
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("ns", strXmlns);

            string strXPath = strXPathLib.Replace("%NAME", strLibrary);
            XmlNode library = doc.SelectSingleNode(strXPath,nsmgr);
            if (library == null)
            {
                strXPath = strXPathPlaceHolder.Replace("%NAME", strLibrary);
                library = doc.SelectSingleNode(strXPath, nsmgr);
            }

            if ((library == null))
            {
                CDebug.Info("Search " + strLibrary);
                CDebug.Error("Library is missing in " + strFilename);
                return;
            }

            strXPath = strXPathKey.Replace("%NAME", strParameterName);
            XmlNode parameter= library.SelectSingleNode(strXPath,nsmgr);
            if (parameter == null)
            {
                CDebug.Info("Add Parameter to library " + strParameterName);
                XmlNode parameters = library.SelectSingleNode("ns:Parameters",nsmgr);
                if (parameters == null)
                {
                    parameters = doc.CreateElement("Parameters",library.NamespaceURI);
                    library.AppendChild(parameters);
                }
                addLibraryParameter(doc,parameters, strParameterName, strValue);
            }
            else
            {
                // The value node is taken as the next sibling of the matched key element, which is
                // the order addLibraryParameter writes.
                XmlNode valueNode = parameter.NextSibling;
                if (valueNode == null)
                {
                    CDebug.Error("<Value> nicht in " + parameter.InnerXml);
                    return;
                }

                CDebug.Info("Set Parameter " + strParameterName + " to " + strValue);
                valueNode.InnerText = strValue;
            }

            doc.Save(strFilename);
        }

        /// <summary>
        /// Builds a Parameter with ListName GVL_PARAMETER holding Key then Value, all in the
        /// namespace of the Parameters node, so a later call finds the key through the ns-qualified
        /// XPath.
        /// </summary>
        private void addLibraryParameter(XmlDocument source,XmlNode xmlParameters,string strKey, string strValue)
        {
            XmlElement parameter = source.CreateElement("Parameter",xmlParameters.NamespaceURI);
            parameter.SetAttribute("ListName", "GVL_PARAMETER");
            XmlElement key = source.CreateElement("Key",xmlParameters.NamespaceURI);
            key.InnerText = strKey;
            XmlElement value = source.CreateElement("Value", xmlParameters.NamespaceURI);
            value.InnerText = strValue;

            parameter.AppendChild(key);
            parameter.AppendChild(value);

            xmlParameters.AppendChild(parameter);
        }
    }
}
