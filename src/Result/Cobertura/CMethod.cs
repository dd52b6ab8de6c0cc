/*
 * Records a method's coverable line numbers, each with a flag for whether it is a branch line, and
 * gives counts of valid lines and branch lines.
 */
using System.Collections.Generic;
using System.Linq;

namespace ElraTec.Result.Cobertura
{
    public class CMethod
    {
        private string m_strName;
        private Dictionary<string, bool> m_LineBranchInfo = new Dictionary<string, bool>();

        private int m_s32LineCounter; 

        public CMethod(string strName)
        {
            m_strName = strName; 
        }
        public string GetName()
        {
            return m_strName; 
        }

        /// <summary>
        /// A repeated line number throws from Dictionary.Add before the counter increments, so
        /// GetValidLines always equals the number of stored lines.
        /// </summary>
        public void AddLineInfo(string line, bool bBranch)
        {
            m_LineBranchInfo.Add(line, bBranch); 
            m_s32LineCounter++; 
        }
        
        /// <summary>
        /// Returns a copied array, so changing it does not affect the stored table.
        /// </summary>
        public KeyValuePair<string, bool>[] GetBranchInfo()
        {
            return m_LineBranchInfo.ToArray();  
        }
        
                 

        public int GetValidLines()
        {
            return m_s32LineCounter; 
        }


        /// <summary>
        /// Counts the lines whose branch flag is true.
        /// </summary>
        public int GetValidBranches()
        {
            int s32Branches = 0;

            foreach (string lineInfo in m_LineBranchInfo.Keys)
            {
                if (m_LineBranchInfo[lineInfo])
                    s32Branches++;
            }

            return s32Branches; 
        }
    }
}
