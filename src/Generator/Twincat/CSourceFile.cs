/*
 * Instruments the Structured Text in a TcPOU file with coverage(id, line) calls, placed at the
 * start of each implementation block and after each IF, loop or CASE keyword. Lines are handled by
 * two state machines that share eCodePart, which Start sets back to the declaration state.
 * PreCheck finds elements whose declaration contains ABSTRACT and adds their names to ignoreList.
 * CheckLine then adds a coverage call to each line that needs one and skips the bodies of the
 * names in ignoreList, so ignored elements are skipped only if PreCheck has seen those lines
 * first. Each inserted call is recorded with AddLineInfo.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using ElraTec.Generator.Base;

namespace ElraTec.Generator.Twincat
{
    class CSourceFile : CSourceFileBase
    {       
		/// <summary>
		/// True while inside a "(* … *)" comment that spans lines; cleared by the closing marker or
		/// by ResetState.
		/// </summary>
		private bool                    bComment      = false;
        /// <summary>
        /// The name of the most recent POU, method or property seen by PreCheck; it is the name
        /// added to ignoreList when ABSTRACT appears.
        /// </summary>
        private string                  strPreCheckMethod;
        private ECode_t                 eCodePart;

        /// <summary>
        /// Names are matched alone, so any element that shares a name with an abstract one is
        /// skipped as well.
        /// </summary>
        private HashSet<string>         ignoreList = new HashSet<string>();

		public CSourceFile(string strFile) : base(strFile)
        {
		}

        protected override void Start()
        {         
            eCodePart = ECode_t.eDeclaration;
        }           		

		/// <summary>
		/// In PreCheck, eImplementation marks the span from an element's name line up to the end of
		/// its declaration block. The POU pattern is tried first, then METHOD/ACTION/TRANSITION,
		/// then PROPERTY.
		/// </summary>
		protected override void PreCheck(string strLine)
		{
			switch (eCodePart)
			{
				case ECode_t.eDeclaration:
                    {
                        Match regEx = CRegexBase.SearchPattern(strLine, CRegex.Pou);
                        if (regEx != null)
                        {
                            strPreCheckMethod = regEx.Groups["Name"].ToString();
                            eCodePart = ECode_t.eImplementation;
                            break;
                        }

                        regEx = CRegexBase.SearchPattern(strLine, CRegex.Method);
                        if (regEx == null)
                        {
                            regEx = CRegexBase.SearchPattern(strLine, CRegex.Property);
                        }

                        if (regEx != null)
                        {                       
                            strPreCheckMethod = regEx.Groups["Name"].ToString();
                            eCodePart = ECode_t.eImplementation;
                            break;
                        }
                        
                        break;
                    }
				case ECode_t.eImplementation:
					{
                        // ABSTRACT anywhere in that span marks the current element, for example a
                        // declaration line of the form METHOD ABSTRACT Run.
                        Match regEx = CRegexBase.SearchPattern(strLine, CRegex.AbstractPattern);
                        if(regEx != null)
                        {
                            CDebug.Info("Found Abstract Pattern " + strPreCheckMethod);
                            ignoreList.Add(strPreCheckMethod);
                        }
                        
                        regEx = CRegexBase.SearchPattern(strLine, CRegex.DeclarationEnd);
						if (regEx != null)
						{
							eCodePart = ECode_t.eDeclaration;
						}

						break;
					}
			}
		}

		public override string CheckLine(string strLine)
		{
			switch (eCodePart)
			{
				case ECode_t.eDeclaration:
				{
					Match regEx = CRegexBase.SearchPattern(strLine, CRegex.Pou);

                    // By default an ignored element ends at ]]></ST>; only properties switch this
                    // to the property end tag below.
                    isFunctionEnd = isImplementationEnd;

                    string element;

                    // A POU name also sets the class name and then falls through to the shared
                    // block below, where it is added as a function name too.
                    if (regEx != null)
					{
                        element = regEx.Groups["Name"].ToString();
                        SetClassName(regEx.Groups["Name"].ToString());

                        if (ignoreList.Contains(element))
                        {
                            CDebug.Info("Found ignored Part" + element);
                            eCodePart = ECode_t.eIgnoreIt;
                            break;
                        }                          
                    }						
                    else
					{
						regEx = CRegexBase.SearchPattern(strLine, CRegex.Method);
						if (regEx == null)
						{
							regEx = CRegexBase.SearchPattern(strLine, CRegex.Property);
                            // Set whenever no METHOD/ACTION/TRANSITION name matches, even if no
                            // property matches either. It matters only when this same line
                            // switches to eIgnoreIt, because the next declaration line sets it
                            // again.
                            isFunctionEnd = isPropertyEnd;
                        }
					}

					if (regEx != null)
					{                       
                        element = regEx.Groups["Name"].ToString();

                        if (ignoreList.Contains(element))
                        {
                            CDebug.Info("Found ignored Part" + element);
                            eCodePart = ECode_t.eIgnoreIt;
                            break;
                        }                        

                        AddFunctionName(element);
                    }

                    // An opening ST block gets a coverage call for the following line. With
                    // identifier 3 and line counter 41, the line becomes "<ST><![CDATA[ \n
                    // coverage(3,42); " followed by the rest of the line.
                    regEx = CRegexBase.SearchPattern(strLine, CRegex.CodeImplementation);
					if (regEx != null)
					{			
						uint s32Line  = m_s32LineCounter + 1;

                        strLine       = CRegex.InstrTemplate;
						strLine       = strLine.Replace("%1", regEx.Groups["Code"].Value);
						strLine       = strLine.Replace("%2", regEx.Groups["EOL"].Value);
						strLine       = strLine.Replace("%id", GetIdentifier().ToString());
						strLine       = strLine.Replace("%nb", s32Line.ToString());
                        strLine       = strLine.Replace("%branch", "false");

                        AddLineInfo(s32Line, false);                        

                        eCodePart     = ECode_t.eImplementation;

                        // A block that opens and closes on one line, such as an empty ST section,
                        // returns straight to the declaration state.
                        if(isImplementationEnd(strLine))
                        {
                            eCodePart = ECode_t.eDeclaration;
                        }
					}

					break;
				}
				case ECode_t.eImplementation:
				{
					Match regEx;

					// Once a comment spanning lines is open, lines are returned unchanged until
					// one contains "*)"; that line is also returned unchanged, so code after the
					// marker is not instrumented.
					regEx = CRegexBase.SearchPattern(strLine, CRegex.MultiLineComment);
					if (regEx != null)
						bComment = true;

					if (bComment == true)
					{
						// wait for comment end
						regEx = CRegexBase.SearchPattern(strLine, CRegex.MultiLineCommentEnd);
						if (regEx != null)
							bComment = false;

						return strLine;
					}

					// The block end is saved because cutting a line comment drops everything after
					// "//"; "x := 1; // note]]></ST>" becomes "x := 1; ]]></ST>".
					string strImplEnd = "";

					regEx = CRegexBase.SearchPattern(strLine, CRegex.ImplementationEnd);
					if (regEx != null && regEx.Groups["END"].Success)
					{
						strImplEnd = regEx.Groups["END"].Value;
					}

					// remove comments
					regEx = CRegexBase.SearchPattern(strLine, CRegex.ClosedLineComment);
					// The search repeats until no closed comment is left; Replace removes every
					// identical occurrence at once.
					while (regEx != null)
					{                        
						strLine = strLine.Replace(regEx.Groups["COMMENT"].Value, "");
						regEx = CRegexBase.SearchPattern(strLine, CRegex.ClosedLineComment);
                    }

					regEx = CRegexBase.SearchPattern(strLine, CRegex.LineComment);
					if (regEx != null)
					{
						strLine = regEx.Groups["BEGIN"].Value;

						while (regEx != null)
						{
							strLine = strLine.Replace(regEx.Groups["COMMENT"].Value, "");

							regEx = CRegexBase.SearchPattern(strLine, CRegex.LineComment);
						}

						strLine += strImplEnd;
					}

					// remove strings
					regEx = CRegexBase.SearchPattern(strLine, CRegex.StringElement);
					Dictionary<string, string> replaceList = new Dictionary<string, string>();

					while (regEx != null)
					{
						string strReplace = CRegex.StringReplacement.Replace("xxx", replaceList.Count.ToString());

						if (replaceList.ContainsKey(regEx.Groups["String"].Value))
						{
							strReplace = replaceList[regEx.Groups["String"].Value];
						}
						else
						{
							replaceList.Add(regEx.Groups["String"].Value, strReplace);
						}

						strLine = strLine.Replace(regEx.Groups["String"].Value, strReplace);

						regEx = CRegexBase.SearchPattern(regEx.Groups["EOL"].Value, CRegex.StringElement);
					}

					// Renames these operators so the IF pattern does not take their THEN or ELSE
					// as a branch keyword; the original names are put back after instrumentation.
					strLine = strLine.Replace("AND_THEN", "AND_THAN");
					strLine = strLine.Replace("OR_ELSE", "OR_ELSA");

					// For "IF a THEN b := 1;" the Code group is "IF a THEN" and the EOL group is "
					// b := 1;", so the coverage call is placed between them.
					regEx = CRegexBase.SearchPattern(strLine, CRegex.strCode);
					if (regEx != null)
					{
						uint  s32Line  = m_s32LineCounter + 1;
						Boolean flg    = true;

						// One pass, so a "%2%" string placeholder inside the code is kept.
						strLine       = Regex.Replace(CRegex.InstrTemplate, "%1|%2", m => m.Value == "%1" ? regEx.Groups["Code"].Value : regEx.Groups["EOL"].Value);
						strLine       = strLine.Replace("%id", GetIdentifier().ToString());
						strLine       = strLine.Replace("%nb", s32Line.ToString());

                        // Closing keywords are recorded with false and every other branch point
                        // with true; ToUpper makes the keyword test case-insensitive.
                        if (regEx.Groups["Code"].Value.ToUpper().Contains("END_IF") ||
                            regEx.Groups["Code"].Value.ToUpper().Contains("END_FOR") ||
                            regEx.Groups["Code"].Value.ToUpper().Contains("END_WHILE") ||
                            regEx.Groups["Code"].Value.ToUpper().Contains("END_CASE"))
                        {
                            flg = false;
                        }

                        AddLineInfo(s32Line, flg);
                    }

                    strLine = strLine.Replace("AND_THAN", "AND_THEN");
                    strLine = strLine.Replace("OR_ELSA", "OR_ELSE");

                    // Puts the original literals back by replacing each placeholder with its key.
                    foreach (string key in replaceList.Keys)
					{
						strLine = strLine.Replace(replaceList[key], key);
					}

					// The end of an ST block returns to the declaration state and clears any open
					// comment flag.
					if (isImplementationEnd(strLine))
					{
						ResetState();
					}

					break;
				}
                // Lines of an ignored element pass through unchanged until the chosen end test
                // matches.
                case ECode_t.eIgnoreIt:
                    {
                        if (isFunctionEnd != null && isFunctionEnd(strLine))
                        {
                            ResetState();
                        }

                        break;
                    }
                default:
				{
					break;
				}
			}

			return strLine;
		}

        /// <summary>
        /// Holds the end test for the current element, chosen on declaration lines in CheckLine and
        /// used only while lines are ignored.
        /// </summary>
        private delegate bool CheckEndOfImplementation(string strLine);
        private CheckEndOfImplementation isFunctionEnd;

        /// <summary>
        /// Brings both the comment flag and the section state back to the values that start a new
        /// element.
        /// </summary>
        private void ResetState()
        {
            bComment = false;
            eCodePart = ECode_t.eDeclaration;
        }

        private bool isImplementationEnd(string strLine)
        {
            Match regEx = CRegexBase.SearchPattern(strLine, CRegex.ImplementationEnd);
            return (regEx != null);
        }

        private bool isPropertyEnd(string strLine)
        {
            Match regEx = CRegexBase.SearchPattern(strLine, CRegex.PropertyEnd);
            return (regEx != null);
        }

        override public string GetFileEnding()
		{
			return @"TcPOU";
		}
	}
}
