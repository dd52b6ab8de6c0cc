/*
 * Holds shared regex fragments and marker strings, plus a case-insensitive helper that returns the
 * first match of a pattern or null.
 */
using System.Text.RegularExpressions;

namespace ElraTec.Generator
{
    class CRegexBase
    {

        

        protected const string strHexCode = @"16#[0-9A-F]*"; 
        protected const string strLine = ".*"; 
        public const string strExcludeMethod = "--sccx";
        public const string strExcludeKey = "Exclude-SccX"; 

        /// <summary>
        /// Builds a new Regex on each call. Callers must test for null, because a failed match
        /// returns null rather than the unsuccessful Match object.
        /// </summary>
        public static Match SearchPattern(string strData, string strPattern)
        {
            var strRegex = new Regex(strPattern, RegexOptions.IgnoreCase);
            Match match = strRegex.Match(strData);
            if (match.Success)
            {
                return match; 
            }
            
            return null;
        }

        public const string StringReplacement = "\"%xxx%\"";
        
    }
}
