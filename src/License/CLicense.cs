/*
 * Decides whether the tool may run. Outside a CI pipeline every check passes; inside one, a
 * license file must exist, parse correctly and carry an expiry date after today. Instance(path)
 * picks the subclass by file extension and stores the path in static state. ProcessFile then loads
 * that file, and IsValid combines the parse result with the expiry check. Pipeline detection runs
 * once, in the constructor.
 */
using System;

namespace ElraTec.License
{
    public class CLicense
    {
        protected static CLicense m_instance = null;
        protected static string m_strFile = null;
        protected bool m_bValid = false;

        protected string m_customerId = null;
        protected string m_customerDate = null;

        private readonly bool m_bPipelineDetected = false;

        /// <summary>
        /// Any one of these variables holding a non-empty value counts as a CI run, and the scan
        /// stops at the first one found.
        /// </summary>
        private static readonly string[] strEnvVars =
        {
            "CI", 
            "GITLAB_CI",
            "GITHUB_ACTIONS",
            "JENKINS_URL",
            "TEAMCITY_VERSION",
            "BITBUCKET_BUILD_NUMBER"
        };

        protected CLicense()
        {
            m_bPipelineDetected = checkPipelineState(); 
        }

        public static CLicense Instance()
        {
            return m_instance;
        }

        /// <summary>
        /// Only a path ending in ".lic" (case-sensitive) yields an instance. Any other path resets
        /// m_instance to null, so the parameterless Instance() also returns null afterwards.
        /// </summary>
        public static CLicense Instance(string strSource)
        {
            m_strFile = strSource;

            if (strSource.EndsWith(".lic"))
                m_instance = new CLicenseLic();
           else
                m_instance = null;

            return m_instance;
        }

        private bool checkPipelineState()
        {
            foreach (string strEnv in strEnvVars)
            {
                if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(strEnv)))
                {
                    CDebug.Info2("Found "  + strEnv); 
                    return true;
                }
                    
            }

            return false; 
        }
        
        
        
        /// <summary>
        /// When running locally, this returns true without touching the file. In a pipeline, a
        /// missing file gives false; otherwise the subclass parse decides the result.
        /// </summary>
        public bool ProcessFile()
        {
            if (!m_bPipelineDetected)
            {
                CDebug.Log("Check Licence : Running local", ConsoleColor.Green); 
                return true;
            }
            
            if (!System.IO.File.Exists(m_strFile))
            {
                CDebug.Log("Check Licence : No File found", ConsoleColor.Yellow); 
                CDebug.Log(m_strFile); 
                return false;
            }
            
            return _ProcessFile(m_strFile); 
        }

        protected virtual bool _ProcessFile(string strSource)
        {
            return false;
        }

        public bool IsValid()
        {
            // if a pipeline is detected then a valid must be found, else always true 
            return (!m_bPipelineDetected || (m_bValid && !IsExpired()));
        }

        /// <summary>
        /// A missing date counts as expired, and the date must be strictly after today, so a date
        /// equal to today is already expired. IsValid only reaches this method after m_bValid is
        /// true, which means TryParse has already accepted the date and Parse here will not throw.
        /// </summary>
        private bool IsExpired()
        {
            if (m_customerDate == null)
                return true;

            var date = DateTime.Parse(m_customerDate);

            // Format yyyy-mm-dd
            if (DateTime.Today < date)
            {
                CDebug.Log("Expires after " + m_customerDate);
                return false;
            }

            CDebug.Error("Expired since " + m_customerDate);
            return true;
        }
    }
}
