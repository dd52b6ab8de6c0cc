/*
 * ScanDirectory loads the system project XML, records each task's cycle time, and then records the
 * name, project file path and ADS port of each PLC, keeping only the PLC named by the job when it
 * names one. It then collects every non-excluded .TcPOU file below each kept PLC's folder into the
 * inherited file dictionary. The PLC getters read metadata from a PLC's own project file on
 * demand, using the paths recorded during the scan, so ScanDirectory must run before they are
 * called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Text.RegularExpressions;

using ElraTec.Generator.Base;

namespace ElraTec.Generator.Twincat
{
    /// <summary>
    /// Reads a TwinCAT system project (.tsproj), collecting its tasks and PLC projects and
    /// gathering the .TcPOU source files of each selected PLC.
    /// </summary>
    class CProject : CProjectBase
    {
		/// <summary>
		/// Maps the PLC name to its PrjFilePath, which is relative to the system project's folder.
		/// </summary>
		private Dictionary<string, string> m_plcList  = new Dictionary<string, string>();
        /// <summary>
        /// Maps the PLC name to the AmsPort attribute text, stored unparsed.
        /// </summary>
        private Dictionary<string, string> m_portList = new Dictionary<string, string>();
		/// <summary>
		/// Maps the task name to the CycleTime attribute text, stored unparsed.
		/// </summary>
		private Dictionary<string, string> m_TaskList = new Dictionary<string, string>();

		public CProject()
		{	
		}
        
        override public void ScanDirectory()
        {
			XmlDocument Doc = new XmlDocument();
			Doc.Load(m_ProjectFile.GetFullName());

            // Both readers take their node paths relative to this root element.
            XmlNode Root = Doc.SelectSingleNode("TcSmProject");

            ReadTaskList(Root);

            ReadPlcList(Root);
        }

        /// <summary>
        /// With a PLC name set in the job, only that entry is kept; with none, every entry is kept.
        /// A repeated PLC name makes Dictionary.Add throw.
        /// </summary>
        private void ReadPlcList(XmlNode root)
        {
            XmlNodeList list = root.SelectNodes("Project/Plc/Project");

            string strName = m_JobInfo.PlcName();

            foreach (XmlNode node in list)
            {
                XmlAttribute plcName = node.Attributes["Name"];
                XmlAttribute plcFile = node.Attributes["PrjFilePath"];
                XmlAttribute plcPort = node.Attributes["AmsPort"];

                // Entries with no name value are logged and skipped instead of stopping the scan.
                if (plcName.Value == null)
                {
                    CDebug.Error("Error reading root entry, no PLC Name found");
                    continue;
                }

                if (strName != null)
                {
                    if (plcName.Value == strName)
                    {
                        m_plcList.Add(plcName.Value, plcFile.Value);
                        m_portList.Add(plcName.Value, plcPort.Value);
                    }
                }
                else
                {
                    m_plcList.Add(plcName.Value, plcFile.Value);
                    m_portList.Add(plcName.Value, plcPort.Value);
                }           
            }

            // read all code files
            foreach (string plc in m_plcList.Keys)
            {
                CDebug.Info("PLC : " + plc);

                // Searches the folder named after the PLC under the system project's folder,
                // recursively, rather than the folder of PrjFilePath. Files are keyed by file
                // name, so two POUs with the same name in different subfolders leave only the one
                // found last.
                foreach (string path in System.IO.Directory.GetFiles(m_ProjectFile.GetPath() + "\\" + plc, "*.TcPOU", SearchOption.AllDirectories))
                {
                    if (IsExcluded(path) == false)
                    {
                        CSourceFile source = new CSourceFile(path);
                        m_FileDict[source.GetFileName()] = source;
                    }                                   
                }
            }
        }

        /// <summary>
        /// Reads the task's Name child element and its CycleTime attribute; a repeated task name
        /// makes Dictionary.Add throw.
        /// </summary>
        private void ReadTaskList(XmlNode root)
        {       
            foreach (XmlNode node in root.SelectNodes("Project/System/Tasks/Task"))
            {
                XmlNode taskName = node.SelectSingleNode("Name");
                XmlAttribute taskCycleTime = node.Attributes["CycleTime"];

                CDebug.Info("Found Task : " + taskName.InnerText);

                m_TaskList.Add(taskName.InnerText, taskCycleTime.Value);
            }            
        }

        /// <summary>
        /// Returns the first key the dictionary enumerates, or null when the project defines no
        /// tasks.
        /// </summary>
        public string GetFirstTask()
        {
            if (m_TaskList.Keys.Count > 0)
            {
                foreach (string name in m_TaskList.Keys)
                {
                    return name;
                }
            }

            return null;
        }

        public string[] GetPlcList()
		{
			List<string> list = new List<string>();

			foreach (string str in m_plcList.Keys)
			{
				list.Add(str);
			}

			return list.ToArray();
		}

		public string GetPlcVersion(string strName)
		{
			return GetPlcInfo(strName, "ProjectVersion");
		}

		public string GetPlcTitle(string strName)
		{
			return GetPlcInfo(strName, "Title");
		}

		public string GetPlcCompany(string strName)
		{
			return GetPlcInfo(strName, "Company");
		}

        /// <summary>
        /// Returns the port text exactly as written in the project file, or null for an unknown PLC
        /// name.
        /// </summary>
        public string GetPlcPort(string strName)
        {
            if (m_portList.ContainsKey(strName))
            {
                CDebug.Info(strName + " on Port " + m_portList[strName]);

                return m_portList[strName];
            }

            return null;
        }
        
        /// <summary>
        /// Reads the whole PLC project file and takes the first match of &lt;Tag&gt;…&lt;/Tag&gt;,
        /// then strips both tags; for example, &lt;Title&gt;Demo&lt;/Title&gt; yields Demo. Returns
        /// null when the PLC is unknown or the tag is not found.
        /// </summary>
        private string GetPlcInfo(string strName, string strTag)
		{	
			string str = null;

			if (m_plcList.ContainsKey(strName))
			{
				string strPlcProj = m_ProjectFile.GetPath() + "\\" + m_plcList[strName];

				CDebug.Info("Plc Projectfile : " + strPlcProj);

				string strXmlPlc = System.IO.File.ReadAllText(strPlcProj);

				if (strXmlPlc != null)
				{                      
					Match plcV   = CRegexBase.SearchPattern(strXmlPlc, "<" + strTag + ">.*</" + strTag + ">");

					if (plcV != null)
					{
						str = plcV.Value.Replace("<" + strTag + ">", "");
						str = str.Replace("</" + strTag + ">", "");

						CDebug.Info(strTag + " : " + str);
					}
				}
			}

			return str;
		}
	}
}
