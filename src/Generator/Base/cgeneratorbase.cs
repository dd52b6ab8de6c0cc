/*
 * Drives one job through its stages in a fixed order: generate or build, run, library, test
 * object, then analysis followed by result creation. Each stage is gated by a flag on the CJobItem
 * passed to SetJob, so SetJob must be called before Execute. Subclasses supply the stages by
 * overriding the protected virtual methods. Their base versions all return eError, so an enabled
 * stage that is not overridden fails the job. Any stage returning eError makes Execute throw a
 * JobFailedException with its own negative return code, from -10 to -16.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

using Alphaleonis.Win32.Filesystem;

using ElraTec.Factory;
using ElraTec.config;

namespace ElraTec.Generator.Base
{
    class CGeneratorBase : CObjectBase
    {
        /// <summary>
        /// This field is static, so each SetJob call replaces the connection seen by every
        /// generator instance.
        /// </summary>
        protected static CConnectionBase m_Connection;
        protected ProcessStartInfo           m_Info;
        protected ElraTec.config.CJobItem m_Job;
        protected Process                    m_Process;

        public void SetTask(Task task)
        {
            m_TaskReference = task;
        }

        /// <summary>
        /// With a task set through SetTask, this blocks until that task finishes and ignores
        /// s32Time. Without one, it sleeps s32Time milliseconds.
        /// </summary>
        protected void Wait(int s32Time)
        {
            if (m_TaskReference != null)
            {
                m_TaskReference.Wait();
            }
            else
            {
                Thread.Sleep(s32Time);
            }
        }
        public void Execute()
        {
            EState_t state;
            int retCode = 0;
            // Generation takes precedence. When Generate is set, Build() is never called here; the
            // job's Build flag is passed to CreateApplication instead, and failure gives -10. Only
            // without generation does an enabled Build run, with failure giving -11.
            if (m_Job.Generate())
            {
                if (CreateApplication(m_Job.Build()) == EState_t.eError)
                {
                    retCode = -10;
                    JobFailedException ex = new JobFailedException("Create Application Failed");
                    ex.SetReturncode(retCode);
                    throw ex;
                }
            }
            else if (m_Job.Build() == true && Build() == EState_t.eError)
            {
                retCode = -11;
                JobFailedException ex = new JobFailedException("Build Application Failed");
                ex.SetReturncode(retCode);
                throw ex;
            }
            if (m_Job.Run() == true && RunApplication() == EState_t.eError)
            {
                retCode = -12;
                JobFailedException ex = new JobFailedException("Run Application Failed");
                ex.SetReturncode(retCode);
                throw ex;
            }
            if (m_Job.Library() && CreateLibrary() == EState_t.eError)
            {
                retCode = -13;
                JobFailedException ex = new JobFailedException("Create Library Failed");
                ex.SetReturncode(retCode);
                throw ex;
            }
            if (m_Job.Testobject())
            {
                // ResetId runs before CreateTestObject so the static state in CSourceFileBase
                // starts anew for this job. The file and line counts logged afterwards are read
                // from that class.
                CSourceFileBase.ResetId();
                if (CreateTestObject() == EState_t.eError)
                {
                    retCode = -14;
                    JobFailedException ex = new JobFailedException("Create Testobject Failed");
                    ex.SetReturncode(retCode);
                    throw ex;
                }
                CDebug.Info("++++++++++++ Result ++++++++++++");
                CDebug.Info("Found Files   :" + CSourceFileBase.m_s32MaxPou.ToString());
                CDebug.Info("Maximum Lines :" + CSourceFileBase.m_s32MaxLines.ToString());

            }
            if (m_Job.Analyse() == true)
            {
                // Polls RunTest until it reports eDone, pausing through Wait between calls. eIdle
                // and eBusy both count as still active, while eError aborts with -15. CreateResult
                // is called only after eDone.
                for (state = RunTest(); state != EState_t.eDone; state = RunTest())
                {
                    if (state == EState_t.eError)
                    {
                        retCode = -15;
                        JobFailedException ex = new JobFailedException("Testrun Failed");
                        ex.SetReturncode(retCode);
                        throw ex;
                    }
                    else
                    {
                        CDebug.Info("Test aktiv.....");
                    }
                    Wait(1000);
                }
                if (CreateResult() == EState_t.eError)
                {
                    retCode = -16;
                    JobFailedException ex = new JobFailedException("Create Result Failed");
                    ex.SetReturncode(retCode);
                    throw ex;
                }
            }
        }
        public bool SetJob(CJobItem job)
        {
            m_Job = job;
            // The factory chooses the connection type from the job's tool chain.
            m_Connection = CFactory.Instance().CreateConnection(m_Job.ToolChain());
            return true;
        }

        protected virtual EState_t Build()
        {
            return EState_t.eError;
        }
        protected virtual EState_t CreateLibrary()
        {
            return EState_t.eError;
        }
        protected virtual EState_t CreateApplication(bool build)
        {
            return EState_t.eError;
        }
        protected virtual EState_t RunApplication()
        {
            return EState_t.eError;
        }
        protected virtual EState_t CreateTestObject()
        {
            return EState_t.eError;
        }
        protected virtual EState_t RunTest()
        {
            return EState_t.eError;
        }
        protected virtual EState_t CreateResult()
        {
            return EState_t.eError;
        }

        public string GetInstallPath()
        {
            return m_strHome;
        }
        public CGeneratorBase()
        {
           // Derives the install path from the executable's location by stripping a trailing
           // Generator\bin executable segment, written with either separator. Locations under
           // bin\Debug or bin\Release are then replaced by fixed paths. Those two checks match
           // only backslash-separated paths.
           m_strHome= System.Reflection.Assembly.GetExecutingAssembly().Location;
           if (m_strHome.Contains("Generator\\bin") || m_strHome.Contains("Generator/bin"))
           {
               m_strHome = m_strHome.Replace(@"Generator\bin\ElraTec.exe", "").Replace("Generator/bin/ElraTec.exe", "");
           }
           if (m_strHome.Contains("bin\\Debug"))
           {
               m_strHome = @"C:\\Norbevex";
           }
           if (m_strHome.Contains("bin\\Release"))
           {
               m_strHome = @"Z:\1000_Internes\1000_Framework\Generator\master\NorbevexGenerator";
           }
        }

        /// <summary>
        /// A null argument or a missing source returns false before any copy is attempted.
        /// Directory here is the AlphaFS type from the using directive, not System.IO.
        /// </summary>
        protected bool CopyDirectory(string strSource, string strDestination, bool recursive)
        {
            if(strSource== null)
            {
                return false;
            }
            if(strDestination== null)
            {
                return false;
            }
            if(!Directory.Exists(strSource))
            {
                CDebug.Error("Source directory not found: " +strSource);
                return false;
            }
            Directory.Copy(strSource, strDestination, true);
            return true;
        }

        /// <summary>
        /// Deletes the tree recursively if it exists. A directory that is already missing still
        /// counts as success.
        /// </summary>
        protected bool RemoveDirectory(string strPath)
        {
            CDebug.Info("RemoveDirectory : "+ strPath);

            if(Directory.Exists(strPath))
            {
                Directory.Delete(strPath, true);
            }
            return true;
        }

        /// <summary>
        /// SetTask sets this field, which decides how Wait pauses between RunTest polls.
        /// </summary>
        protected Task m_TaskReference;

        string m_strHome;
        /// <summary>
        /// In Execute, eDone ends the RunTest polling loop and eError aborts any stage. eIdle and
        /// eBusy are treated the same way.
        /// </summary>
        public enum EState_t
        {
            eIdle,
            eBusy,
            eDone,
            eError
        }

    }
}
