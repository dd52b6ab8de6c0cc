/*
 * Builds a Cobertura coverage XML file from two inputs: an encrypted info file that describes
 * classes, methods and coverable lines, and a plain XML result file with per-line hit counts.
 * setInfoFile must run before setResultFile, because results are attached only to entries already
 * in the info table, and the result file is deleted after it is read. Create then walks every
 * class and method, fills the CResultTemplate strings by text replacement, computes line and
 * branch rates and writes the output file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

using ElraTec.License;
using ElraTec.Result.Base;
using Alphaleonis.Win32.Filesystem;
using System.Globalization;
using File = System.IO.File;

namespace ElraTec.Result.Cobertura
{
internal class CExport : CResultFile
{
    private string m_strOutputFile;
    private string m_strResultFile;
    private string m_strInfoFile; 
    /// <summary>
    /// The source root path written into the sources element, taken from the Path attribute of the
    /// info file.
    /// </summary>
    private string m_strSource;
    
    /// <summary>
    /// These totals come from the Lines-Valid and Branches-Valid attributes of the info file, not
    /// from counting lines, and they are the denominators for the package and file rates.
    /// </summary>
    private int s32TotalLines; 
    private int s32TotalBranches;
    
    /// <summary>
    /// Keyed by class Id. It stays null until a readable info file is loaded, and Create refuses to
    /// run while it is null.
    /// </summary>
    Dictionary<string, CTestInfo> m_Result; 

    public CExport(string strFile)
    {
        m_strOutputFile = strFile; 

    }
        
        #region Result and Info table 
        
        /// <summary>
        /// Reads the result file and then deletes it straight away, so calling this before
        /// setInfoFile discards the hit counts for good.
        /// </summary>
        public void setResultFile(string strFile)
        {
            m_strResultFile = strFile;
            CreateResultDictionary(); 
        }

        public void setInfoFile(string strFile)
        {
            m_strInfoFile = strFile;
            CreateInfoDictionary();
        }

        /// <summary>
        /// Returns silently when the file is absent, leaving m_Result null. A missing attribute on
        /// Info makes the InnerText access or int.Parse throw, and a repeated class Id makes
        /// Dictionary.Add throw.
        /// </summary>
        void CreateInfoDictionary()
        {
            if (!File.Exists(m_strInfoFile))
                return;

            CDebug.Info("CreateInfoDictionary : " + m_strInfoFile);
            CAesFile aesInfo = new CAesFile(m_strInfoFile);
            XmlDocument xml = new XmlDocument(); 

            // Only malformed XML and decryption failures are caught here; other exceptions from
            // reading the file propagate to the caller.
            try
            {
                xml.LoadXml(aesInfo.GetData());
            }catch (Exception ex) when (ex is XmlException || ex is System.Security.Cryptography.CryptographicException)
            {
                CDebug.Error("Info has invalid data : " + ex.Message);
                return;
            }

       

            XmlNode node  = xml.SelectSingleNode("Info");
            if (node == null)
            {
                CDebug.Error("Info has invalid data : " + m_strInfoFile);
                return;
            }

            // The table exists only for a readable info file; Create fails without it.
            m_Result = new Dictionary<string, CTestInfo>(); 

            s32TotalLines = int.Parse(node.Attributes["Lines-Valid"].InnerText);
            s32TotalBranches = int.Parse(node.Attributes["Branches-Valid"].InnerText); 
            m_strSource = node.Attributes["Path"].InnerText; 

            foreach (XmlNode nodeInfo in node.SelectNodes("Class"))
            {
                CTestInfo info = new CTestInfo(nodeInfo);
                m_Result.Add(info.GetId(), info);
            }
        }

        
        /// <summary>
        /// Each POU element becomes a CTestResult whose Line children map line number Nb to hit
        /// Count. A repeated Nb within one POU throws from Dictionary.Add.
        /// </summary>
        void CreateResultDictionary()
        {
            if(!File.Exists(m_strResultFile))
                return;

            
            XmlDocument xml = new XmlDocument();
            CDebug.Info("CreateResultDictionary : " + m_strResultFile);

            try
            {
                xml.Load(m_strResultFile);
            }
            catch (XmlException ex)
            {
                CDebug.Error("Result has invalid data : " + ex.Message);
                return;
            }

            XmlNode xNode = xml.SelectSingleNode("Result");

            if (xNode == null)
            {
                CDebug.Error("Result has invalid data : " + m_strResultFile);
                return;
            }


            foreach (XmlNode pouNode in xNode.SelectNodes("POU"))
            {
                CTestResult TestResult = new CTestResult(pouNode.Attributes["Id"].InnerText);
                 foreach (XmlNode nodeLineInfo in pouNode.SelectNodes("Line"))
                 {
                     TestResult.AddLine(nodeLineInfo.Attributes["Nb"].InnerText, nodeLineInfo.Attributes["Count"].InnerText);
                 }

                 // Results whose Id is not in the info table are dropped without a message.
                 if (m_Result != null && m_Result.ContainsKey(TestResult.GetId()))
                 {
                     m_Result[TestResult.GetId()].AddResult(TestResult); 
                 }
            }

            // Reached only after a successful parse, so on an XML error or a missing Result
            // element the file stays on disk.
            File.Delete(m_strResultFile);
        }

        #endregion
        
        /// <summary>
        /// Returns false without writing anything when no info table exists, and also returns false
        /// when writing fails with an IOException.
        /// </summary>
        public bool Create()
        {

            CDebug.Info("CExport::Create : " + m_strOutputFile);
            if (m_Result == null)
            {
                CDebug.Error("No valid info file : " + m_strInfoFile);
                return false;
            }
            // strClassString accumulates every class across the outer loop, while strMethodString
            // and strLineString start empty again for each class.
            string strClassString = "";
            string strPkgString;
            string strMethodString;
            string strLineString;
            float r32PkgLineRate = 0;
            float r32PkgBranchRate = 0; 
            int s32TotalHits = 0;
            int s32TotalBranchHits = 0; 

            
            // now all Data should is available 
            // Cobertura requires like a file tree structure 
            // 1. we have only one packages where all contained information is in 
            // 2. data are grouped in class consisting of filename (=ID) 
            // 3. method name with dummy signature
            // 4. line list


            strPkgString = AddPackage("", "Source"); 

            // as we have flat files name and ID are identical here
            foreach(string strId in m_Result.Keys )
            {
                // The class-level line and branch rates come precomputed from CTestInfo. They stay
                // at 0.0 and 1.0 when no result was attached to the class.
                CTestInfo info = m_Result[strId];
                
                // methods 
                int s32MethodBranchCount = 0;
                // AddClass appends a fresh template, and the replacements below then run over the
                // whole accumulated string. Earlier classes have no placeholders left by this
                // point, so only the new class changes.
                strClassString = AddClass(strClassString, info.GetName());
                strClassString = strClassString.Replace(CResultTemplate.KeyClassFile, info.GetPath()); 
                strClassString = strClassString.Replace(CResultTemplate.KeyLineRate, info.GetLineRate());
                strClassString = strClassString.Replace(CResultTemplate.KeyBranchRate, info.GetBranchRate());
                
                
                Dictionary<string, CMethod> methods = info.GetMethodDictionary();
                Dictionary<string, string> result = info.GetResult(); 
                
                strMethodString = "";
                strLineString = ""; 

                foreach (string strName in methods.Keys)
                {

                    CMethod method = methods[strName]; 
                    string strMethodLineString = "";
                    strMethodString = AddFunction(strMethodString, method.GetName());
                    KeyValuePair<string, bool>[] lineList = method.GetBranchInfo();
                    
                    int s32MethodLines = 0;
                    int s32MethodHitLines = 0;
                    int s32MethodBranches = 0;
                    int s32MethodBranchHits = 0; 
                    
                    for (int i = 0; i < lineList.Length; i++)
                    {
                        string key = lineList[i].Key;
                        CLineData lineData = new CLineData(key);
                        
                        // add to defined result dictionary
                        if (result.ContainsKey(key))
                        {
                            if (info.IsBranch(key) == "True")
                            {
                                s32MethodBranches++; 
                            }
                            
                            lineData.SetHits(result[key]);
                            
                            // Hit counts are compared as text, so only the exact string "0" counts
                            // as not hit.
                            if (result[key] != "0")
                            {
                                s32MethodHitLines++;
                                s32TotalHits++;
                            
                                if (info.IsBranch(key) == "True")
                                {
                                    s32MethodBranchHits++;
                                    s32MethodBranchCount++;
                                    s32TotalBranchHits++; 
                                }
                                
                            }
                        }

                        // Set for every line, matched or not, so the template choice in
                        // AddLineData depends only on the info file.
                        lineData.SetBranch(info.IsBranch(key)); 

                        // Each line is written twice: once into this method's own list and once
                        // into the class-wide list.
                        strMethodLineString = AddLineData(strMethodLineString, lineData);
                        strLineString = AddLineData(strLineString, lineData); 

                    }

                    // add results of the method 
                    float method_line_rate = CalculateRate(s32MethodHitLines, lineList.Length);
                    float method_branch_rate = CalculateRate(s32MethodBranchHits, s32MethodBranches);
                    strMethodString = strMethodString.Replace(CResultTemplate.KeyLineRate, FormatFloat(method_line_rate));
                    strMethodString = strMethodString.Replace(CResultTemplate.KeyBranchRate, FormatFloat(method_branch_rate)); 
                    strMethodString = strMethodString.Replace(CResultTemplate.KeyLineList, strMethodLineString);
                    
                }
                
                strClassString = strClassString.Replace(CResultTemplate.KeyMethodList, strMethodString);
                strClassString = strClassString.Replace(CResultTemplate.KeyLineList, strLineString);
                
            }




            // Stadistics 
            r32PkgLineRate = CalculateRate(s32TotalHits, s32TotalLines);
            // Package rates divide the summed hits by the totals declared in the info file. A
            // declared total of zero yields rate 1.0.
            r32PkgBranchRate = CalculateRate(s32TotalBranchHits, s32TotalBranches);
            
            strPkgString = strPkgString.Replace(CResultTemplate.KeyClassList, strClassString);
            strPkgString = strPkgString.Replace(CResultTemplate.KeyLineRate, FormatFloat(r32PkgLineRate));
            strPkgString = strPkgString.Replace(CResultTemplate.KeyBranchRate, FormatFloat(r32PkgBranchRate));
            
            // At this point only the coverage element still holds the rate placeholders, since all
            // nested ones were already replaced.
            string strFile = CResultTemplate.strFileTemplate; 
            strFile = strFile.Replace(CResultTemplate.KeySource, m_strSource); 
            strFile = strFile.Replace(CResultTemplate.KeyPkgList, strPkgString);
            strFile = strFile.Replace(CResultTemplate.KeyLineValid, s32TotalLines.ToString());
            strFile = strFile.Replace(CResultTemplate.KeyLineCovered, s32TotalHits.ToString());
            strFile = strFile.Replace(CResultTemplate.KeyLineRate, FormatFloat(r32PkgLineRate));
            strFile = strFile.Replace(CResultTemplate.KeyBranchValid, s32TotalBranches.ToString());
            strFile = strFile.Replace(CResultTemplate.KeyBranchCovered, s32TotalBranchHits.ToString());
            strFile = strFile.Replace(CResultTemplate.KeyBranchRate, FormatFloat(r32PkgBranchRate));

            // Example: a line rate of 0.8734 is reported as 87.3% after rounding to one decimal.
            double coverage = r32PkgLineRate * 100;
            coverage = Math.Round(coverage, 1);

            CDebug.Log("Coverage: " + coverage.ToString(CultureInfo.InvariantCulture) + "%");

            try
            {
                // Only IOException is caught. Other write failures, such as
                // UnauthorizedAccessException, propagate to the caller.
                System.IO.File.WriteAllText(m_strOutputFile, strFile);
                return true;
            }catch (IOException ex)
            {
                CDebug.Error("Failed to write export file");
                CDebug.Error(ex.Message);
                return false; 
            }

        }
        


        #region Evaluation 
        
        /// <summary>
        /// A zero expected count returns 1.0, so an empty set reads as fully covered. For example,
        /// 3 of 4 gives 0.75.
        /// </summary>
        private float CalculateRate(int s32ActValue, int s32Soll)
        {
            float r32Denominator = s32Soll;
            float r32Numerator = s32ActValue;
            if (s32Soll == 0)
                return 1.0f; 

            return (r32Numerator / r32Denominator);
        }


        /// <summary>
        /// Keeps one to two decimals and swaps a comma for a dot, so the output reads the same
        /// under a comma-decimal culture. For example, 0.75 gives "0.75", 1 gives "1.0" and 0.333
        /// gives "0.33".
        /// </summary>
        private string FormatFloat(float r32Value)
        {
            return  string.Format("{0:0.0#}", r32Value).Replace(",", ".");
        }
        
        #endregion
        
        #region Generate Strings

        /// <summary>
        /// Each Add helper joins items with a newline and the tabs that indent a sibling element.
        /// The first item gets no prefix, because its template line already carries the indent.
        /// </summary>
        private string AddPackage(string data, string strName)
        {
            string strPkg = CResultTemplate.strPackageTemplate.Replace(CResultTemplate.KeyPkgFolder, strName);
            
            if (data != "")
                return data + "\n\t\t" + strPkg;
            return data + strPkg;
        }
        
        private string AddClass(string data, string strName)
        {
            string strClass = CResultTemplate.strClassTemplate.Replace(CResultTemplate.KeyClassName, strName);
            
            if (data != "")
                return data + "\n\t\t\t\t" + strClass;
            return data + strClass;
            
        }
        
        private string AddFunction(string data, string strName)
        {
            string strMethod = CResultTemplate.strMethodTemplate.Replace(CResultTemplate.KeyMethodName, strName);
            
            if (data != "")
                return data + "\n\t\t\t\t\t\t" + strMethod;
            return data + strMethod; 
            
        }

        /// <summary>
        /// Branch lines use the condition-coverage template: a hit branch becomes "100% (1/1)" and
        /// an unhit one "0% (0/1)". Non-branch lines use the plain template with branch="false".
        /// </summary>
        private string AddLineData(string data, CLineData lineData)
        {
            string strLine = CResultTemplate.strLineTemplate;
            
            if (lineData.GetBranch() == "True")
            {
                strLine = CResultTemplate.strClassBranchTemplate;
                if (lineData.GetHits() != "0")
                {
                    strLine = strLine.Replace(CResultTemplate.KeyBranchCovered, "1");
                }
                else
                {
                    strLine = strLine.Replace("100%", "0%");
                    strLine = strLine.Replace(CResultTemplate.KeyBranchCovered, "0"); 
                }

            }
            
            strLine = strLine.Replace(CResultTemplate.KeyLineNumber, lineData.GetNumber()); 
            strLine = strLine.Replace(CResultTemplate.KeyLineHits, lineData.GetHits()); 
            if (data != "")
                return data + "\n\t\t\t\t\t\t\t\t" + strLine;
            return data + strLine;
        }
        
        #endregion

        
        
   

    }
}
