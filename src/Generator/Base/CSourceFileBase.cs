/*
 * Represents one source file that is rewritten line by line and records per-method line and branch
 * information for coverage export. PrepareTest reads the file, runs a warm-up pass through
 * PreCheck and then a second pass through CheckLine, whose results replace the lines written back.
 * Start, PreCheck and CheckLine are the hooks for derived classes, which record results through
 * the protected SetClassName, AddFunctionName and AddLineInfo. Static counters assign file
 * identifiers and track the longest file and the number of prepared files across all instances.
 */
using System.Collections.Generic;
using System.IO;
using ElraTec.Result.Cobertura;

namespace ElraTec.Generator.Base
{
    class CSourceFileBase : CFileBase
    {
        private int m_s32FileId;
        protected string m_strClass = "";

        private List<CMethod> m_Code = new List<CMethod>();
        private bool m_bExport;
        private CMethod m_ActualCode;

        // Identifier
        public static int m_s32Id = 0;
        /// <summary>
        /// 1-based number of the line being handled during the CheckLine pass of PrepareTest.
        /// </summary>
        protected uint m_s32LineCounter;
        public static uint m_s32MaxLines = 0;
        public static uint m_s32MaxPou = 0;
        protected enum ECode_t
        {
            eDeclaration,
            eImplementation,
            eIgnoreIt
        }

        //----------------------------------------------------------------------
        // Konstruktor
        // 
        //----------------------------------------------------------------------
        public CSourceFileBase(string strFile) : base(strFile)
        {
            // The static counter is shared by all instances, so identifiers run 1, 2, 3 and so on
            // after each ResetId.
            m_s32Id++;
            m_s32FileId = m_s32Id;
        }

        //----------------------------------------------------------------------
        // Setzt den FileIndex Zähler zurück
        // 
        //----------------------------------------------------------------------
        public static void ResetId()
        {
            m_s32Id = 0;
        }
        //----------------------------------------------------------------------
        // Soll die Datei exportiert werden?
        // 
        //----------------------------------------------------------------------
        public bool Export()
        {
            // Set only by PrepareTest; ExportInfo skips any file for which this is false.
            return m_bExport;
        }

        //----------------------------------------------------------------------
        // Ersetzt Code in Twincat-Sprachen
        // 
        //----------------------------------------------------------------------
        public bool PrepareTest()
        {
            m_s32MaxPou++;
            m_bExport = true;
            CDebug.Info($"PrepareTest {GetFileName()}");
            var lines = File.ReadAllLines(GetFullName());
            // newlines is the same array as lines, so each entry is overwritten only after the
            // loop has read it.
            string[] newlines = lines;
            m_s32LineCounter = 1;
            // Warmup for PreCheck
            Start();
            foreach (string line in lines)
            {
                PreCheck(line);
            }

            // Reset for bulk of code to be checked and changed
            Start();
            foreach (string line in lines)
            {
                // The counter is 1-based and maps to index counter - 1. After the loop it is one
                // past the line count (11 for a 10-line file), and that is the value compared with
                // the maximum below.
                newlines[m_s32LineCounter - 1] = CheckLine(line);
                m_s32LineCounter++;
            }

            File.WriteAllLines(GetFullName(), newlines);

            // The method still open at the end of the file is stored only here, because
            // AddFunctionName stores a method only when the next one starts.
            if (m_ActualCode != null)
            {
                m_Code.Add(m_ActualCode);
            }

            if (m_s32LineCounter > m_s32MaxLines)
            {
                m_s32MaxLines = m_s32LineCounter;
            }

            return true;
        }

        //----------------------------------------------------------------------
        // Fügt ein LineMarker hinzu
        // 
        //----------------------------------------------------------------------
        protected void AddLineInfo(uint Line, bool bBranch)
        {
            // Line info that arrives before any AddFunctionName call is logged and dropped.
            if (m_ActualCode == null)
            {
                CDebug.Error($"Missing ActualCode Instance :" + m_strClass);
            }
            else
            {
                m_ActualCode.AddLineInfo($"{Line}", bBranch);
            }
        }
        //----------------------------------------------------------------------
        // Wird beim Start aufgerufen für die Warmup 
        // PreCheck und für die Codemodifikation
        //----------------------------------------------------------------------
        protected virtual void Start()
        {
            return;
        }
        //----------------------------------------------------------------------
        // Erster Durchlauf zur Modifiation/Analyse des Codes
        // 
        //----------------------------------------------------------------------
        protected virtual void PreCheck(string strLine)
        {
            return;
        }

        public virtual string CheckLine(string strLine)
        {
            return strLine;
        }
        //----------------------------------------------------------------------
        // Identifier der Datei
        // 
        //----------------------------------------------------------------------
        public int GetIdentifier()
        {
            return m_s32FileId;
        }

        //----------------------------------------------------------------------
        // Setzt den Klassennanem
        // 
        //----------------------------------------------------------------------
        protected void SetClassName(string strValue)
        {
            CDebug.Info($"Class : {strValue}");
            m_strClass = strValue;
        }

        //----------------------------------------------------------------------
        // Fügt einen neuen Funktionsnamen hinzu
        // 
        //----------------------------------------------------------------------
        protected void AddFunctionName(string strValue)
        {
            if (m_ActualCode != null)
            {
                m_Code.Add(m_ActualCode);
            }
            // Storing the previous method first keeps m_Code in the order the functions appear in
            // the file.
            m_ActualCode = new CMethod(strValue);
        }
        //----------------------------------------------------------------------
        // Liste der Funktionen in der Datei
        // 
        //----------------------------------------------------------------------
        public string[] GetFunctionList()
        {
            List<string> retVal = new List<string>();
            foreach (CMethod info in m_Code)
            {
                retVal.Add(info.GetName());
            }

            return retVal.ToArray();
        }

        //----------------------------------------------------------------------
        // Gibt den ClassName zurück
        // 
        //----------------------------------------------------------------------
        public string GetClassName()
        {
            return m_strClass;
        }

        public CMethod[] GetCodeInfo()
        {
            return m_Code.ToArray();
        }
    }
}
