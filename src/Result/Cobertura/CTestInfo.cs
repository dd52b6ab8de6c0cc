/*
 * Models one class from the info file: its identity, its declared line and branch totals, and its
 * methods with their coverable lines, all built from the Class element's attributes and its
 * method/lines/line children. AddResult attaches a CTestResult and recomputes the class line and
 * branch rates. It also builds a merged line table with an entry, defaulting to "0", for every
 * coverable line. Until a result arrives, the rates stay at 0.0 and 1.0 and the merged table is
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.XPath;


namespace ElraTec.Result.Cobertura
{
    public class CTestInfo
    {
        
        private string m_strIdentifier; 
        private string m_strName;
        private string m_strPath;
        private string m_strValidLines;
        private string m_strValidBranches;
        private string m_strLineRate;
        private string m_strBranchRate; 
        
        CTestResult m_Result;
        Dictionary<string, CMethod > m_MethodLineInfo;
        /// <summary>
        /// Maps line number to branch flag across all methods of the class. A line number that
        /// appears twice, in the same method or in two methods, throws from Dictionary.Add during
        /// construction.
        /// </summary>
        protected Dictionary<string, bool> m_ClassLineInfo;
        protected Dictionary<string, string> m_LineResult; 

        public CTestInfo (XmlNode node)
        {
            m_strIdentifier = node.Attributes["Id"].InnerText;
            m_strName = node.Attributes["Name"].InnerText;
            m_strPath = node.Attributes["Path"].InnerText;
            m_strValidLines = node.Attributes["Lines-Valid"].InnerText; 
            m_strValidBranches = node.Attributes["Branches-Valid"].InnerText;
            // These defaults are reported when no result is attached: no lines covered, and
            // branches counted as fully covered.
            m_strLineRate = "0.0";
            m_strBranchRate = "1.0"; 
            m_MethodLineInfo = new Dictionary<string, CMethod>(); 
            m_ClassLineInfo =  new Dictionary<string, bool>(); 
            m_LineResult = new Dictionary<string, string>(); 
            
            foreach (XmlNode nodeInfo in node.SelectNodes("method"))
            {
                CreateMethodDictionary(nodeInfo);
            }
        }


        /// <summary>
        /// Lines go into the class table before the duplicate-name check, so a second method with
        /// an existing name still adds its lines to the class, while the method itself is dropped.
        /// A method without a lines child makes SelectSingleNode return null, and the loop then
        /// throws.
        /// </summary>
        private bool CreateMethodDictionary(XmlNode node)
        {
            CMethod method = new CMethod(node.Attributes["name"].InnerText);

            foreach (XmlNode nodeInfo in node.SelectSingleNode("lines").SelectNodes("line"))
            {
                method.AddLineInfo(nodeInfo.Attributes["number"].InnerText, bool.Parse(nodeInfo.Attributes["branch"].InnerText));
                m_ClassLineInfo.Add(nodeInfo.Attributes["number"].InnerText, bool.Parse(nodeInfo.Attributes["branch"].InnerText));
            }

            if (!m_MethodLineInfo.ContainsKey(method.GetName()))
            {
                m_MethodLineInfo.Add(method.GetName(), method); 
            }


            return true; 
        }


        public Dictionary<string, CMethod > GetMethodDictionary()
        {
            return m_MethodLineInfo; 
        }
      
        public string GetId()
        {
            return m_strIdentifier;
        }
        
        public string GetName()
        {
            return m_strName;
        }

        public string GetPath()
        {
            return m_strPath;
        }

        /// <summary>
        /// Parses the declared attribute on every call, so non-numeric text throws FormatException.
        /// </summary>
        public int GetLines()
        {
            return int.Parse(m_strValidLines); 
        }

        public  int GetBranches()
        {
            return int.Parse(m_strValidBranches); 
        }
        
        public string GetLineRate()
        {
            return m_strLineRate; 
        }

        public string GetBranchRate()
        {
            return m_strBranchRate; 
        }

        /// <summary>
        /// Parses with the invariant culture, which matches the dot-decimal text that UpdateResult
        /// writes.
        /// </summary>
        public float LineRate()
        {
            return float.Parse(GetLineRate(), CultureInfo.InvariantCulture); 
        }

        public float BranchRate()
        {
            return float.Parse(GetBranchRate(), CultureInfo.InvariantCulture); 
        }
        
        
        
        /// <summary>
        /// The line rate counts every result line with a hit count other than "0", including lines
        /// the info file does not list, against the declared Lines-Valid. Example: Lines-Valid 4
        /// and results 1→"2", 2→"0", 3→"5" give 2/4, stored as "0.5".
        /// </summary>
        private void UpdateResult()
        {
            float fActual, fExpected, rate;

            // Line rate: the lines that ran at least once
            fExpected = GetLines();
            fActual = m_Result.GetResult().Values.Count(strCount => strCount != "0");
            
            rate = Divide(fActual, fExpected); 
            m_strLineRate = string.Format("{0:0.0#}", rate).Replace(",", ".");

            fExpected = GetBranches();
            fActual = 0; 

            // A branch hit requires a line that the info file marks as a branch and that the
            // result shows as hit.
            foreach (string strLine in m_Result.GetResult().Keys)
            {
                if (m_ClassLineInfo.ContainsKey(strLine) && m_ClassLineInfo[strLine] && m_Result.GetResult()[strLine] != "0")
                {
                    fActual++;
                }
            }

            
            rate = Divide(fActual, fExpected);
            m_strBranchRate = string.Format("{0:0.0#}",rate).Replace(",", "."); 
            
            // The merged table is built from the info side, so result lines unknown to the info
            // file are left out here even though they counted toward the line rate.
            foreach (string line in m_ClassLineInfo.Keys)
            {
                // add commpected SCCX result to class list 
                m_LineResult[line] = "0";
                
                if (m_Result.GetResult().ContainsKey(line))
                {
                    m_LineResult[line] = m_Result.GetResult()[line]; 
                }
            }

        }
        
        
        
        #region Access 

        public Dictionary<string, string> GetResult()
        {
            return m_LineResult; 
        }
        
        /// <summary>
        /// Returns "True" or "False" from bool.ToString for known lines, and lowercase "false"
        /// otherwise. Callers compare against "True", so the two negative answers behave the same.
        /// </summary>
        public string IsBranch(string strLine)
        {
            if (m_ClassLineInfo.ContainsKey(strLine))
            {
                return m_ClassLineInfo[strLine].ToString();
            }

            return "false"; 
        }

        public int GetValidBranch()
        {
            int s32Count = 0;
            foreach (string strLine in m_ClassLineInfo.Keys)
            {
                if (m_ClassLineInfo[strLine])
                {
                    s32Count++;
                }
            }

            return s32Count; 
        }
        
        #endregion
        
        
        #region Calc
        /// <summary>
        /// Divides only when the denominator is positive; zero or a negative value returns 1,
        /// matching the zero case in CExport.CalculateRate.
        /// </summary>
        private float Divide(float numerator, float denominator)
        {
         
            if (denominator > 0)
                return  (numerator / denominator);

            return 1; 
        }
        #endregion
        
        #region Result 
            /// <summary>
            /// A null result is ignored and the previous state stays. A later call replaces the
            /// stored result and recomputes both rates and every entry of the merged table.
            /// </summary>
            public void AddResult(CTestResult result)
            {
                if (result != null)
                {
                    m_Result = result;
                    UpdateResult();
                }
            }
        #endregion
    }
}
