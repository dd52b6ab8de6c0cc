/*
 * Represents the TwinCAT system project file, recognised by its .tsproj ending.
 */
using ElraTec.Generator.Base;

namespace ElraTec.Generator.Twincat
{
    class CProjectFile : CFileBase
    {
        public CProjectFile(string strPath) : base(strPath)
        {

        }

		public override string GetFileEnding()
		{
			return ".tsproj";
		}
	}
}
