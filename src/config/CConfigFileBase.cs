/*
 * Base for configuration files: Read first validates the file against its XML schema and only then
 * calls the virtual Parse that derived classes override. Validation reads the whole document once;
 * errors reach a static callback that clears a shared flag, while warnings are only logged.
 */
using System.IO;
using System.Xml;
using System.Xml.Schema;

namespace ElraTec.config
{
    class CConfigFileBase
    {
        /// <summary>
        /// Static, as the validation callback is; reset at the start of each validation.
        /// </summary>
        private static bool m_bValidFile = true;
        protected string m_strPath;

        //----------------------------------------------------------------------
        // Konstruktor
        // 
        //----------------------------------------------------------------------
        public CConfigFileBase(string strPath)
        {
            m_strPath = strPath;
        }

        public void Read()
        {
            try
            {
                // A file that fails validation is logged as invalid and never parsed; a missing
                // file reaches the caller as FileNotFoundException.
                if (ValidateFile(m_strPath))
                {
                    if (false == Parse())
                    {
                        CDebug.Error("Error while parsing file");
                    }
                }
                else
                {
                    CDebug.Error("Invalid config file");
                }
            }
            catch (FileNotFoundException fne)
            {
                throw fne;
            }
        }

        protected virtual bool Parse()
        {
            // The base has nothing to parse, so Read reports a parse error unless a derived class
            // overrides this.
            return false;
        }

        private bool ValidateFile(string strPath)
        {
            if (false == File.Exists(strPath))
            {
                CDebug.Error("File does not exist");
                throw new FileNotFoundException($"{strPath} is missing");
            }

            ValidationEventHandler eventHandler = ValidationCallBack;
            XmlReaderSettings readerSettings = new XmlReaderSettings();
            readerSettings.ValidationType = ValidationType.Schema;
            // Schemas are taken from an inline schema or from the document's schema-location
            // attributes.
            readerSettings.ValidationFlags |= System.Xml.Schema.XmlSchemaValidationFlags.ProcessInlineSchema;
            readerSettings.ValidationFlags |= System.Xml.Schema.XmlSchemaValidationFlags.ProcessSchemaLocation;
            readerSettings.ValidationFlags |= System.Xml.Schema.XmlSchemaValidationFlags.ReportValidationWarnings;
            readerSettings.ValidationEventHandler += eventHandler;
            m_bValidFile = true;

            try
            {
                using (XmlReader reader = XmlReader.Create(strPath, readerSettings))
                {
                    // Reading to the end is what drives validation; each problem found triggers
                    // ValidationCallBack.
                    while (reader.Read())
                    {
                    }
                }
            }
            catch (XmlException invP)
            {
                // Malformed XML counts as invalid instead of propagating.
                m_bValidFile = false;
                CDebug.Error("Failed to read XML File " + strPath);
                CDebug.Error(invP.Message);

            }
            catch (FileNotFoundException fne)
            {
                throw fne;
            }
            return m_bValidFile;
        }

        private static void ValidationCallBack(object sender, ValidationEventArgs args)
        {
            if (args.Severity == XmlSeverityType.Warning)
            {
                CDebug.Warn(args.Message);
            }
            else
            {
                // Any severity other than warning marks the file invalid.
                m_bValidFile = false;
                CDebug.Error("\tValidation error: " + args.Message);
            }
        }
    }
}
