/*
 * Runs PowerShell scripts through System.Management.Automation. Construction calls the virtual
 * CheckEnvironment hook and then logs the host's PowerShell version. Modules registered with
 * addModule are imported into a fresh default runspace on every Execute call, so they must be
 * added before the script that needs them runs.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;


namespace ElraTec.Generator.Base
{
    class CPowershellBase
    {
        public CPowershellBase()
        {
            // CheckEnvironment is virtual and called from the base constructor, so an override
            // runs before the derived constructor body.
            CheckEnvironment();
            GetVersion();
        }

        protected virtual void CheckEnvironment()
        {
        }
        public void addModule(string strModule)
        {
            m_strImport.Add(strModule);
        }
        public void GetVersion()
        {
            // Queries $PSVersionTable.PSVersion and formats it as "Powershell major.minor.build".
            // The text goes into a static field, so each new instance overwrites it.
            PowerShell ps = PowerShell.Create();
            string    strScript = "$PSVersionTable.PSVersion";
            ps.AddScript(strScript);
            foreach (PSObject result in ps.Invoke())
            {
                string major= result.Members["Major"].Value.ToString();
                string minor= result.Members["Minor"].Value.ToString();
                string build= result.Members["Build"].Value.ToString();
                m_strPowershellVersion = "Powershell "+major+"."+minor+"."+build;
                CDebug.Info2(m_strPowershellVersion);
            }
            ps.Dispose();
        }
        public Collection<PSObject> Execute(string strScript)
        {
            Collection<PSObject> results = null;
            // Each call builds its own session state and runspace, so no variables or state carry
            // over from one script to the next. The returned collection holds the script's output
            // objects.
            InitialSessionState iss = InitialSessionState.CreateDefault();
            foreach (string strImp in m_strImport)
            {
                iss.ImportPSModule(new[] { strImp });
            }
            using (Runspace runspace = RunspaceFactory.CreateRunspace(iss))
            {
                runspace.Open();
                using (PowerShell ps = PowerShell.Create())
                {
                    CDebug.Info2("Execute script: "+ strScript);
                    ps.AddScript(strScript);
                    ps.Runspace = runspace;
                    results = ps.Invoke();
                    foreach (PSObject r in results)
                    {
                        CDebug.Info2("Result : "+ r.ToString());
                    }
                }
                runspace.Dispose();
                runspace.Close();

            }
            return results;
        }
        List<string> m_strImport = new List<string>();

        static string m_strPowershellVersion="";
    }
}
