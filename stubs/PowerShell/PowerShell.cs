// Stand-in for the PowerShell host (System.Management.Automation) with the TcXaeMgmt commands
// the generator sends: Get-AdsState, Set-AdsState, Copy-AdsFile, Get-TcTargetInfo, Get-TcVersion
// and $PSVersionTable.PSVersion, read from the script text with their -Name 'value' arguments and
// run on the controller folder (see Stubs.Controller.Target). As in PowerShell, what fails goes
// to the error stream (Streams.Error), not to Invoke's result.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.RegularExpressions;
using Stubs.Controller;

namespace System.Management.Automation
{
    public class PSMemberInfo
    {
        public PSMemberInfo(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }

    public class PSMemberInfoCollection
    {
        private readonly Dictionary<string, PSMemberInfo> m_Members = new Dictionary<string, PSMemberInfo>(StringComparer.OrdinalIgnoreCase);

        internal void Add(string name, object value)
        {
            m_Members[name] = new PSMemberInfo(name, value);
        }

        public PSMemberInfo this[string name] => m_Members.TryGetValue(name, out PSMemberInfo member) ? member : null;

        public override string ToString()
        {
            var parts = new List<string>();
            foreach (PSMemberInfo member in m_Members.Values)
                parts.Add(member.Name + "=" + member.Value);
            return "@{" + string.Join("; ", parts) + "}";
        }
    }

    public class PSObject
    {
        public PSMemberInfoCollection Members { get; } = new PSMemberInfoCollection();

        public override string ToString()
        {
            return Members.ToString();
        }
    }

    public class PSDataStreams
    {
        public Collection<string> Error { get; } = new Collection<string>();
    }

    public class PowerShell : IDisposable
    {
        private string m_strScript = "";

        public Runspaces.Runspace Runspace { get; set; }
        /// <summary>
        /// The error stream holds message strings here, whereas PowerShell's Streams.Error holds
        /// ErrorRecord objects.
        /// </summary>
        public PSDataStreams Streams { get; } = new PSDataStreams();

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public PowerShell AddScript(string script)
        {
            m_strScript += script + "\n";
            return this;
        }

        public Collection<PSObject> Invoke()
        {
            var results = new Collection<PSObject>();
            // Only the listed TcXaeMgmt commands and $PSVersionTable.PSVersion are picked out of
            // the script text, and the rest of the script is ignored, unlike PowerShell, which
            // runs any script; here a failure also ends the loop, leaving later commands unrun.
            foreach (Match command in Regex.Matches(m_strScript, @"\$PSVersionTable\.PSVersion|\b(Get|Set|Copy)-(AdsState|AdsFile|TcTargetInfo|TcVersion)\b[^}\n]*"))
            {
                try
                {
                    PSObject result = Run(command.Value);
                    if (result != null)
                        results.Add(result);
                }
                catch (Exception ex)
                {
                    Streams.Error.Add(ex.Message);
                    break;
                }
            }
            return results;
        }

        private static Dictionary<string, string> Arguments(string command)
        {
            var arguments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match arg in Regex.Matches(command, @"-(\w+)(?:\s+('(?:[^']|'')*'|[^\s'-][^\s]*))?"))
            {
                string value = arg.Groups[2].Value;
                if (value.StartsWith("'"))
                    value = value.Substring(1, value.Length - 2).Replace("''", "'");
                arguments[arg.Groups[1].Value] = value;
            }
            return arguments;
        }

        private static PSObject Run(string command)
        {
            var result = new PSObject();
            if (command.StartsWith("$PSVersionTable"))
            {
                Version version = typeof(PowerShell).Assembly.GetName().Version;
                result.Members.Add("Major", version.Major);
                result.Members.Add("Minor", version.Minor);
                result.Members.Add("Build", version.Build);
                return result;
            }

            string name = command.Split(' ')[0];
            var arguments = Arguments(command.Substring(name.Length));
            arguments.TryGetValue("Address", out string address);
            Target target = Target.Find(address);
            if (target == null)
                throw new InvalidOperationException(name + " : Target '" + address + "' not reachable");

            switch (name)
            {
                case "Get-AdsState":
                    result.Members.Add("State", target.State);
                    return result;
                case "Set-AdsState":
                    target.State = arguments["State"];
                    return null;
                case "Copy-AdsFile":
                    File.Copy(target.Disk(arguments["Path"]), arguments["Destination"], true);
                    return null;
                case "Get-TcTargetInfo":
                    // Reports the bitness of the machine running this stub, while the real
                    // Get-TcTargetInfo queries the controller.
                    result.Members.Add("TargetHardware", Environment.Is64BitOperatingSystem ? "x64" : "x86");
                    return result;
                default:
                    result.Members.Add("Build", typeof(PowerShell).Assembly.GetName().Version.Build);
                    return result;
            }
        }

        public void Dispose()
        {
        }
    }
}

namespace System.Management.Automation.Runspaces
{
    public class InitialSessionState
    {
        public List<string> Modules { get; } = new List<string>();

        public static InitialSessionState CreateDefault()
        {
            return new InitialSessionState();
        }

        /// <summary>A module path that does not exist changes nothing.</summary>
        public void ImportPSModule(string[] names)
        {
            Modules.AddRange(names);
        }
    }

    public class Runspace : IDisposable
    {
        public InitialSessionState InitialSessionState { get; internal set; }

        /// <summary>
        /// Empty here, and Invoke ignores the runspace, whereas a real runspace opens here and
        /// loads the modules of its InitialSessionState.
        /// </summary>
        public void Open()
        {
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(InitialSessionState state)
        {
            return new Runspace { InitialSessionState = state };
        }
    }
}

namespace System.Management.Automation.Language
{
    public static class CodeGeneration
    {
        public static string EscapeSingleQuotedStringContent(string value)
        {
            // Doubles only the ASCII apostrophe, whereas PowerShell also doubles the typographic
            // single quotes.
            return value.Replace("'", "''");
        }
    }
}
