/*
 * Reads the build configuration XML into a list of jobs plus shared include and exclude file
 * lists. The base class calls Parse after schema validation. Parse loads the document, takes the
 * Build root, applies the Debug attribute and builds the file lists. It then creates one CJobItem
 * for each element under the root whose name is in the controller list. Every job receives
 * references to the same include and exclude lists.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace ElraTec.config
{
    class CConfig : CConfigFileBase
    {
        private List<CJobItem> m_JobList = new List<CJobItem>();
        private List<string> m_FileIncludes;
        private List<string> m_FileExcludes;
        /// <summary>
        /// Element names looked up under the root; jobs are collected in this order first and in
        /// document order second.
        /// </summary>
        private readonly string[] m_strController = { "ns:Twincat", "ns:Lasal", "ns:LasalScreen", "ns:BuR", "ns:Bachmann", "ns:Siemens", "ns:Codesys" };
        /// <summary>
        /// Maps each list element name to the name of its child entries.
        /// </summary>
        private Dictionary<string, string> m_FileLists = new Dictionary<string, string>
        {
            {"ns:Exceptions","ns:Exception"},
            {"ns:excludes","ns:file"},
            {"ns:includes","ns:file"}
        };

        private int s32DebugMode;

        //----------------------------------------------------------------------
        // Konstruktor
        // 
        //----------------------------------------------------------------------
        public CConfig(string strPath) : base(strPath) { }

        protected override bool Parse()
        {
            XmlDocument xmlSettings = new XmlDocument();
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlSettings.NameTable);
            nsmgr.AddNamespace("ns", "https://schema.example");
            XmlNode root = GetRootNode(nsmgr, xmlSettings);
            ParseDebugMode(root);
            ParseFileLists(nsmgr, root);
            // Read Jobs
            m_JobList = ParseJobList(nsmgr, root);

            // The file counts as parsed only if at least one job was found.
            return (m_JobList.Count > 0);
        }

        //----------------------------------------------------------------------
        // Ausgabemodus
        // 
        //----------------------------------------------------------------------
        private void ParseDebugMode(XmlNode root)
        {
            XmlAttribute node = root.Attributes["Debug"];
            if (node != null)
            {
                // int.Parse throws FormatException when the attribute is not a number.
                s32DebugMode = int.Parse(node.InnerXml);
                CDebug.SetMode(s32DebugMode);
            }
        }

        //----------------------------------------------------------------------
        // Parst die Datei nach Filelisten
        // 
        //----------------------------------------------------------------------
        private void ParseFileLists(XmlNamespaceManager nsmgr, XmlNode root)
        {
            List<string> newList;

            // An include list takes priority: when it is present, no exclude list is built and the
            // excludes stay null. Otherwise the entries of Exceptions and excludes are merged, and
            // either one alone is used if the other is missing.
            m_FileIncludes = BuildFileList(nsmgr, root, "ns:includes");
            if (m_FileIncludes == null)
            {
                m_FileExcludes = BuildFileList(nsmgr, root, "ns:Exceptions");
                if (m_FileExcludes != null)
                {
                    newList = BuildFileList(nsmgr, root, "ns:excludes");
                    if (newList != null)
                    {
                        m_FileExcludes.AddRange(newList);
                    }
                }
                else
                {
                    m_FileExcludes = BuildFileList(nsmgr, root, "ns:excludes");
                }
            }
        }


        private XmlNode GetRootNode(XmlNamespaceManager nsmgr, XmlDocument xml)
        {
            try
            {
                xml.Load(m_strPath);
            }
            catch (XmlException invP)
            {
                throw invP;
            }

            // Null if the document has no Build element in the bound namespace.
            XmlNode root = xml.SelectSingleNode("ns:Build", nsmgr);

            return root;
        }

        private List<CJobItem> ParseJobList(XmlNamespaceManager nsmgr, XmlNode root)
        {
            CJobItem job;
            XmlNodeList source;

            List<CJobItem> retVal = new List<CJobItem>();

            foreach (string strNode in m_strController)
            {
                source = root.SelectNodes(strNode, nsmgr);
                if ((source != null) && (source.Count > 0))
                {
                    foreach (XmlNode src in source)
                    {
                        // The constructor runs outside the try. An ArgumentNullException thrown
                        // while the job is parsed or set up is caught, and that job is logged and
                        // left out.
                        job = new CJobItem(src);
                        try
                        {
                            job.ParseXml();
                            job.SetExcludeList(m_FileExcludes);
                            job.SetIncludeList(m_FileIncludes);
                            retVal.Add(job);
                            job.Print();
                        }
                        catch (ArgumentNullException e)
                        {
                            CDebug.Error(e.Message);
                        }
                    }
                }
            }

            return retVal;
        }

        public CJobItem[] GetJobList()
        {
            return m_JobList.ToArray();
        }

        private List<string> BuildFileList(XmlNamespaceManager nsmgr, XmlNode root, string strTag)
        {
            CDebug.Info($"Build Filelist {strTag}");
            // Returns null when the list element is absent or has no entries, so callers treat an
            // empty list like a missing one.
            XmlNode listNode = root.SelectSingleNode(strTag, nsmgr);

            if (listNode == null)
            {
                return null;
            }

            XmlNodeList source = listNode.SelectNodes(m_FileLists[strTag], nsmgr);

            if (source == null)
            {
                CDebug.Error("No <file> Tags found!");
                CDebug.Error("Check your Configfile");
                return null;
            }

            if (source.Count == 0)
            {
                CDebug.Error("No <file> Tags found!");
                CDebug.Error("Check your Configfile");
                return null;
            }

            List<string> list = new List<string>();

            foreach (XmlNode node in source)
            {
                // Entries are lower-cased, which makes the project's substring checks against
                // lower-cased paths case-insensitive.
                string line = node.InnerText.ToLower();
                list.Add(line);
                CDebug.Info($"Include {line}");
            }

            return list;
        }
    }
}
