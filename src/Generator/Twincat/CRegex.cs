/*
 * Holds the regular expressions that CSourceFile uses to read and instrument TcPOU XML. The
 * patterns find element names and the bounds of ST and declaration blocks, strip comments and
 * literals, and pick out lines that begin a branch (IF, loop, CASE). InstrTemplate is the text
 * that inserts the coverage call.
 */
using System;
using ElraTec.Generator.Base;

namespace ElraTec.Generator.Twincat
{
    class CRegex : CRegexBase
    {
        /// <summary>
        /// %1 is the matched keyword part and %2 the rest of the line; the newline puts
        /// coverage(id, line) on its own line right after the keyword.
        /// </summary>
        public  const string InstrTemplate          = "%1 \n coverage(%id,%nb); %2";
        public  const string CodeImplementation     = @"(?<Code><ST><!\[CDATA\[)(?<EOL>.*)";
        public  const string ImplementationEnd      = @"(?<END>\]\]></ST>)";
        public  const string DeclarationEnd         = @"(?<END>\]\]></Declaration>)";
        public  const string AbstractPattern        = @"\bABSTRACT\b";

        private const string PouBegin               = @"<POU Name=""";
        private const string PouName                = @"(?s)(.*?)";
        private const string PouEnd                 = @""" Id=""";
        /// <summary>
        /// The lookbehind and lookahead capture only the name between &lt;POU Name=" and " Id=";
        /// the lazy group stops at the first closing quote.
        /// </summary>
        public  const string Pou                    = @"(?s)(?<=(" + PouBegin + @"))(?<Name>" + PouName + @")(?=(" + PouEnd + @"))";

        private const string MethodBegin            = @"<(METHOD|ACTION|TRANSITION) Name=""";
        private const string MethodName             = @"(?s)(.*?)";
        private const string MethodEnd              = @""" Id=""";
        public  const string Method                 = @"(?s)(?<=(" + MethodBegin + @"))(?<Name>" + MethodName + @")(?=(" + MethodEnd + @"))";

        private const string PropertyBegin          = @"<PROPERTY Name=""";
        public  const string PropertyEnd            = "</Property>";
        /// <summary>
        /// Reuses the method name and end pieces, so a property name is captured the same way as a
        /// method name.
        /// </summary>
        public  const string Property               = @"(?s)(?<=(" + PropertyBegin + @"))(?<Name>" + MethodName + @")(?=(" + MethodEnd + @"))";
        
        private const string strCodeIF              = @".*[ \)\t]*(THEN|ELSE|END_IF;?)";
        /// <summary>
        /// The word boundary and the negative lookahead keep "do" from matching inside a longer
        /// word.
        /// </summary>
        private const string strCodeLOOP            = @"^.*\bdo(?![A-z])|END_WHILE;?|END_FOR;?";
        /// <summary>
        /// Matches numeric CASE labels, including ranges; "1..3 :" matches as 1, then "..", then 3
        /// and the colon. The lookahead keeps an assignment ":=" from counting as a label.
        /// </summary>
        private const string strCaseZahl            = @"([0-9])+(\..)*([0-9])* *:(?!=)";
        /// <summary>
        /// Matches named or dotted labels, including comma-separated lists, that start after
        /// leading whitespace.
        /// </summary>
        private const string strCaseName            = @"^\s+(\w\.?\s*\,? *)+ *:(?!=)";
        private const string strCodeCASE            = @"^\s+" + strCaseZahl + @"( ?|\s)|" + strCaseName + @"( ?|\s)|ELSE|END_CASE;?";
        public  const string strCode                = @"(?<Code>" + strCodeIF + "|" + strCodeLOOP + "|" + strCodeCASE + @")(?<EOL>.*)";

        /// <summary>
        /// Matches "(*" only when no "*)" follows on the same line, which marks a comment that
        /// continues onto later lines.
        /// </summary>
        public const string MultiLineComment        = @"(\(\*(?!.*\*\)))";
        public const string MultiLineCommentEnd     = @"(?!\(\*).*(\*\))";
        /// <summary>
        /// A // inside a string literal does not start a comment.
        /// </summary>
        public const string LineComment             = @"(?<BEGIN>^([^']|'[^']*')*?)(?<COMMENT>(\/\/).*)";
        /// <summary>
        /// BEGIN is the text before the first comment that opens and closes on the same line.
        /// </summary>
        public const string ClosedLineComment       = @"(?<BEGIN>^.*?)(?<COMMENT>\(\*.*?\*\))";
        public const string RegExComment            = @"(\/\/)|(\(\*.*\*\))";

        /// <summary>
        /// Captures the first single-quoted literal; EOL holds the remainder, so a caller can move
        /// from one literal to the next.
        /// </summary>
        public const string StringElement           = @"(?<BEGIN>.*?)(?<String>'.*?')(?<EOL>.*)";

        public const string strTcVersion            = @"(?<BEGIN>Build_)(?<MAIN>402[4|5|6]).(?<BUILD>[0-9][0-9])";

        public CRegex()
        {
        }
    }
}
