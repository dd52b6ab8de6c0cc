/*
 * Writes a fixed JUnit-style XML skeleton, testsuites then testsuite then one testcase, into a
 * writer supplied by the caller. The suite name comes from the inherited strName. The one
 * constructor string fills every other suite attribute, and the testcase fields are left empty.
 */
using ElraTec.Result.Base;
using System.Xml;

namespace ElraTec.Result.JUnit
{
    class CExport : CResultFile
    {
        private string m_strData;
        public CExport( string strData)
        {
            m_strData = strData;
        }

        public override bool AddStatistic(XmlTextWriter xml)
        {
            xml.WriteStartElement("testsuites");
                xml.WriteStartElement("testsuite");
                xml.WriteAttributeString("name", strName);
                // The same m_strData value goes into tests, disabled, errors, failures, hostname,
                // id and package alike.
                xml.WriteAttributeString("tests", m_strData);
                xml.WriteAttributeString("disabled", m_strData);
                xml.WriteAttributeString("errors", m_strData);
                xml.WriteAttributeString("failures", m_strData);
                xml.WriteAttributeString("hostname", m_strData);
                xml.WriteAttributeString("id", m_strData);
                xml.WriteAttributeString("package", m_strData);

                xml.WriteStartElement("testcase");
                    xml.WriteAttributeString("name", "");
                    xml.WriteAttributeString("assertions", "");
                    xml.WriteAttributeString("classname", "");
                    xml.WriteAttributeString("time", "");
                    // A null value makes the writer emit an empty element, so passed and skipped
                    // appear as self-closing tags.
                    xml.WriteElementString("passed", null);
                    xml.WriteElementString("skipped", null);
                    xml.WriteStartElement("failure");
                        xml.WriteAttributeString("message", "");
                    xml.WriteEndElement();

                // These three end calls close testcase, testsuite and testsuites in that order,
                // after failure was closed above.
                xml.WriteEndElement();
            xml.WriteEndElement();
            xml.WriteEndElement();


            return true;
        }
    }
}
