/*
 * Supplies the Cobertura XML skeletons and the placeholder keys that CExport fills by plain string
 * substitution. A package holds classes, a class holds methods plus a flat line list, and a method
 * holds its own lines. Keys and template text must stay in step, because a key that does not
 * appear in a template is silently left unreplaced.
 */
using System;

namespace ElraTec.Result.Cobertura
{
    class CResultTemplate
    {
        
     
        /// <summary>
        /// Each key is a literal substring that String.Replace swaps everywhere in the accumulated
        /// text. KeyLineBranch "%BRANCH" is a prefix of "%BRANCHRATE", so it must not be replaced
        /// while a branch-rate placeholder is still present.
        /// </summary>
        public const string KeyPkgFolder    = "%FOLDERNAME";
        public const string KeySource       = "%SOURCE";
        public const string KeyPkgList      = "%PACKAGELIST";
        public const string KeyClassList    = "%CLASSLIST";
        public const string KeyMethodList   = "%METHODLIST";
        public const string KeyLineList     = "%LINELIST"; 
        public const string KeyLineValid    = "%VALIDLINES";
        public const string KeyLineCovered  = "%COVEREDLINES";
        public const string KeyLineRate     = "%LINERATE";
        public const string KeyBranchValid  = "%VALIDBRANCH";
        public const string KeyBranchCovered = "%COVEREDBRANCH";
        public const string KeyBranchRate   = "%BRANCHRATE";
        public const string KeyClassName    = "%CLASSNAME";
        public const string KeyMethodName   = "%METHODNAME"; 
        /// <summary>
        /// Names and paths are inserted into the attributes verbatim, exactly as they were read
        /// from the info file.
        /// </summary>
        public const string KeyClassFile    = "%FILENAME";
        public const string KeyLineNumber   = "%NUMBER";
        public const string KeyLineHits     = "%HITS"; 
        public const string KeyLineBranch   = "%BRANCH";

        /// <summary>
        /// The root element carries the totals for the whole run and a single source path. The
        /// timestamp, complexity and Version values are fixed.
        /// </summary>
        public const string strFileTemplate = "<?xml version=\"1.0\"?>\n"
                                               + "<!DOCTYPE coverage SYSTEM \"http://cobertura.sourceforge.net/xml/coverage-04.dtd\">\n" +
                                               "<coverage lines-valid=\"%VALIDLINES\" lines-covered=\"%COVEREDLINES\" line-rate=\"%LINERATE\" branches-valid=\"%VALIDBRANCH\" branches-covered=\"%COVEREDBRANCH\" branch-rate=\"%BRANCHRATE\" timestamp=\"0\" complexity=\"1\" Version=\"0.1\">\n" +
                                               "\t<sources>\n" +
                                               "\t\t<source>%SOURCE</source>\n" +
                                               "\t</sources>\n" +
                                               "\t<packages>\n" +
                                               "\t\t%PACKAGELIST\n" +
                                               "\t</packages>\n" +
                                               "</coverage>";
        
        /// <summary>
        /// The package, class and method templates each put their inner list placeholder on its own
        /// tab-indented line, so inserted items line up with the tab prefixes that CExport's Add
        /// helpers place between them.
        /// </summary>
        public const string strPackageTemplate = "<package name=\"%FOLDERNAME\" line-rate=\"%LINERATE\" branch-rate=\"%BRANCHRATE\" complexity=\"1\">\r\n" +
                                               "\t\t\t<classes>\r\n" +
                                               "\t\t\t\t%CLASSLIST\r\n" +
                                               "\t\t\t</classes>\r\n" +
                                               "\t\t</package>";
        
        public const string strClassTemplate = "<class name=\"%CLASSNAME\" filename=\"%FILENAME\" line-rate=\"%LINERATE\" branch-rate=\"%BRANCHRATE\" complexity=\"1\">\r\n" +
                                               "\t\t\t\t\t<methods>\r\n" +
                                               "\t\t\t\t\t\t%METHODLIST\r\n" +
                                               "\t\t\t\t\t</methods>\r\n" +
                                               "\t\t\t\t\t<lines>\r\n" +
                                               "\t\t\t\t\t\t%LINELIST\r\n" +
                                               "\t\t\t\t\t</lines>\r\n" +
                                               "\t\t\t\t</class>";

        /// <summary>
        /// Every method is written with the same fixed signature, ()V.
        /// </summary>
        public const string strMethodTemplate = "<method name=\"%METHODNAME\" signature=\"()V\" line-rate=\"%LINERATE\" branch-rate=\"%BRANCHRATE\">\r\n" +
                                               "\t\t\t\t\t\t\t<lines>\r\n" +
                                               "\t\t\t\t\t\t\t\t%LINELIST\r\n" +
                                               "\t\t\t\t\t\t\t</lines>\r\n" +
                                               "\t\t\t\t\t\t</method>";
        
        
        public const string strLineTemplate = "<line number=\"%NUMBER\" hits=\"%HITS\" branch=\"false\"/>";
        public const string strBranchTemplate = "<line number=\"%NUMBER\" hits=\"%HITS\" branch=\"true\"/>";
        
        
        /// <summary>
        /// CExport.AddLineData rewrites the 100% text and the count in (x/1), so each branch line
        /// is reported as a single condition.
        /// </summary>
        public const string strClassBranchTemplate = "<line number=\"%NUMBER\" hits=\"%HITS\" branch=\"true\" condition-coverage=\"100% (%COVEREDBRANCH/1)\"/>";
        
   
    }
}
