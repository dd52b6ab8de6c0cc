/*
 * Keeps a file location as a directory part and a file-name part, where the file name must end in
 * the extension given by the virtual GetFileEnding. The constructor splits the path only when it
 * already ends in that extension. Otherwise SearchFile treats the stored path as a directory and
 * picks a matching file from the whole tree below it. GetFullName joins the two parts again, and
 * Open, Close and Exists all act on that joined name.
 */
using System;
using System.IO;


namespace ElraTec.Generator.Base
{
    /// <summary>
    /// Splits a path into directory and file name, at a backslash or a slash.
    /// </summary>
    class CFileBase
    {
        public CFileBase (string strPath)
        {
            m_strPath = strPath;

            // GetFileEnding is virtual and runs here in the base constructor, so a subclass
            // override takes effect before the subclass constructor body. An ending given with or
            // without a dot, such as "st" or ".lpr", is given a leading dot.
            string ending = GetFileEnding();
            if(!ending.StartsWith("."))
            {
                ending = "."+ending;
            }
            // Example: "C:\proj\app.lpr" gives m_strFile "app.lpr" and m_strPath "C:\proj". A path
            // that does not end in the extension is kept whole, and m_strFile stays null until
            // SearchFile sets it.
            if(m_strPath.EndsWith(ending))
            {
                CDebug.Info("CFileBase : "+ m_strPath);
                var myStrings = m_strPath.Split(new char[] { '\\', '/' });
                if (myStrings.Length > 0)
                {
                    m_strFile= myStrings[myStrings.Length-1];
                }

                m_strPath= m_strPath.Replace("\\"+m_strFile,"").Replace("/"+m_strFile,"");
            }
        }

        public bool SearchFile()
        {
            return SearchFile(m_strPath);
        }

        /// <summary>
        /// The public overload passes m_strPath back in, so both entry points share this logic. A
        /// non-null argument becomes the new stored path before the search.
        /// </summary>
        bool SearchFile(string strPath)
        {
            string ending = GetFileEnding();
            if(!ending.StartsWith("."))
            {
                ending = "."+ending;
            }
            if(strPath!= null)
            {
                m_strPath = strPath;
            }
            if(m_strPath== null)
            {
                CDebug.Error("No Path or Filename configured!");
                return false;
            }
            // With several matches the last one in the GetFiles order wins. With none, no file
            // name is set and false is returned.
            if(!strPath.EndsWith(ending))
            {
                // Searches recursively for "*" plus the extension. The chosen full file path then
                // goes through the same split as in the constructor.
                string[] files = Directory.GetFiles(strPath, "*"+ending, SearchOption.AllDirectories);
                if(files.Length!=0)
                {
                    m_strPath = files[files.Length-1];
                }
                else
                {
                    CDebug.Error("No "+ending+" file found in "+strPath);
                    return false;
                }
            }
            var myStrings = m_strPath.Split(new char[] { '\\', '/' });
            if (myStrings.Length > 0)
            {
                m_strFile= myStrings[myStrings.Length-1];
                CDebug.Info("Found File : "+m_strFile);
            }
            // Replace removes every "\name" and "/name" occurrence, including one that occurs
            // earlier in the path.
            m_strPath= m_strPath.Replace("\\"+m_strFile, "").Replace("/"+m_strFile, "");
            return true;
        
        }

      public virtual string GetFileEnding()
        {
            return "";
        }
        public string GetFileName()
        {
            return m_strFile;
        }
        public string GetPath()
        {
            return m_strPath;
        }
        public string GetFullName()
        {
            // Example: path "C:\proj" and file "app.lpr" give "C:\proj\app.lpr". A path that
            // already ends in a backslash gets no second one, but a path ending in '/' still gets
            // a backslash appended.
            string retVal= m_strPath+m_strFile;
            if(!m_strPath.EndsWith("\\"))
            {
                retVal= m_strPath+"\\"+m_strFile;
            }
            return retVal;
        }

        public bool Open()
        {
            // File.OpenRead throws if the file cannot be opened. On success the stream stays in
            // m_file until Close releases it.
            m_file = File.OpenRead(GetFullName());
            return m_file!= null;
        }

        public bool Close()
        {
            // Close needs an earlier successful Open, because m_file is null otherwise. Clearing
            // m_file lets a later Open start fresh.
            m_file.Close();
            m_file= null;
            return true;
        }

        public bool Exists()
        {
            return File.Exists(GetFullName());
        }

       FileStream m_file;

       /// <summary>
       /// Holds the directory part after a split, or the whole configured path before one.
       /// </summary>
       string m_strPath;
       /// <summary>
       /// Holds the file-name part, which is null until the constructor or SearchFile splits a
       /// path.
       /// </summary>
       string m_strFile;
    }
}
