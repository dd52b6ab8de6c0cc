/*
 * Holds a project's source files and turns their coverage data into one coverage XML text built
 * from template strings. A job supplies the include list, the exclude list and the copy-source
 * path through SetJob. Setting the project file then calls the virtual ScanDirectory, which is
 * empty here; IsExcluded and the protected file dictionary are available to overrides. ExportInfo
 * walks the files prepared for export and nests line entries into methods, methods into classes
 * and classes into the project template, totalling valid lines and true branch entries on the way.
 */
using System.Collections.Generic;
using ElraTec.config;
using ElraTec.Factory;
using ElraTec.Result.Cobertura;

namespace ElraTec.Generator.Base
{
    class CProjectBase : CObjectBase
    {
        private string m_strCopySource = "";
        /// <summary>
        /// Lower-cased path fragments; null means no list was configured.
        /// </summary>
        private List<string> m_ExcludedFileNames;
        private List<string> m_IncludedFileNames;
        protected CFileBase m_ProjectFile;
        protected CJobItem m_JobInfo;
        /// <summary>
        /// Keyed by a string chosen in derived classes; GetSourceFiles exposes only the values.
        /// </summary>
        protected Dictionary<string,CSourceFileBase> m_FileDict = new Dictionary<string, CSourceFileBase>();

        //----------------------------------------------------------------------
        // Konstruktoren
        //----------------------------------------------------------------------
        public CProjectBase()
        {
        }

        //----------------------------------------------------------------------
        // SetProjectFile
        // 
        //----------------------------------------------------------------------
        public void SetProjectFile(CFileBase file)
        {
            m_ProjectFile = file;
            // ScanDirectory runs at once with whatever job and lists are set at this moment, so
            // lists set after this call do not affect this scan.
            ScanDirectory();
        }
        //----------------------------------------------------------------------
        // Scan für Sourcecodes im angegebenen Controller
        // 
        //----------------------------------------------------------------------
        public virtual void ScanDirectory() { }

