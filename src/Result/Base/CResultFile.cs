/*
 * Base class for result writers. The default AddStatistic writes nothing and reports success.
 */
using System.Xml;

namespace ElraTec.Result.Base
{
    class CResultFile
    {

        protected string strName = "";
        protected string strFile = "";

        public virtual bool AddStatistic(XmlTextWriter xml)
        {


            return true;
        }
    }
}
