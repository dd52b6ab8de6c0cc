/*
 * Collects the class source files of a Lasal project from its .lcp XML into m_FileDict, keyed by
 * class name. ScanDirectory clears the dictionary, loads the project file and passes its
 * ClassFiles/File nodes to CreateClassList. CreateClassList keeps .st files under a \Class\ folder
 * that are not excluded and, unless dev mode is on, are not Sigmatek classes. GetClasses walks
 * Class and nested Folder nodes recursively, and searchInstance and GetNetworks read the
 * Components and NetworkFiles sections of a document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ElraTec.Generator.Base;
using ElraTec.Generator.Lasal;
using ElraTec.License;
using System.Xml.Serialization;
using System.Xml;

namespace ElraTec.Generator.Lasal
{
    class CProject : CProjectBase
    {
        Dictionary<String, String> m_ClassSourcePathList = new Dictionary<String, String>();
        Dictionary<String, String> m_ClassFolderList = new Dictionary<String, String>();
        
        public CProject()
        {
            
        }

        override
        public void ScanDirectory()
        {
 
            XmlDocument document = new XmlDocument();
            // Clearing first means a repeated scan starts from an empty dictionary instead of
            // adding to old entries.
            m_FileDict.Clear();

            /* Try to read Informations from Project and Publicconfiguration */
            CDebug.Log("Create Class Informations");
            document.Load(m_ProjectFile.GetFullName());
            XmlNode xmlNode = document.DocumentElement;

            CreateClassList(xmlNode.SelectNodes("ClassFiles/File"));

        }

        /// <summary>
        /// Entries with the same short name overwrite each other, so the last matching file node
        /// wins.
        /// </summary>
        private void CreateClassList(XmlNodeList NodeList)
        {
            foreach(XmlNode node in NodeList)
            {
                if(node.Attributes["Path"] != null)
                {
                    String strClassFile = node.Attributes["Path"].InnerText;
                    
                    if(isSourceFile(strClassFile))
                    {
                        // The third path segment is used as the key, so ".\Class\Motor\Motor.st"
                        // gives "Motor".
                        String[] arrTemp = strClassFile.Split('\\');
                        String strShortName = arrTemp[2];

                        // Turns the relative path into an absolute one under the project
                        // directory, for example C:\P\Class\Motor\Motor.st.
                        strClassFile = strClassFile.Replace(@".\", m_ProjectFile.GetPath() + "\\");

                        /* IgnoreList of exportbuilder */
                        if (IsExcluded(strClassFile) == true)
                        {
                            continue;
                        }

                        CSourceFile source = new CSourceFile(strClassFile);
                        // In dev mode every found class is kept; otherwise classes reported as
                        // Sigmatek classes are left out.
                        if(m_JobInfo.DevMode() || (source.isSigmatekClass() == false))
                        {
                            CDebug.Info("Found Class " + strShortName + " : " + strClassFile);
                            m_FileDict[strShortName] = source;
                        }
                        
                    }
                }
            }
            
        }


        /// <summary>
        /// Both conditions must hold: the path contains \Class\ and ends with .st.
        /// </summary>
        private Boolean isSourceFile(String strPath)
        {
            return (strPath.Contains(@"\Class\"))&(strPath.EndsWith(".st"));
        }

        /// <summary>
        /// Returns the root element's Name attribute when an object under Components has both the
        /// given instance name and class name, and an empty string when none does.
        /// </summary>
        private String searchInstance(String file, String instName, String className)
        {
            XmlDocument subDocument = new XmlDocument();
            subDocument.Load(file);
            XmlNode xmlsubNode = subDocument.DocumentElement;

            foreach (XmlNode def in xmlsubNode.SelectNodes("Components/Object"))
            {
                String strInstanceName = def.Attributes["Name"].InnerText;
                String strClassName = def.Attributes["Class"].InnerText;
                if (strInstanceName == instName && strClassName == className)
                {
                    CDebug.Log("Found " + instName + " in " + xmlsubNode.Attributes["Name"].InnerText);
                    return xmlsubNode.Attributes["Name"].InnerText;
                }
            }

            return "";
        }

        /// <summary>
        /// Each relative network path has ".\" replaced by "\" and is appended to the project
        /// directory, so ".\Net\a.lcn" under C:\P becomes C:\P\Net\a.lcn.
        /// </summary>
        private List<String> GetNetworks(XmlNode node)
        {
            XmlNodeList list = node.SelectNodes("NetworkFiles/File");
            List<String> pathList = new List<String>();
            foreach(XmlNode subNode in list)
            {
                String strNetworkFile = subNode.Attributes["Path"].InnerText;

                String tempPath;
                /* remove .\ and put rest behind the project Path */
                tempPath = m_ProjectFile.GetPath() + strNetworkFile.Replace(@".\","\\");

                pathList.Add(tempPath);
                CDebug.Info("Found Network " + tempPath);

            }
            return pathList;
        }

        /// <summary>
        /// Each named class maps to &lt;project&gt;\Class\&lt;Name&gt;\&lt;Name&gt;.st; classes at
        /// the current level are added before nested Folder nodes are visited, depth first.
        /// </summary>
        private void GetClasses(XmlNode folder)
        {
            

            foreach (XmlNode node in folder.SelectNodes("Class"))
            {
                
                if (node.Attributes["Name"] != null)
                {

                    String strClass = node.Attributes["Name"].InnerText;

                    String strClassPath = m_ProjectFile.GetPath() + @"\Class\" + strClass;
                    
                    /* IgnoreList of exportbuilder */
                    if (IsExcluded(strClassPath + "\\" + strClass + ".st") == true)
                    {
                        continue;
                    }

                    CSourceFile source = new CSourceFile(strClassPath + "\\" + strClass + ".st");
                    if (source != null)
                    {
                        m_FileDict[strClass] = source;
                    }
                    else
                    {
                        CDebug.Error("No Instance received! Failed to add Sourcefile " + strClassPath);
                    }
                }
                
            }

            foreach (XmlNode node in folder.SelectNodes("Folder"))
            {
                GetClasses(node);
            }
        }
    }
}
