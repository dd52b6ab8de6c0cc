/*
 * Reads a .lic license. It decrypts the file with CAesFile, loads the text as XML and takes the
 * customer id and expiry date from the attributes of the sccx/customer element. The values go into
 * the base class fields that IsValid checks later. This method checks only that the date parses,
 * not whether it has passed.
 */
using System;
using System.Xml;

namespace ElraTec.License
{
public class CLicenseLic : CLicense
{
protected override bool _ProcessFile(string strSource)
{
    CDebug.Log("Validate " + strSource);
        CAesFile aes = new CAesFile(strSource);
        XmlDocument xml = new XmlDocument();
        // Decryption and XML errors are not caught here; they propagate to the caller of
        // ProcessFile.
        xml.LoadXml(aes.GetData()); 
        
        XmlNode node = xml.SelectSingleNode("sccx");
        if (node != null)
        {
    XmlNode custNode = node.SelectSingleNode("customer");
    if (custNode == null)
    {
        CDebug.Error("File invalid <customer> missing");
        return false; 
    }
        m_customerId = custNode.Attributes["id"]?.InnerText;
        m_customerDate = custNode.Attributes["expires"]?.InnerText;

        if (string.IsNullOrEmpty(m_customerDate))
        {
            CDebug.Error("File invalid <expires> missing");
            return false;
        }
            

        // TryParse uses the current culture, the same as DateTime.Parse in IsExpired, so any date
        // accepted here also parses there.
        m_bValid = DateTime.TryParse(m_customerDate, out DateTime result);
        if (!m_bValid)
        {
            CDebug.Error("Wrong Format : " + m_customerDate);
            CDebug.Error("Licensefile invalid, sorry!"); 
        }
        else
        {
            CDebug.Log("Licensefile valid for :" + m_customerId); 
        }

        return m_bValid;
        }

        CDebug.Error("Licensefile invalid or not readable, sorry!");
        return false;
        
        }

    }

    }
