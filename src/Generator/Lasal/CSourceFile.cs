/*
 * Rewrites a structured-text class file line by line, replacing each code line of a function body
 * with a template that carries an identifier and a line number, registered through AddLineInfo.
 * PreCheck reads the class name and counts, per function, the INPUT, OUTPUT and LOCAL declaration
 * blocks in m_Declarations. CheckLine depends on those counts, so PreCheck has to see the file
 * first. Both walk the eClass state, which Start puts back to eDeclaration together with
 * eFunction. Constructors and methods carrying the exclude marker pass through unchanged.
 * checkSigmatekClass records whether the file carries an attribute set to true, and
 * isSigmatekClass reports it.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.IO;

using ElraTec.Generator.Base;


namespace ElraTec.Generator.Lasal
{
    class CSourceFile : CSourceFileBase
    {
        public CSourceFile(string strFile)
            :base (strFile)
        {
            // Reads the whole file once at construction, separately from the line-by-line passes.
            bSigmatek = checkSigmatekClass(strFile);
        }
        
        protected override void Start()
        {
            eClass= ECode_t.eDeclaration;
            eFunction= ECode_t.eDeclaration;
        }

        protected override void PreCheck(string strLine)
        {
            // Lines go to ReadDeclaration until the CRegex.CodeImplementation marker appears. The
            // marker line itself only switches state, and every later line goes to ReadFunctions.
            switch (eClass)
            {
                case ECode_t.eDeclaration:
                    if(strLine.Contains(CRegex.CodeImplementation))
                    {
                        eClass= ECode_t.eImplementation;
                        break;
                    }
                    ReadDeclaration(strLine);
                break;
                case ECode_t.eImplementation:
                    ReadFunctions(strLine);
                break;
            }
        }

        public override string CheckLine(string strLine)
        {
            // Uses the same switch as PreCheck, but only implementation lines are handed on, to
            // ReadImplementation. The returned line is the text to be written, unchanged in the
            // declaration part.
            switch (eClass)
            {
                case ECode_t.eDeclaration:
                    if(strLine.Contains(CRegex.CodeImplementation))
                    {
                        eClass= ECode_t.eImplementation;
                    }
                break;
                case ECode_t.eImplementation:
                    strLine = ReadImplementation(strLine);
                break;
            }
            return strLine;
        }

        string ReadImplementation(string strLine)
        {
            Match myMatch;
            // eFunction walks each function. In eDeclaration it finds the header and waits until
            // all declaration blocks counted by PreCheck have closed. In eImplementation it
            // rewrites each code line. In eIgnoreIt it passes lines through until END_FUNCTION.
            switch (eFunction)
            {
                case ECode_t.eDeclaration: //Check FunctionBegin
                    // An exclude marker, or a constructor whose function name equals its class
                    // name, switches the rest of the function to eIgnoreIt.
                    if(strLine.Contains(CRegex.strExcludeMethod))
                    {
                        CDebug.Log("Exclude single Method");
                        eFunction = ECode_t.eIgnoreIt;
                        break;
                    }
                    if(CheckConstructor(strLine))
                    {
                        CDebug.Log("Ignore Constructor");
                        eFunction = ECode_t.eIgnoreIt;
                        break;
                    }
                    // The header line only records the function name, and declaration counting
                    // starts on the next line.
                    if(!bFunctionPart)
                    {
                        bFunctionPart = GetFunctionName(strLine);
                        break;
                    }
                    // A function that ends before any code line gets no marker.
                    if(isFunctionEnd(strLine))
                    {
                        ResetState();
                        break;
                    }
                    // This turns true on the line that closes the function's last declaration
                    // block. It turns true at once for a function with no blocks or with an
                    // unknown name. That line then receives the first marker.
                    if(IgnoreFunctionDeclaration(strLine))
                    {
                        UInt32 nextCode=  m_s32LineCounter;
                        bool bMulti= false;
                        // If FirstFunctionLine does not match, the line is returned unchanged and
                        // eFunction stays eDeclaration. The next line is then tried again, since
                        // the counter is already zero.
                        myMatch = CRegexBase.SearchPattern(strLine,CRegex.FirstFunctionLine);
                        if(myMatch!=null)
                        {
                            // There are three template choices. A line with END_VAR uses
                            // FirstLineTemplate2. A line where strCode also matches uses
                            // FirstInstrTemplate, with nextCode one past the current line and
                            // bMulti set. Any other line uses FirstLineTemplate1.
                            if(strLine.Contains("END_VAR"))
                            {
                                strLine = CRegex.FirstLineTemplate2;
                            }
                            else
                            {
                                Match m2 = CRegexBase.SearchPattern(strLine,CRegex.strCode);
                                if(m2!=null)
                                {
                                    nextCode= m_s32LineCounter+1;
                                    bMulti=true;
                                    myMatch = m2;
                                    strLine = CRegex.FirstInstrTemplate;
                                }
                                else
                                {
                                    strLine = CRegex.FirstLineTemplate1;
                                }
                            }
                            strLine = strLine.Replace("%1", myMatch.Groups["Code"].Value);
                            strLine = strLine.Replace("%2", myMatch.Groups["EOL"].Value);
                            strLine = strLine.Replace("%id", GetIdentifier().ToString());
                            // %nb2 must be replaced before %nb, because replacing %nb first would
                            // also hit the start of %nb2. With a counter of 41, "%nb2" would
                            // become "412".
                            strLine = strLine.Replace("%nb2", nextCode.ToString());
                            strLine = strLine.Replace("%nb", m_s32LineCounter.ToString());
                            AddLineInfo(nextCode,bMulti);
                            eFunction= ECode_t.eImplementation;
                        }
                    }
                break;
                case ECode_t.eImplementation:
                    // A line that opens a multi-line comment, and every line up to the one holding
                    // the comment end, pass through unchanged and get no marker.
                    myMatch = CRegexBase.SearchPattern(strLine,CRegex.MultiLineComment);
                    if(myMatch!=null)
                    {
                        bComment = true;
                    }
                    if(bComment)
                    {
                        if(CRegexBase.SearchPattern(strLine,CRegex.MultiLineCommentEnd)!=null)
                        {
                            bComment = false;
                        }
                        return strLine;
                    }
                    // Closed comments are removed one at a time, with a new search after each
                    // removal until none remain. After that, everything from a line comment onward
                    // is cut off and only the BEGIN group is kept.
                    myMatch = CRegexBase.SearchPattern(strLine,CRegex.ClosedLineComment);
                    while(myMatch!=null)
                    {
                        strLine = strLine.Replace(myMatch.Groups["COMMENT"].Value, "");
                        myMatch = CRegexBase.SearchPattern(strLine,CRegex.ClosedLineComment);
                    }
                    // A // inside a string literal does not start a comment.
                    myMatch = CRegexBase.SearchPattern(strLine,CRegex.LineComment);
                    if(myMatch!=null)
                    {
                        strLine = myMatch.Groups["BEGIN"].Value;
                    }
                    // String literals are swapped for numbered placeholders, with xxx in
                    // CRegex.StringReplacement becoming 0, 1 and so on, so the code match cannot
                    // see their contents. A repeated literal reuses its placeholder, and each new
                    // search starts in the EOL group of the previous match.
                    myMatch = CRegexBase.SearchPattern(strLine,CRegex.StringElement);
                    Dictionary<string, string> stringdict = new Dictionary<string, string>();
                    while(myMatch!=null)
                    {
                        string replacestr = CRegex.StringReplacement.Replace("xxx",stringdict.Count.ToString());
                        if(stringdict.ContainsKey(myMatch.Groups["String"].Value))
                        {
                            replacestr = stringdict[myMatch.Groups["String"].Value];
                        }
                        else
                        {
                            stringdict.Add(myMatch.Groups["String"].Value, replacestr);
                        }
                        strLine= strLine.Replace(myMatch.Groups["String"].Value,replacestr);
                        myMatch = CRegexBase.SearchPattern(myMatch.Groups["EOL"].Value,CRegex.StringElement);
                    }
                    myMatch = CRegexBase.SearchPattern(strLine,CRegex.strCode);
                    if(myMatch!=null)
                    {
                        // Each code line becomes CRegex.InstrTemplate, with %nb set to the next
                        // line number; a counter of 17 gives 18. Lines whose code contains END_IF,
                        // END_FOR, END_WHILE or END_CASE, in any case, are registered with bType
                        // false.
                        UInt32 nextCode=  m_s32LineCounter+1;
                        bool bType=true;
                        strLine = CRegex.InstrTemplate;
                        // One pass, so a "%2%" string placeholder inside the code is kept.
                        strLine = Regex.Replace(strLine, "%1|%2", m => m.Value == "%1" ? myMatch.Groups["Code"].Value : myMatch.Groups["EOL"].Value);
                        strLine = strLine.Replace("%id", GetIdentifier().ToString());
                        strLine = strLine.Replace("%nb", nextCode.ToString());
                        if( myMatch.Groups["Code"].Value.ToUpper().Contains("END_IF") 
                            || myMatch.Groups["Code"].Value.ToUpper().Contains("END_FOR") 
                            || myMatch.Groups["Code"].Value.ToUpper().Contains("END_WHILE") 
                            || myMatch.Groups["Code"].Value.ToUpper().Contains("END_CASE"))
                        {
                            bType = false;
                        }
                        AddLineInfo(nextCode,bType);
                    }
                    // Puts the original literals back in place of their placeholders after
                    // templating.
                    foreach(string key in stringdict.Keys)
                    {
                        strLine= strLine.Replace(stringdict[key],key);
                    }
                    // END_FUNCTION closes the function and clears the flags for the next one.
                    if(isFunctionEnd(strLine))
                    {
                        ResetState();
                    }
                    break;
                case ECode_t.eIgnoreIt:
                    if(isFunctionEnd(strLine))
                    {
                        ResetState();
                    }
                    break;
            }
            return strLine;
        }

        /// <summary>
        /// Clears only the per-function flags. strFunctionName and m_Declarations stay until the
        /// next header overwrites the name.
        /// </summary>
        void ResetState()
        {
            bFunctionPart= false;
            bDeclarationPart= false;
            bComment= false;
            eFunction= ECode_t.eDeclaration;
        }
        /// <summary>
        /// Only a line that reads exactly END_FUNCTION, apart from surrounding whitespace, counts,
        /// and the case must match.
        /// </summary>
        bool isFunctionEnd(string strLine)
        {
            return strLine.Trim()== "END_FUNCTION";
        }
        bool CheckConstructor(string strLine)
        {
            
            // A Method match counts as a constructor only when both the Function and Class groups
            // matched and are equal, compared case-sensitively.
            Match myMatch = CRegexBase.SearchPattern(strLine,CRegex.Method);
            if(myMatch!= null)
            {
                if(myMatch.Groups["Function"].Success)
                {
                    string functionname= myMatch.Groups["Function"].ToString();
                    if(myMatch.Groups["Class"].Success)
                    {
                        string classname= myMatch.Groups["Class"].ToString();
                        return functionname.Equals(classname);
                    }
                }
            }
            return false;
        }
        bool GetFunctionName(string strLine)
        {
            
            // Server is tried before Method. A matched Scope group is appended with "::" replaced
            // by "_", so a Scope of "::X" adds "_X", giving the same key that ReadFunctions built
            // during PreCheck.
            Match myMatch = CRegexBase.SearchPattern(strLine,CRegex.Server);
            if(myMatch== null)
            {
                myMatch = CRegexBase.SearchPattern(strLine,CRegex.Method);
            }
            if(myMatch!= null)
            {
                if(myMatch.Groups["Function"].Success)
                {
                    strFunctionName= myMatch.Groups["Function"].ToString();
                    if(myMatch.Groups["Scope"].Success)
                    {
                        strFunctionName+= myMatch.Groups["Scope"].ToString().Replace("::","_");
                    }
                    AddFunctionName(strFunctionName);
                    return true;
                }
            }
            return false;
        }

        bool IgnoreFunctionDeclaration(string strLine)
        {
            // Decrements this function's block counter each time a block opened by INPUT, OUTPUT
            // or LOCAL reaches DeclarationEnd, and bDeclarationPart spans the lines in between.
            // Example: a count of 2 from PreCheck gives false at the first block end and true at
            // the second. An unknown name logs a warning and returns true at once.
            if(!m_Declarations.ContainsKey(strFunctionName))
            {
                CDebug.Warn("Functionname not found "+strFunctionName);
                return true;
            }
            if(m_Declarations[strFunctionName]==0)
            {
                return true;
            }
            Match myMatch = CRegexBase.SearchPattern(strLine,CRegex.Declaration);
            if(myMatch!=null)
            {
                if(myMatch.Groups["INPUT"].Success)
                {
                    bDeclarationPart= true;
                }
                if(myMatch.Groups["OUTPUT"].Success)
                {
                    bDeclarationPart= true;
                }
                if(myMatch.Groups["LOCAL"].Success)
                {
                    bDeclarationPart= true;
                }
            }
            if(bDeclarationPart)
            {
                myMatch = CRegexBase.SearchPattern(strLine, CRegex.DeclarationEnd);
                if(myMatch!= null)
                {
                    // The count is used up here, so once it reaches zero every later call for the
                    // same name returns true immediately.
                    m_Declarations[strFunctionName]-= 1;
                    bDeclarationPart= false;
                }
            }
            return m_Declarations[strFunctionName]==0;
        }

        void ReadDeclaration(string strLine)
        {
            // Only the class name is taken from the declaration part.
            Match myMatch = CRegexBase.SearchPattern(strLine,CRegex.ClassDecl);
            if(myMatch!=null)
            {
                SetClassName(myMatch.Groups["Class"].ToString());
            }
        }
        
         void ReadFunctions(string strLine)
        {
            // Each header found by Server or Method starts a new entry at 0, and a repeated name
            // resets it. Each Declaration match, on the header line or a later one, adds one for
            // every matched INPUT, OUTPUT or LOCAL group. Declarations before any header are
            // ignored, because strFunctionName starts empty and has no entry.
            Match myMatch = CRegexBase.SearchPattern(strLine,CRegex.Server);
            if(myMatch== null)
            {
                myMatch = CRegexBase.SearchPattern(strLine,CRegex.Method);
            }
            if(myMatch!=null)
            {
                if(myMatch.Groups["Function"].Success)
                {
                    strFunctionName= myMatch.Groups["Function"].ToString();
                    if(myMatch.Groups["Scope"].Success)
                    {
                        strFunctionName+= myMatch.Groups["Scope"].ToString().Replace("::","_");
                    }
                    m_Declarations[strFunctionName] = 0;
                   
                    CDebug.Info(" Function "+ strFunctionName);
                }
            }
            myMatch = CRegexBase.SearchPattern(strLine,CRegex.Declaration);
            if(myMatch!=null && m_Declarations.ContainsKey(strFunctionName))
            {
                if(myMatch.Groups["INPUT"].Success)
                {
                    m_Declarations[strFunctionName]+= 1;
                    CDebug.Info("     Found Input Declaration");
                }
                if(myMatch.Groups["OUTPUT"].Success)
                {
                    m_Declarations[strFunctionName]+= 1;
                    CDebug.Info("     Found Output Declaration");
                }
                if(myMatch.Groups["LOCAL"].Success)
                {
                    m_Declarations[strFunctionName]+= 1;
                    CDebug.Info("     Found Local Declaration");
                }
            }
        }

        public override string GetFileEnding()
        {
            // Given without a dot; CFileBase adds one, so matched files end in ".st".
            return "st";
        }
        bool checkSigmatekClass(string strFilePath)
        {
            // Stops at the first line matching AttributeSigmatek. Only a Value group of exactly
            // "true" gives true, and a file without the attribute gives false.
            using (StreamReader sr = new StreamReader(strFilePath))
            {
                String line;
                while ((line = sr.ReadLine()) != null)
                {
                    Match myMatch = CRegexBase.SearchPattern(line,CRegex.AttributeSigmatek);
                    if(myMatch!=null)
                    {
                        bool retVal = (myMatch.Groups["Value"].Value== "true");
                        if(retVal)
                        {
                            CDebug.Log("Excluded Sigmatek class: "+ strFilePath);
                        }
                        return retVal;
                    }
                }
            }
            
            return false;
        }

        public bool isSigmatekClass()
        {
            return bSigmatek;
        }

        /// <summary>
        /// Maps each function key to the number of declaration blocks still open. PreCheck builds
        /// the counts up and CheckLine counts them down.
        /// </summary>
        Dictionary <string, int>m_Declarations = new Dictionary<string, int>();
        String strFunctionName="";
        bool bFunctionPart= false;
        bool bDeclarationPart= false;
        bool bComment = false;
        bool bSigmatek= false;
        /// <summary>
        /// Tracks whether lines are in the class's declaration part or its implementation part,
        /// switched by the CodeImplementation marker.
        /// </summary>
        ECode_t eClass;
        /// <summary>
        /// Holds the per-function state used by ReadImplementation.
        /// </summary>
        ECode_t eFunction;
    }
}