        //----------------------------------------------------------------------
        // Ergebnisdaten
        // 
        //----------------------------------------------------------------------
        public virtual CSourceFileBase[] GetSourceFiles()
        {
            // Copies the dictionary values into an array sized to its count, in the dictionary's
            // enumeration order.
            CSourceFileBase[] retVal = new CSourceFileBase[m_FileDict.Count];
            int u = 0;
            foreach (string k in m_FileDict.Keys)
            {
                retVal[u] = m_FileDict[k];
                u++;
            }
            return retVal;
        }
        //----------------------------------------------------------------------
        // Erzeugt Output-XML
        // 
        //----------------------------------------------------------------------
        public string ExportInfo()
        {
            string strPrj = CCoverageInfoTemplate.strFileTemplate;

            string strClasses = "";
            string strPrograms;
            string strMethodLines;

            uint u32Lines = 0;
            int s32NrBr = 0;
            int s32NrLn = 0;
            int s32TmNrBr = 0;

            strPrj = strPrj.Replace("%PROJECT", m_ProjectFile.GetFileName());
            // The copy source may hold doubled backslashes, as CJobItem.ResolveWorkspace produces
            // them; each pair is collapsed to one here.
            strPrj = strPrj.Replace("%SOURCE", m_strCopySource.Replace(@"\\", @"\"));

            foreach (CSourceFileBase prg in GetSourceFiles())
            {
                // Only files whose PrepareTest has run have Export set; other files add nothing to
                // the output or to the totals.
                if (prg.Export())
                {
                    // strClasses grows by one class template per file. Each Replace below works on
                    // the whole string, but the placeholders of earlier classes are already
                    // filled, so only the new template changes.
                    strClasses += CCoverageInfoTemplate.strClassTemplate;
                    strPrograms = "";

                    s32NrLn = 0;
                    s32NrBr = 0;

                    strClasses = strClasses.Replace("%CLASSNAME", prg.GetClassName());
                    strClasses = strClasses.Replace("%CLASSID", $"{prg.GetIdentifier()}");
                    string file = prg.GetPath();
                    // Makes the path relative to the project folder, e.g. "C:\\Prj\\POUs" under
                    // "C:\\Prj" becomes "POUs\\", then "POUs\\Main.TcPOU" after the name is
                    // appended; the separators are then the system's own.
                    file = (file + @"\").Replace(m_ProjectFile.GetPath() + @"\", "");
                    file = (file + prg.GetClassName() + @"." + prg.GetFileEnding()).Replace('\\', System.IO.Path.DirectorySeparatorChar);
                    strClasses = strClasses.Replace("%SOURCE", file);

                    foreach (CMethod m in prg.GetCodeInfo())
                    {
                        // Same pattern as strClasses: each method template is appended and its
                        // placeholders filled before the collected methods go into this file's
                        // %METHODLIST.
                        strPrograms += CCoverageInfoTemplate.strMethodTemplate;
                        strMethodLines = "";

                        strPrograms = strPrograms.Replace("%METHODNAME", m.GetName());
                        strPrograms = strPrograms.Replace("%VALIDLINES", $"{m.GetValidLines()}");

                        s32NrLn += m.GetValidLines();

                        // Each branch-info entry becomes one line entry keyed by its line number,
                        // with the bool written as True or False. Only true entries are counted,
                        // both for this file and for the project total. Example: entries {"5":
                        // true, "7": false} add two line entries and raise both counters by one.
                        foreach (KeyValuePair<string, bool> line in m.GetBranchInfo())
                        {
                            strMethodLines += CCoverageInfoTemplate.strLineTemplate.Replace(CCoverageInfoTemplate.KeyLineNumber, line.Key);
                            // The replacement runs over the whole accumulated line list, but it
                            // only touches the newest entry because earlier ones were filled
                            // already.
                            strMethodLines = strMethodLines.Replace(CCoverageInfoTemplate.KeyLineBranch, $"{line.Value}");
                            if (line.Value)
                            {
                                s32TmNrBr++;
                                s32NrBr++;
                            }
                        }

                        strPrograms = strPrograms.Replace("%LINELIST", strMethodLines);
                    }
                    // Method-level %VALIDLINES were filled before this insertion, so the
                    // class-level Replace below hits only the class's own placeholder. Example:
                    // methods with 3 and 4 valid lines give the class 7.
                    strClasses = strClasses.Replace("%METHODLIST", strPrograms);
                    strClasses = strClasses.Replace("%VALIDLINES", $"{s32NrLn}");
                    strClasses = strClasses.Replace("%VALIDBRANCHES", $"{s32NrBr}");


                    u32Lines += (uint)s32NrLn;
                }
            }

            // Project placeholders are filled after the class list is inserted, which works
            // because every class placeholder is already filled by now.
            strPrj = strPrj.Replace("%CLASSLIST", strClasses);
            strPrj = strPrj.Replace("%VALIDLINES", $"{u32Lines}");
            strPrj = strPrj.Replace("%VALIDBRANCHES", $"{s32TmNrBr}");

            return strPrj;
        }

        /// <summary>
        /// With an include list, only paths containing one of its entries are kept, and neither the
        /// exclude key nor the exclude list is checked. Without an include list, a file is excluded
        /// if its text contains the exclude key or its path contains an exclude entry.
        /// </summary>
        protected bool IsExcluded(string strFile)
        {
            if (m_IncludedFileNames != null)
            {
                // whitelist does not require exceptions
                if (isFileNameIncluded(strFile))
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }

            if (ContainsKey(strFile))
            {
                return true;
            }

            if (isFileNameExcluded(strFile))
            {
                return true;
            }

            return false;
        }
        //----------------------------------------------------------------------
        // Soruce-File enthält Schlüsselwort "Exclude-SccX"
        // 
        //----------------------------------------------------------------------
        private bool ContainsKey(string strFile)
        {
            // A missing file is logged and treated as not excluded by key.
            if (false == System.IO.File.Exists(strFile))
            {
                CDebug.Error($"Check Exclude Key failed - File not found : {strFile}");
                return false;
            }
            // The whole file is read and searched as plain text for CRegexBase.strExcludeKey.
            string src = System.IO.File.ReadAllText(strFile);
            if (src.Contains(CRegexBase.strExcludeKey))
            {
                CDebug.Info($"Exclude : {strFile}");
                return true;
            }
            return false;
        }

        //----------------------------------------------------------------------
        // isFileNameExcluded
        // 
        //----------------------------------------------------------------------
        private bool isFileNameExcluded(string strFile)
        {
            if (m_ExcludedFileNames == null)
            {
                return false;
            }
            string filename;

            // A substring test on the lower-cased path against entries that CConfig already
            // lower-cased. Example: entry "test" excludes C:\Prj\POUs\MyTest.TcPOU, since
            // c:\prj\pous\mytest.tcpou contains it.
            foreach (string excludedFile in m_ExcludedFileNames)
            {
                filename = strFile.ToLower();
                if (filename.Contains(excludedFile))
                {
                    CDebug.Info($"Exclude : {strFile}");
                    return true;
                }
            }
            return false;
        }

        //----------------------------------------------------------------------
        // isFileNameIncluded
        // 
        //----------------------------------------------------------------------
        private bool isFileNameIncluded(string strFile)
        {
            if (m_IncludedFileNames == null)
            {
                return false;
            }
            string filename;

            // Same substring rule as isFileNameExcluded, applied to the include list.
            foreach (string includedFile in m_IncludedFileNames)
            {
                filename = strFile.ToLower();
                if (filename.Contains(includedFile))
                {
                    CDebug.Info($"Included : {strFile}");
                    return true;
                }
            }
            return false;
        }

        //----------------------------------------------------------------------
        // GetCopySource
        // 
        //----------------------------------------------------------------------
        public string GetCopySource()
        {
            return m_strCopySource;
        }

        //----------------------------------------------------------------------
        // SetCopySource
        // 
        //----------------------------------------------------------------------
        public bool SetCopySource(string strPath)
        {
            // Stores the path unchanged and always returns true.
            m_strCopySource = strPath;
            return true;
        }

        //----------------------------------------------------------------------
        // Übernimmt die Jobinformationen
        // 
        //----------------------------------------------------------------------
        public void SetJob(CJobItem jobInfo)
        {
            // Either list may be null; CConfig leaves the exclude list null whenever an include
            // list exists. The solution path also serves as the copy source reported by
            // ExportInfo.
            m_JobInfo = jobInfo;
            SetIncludeList(jobInfo.GetIncludeList());
            SetExcludeList(jobInfo.GetExcludeList());
            SetCopySource(jobInfo.SolutionPath());
        }
        //----------------------------------------------------------------------
        // Exceptionlist für das aktuelle Projekt
        // 
        //----------------------------------------------------------------------
        private void SetExcludeList(List<string> FileList)
        {
            m_ExcludedFileNames = FileList;
        }
        //----------------------------------------------------------------------
        // Includelist für das aktuelle Projekt
        // 
        //----------------------------------------------------------------------
        private void SetIncludeList(List<string> FileList)
        {
            m_IncludedFileNames = FileList;
        }
    }
}
