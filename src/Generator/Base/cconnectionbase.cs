/*
 * Sets the default behaviour for connections that CGeneratorBase.SetJob gets from CFactory for
 * each tool chain. Every operation reports failure, either false or the INVALID marker, except
 * Disconnect, which reports success.
 */
using ElraTec.Factory;


namespace ElraTec.Generator.Base
{
    class CConnectionBase : CObjectBase
    {
        /// <summary>
        /// ReadValue returns this marker when no value was read, so a failed read in this base
        /// class never yields null.
        /// </summary>
        public readonly string INVALID = "invalid";
        public virtual bool  Connect(string strIp)
        {
            return false;
        }
        public virtual bool  Disconnect()
        {
            return true;
        }
        public virtual bool  WriteValue(string strVarName, string strValue)
        {
            return false;
        }
        public virtual string ReadValue(string strVarName )
        {
            return INVALID;
        }
        public virtual bool CheckEception()
        {
            return false;
        }
        public virtual bool isRunning()
        {
            return false;
        }
        public virtual bool ReadFile(string strFileToLoad, string strFileToSave)
        {
            return false;
       }
        public virtual bool DeleteFile(string strFileToDelete)
        {
            return false;
        }
    }
}
