/*
 * Holds one POU's hit counts from the result file as a table from line-number text to hit-count
 * text. The table is keyed by the POU Id, which CExport uses to find the matching CTestInfo.
 */
using System.Collections.Generic;

namespace ElraTec.Result.Cobertura
{
    public class CTestResult
    {
        string m_strIdentifier;
        Dictionary<string, string> m_LineInfo;

        public CTestResult(string id)
        {
            m_strIdentifier = id;
            m_LineInfo = new Dictionary<string, string>(); 
            // save result as Dictionay + key he line number
        }
        
        public void AddLine(string nb, string count)
        {
            // A repeated line number throws from Dictionary.Add.
            m_LineInfo.Add(nb, count);
        }

        public string GetId()
        {
            return m_strIdentifier;
        }

        /// <summary>
        /// Looks a line up by the text form of the integer, so a stored key such as "07" is not
        /// found for 7. Returns -1 when the line is absent.
        /// </summary>
        public int GetLineCount(int nb)
        {
            if (m_LineInfo.ContainsKey(nb.ToString()))
            {
                return int.Parse(m_LineInfo[nb.ToString()]);
            }

            return -1; 
        }

        public Dictionary<string, string> GetResult()
        {
            return m_LineInfo;
        }


    }
}
