/*
 * Holds XML text templates for a coverage report, nested file, then class, then method, then line.
 * Each level carries a %-placeholder (%CLASSLIST, %METHODLIST, %LINELIST) for the filled text of
 * the level below.
 */
namespace ElraTec.Result.Cobertura
{
    class CCoverageInfoTemplate
    {
        /// <summary>
        /// Only the line-level placeholders have named constants. The other tokens appear only
        /// inside the template strings.
        /// </summary>
        public const string KeyLineNumber   = "%NUMBER";
        public const string KeyLineBranch   = "%BRANCH";

        public const string strFileTemplate = "<?xml version=\"1.0\"?>\n<Info Name=\"%PROJECT\" Path=\"%SOURCE\" Lines-Valid=\"%VALIDLINES\" Branches-Valid=\"%VALIDBRANCHES\">\n%CLASSLIST</Info>";
        public const string strClassTemplate = "\t<Class Id=\"%CLASSID\" Name=\"%CLASSNAME\" Path=\"%SOURCE\" Lines-Valid=\"%VALIDLINES\" Branches-Valid=\"%VALIDBRANCHES\">\n%METHODLIST\t</Class>\n";
        public const string strMethodTemplate = "\t\t<method name=\"%METHODNAME\" signature=\"()V\">\n\t\t\t<lines>\n%LINELIST\t\t\t</lines>\n\t\t</method>\n";
        public const string strLineTemplate = "\t\t\t\t<line number=\"%NUMBER\" branch=\"%BRANCH\" />\n";
    }
}
