/*
 * Ties CFileBase to Lasal project files by reporting .lcp as the file ending.
 */
using ElraTec.Generator.Base;

namespace ElraTec.Generator.Lasal
{
    class CProjectFile : CFileBase
    {
        public CProjectFile(string strPath) : base(strPath)
        {

        }

        public override string GetFileEnding()
        {
            return ".lcp";
        }
    }
}
