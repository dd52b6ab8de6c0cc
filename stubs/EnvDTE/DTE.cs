// Stand-in for the IDE's automation interface (EnvDTE, EnvDTE80): Visual Studio or TcXaeShell.
// One class per ProgID that the generator starts, made by Microsoft.VisualBasic's CreateObject.
// Solution.Open reads the .sln and its projects; a project's Object is the TwinCAT system
// manager of the .tsproj it names (see TCatSysManagerLib). The stand-in has no project templates.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using EnvDTE80;

namespace EnvDTE
{
    public enum vsBuildScope { vsBuildScopeSolution = 1, vsBuildScopeBatch, vsBuildScopeProject }

    public enum vsBuildAction { vsBuildActionBuild = 1, vsBuildActionRebuildAll, vsBuildActionClean, vsBuildActionDeploy }

    public class DTEEvents
    {
        /// <summary>
        /// Nothing in this stub raises OnStartupComplete, whereas Visual Studio raises it once the
        /// IDE has finished starting, so a handler added here never runs.
        /// </summary>
        public event Action OnStartupComplete;
    }

    public class SolutionEvents
    {
        public event Action Opened;

        internal void RaiseOpened()
        {
            Opened?.Invoke();
        }
    }

    public class BuildEvents
    {
        public event Action<vsBuildScope, vsBuildAction> OnBuildBegin;
        public event Action<vsBuildScope, vsBuildAction> OnBuildDone;

        internal void Raise(vsBuildAction action, Action work)
        {
            OnBuildBegin?.Invoke(vsBuildScope.vsBuildScopeSolution, action);
            work();
            OnBuildDone?.Invoke(vsBuildScope.vsBuildScopeSolution, action);
        }
    }

    public class Events
    {
        public DTEEvents DTEEvents { get; } = new DTEEvents();
        public SolutionEvents SolutionEvents { get; } = new SolutionEvents();
        public BuildEvents BuildEvents { get; } = new BuildEvents();
    }

    public class Window
    {
        public bool Visible { get; set; } = true;
    }

    public class DTE
    {
        public DTE()
        {
            Solution = new Solution(this);
        }

        public bool SuppressUI { get; set; }
        public Window MainWindow { get; } = new Window();
        public Events Events { get; } = new Events();
        public Solution Solution { get; }
        /// <summary>
        /// Always 1033 here, while the real DTE reports the locale the IDE runs in.
        /// </summary>
        public int LocaleID => 1033;
        internal ErrorItems ErrorItems { get; } = new ErrorItems();

        /// <summary>
        /// Does nothing in this stub, while the real Quit closes the IDE instance.
        /// </summary>
        public void Quit()
        {
        }
    }

    public class Project
    {
        public Project(string strName, object obj)
        {
            Name = strName;
            Object = obj;
        }

        public string Name { get; }
        public object Object { get; }
        public bool Saved { get; private set; } = true;

        /// <summary>
        /// Only marks the project as saved and writes no file, unlike DTE, which saves the project
        /// to disk.
        /// </summary>
        public void Save()
        {
            Saved = true;
        }
    }

    public class Projects
    {
        private readonly List<Project> m_List = new List<Project>();

        internal void Clear()
        {
            m_List.Clear();
        }

        internal void Add(Project project)
        {
            m_List.Add(project);
        }

        public int Count => m_List.Count;

        /// <summary>1-based, as in DTE.</summary>
        public Project Item(object index)
        {
            // Takes only a number here, so a project name gives a FormatException from
            // Convert.ToInt32, while DTE's Projects.Item also accepts a name.
            return m_List[Convert.ToInt32(index) - 1];
        }

        internal IEnumerable<Project> All => m_List;
    }

    public class SolutionBuild
    {
        private readonly DTE m_Dte;

        internal SolutionBuild(DTE dte)
        {
            m_Dte = dte;
        }

        /// <summary>Cleaning empties the error list.</summary>
        public void Clean(bool waitForCleanToFinish)
        {
            m_Dte.Events.BuildEvents.Raise(vsBuildAction.vsBuildActionClean, m_Dte.ErrorItems.Clear);
        }

