// Stand-in for a controller's memory and disk: the folder $STUB_TARGETS/<address>/ with the
// files "state" (the runtime state), "symbols" (name=value a line) and the controller's disk,
// where C:\testresult\x.xml is C/testresult/x.xml. A missing folder is a controller that does
// not answer. The ADS, PowerShell, IDE and Sigmatek stand-ins all work on it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Stubs.Controller
{
    internal class Target
    {
        private readonly string m_strFolder;

        private Target(string strFolder)
        {
            m_strFolder = strFolder;
        }

        /// <summary>The controller at this address, or null when it does not answer.</summary>
        public static Target Find(string strAddress)
        {
            string root = Environment.GetEnvironmentVariable("STUB_TARGETS");
            if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(strAddress))
                return null;
            string folder = Path.Combine(root, strAddress);
            return Directory.Exists(folder) ? new Target(folder) : null;
        }

        public string State
        {
            get
            {
                string file = Path.Combine(m_strFolder, "state");
                return File.Exists(file) ? File.ReadAllText(file).Trim() : "";
            }
            set { File.WriteAllText(Path.Combine(m_strFolder, "state"), value + "\n"); }
        }

        /// <summary>The PLC variables in file order.</summary>
        public List<KeyValuePair<string, string>> Symbols()
        {
            string file = Path.Combine(m_strFolder, "symbols");
            var list = new List<KeyValuePair<string, string>>();
            if (!File.Exists(file))
                return list;
            foreach (string line in File.ReadAllLines(file))
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                    list.Add(new KeyValuePair<string, string>(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim()));
            }
            return list;
        }

        /// <summary>The value of a variable, or null when the controller has no such symbol.</summary>
        public string Read(string strName)
        {
            foreach (var symbol in Symbols())
                if (string.Equals(symbol.Key, strName, StringComparison.OrdinalIgnoreCase))
                    return symbol.Value;
            return null;
        }

        /// <summary>Stores a value; false when the controller has no such symbol.</summary>
        public bool Write(string strName, string strValue)
        {
            var symbols = Symbols();
            int index = symbols.FindIndex(s => string.Equals(s.Key, strName, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                return false;
            symbols[index] = new KeyValuePair<string, string>(symbols[index].Key, strValue);
            File.WriteAllLines(Path.Combine(m_strFolder, "symbols"), symbols.Select(s => s.Key + "=" + s.Value));
            return true;
        }

        /// <summary>The local file behind a path on the controller's disk, "C:\a\b.xml" being C/a/b.xml.</summary>
        public string Disk(string strControllerPath)
        {
            string relative = strControllerPath.Replace(":", "").Replace('\\', '/').TrimStart('/');
            return Path.Combine(m_strFolder, relative);
        }
    }
}
