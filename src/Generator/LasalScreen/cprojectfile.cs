/*
 * Finds .lpr project files under a path. The constructor first recursively deletes any Bak folder
 * directly under the path it was given.
 */
using System.IO;
using ElraTec.Generator.Base;


namespace ElraTec.Generator.LasalScreen
{
    class CProjectFile : CFileBase
    {
        public CProjectFile(string strPath)
            :base(strPath)
        {
            // The check uses the constructor argument, not the path as split by the base
            // constructor.
            if(Directory.Exists(strPath+"\\Bak"))
            {
                CDebug.Info("Remove Backupfolder"+ strPath+"\\Bak");
                Directory.Delete(strPath+"\\Bak",true);
            }
        }

        public override string GetFileEnding()
        {
            return ".lpr";
        }
    }
}
