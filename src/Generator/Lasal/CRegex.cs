using System;
using System.Linq;

namespace ElraTec.Generator.Lasal
{
    /// <summary>
    /// Patterns and code templates used to find Structured Text constructs and to insert coverage
    /// calls.
    /// </summary>
    class CRegex : CRegexBase
    {
        //Code templates for line coverage
        public const String FirstLineTemplate1 = "%1 TestLib_LineCovered(%id,%nb); \n %2  ";

        public const String FirstLineTemplate2 = "%1 %2 \n TestLib_LineCovered(%id,%nb);";

        public const String InstrTemplate = "%1 \n TestLib_LineCovered(%id,%nb); %2";

        public const String FirstInstrTemplate = "TestLib_LineCovered(%id,%nb); \n %1 \n TestLib_LineCovered(%id,%nb2); %2";

        //Start of the implementation section
        public const String CodeImplementation = "//{{LSL_IMPLEMENTATION";

        public const String RegexScope = @"FUNCTION (__CDECL )?(GLOBAL |VIRTUAL GLOBAL |VIRTUAL |)";

        public const String ClassDecl = @"(?<Class>([A-z0-9])+)( : CLASS)";

        //Section markers of the class header
        public const String ServerList = "//Server:";

        public const String ClientsList = "//Clients:";

        public const String VariablesList = "//Variables:";

        public const String FunctionList = "//Functions:";

        public const String FunctionDecl = @"(?<Type>FUNCTION (__CDECL )?(GLOBAL |VIRTUAL GLOBAL |VIRTUAL |))(?<Function>([A-z0-9])+)";

        public const String TableList = "//Tables:";

        private const String RegexMethod = @"(?<Class>([A-z0-9])+)(::)(?<Function>([A-z0-9])+)";

        private const String RegexServer = @"(?<Class>([A-z0-9])+)(::)(?<Function>([A-z0-9])+)(?<Scope>((::)(Read|Write|NewInst)))";

        public const String Method = @"(?<Type>FUNCTION (__CDECL )?(GLOBAL |VIRTUAL GLOBAL |VIRTUAL |)(?<Class>([A-z0-9])+)(::)(?<Function>([A-z0-9])+))";

        public const String Server = @"(?<Type>FUNCTION (__CDECL )?(GLOBAL |VIRTUAL GLOBAL |VIRTUAL |)(?<Class>([A-z0-9])+)(::)(?<Function>([A-z0-9])+)(?<Scope>((::)(Read|Write|NewInst))))";

        //Start of a variable declaration block
        public const String Declaration = @"^[ \t]*(?<INPUT>VAR_INPUT)|(?<OUTPUT>VAR_OUTPUT)|(?<LOCAL>\bVAR(?!_A-Za-z0-9))\b";

        //End of a variable declaration block
        public const String DeclarationEnd = @"(?<Code>[ |\t]*END_VAR)";

        private const String strCodeIF = @".*[ \)\t](THEN|ELSE|END_IF;?)";

        private const String strCodeLOOP = @"^.* do(?![A-z])|END_WHILE;?|END_FOR;?";

        private const String strCaseZahl = @"^\s+([0-9])+(\..)*([0-9])* *:(?!=)";

        private const String strCaseName = @"^\s+\w+(::)?\w+ *:(?!(=|:))";

        /// <summary>
        /// Matches numeric and named CASE labels, while excluding := assignments and :: scope
        /// operators.
        /// </summary>
        private const String strCodeCASE = @"^\s+\w+(::)?\w+ *:(?!(=|:))( ?|\s)|^\s+([0-9])+(\..)*([0-9])* *:(?!=)( ?|\s)|ELSE|END_CASE;?";

        //Finds if: THEN, ELSE,END_IF;, WHILE Loop, FOR Loop and CASE labels
        public const String strCode = @"(?<Code>.*[ \)\t](THEN|ELSE|END_IF;?)|^.* do(?![A-z])|END_WHILE;?|END_FOR;?|^\s+\w+(::)?\w+ *:(?!(=|:))( ?|\s)|^\s+([0-9])+(\..)*([0-9])* *:(?!=)( ?|\s)|ELSE|END_CASE;?)(?<EOL>.*)";
   
        // Prior code snippet found:  EOL = \0 OR SPACE TO EOL IT \t = Tab
        public const String FirstFunctionLine = @"(^[\s]*$)|(?<Code>[ |\t])(?<EOL>.*)";
        
        //Multi line Comment - Ignore commented lines
        //Will find if there is a open comment tag and no close tag in the same line
        public const String MultiLineComment = @"(\(\*(?!.*\*\)))";

        //Multi line Comment close - Ignore commented lines
        //Will find if there closing comment tag at the beginning of a line.
        public const String MultiLineCommentEnd = @"(?!\(\*).*(\*\))";

        //Singleline comment - Ignore commented lines. Subsections identify BEGIN, COMMENT
        public const String LineComment = @"(?<BEGIN>^([^""]|""[^""]*"")*?)(?<COMMENT>\/\/.*)";

        
        //Closed line comment from BEGIN to END
        public const String ClosedLineComment = @"(?<BEGIN>^.*?)(?<COMMENT>\(\*.*?\*\))";

        //Clear all LineComments
        public const String RegExComment = @"(\/\/)|(\(\*.*\*\))";

        //Find Strings in parameterlist to replace them with token
        public const String StringElement = "(?<BEGIN>.*?)(?<String>\".*?\")(?<EOL>.*)";
        
        //Find sigmatek attribute and mainlining setting and ignore
        public const String AttributeSigmatek = @"((?<Code>Sigmatek.*=.*)(?<Value>(true|false)))";


        public CRegex()
        {
        }
    }
}
