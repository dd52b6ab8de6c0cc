/*
 * Builds a project by finding its .lpr project file under the job's solution path and compiling it
 * through the LASALScreen COM automation Application. A COMException from Compile is logged and
 * turned into eError. The project is closed without saving on both success and failure.
 */
using ElraTec.Generator.Base;


namespace ElraTec.Generator.LasalScreen
{
    class CGenerator : CGeneratorBase
    {
        protected override EState_t Build()
        {
            CDebug.Log("Build "+m_Job.SolutionPath());
            CProjectFile projectFile = new CProjectFile(m_Job.SolutionPath());
            // The result of SearchFile is not checked, so GetFullName uses whatever path and file
            // name the search left behind.
            projectFile.SearchFile();
            
            LASALScreen.Application app = new LASALScreen.Application();
            LASALScreen.Project lasalProject = app.Open(projectFile.GetFullName());
            try
            {
                lasalProject.Compile();
                ((LASALScreen.IProject)lasalProject).Close(false);
                CDebug.Log(".......Done!");
                return EState_t.eDone;
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                CDebug.Error(".......Failed!");
                CDebug.Error(e.Message);
                ((LASALScreen.IProject)lasalProject).Close(false);
                return EState_t.eError;
            }
        }
    }
}
