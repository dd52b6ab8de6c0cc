/*
 * Looks for the TwinCAT ADS PowerShell module at two fixed install paths and passes the first one
 * found to the inherited addModule.
 */
using ElraTec.Generator.Base;

namespace ElraTec.Generator.Twincat
{
    class CPowershell : CPowershellBase
    {
        /// <summary>
        /// Static, so every instance shares the chosen path once any one of them has run
        /// CheckEnvironment.
        /// </summary>
        private static string strAdsModule;
        private readonly string strAdsModule1 = @"C:\TwinCAT\AdsApi\Powershell\TcXaeMgmt\TcXaeMgmt.dll"; 
        private readonly string strAdsModule2 = @"C:\Program Files\WindowsPowerShell\Modules\TcXaeMgmt\3.2.17\TcXaeMgmt.dll"; 
        
        private static  string m_strPowershellVersion = "";
        

        /// <summary>
        /// Skips the whole check when m_strPowershellVersion is non-empty. Otherwise the first path
        /// takes priority over the second. If neither file exists, it logs an error and returns
        /// without calling addModule, and strAdsModule keeps its previous value.
        /// </summary>
        protected override void CheckEnvironment()
        {
            if (m_strPowershellVersion != "")
                return;
            if(!System.IO.File.Exists(strAdsModule1))
            {
                if (!System.IO.File.Exists(strAdsModule2))
                {
                    CDebug.Error("Check Installation, missing AdsAPI (TcXaeMgmt.dll) !");
                    return;
                }

                strAdsModule = strAdsModule2; 
                
            }else
            {
                strAdsModule = strAdsModule1; 
            }    
            
            addModule(strAdsModule); 
            
        }

        
        
    }
}