        public void Build(bool waitForBuildToFinish)
        {
            // No build runs here and the error list is left as it is; only OnBuildBegin and
            // OnBuildDone are raised, where the real call compiles the solution.
            m_Dte.Events.BuildEvents.Raise(vsBuildAction.vsBuildActionBuild, () => { });
        }
    }

    public class Solution
    {
        private readonly DTE m_Dte;

        internal Solution(DTE dte)
        {
            m_Dte = dte;
            SolutionBuild = new SolutionBuild(dte);
        }

        public string FileName { get; private set; } = "";
        public Projects Projects { get; } = new Projects();
        public SolutionBuild SolutionBuild { get; }

        /// <summary>Reads the Project lines of the .sln; a .tsproj gets its system manager.</summary>
        public void Open(string fileName)
        {
            if (!File.Exists(fileName))
                throw new COMException("Solution not found: " + fileName);
            Projects.Clear();
            FileName = fileName;
            string folder = Path.GetDirectoryName(fileName);
            foreach (Match project in Regex.Matches(File.ReadAllText(fileName), "^Project\\(\"[^\"]*\"\\)\\s*=\\s*\"([^\"]*)\",\\s*\"([^\"]*)\"", RegexOptions.Multiline))
            {
                string path = Path.Combine(folder, project.Groups[2].Value.Replace('\\', Path.DirectorySeparatorChar));
                object obj = path.EndsWith(".tsproj", StringComparison.OrdinalIgnoreCase) ? new TCatSysManagerLib.TcSysManager(path, m_Dte.ErrorItems) : null;
                Projects.Add(new Project(project.Groups[1].Value, obj));
            }
            m_Dte.Events.SolutionEvents.RaiseOpened();
        }

        public void Close(bool saveFirst)
        {
            if (saveFirst)
                foreach (Project project in Projects.All)
                    project.Save();
            Projects.Clear();
            FileName = "";
        }

        public Project AddFromTemplate(string fileName, string destination, string projectName, bool exclusive)
        {
            return null;
        }
    }
}

namespace EnvDTE80
{
    public class ErrorItem
    {
        internal ErrorItem(string fileName, int line, string description)
        {
            FileName = fileName;
            Line = line;
            Description = description;
        }

        public string FileName { get; }
        public int Line { get; }
        public string Description { get; }
    }

    public class ErrorItems
    {
        private readonly List<ErrorItem> m_List = new List<ErrorItem>();

        internal void Add(string fileName, int line, string description)
        {
            m_List.Add(new ErrorItem(fileName, line, description));
        }

        internal void Clear()
        {
            m_List.Clear();
        }

        public int Count => m_List.Count;

        /// <summary>1-based, as in DTE.</summary>
        public ErrorItem Item(object index)
        {
            return m_List[Convert.ToInt32(index) - 1];
        }
    }

    public class ErrorList
    {
        internal ErrorList(ErrorItems items)
        {
            ErrorItems = items;
        }

        public bool ShowMessages { get; set; }
        public ErrorItems ErrorItems { get; }
    }

    public class ToolWindows
    {
        internal ToolWindows(ErrorItems items)
        {
            ErrorList = new ErrorList(items);
        }

        public ErrorList ErrorList { get; }
    }

    public class DTE2 : EnvDTE.DTE
    {
        public DTE2()
        {
            ToolWindows = new ToolWindows(ErrorItems);
        }

        public ToolWindows ToolWindows { get; }
    }

    [ProgId("VisualStudio.DTE.12.0")] public class VisualStudioDTE12 : DTE2 { }
    [ProgId("VisualStudio.DTE.14.0")] public class VisualStudioDTE14 : DTE2 { }
    [ProgId("VisualStudio.DTE.15.0")] public class VisualStudioDTE15 : DTE2 { }
    [ProgId("VisualStudio.DTE.16.0")] public class VisualStudioDTE16 : DTE2 { }
    [ProgId("TcXaeShell.DTE.15.0")] public class TcXaeShellDTE15 : DTE2 { }
    [ProgId("TcXaeShell.DTE.17.0")] public class TcXaeShellDTE17 : DTE2 { }
}
