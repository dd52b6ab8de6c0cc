/*
 * Tracks a build through DTE events so a caller can poll for completion and read its duration.
 * BuildBegin stores the start time and clears the finished flag. BuildDone computes the elapsed
 * seconds and sets the flag. The begin and done messages write to the same console line.
 */
using EnvDTE;
using EnvDTE80;
using System;

namespace ElraTec.VisualStudio
{
   class CEventHandler
    {
        private bool m_bFinished = false;
        private DateTime m_sStartTime;
        private double m_r32Time;
        // The event sources are kept here; otherwise they can be collected and stop firing.
        private DTEEvents m_DteEvents;
        private SolutionEvents m_SolutionEvents;
        private BuildEvents m_BuildEvents;

        public void AttachEvents( DTE dte )
        {
            if ( dte == null)
                return;

            CDebug.Info("CEventHandler : Attach Tool Events");

            m_DteEvents = dte.Events.DTEEvents;
            m_SolutionEvents = dte.Events.SolutionEvents;
            m_BuildEvents = dte.Events.BuildEvents;
            m_DteEvents.OnStartupComplete += StartupComplete;
            m_SolutionEvents.Opened       += SolutionReady;
            m_BuildEvents.OnBuildDone     += BuildDone;
            m_BuildEvents.OnBuildBegin += BuildBegin;
        }

        private void StartupComplete()
        {
            CDebug.Info("CEventHandler : Startup Complete");
        }

        private void SolutionReady()
        {
            CDebug.Info("CEventHandler : Solution Ready");
        }

        private void BuildBegin(vsBuildScope Scope, vsBuildAction Action )
        {
            if (Action == vsBuildAction.vsBuildActionClean)
            {
                // Begin messages have no line break, so the green "....... Done!" from BuildDone
                // completes the same line, for example "Start Build!....... Done!".
                CDebug.Log("Start Clean!", ConsoleColor.Gray, true);
            }
            if (Action == vsBuildAction.vsBuildActionBuild)
            {
                CDebug.Log("Start Build!", ConsoleColor.Gray, true);
            }
            if (Action == vsBuildAction.vsBuildActionRebuildAll)
            {
                CDebug.Log("Start Rebuild!", ConsoleColor.Gray, true); 
            }

            // The timer and flag are reset for every build action, including ones that log nothing
            // above.
            m_sStartTime = DateTime.Now;
            Finished(false);
        }


        private void BuildDone(vsBuildScope Scope, vsBuildAction Action)
        {
            if (Action == vsBuildAction.vsBuildActionClean)
            {
                CDebug.Log("....... Done!", ConsoleColor.Green);
            }
            if (Action == vsBuildAction.vsBuildActionBuild)
            { 
                CDebug.Log("....... Done!", ConsoleColor.Green);
            }
            if (Action == vsBuildAction.vsBuildActionRebuildAll)
            { 
                CDebug.Log("....... Done!", ConsoleColor.Green);
            }

            // Elapsed seconds since the last BuildBegin. For example, a begin at 10:00:00 and a
            // done at 10:00:42.5 give 42.5.
            m_r32Time = (DateTime.Now - m_sStartTime).TotalSeconds;
            Finished(true);
        }

        /// <summary>
        /// This is public so a caller can clear the flag before starting a build and then wait for
        /// BuildDone to set it.
        /// </summary>
        public void Finished(bool bValue)
        {
            m_bFinished = bValue;
        }

        public bool HasFinished()
        {
            return m_bFinished;
        }

        public double getTime()
        {
            return m_r32Time;
        }
        
    }
}
