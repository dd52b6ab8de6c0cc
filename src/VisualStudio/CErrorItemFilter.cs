/*
 * Groups entries from the Visual Studio Error List by file name. Each file name maps to a list of
 * "line : description" strings. The constructor fills the map once from the COM collection.
 * Callers can then read it by key, log it at Info level or write it to a text file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ElraTec.VisualStudio
{
    class CErrorItemFilter
    {
        private Dictionary<string, List<string>> m_MessageList = new Dictionary<string, List<string>>();

        public CErrorItemFilter( EnvDTE80.ErrorItems items )
        {
            if (items != null)
                Filter(items);
        }

        private void Filter( EnvDTE80.ErrorItems items)
        {
            if (items.Count > 0)
            {
                // The ErrorItems COM collection is 1-based, so the loop runs from 1 to Count
                // inclusive.
                for( int s32Index = 1; s32Index <= items.Count; s32Index++ )
                { 
                    EnvDTE80.ErrorItem errorItem = items.Item ( s32Index );
                    // replace Solution name with generated filename

                    string strFilename = errorItem.FileName;

                    // When a name holds several paths separated by semicolons, only the last one
                    // is kept. For example, "a.sln;b.st" is stored under "b.st".
                    if (strFilename.Contains( ";" ))
                    {
                        string[] strSinglePath = strFilename.Split(';');

                        if( strSinglePath.Length > 0 )
                            strFilename = strSinglePath[strSinglePath.Length - 1];
                    }
                    if (!m_MessageList.ContainsKey(strFilename))
                    {
                        m_MessageList.Add(strFilename, new List<string>());
                    }

                    m_MessageList[strFilename].Add( errorItem.Line.ToString() + " : " + errorItem.Description);
                }
            }
            else
            {
                CDebug.Info("CErrorItemFilter::Filter : ErrorList is empty.");
            }
        }

        public Dictionary<string, List<string>>.KeyCollection GetKeys()
        {
            return m_MessageList.Keys;
        }

        public string[] GetDescription( string strKey)
        {
            if(m_MessageList.ContainsKey( strKey ))
            {
                return m_MessageList[strKey].ToArray();
            }
            // An unknown key returns null rather than an empty array.
            return null;
        }

        public void LogItems()
        {
            foreach(string key in m_MessageList.Keys)
            {
                CDebug.Info(key);

                foreach( string strMessage in m_MessageList[key].ToArray() )
                {
                    CDebug.Info("   " + strMessage);
                }
            }
        }
        public void SaveItems(string strFile)
        {
            if (File.Exists(strFile))
                File.Delete(strFile);
                      
            // Opening and closing at once leaves an empty file, so each AppendAllText below adds
            // CRLF-terminated lines to a fresh file. A build with no entries gets a single success
            // line.
            FileStream Stream = File.OpenWrite(strFile);
            Stream.Close();

            if (m_MessageList.Keys.Count == 0)
            {
                File.AppendAllText(strFile, "Build ok, no Errors!\r\n");
                return;
            }

            foreach (string key in m_MessageList.Keys)
            {
                File.AppendAllText(strFile, key + "\r\n");

                foreach (string strMessage in m_MessageList[key].ToArray())
                {
                    File.AppendAllText(strFile, strMessage + "\r\n");
                }
            }
        }
    }
}
