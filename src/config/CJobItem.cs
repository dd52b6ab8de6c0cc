/*
 * Holds one job read from a controller element of the configuration. The element name becomes the
 * tool chain, its attributes become on/off flags, and its child elements supply path and name
 * settings. ParseXml fills these from the node given to the constructor and expands a workspace
 * variable in the Path and Export settings. The getters then serve the values to the factory and
 * project code, with ExportPath also creating its directory. The include and exclude lists are set
 * from outside after parsing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace ElraTec.config
{
    public class CJobItem
    {
        private string m_strToolChain;
        private XmlNode SourceNode;
        private List<string> m_ExcludeList;
        private List<string> m_IncludeList;

        private static readonly string path = "Path";
        private static readonly string export = "Export";
        private static readonly string plc = "Plc";
        private static readonly string version = "Version";
        private static readonly string connection = "Connection";
        private static readonly string config = "Config";
        private static readonly string target = "Target";
        private static readonly string result = "Result";

        /// <summary>
        /// Fixed set of accepted child element names; a value stays null when its element is
        /// absent.
        /// </summary>
        private Dictionary<string, string> m_Configuration = new Dictionary<string, string>
    {
        { path,null },
        { export,null },
        { plc,null },
        { version,null },
        { connection,null },
        { config,null },
        { target,null },
        { result,null }
    };
        private static readonly string build = "build";
        private static readonly string generate = "generate";
        private static readonly string testobject = "testobject";
        private static readonly string run = "run";
        private static readonly string analyse = "analyse";
        private static readonly string library = "library";
        private static readonly string devmode = "devmode";

        /// <summary>
        /// Flags default to false and change only through an attribute of the same name.
        /// </summary>
        private Dictionary<string, bool> m_Attributes = new Dictionary<string, bool>
    {
        { build,false },
        { generate,false },
        { testobject,false },
        { run,false },
        { analyse,false },
        { library,false },
        { devmode,false }
    };

        //----------------------------------------------------------------------
        // Konstruktor
        // 
        //----------------------------------------------------------------------
        public CJobItem(XmlNode node)
        {
            SourceNode = node;
            if (SourceNode == null)
            {
                // A null node is rejected here, so every constructed job has a source node.
                throw new ArgumentNullException("Invalid XML Node (null)");
            }
        }

        public void Print()
        {
            CDebug.Info($"Job information ");
            CDebug.Info($"Attributes");
            foreach (string key in m_Attributes.Keys)
            {
                bool value = m_Attributes[key];
                CDebug.Info($"{key} : {value}");
            }
            CDebug.Info($"Configuration");

            foreach (string key in m_Configuration.Keys)
            {
                string value = m_Configuration[key];
                if (value == null)
                {
                    value = " - ";
                }

                CDebug.Info($"{key} : {value}");
            }

            CDebug.Info($"---------------------------");

        }

        public void ParseXml()
        {
            if (SourceNode == null)
            {
                throw new ArgumentNullException("Invalid XML Node (null)");
            }

            // The element's name becomes the key CFactory.CreateGenerator uses to look up a
            // generator.
            m_strToolChain = SourceNode.Name;

            // The keys are copied to an array so the loop does not enumerate the dictionary while
            // writing its values.
            string[] keys = new string[m_Attributes.Keys.Count];
            m_Attributes.Keys.CopyTo(keys, 0);

            foreach (string key in keys)
            {
                XmlAttribute attributes = SourceNode.Attributes[key];
                if (attributes != null)
                {
                    // Only the exact text 1 sets a flag; any other value, such as true, leaves it
                    // false.
                    m_Attributes[key] = (attributes.InnerXml == "1");
                }
            }

            foreach (XmlNode n in SourceNode)
            {
                // Child elements outside the fixed key set are logged and ignored; a repeated
                // element overwrites the earlier value.
                if (m_Configuration.ContainsKey(n.Name))
                {
                    m_Configuration[n.Name] = n.InnerText;
                }
                else
                {
                    CDebug.Log("Unbekannte Konfiguration " + n.Name);
                }
            }
            // Only Path and Export are expanded, and the null check comes first because
            // ResolveWorkspace calls Contains on the value.
            if (m_Configuration[path] != null)
            {
                ResolveWorkspace(path);
            }
            if (m_Configuration[export] != null)
            {
                ResolveWorkspace(export);
            }
        }


        private bool ResolveWorkspace(string strKey)
        {
            // Workaround for Jenkins paths
            if (m_Configuration.ContainsKey(strKey))
            {
                if (m_Configuration[strKey].Contains("$WORKSPACE"))
                {
                    string workspacePath = System.Environment.GetEnvironmentVariable("WORKSPACE");
                    if (workspacePath != null)
                    {
                        // Existing doubled backslashes are collapsed first, so the doubling below
                        // does not make them fourfold. Example: WORKSPACE C:\ws turns
                        // $WORKSPACE\Prj into C:\\ws\Prj.
                        if (workspacePath.Contains(@"\\"))
                        {
                            workspacePath = workspacePath.Replace(@"\\", @"\");
                        }
                        workspacePath = workspacePath.Replace(@"\", @"\\");
                        m_Configuration[strKey] = m_Configuration[strKey].Replace("$WORKSPACE", workspacePath);
                        return true;
                    }
                    else
                    {

                        // Without the variable the setting is cleared to null, so SolutionPath or
                        // ExportPath later return null.
                        m_Configuration[strKey] = null;
                        CDebug.Error("No Workspace Variable defined!");
                        return false;
                    }
                }
                else
                {
                    return true;
                }

            }
            else
            {
                return false;
            }
        }

        private bool GetAttribute(string strValue)
        {
            // Names that are not flag keys read as false.
            return ((m_Attributes.ContainsKey(strValue)) && m_Attributes[strValue]);
        }

        public bool Build()
        {
            return GetAttribute(build);
        }

        public bool Generate()
        {
            return GetAttribute(generate);
        }

        public bool Testobject()
        {
            return GetAttribute(testobject);
        }

        public bool Run()
        {
            return GetAttribute(run);
        }

        public bool Library()
        {
            return GetAttribute(library);
        }

        public bool Analyse()
        {
            return GetAttribute(analyse);
        }

        /// <summary>
        /// Already workspace-expanded by ParseXml; null when Path is missing or its expansion
        /// failed.
        /// </summary>
        public string SolutionPath()
        {
            return m_Configuration[path];
        }

        public string ExportPath()
        {
            // Returns null if no Export element was given or the directory cannot be created; a
            // missing directory is created first.
            if (m_Configuration[export] == null)
            {
                return null;
            }

            try
            {
                if (!Alphaleonis.Win32.Filesystem.Directory.Exists(m_Configuration[export]))
                {
                    CDebug.Info($"Exportpath will be created " + m_Configuration[export]);
                    Alphaleonis.Win32.Filesystem.Directory.CreateDirectory(m_Configuration[export]);
                }
            }
            catch (IOException ioe)
            {
                CDebug.Error($"Failed to create Exportpath : " + ioe.Message);
                return null;
            }

            return m_Configuration[export];
        }
        //----------------------------------------------------------------------
        // LPC-Name
        // 
        //----------------------------------------------------------------------
        public string PlcName()
        {
            return m_Configuration[plc];
        }

        public string Version()
        {
            return m_Configuration[version];
        }

        public string Connection()
        {
            return m_Configuration[connection];
        }

        public string Config()
        {
            return m_Configuration[config];
        }

        public string Target()
        {
            return m_Configuration[target];
        }

        public string Result()
        {
            string retVal = m_Configuration[result];

            if (retVal == null)
            {
                return null;
            }
            // Exactly one trailing backslash is removed; for example, C:\Out\ becomes C:\Out.
            if (retVal.EndsWith(@"\"))
            {
                retVal = retVal.Remove(retVal.Length - 1, 1);
            }

            return retVal;
        }

        public string ToolChain()
        {
            return m_strToolChain;
        }

        public string TemporaryPath()
        {
            // Null when TMP is not set in the environment.
            return System.Environment.GetEnvironmentVariable("TMP");
        }

        public bool DevMode()
        {
            return GetAttribute(devmode);
        }

        public void SetExcludeList(List<string> FileList)
        {
            // Stores the reference, so the same list object is shared with CConfig and with every
            // other job it configured.
            m_ExcludeList = FileList;
        }

        public List<string> GetExcludeList()
        {
            return m_ExcludeList;
        }

        public void SetIncludeList(List<string> FileList)
        {
            m_IncludeList = FileList;
        }

        public List<string> GetIncludeList()
        {
            return m_IncludeList;
        }
    }
}
