// Stand-in for the TwinCAT automation interface (TCatSysManagerLib): the system manager of one
// .tsproj. LookupTreeItem knows "TIPC^<plc>^<plc> Project" and its "^References" for the PLCs of
// the .tsproj; the target is the controller folder of the NetId (see Stubs.Controller.Target).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Linq;
using System.Xml;
using EnvDTE80;
using Stubs.Controller;

namespace TCatSysManagerLib
{
    public enum IECLANGUAGETYPES { IECLANGUAGE_NONE = 0, IECLANGUAGE_ST = 1 }

    public interface ITcSmTreeItem
    {
        string Name { get; }
        void ConsumeXml(string xml);
        ITcSmTreeItem CreateChild(string name, int subType, string before, object info);
    }

    public interface ITcPlcPou : ITcSmTreeItem { }

    public interface ITcPlcIECProject2
    {
        bool CheckAllObjects();
        void SaveAsLibrary(string libraryPath, bool install);
        void PlcOpenImport(string file, int options, string selection, bool reconnect);
    }

    public interface ITcPlcLibraryManager
    {
        void AddLibrary(string name, string version, string distributor);
    }

    public interface ITcConfigManager
    {
        string ActiveTargetPlatform { get; set; }
    }

    public interface ITcSysManager7
    {
        object ConfigurationManager { get; }
        ITcSmTreeItem LookupTreeItem(string path);
        void SetTargetNetId(string netId);
        bool IsTwinCATStarted();
        void ActivateConfiguration();
        void StartRestartTwinCAT();
    }

    internal class TcTreeItem : ITcPlcPou
    {
        private readonly Dictionary<string, TcTreeItem> m_Children;

        internal TcTreeItem(string name, Dictionary<string, TcTreeItem> tree)
        {
            Name = name;
            m_Children = tree;
        }

        public string Name { get; }

        /// <summary>Takes the online commands Login, Logout, Start and Stop.</summary>
        public virtual void ConsumeXml(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            // Only checks the command names and runs nothing, so Login or Start leave the
            // controller state as it is, while the real ConsumeXml applies the XML to the tree
            // item.
            foreach (XmlNode command in doc.SelectNodes("//Commands/*"))
                if (!new[] { "LoginCmd", "LogoutCmd", "StartCmd", "StopCmd" }.Contains(command.Name))
                    throw new COMException("Unknown command " + command.Name);
        }

        public ITcSmTreeItem CreateChild(string name, int subType, string before, object info)
        {
            // subType, before and info are ignored: the child is only a named entry in the shared
            // tree, while TwinCAT creates an object of the given type.
            var child = new TcTreeItem(Name + "^" + name, m_Children);
            m_Children[child.Name] = child;
            return child;
        }
    }

    internal class TcPlcProject : TcTreeItem, ITcPlcIECProject2
    {
        private readonly string m_strFolder;
        private readonly ErrorItems m_Errors;

        internal TcPlcProject(string name, string folder, ErrorItems errors, Dictionary<string, TcTreeItem> tree) : base(name, tree)
        {
            m_strFolder = folder;
            m_Errors = errors;
        }

        /// <summary>Loads each source file of the PLC as XML; each failure goes to the error list.</summary>
        public bool CheckAllObjects()
        {
            bool ok = true;
            // Only checks that each source file is well-formed XML, while the real CheckAllObjects
            // compiles and checks the PLC code.
            foreach (string file in Directory.GetFiles(m_strFolder, "*.Tc*", SearchOption.AllDirectories))
            {
                try
                {
                    new XmlDocument().Load(file);
                }
                catch (XmlException ex)
                {
                    m_Errors.Add(file, ex.LineNumber, ex.Message);
                    ok = false;
                }
            }
            return ok;
        }

        /// <summary>Writes the library: the PLC folder packed as zip.</summary>
        public void SaveAsLibrary(string libraryPath, bool install)
        {
            if (File.Exists(libraryPath))
                File.Delete(libraryPath);
            // The install flag is ignored, whereas TwinCAT can also install the saved library into
            // the library repository.
            ZipFile.CreateFromDirectory(m_strFolder, libraryPath);
        }

        public void PlcOpenImport(string file, int options, string selection, bool reconnect)
        {
            // Copies the file into the PLC folder unchanged, while TwinCAT imports the PLCopen XML
            // objects into the project.
            File.Copy(file, Path.Combine(m_strFolder, Path.GetFileName(file)), true);
        }
    }

    internal class TcReferences : TcTreeItem, ITcPlcLibraryManager
    {
        internal TcReferences(string name, Dictionary<string, TcTreeItem> tree) : base(name, tree) { }

        public List<string> Libraries { get; } = new List<string>();

        public void AddLibrary(string name, string version, string distributor)
        {
            Libraries.Add(name + ", " + version + " (" + distributor + ")");
        }
    }

    public class TcSysManager : ITcSysManager7, ITcConfigManager
    {
        private readonly Dictionary<string, TcTreeItem> m_Tree = new Dictionary<string, TcTreeItem>(StringComparer.OrdinalIgnoreCase);
        private string m_strNetId = "127.0.0.1.1.1";

        /// <summary>Reads the PLCs (Plc/Project Name and PrjFilePath) of the .tsproj.</summary>
        public TcSysManager(string tsproj, ErrorItems errors)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(tsproj);
            foreach (XmlElement plc in doc.SelectNodes("TcSmProject/Project/Plc/Project"))
            {
                string name = plc.GetAttribute("Name");
                string project = Path.Combine(Path.GetDirectoryName(tsproj), plc.GetAttribute("PrjFilePath").Replace('\\', Path.DirectorySeparatorChar));
                string path = "TIPC^" + name + "^" + name + " Project";
                m_Tree[path] = new TcPlcProject(path, Path.GetDirectoryName(project), errors, m_Tree);
                m_Tree[path + "^References"] = new TcReferences(path + "^References", m_Tree);
            }
        }

        public object ConfigurationManager => this;

        public string ActiveTargetPlatform { get; set; } = "TwinCAT RT (x64)";

        public ITcSmTreeItem LookupTreeItem(string path)
        {
            if (!m_Tree.TryGetValue(path, out TcTreeItem item))
                throw new COMException("Tree item not found: " + path);
            return item;
        }

        public void SetTargetNetId(string netId)
        {
            m_strNetId = netId;
        }

        private Target Controller()
        {
            Target target = Target.Find(m_strNetId);
            if (target == null)
                throw new COMException("Target " + m_strNetId + " not reachable");
            return target;
        }

        public bool IsTwinCATStarted()
        {
            Target target = Target.Find(m_strNetId);
            return target != null && target.State == "Run";
        }

        public void ActivateConfiguration()
        {
            Controller().State = "Config";
        }

        /// <summary>The restart ends in Run.</summary>
        public void StartRestartTwinCAT()
        {
            Controller().State = "Run";
        }
    }
}
