// Stand-in for LASAL SCREEN's automation interface (LASALScreen): Open gives the project of an
// existing .lpr; Compile throws COMException when the project file is missing or empty.
using System.IO;
using System.Runtime.InteropServices;

namespace LASALScreen
{
    public interface IProject
    {
        void Close(bool save);
    }

    public class Project : IProject
    {
        private readonly string m_strFile;

        internal Project(string file)
        {
            m_strFile = file;
        }

        public void Compile()
        {
            if (!File.Exists(m_strFile) || new FileInfo(m_strFile).Length == 0)
                throw new COMException("Project file missing or empty: " + m_strFile);
        }

        public void Close(bool save)
        {
        }
    }

    public class Application
    {
        public Project Open(string file)
        {
            if (!File.Exists(file))
                throw new COMException("Project not found: " + file);
            return new Project(file);
        }
    }
}
