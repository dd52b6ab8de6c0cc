/*
 * Holds one coverage line's number, hit count and branch flag as strings, ready to be pasted into
 * template text. Hits and branch default to "0" until they are set.
 */
namespace ElraTec.Result.Base
{
    class CLineData
    {
        private string m_strNumber = "0"; 
        private string m_strHits  = "0";
        private string m_strBranch  = "0";
        
        public CLineData(string Number)
        {
            m_strNumber = Number; 
        }

        public string GetNumber()
        {
            return m_strNumber; 
        }

        public void SetHits(string hits)
        {
            m_strHits = hits; 
        }

        public string GetHits()
        {
            return m_strHits; 
        }
        
        /// <summary>
        /// CExport passes "True" or "False" from bool.ToString, or "false" for an unknown line.
        /// Only the exact text "True" selects the branch template.
        /// </summary>
        public void SetBranch(string branch)
        {
            m_strBranch = branch; 
        }

        public string GetBranch()
        {
            return m_strBranch; 
        }

    }
}
