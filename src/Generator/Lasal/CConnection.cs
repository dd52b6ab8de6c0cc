/*
 * Keeps one controller connection handle in m_ConnectionHandle, which Connect opens and Disconnect
 * closes and resets to zero. Every other method passes that handle to Lasal32 calls, so Connect
 * has to succeed before values are read or written, the CPU state is queried, or files are
 * transferred or deleted. Variables are looked up by name to a Lasal id before each read or write,
 * and values cross as unsigned 32-bit numbers converted to and from decimal strings. Failures are
 * logged through CDebug and reported to the caller as false or as INVALID.
 */
using System;
using System.IO;
using ElraTec.Generator.Base;
using OnlineSigmatek;

namespace ElraTec.Generator.Lasal
{
    class CConnection : CConnectionBase
    {
        /// <summary>
        /// Its constructor allocates eight-byte Name and Ext buffers and stores the attribute, date
        /// and size, each of which defaults to zero.
        /// </summary>
        struct sFileInfo_t
        {
            byte[] Name;
            byte[] Ext;
            byte Attribute;
            int Date;
            int Size;

            public sFileInfo_t(byte[] name, byte[] ext, byte attr = 0, int date = 0, int size = 0)
            {
                Name = new Byte[8];
                Ext = new Byte[8];

                Attribute = attr;
                Date = date;
                Size = size;
            }
        };
        /// <summary>
        /// Refreshed from GetDescCrc on each successful Connect and written to the log together
        /// with the address.
        /// </summary>
        private UInt32 m_u32Checksum;
        /// <summary>
        /// Zero means no handle is open, which is why Connect only calls Disconnect when this is
        /// non-zero.
        /// </summary>
        private Int32 m_ConnectionHandle;

        /// <summary>
        /// Passed as the mode argument to LslFileDeleteH: DeleteFile uses this value (0) and
        /// DeleteDirectory uses LSL_DELETE_DIR (1).
        /// </summary>
        readonly UInt32 LSL_DELETE_FILE = 0; /* delete file             */
        readonly UInt32 LSL_DELETE_DIR = 1; /* delete directory        */

        public override bool Connect(String strIp)
        {
            // A handle left open by an earlier Connect is closed first, and a handle that cannot go
            // online is closed again.
            if (m_ConnectionHandle != 0)
            {
                Disconnect();
            }
            m_ConnectionHandle = Lasal32.OcbOpen();
            if(Lasal32.OnlineH(m_ConnectionHandle, "TCP:" + strIp, 0, 0, 0, 0))
            {
                m_u32Checksum = Lasal32.GetDescCrc(m_ConnectionHandle);
                CDebug.Info("Connected to " + strIp + " Controller - CRC = " + m_u32Checksum.ToString());
                return true;
            }
            // A handle that fails to go online is closed here, so m_ConnectionHandle is back to 0
            // when false is returned.
            Disconnect();
            return false;
        }

        /// <summary>
        /// Takes the handle offline and closes it without first checking it, then zeroes it so the
        /// next Connect does not close it a second time; always returns true.
        /// </summary>
        public override bool Disconnect()
        {
            Lasal32.OfflineH(m_ConnectionHandle);
            Lasal32.OcbClose(m_ConnectionHandle);
            m_ConnectionHandle = 0;
            return true;
        }


        /// <summary>
        /// Resolves the variable id and parses strValue as UInt32, so "42" writes 42, while a
        /// negative or non-numeric string throws from UInt32.Parse before any write is tried.
        /// </summary>
        public override bool WriteValue(String strVarName, String strValue)
        {
            UInt32 u32LasalId = Lasal32.GetLasalIdH(m_ConnectionHandle, strVarName);
           
            Boolean bAccessDenied;
            
            UInt32 u32Val = UInt32.Parse(strValue);
            

            if(Lasal32.CallWriteMethodOfServerH(m_ConnectionHandle, u32Val, u32LasalId, out bAccessDenied))
            {
               
                return true;
            }

            CDebug.Error("Failed to write " + strVarName);
            // The access-denied flag is only inspected after a failed write, adding a second log
            // line.
            if (bAccessDenied)
            {
                CDebug.Error("Access denied!");
            }
            return false;
        }

        /// <summary>
        /// On success returns the value as a decimal string, for example 3 becomes "3"; on failure
        /// returns INVALID, which CGenerator.getTestLibState recognises and does not log as a
        /// format error.
        /// </summary>
        public override String ReadValue(String strVarName)
        {
            UInt32 u32LasalId = Lasal32.GetLasalIdH(m_ConnectionHandle, strVarName);
            
            UInt32 u32Val;

            if (Lasal32.CallReadMethodOfServerH(m_ConnectionHandle, out u32Val, u32LasalId))
            {

                return u32Val.ToString();
            }

            CDebug.Error("Failed to read " + strVarName);
            return INVALID;
        }

        /// <summary>
        /// Returns true for every CPU state other than Run, so any stop or fault of the controller
        /// counts as an exception here.
        /// </summary>
        public override bool CheckEception()
        {
            Lasal32.CpState state = GetState();
            if (state == Lasal32.CpState.Run) return false;

            return true;
        }

        /// <summary>
        /// Checks in order that the handle is online, that IsPlcRun reports running, and that the
        /// CPU state is Run; only the first failure is logged as an error.
        /// </summary>
        public override bool isRunning()
        {
            if(Lasal32.IsOnlineH(m_ConnectionHandle) == false)
            {
                CDebug.Error("Controller is not connected!");
                return false;
            }

            if (!Lasal32.IsPlcRun(m_ConnectionHandle)) return false;

            Lasal32.CpState state = GetState();

            if(state != Lasal32.CpState.Run)
            {
                CDebug.Log("Controller is not in RUN State!");
                return false;
            }

            
            return true;
        }
        public Lasal32.CpState GetState()
        {
            
            Lasal32.CpState state;
            // The state is whatever GetCpuStatusH writes to its out parameter; the call's own
            // return value is not inspected.
            Lasal32.GetCpuStatusH(m_ConnectionHandle, out state);
            return state;
        }

        /// <summary>
        /// Works in two steps: FileInfoH supplies the size of the controller file, and FileLoadH
        /// then fills a buffer of exactly that size, which File.WriteAllBytes writes over the local
        /// file.
        /// </summary>
        public override Boolean ReadFile(String strFileToLoad, String strFileToSave)
        {

            byte[] result = new Byte[266];
            UInt32 u32_Size = 0;
            UInt32 u32_Zero = 0;
            Lasal32.DDeAttribute attr;
            if(Lasal32.FileInfoH(m_ConnectionHandle, strFileToLoad, out u32_Size, out u32_Zero, out u32_Zero, out attr) == false)
            {
                CDebug.Error("Failed to get Fileinfo " + strFileToLoad);
                return false;
            }

            // The buffer is sized exactly to the reported length, so a file of 1024 bytes is
            // loaded into a 1024-byte array.
            result = new byte[u32_Size];

            if (Lasal32.FileLoadH(m_ConnectionHandle, result, strFileToLoad, u32_Size, null, 0))
            {
                File.WriteAllBytes(strFileToSave, result);
                CDebug.Info("Save File to " + strFileToSave);
                return true;
            }

            CDebug.Error("Failed to save File " + strFileToSave);

            return false;
        }

        /// <summary>
        /// Deletes a single file in LSL_DELETE_FILE mode; on failure the error code returned
        /// through the out parameter is logged.
        /// </summary>
        public override Boolean DeleteFile(String strFile)
        {

            int error_Value;

            if (Lasal32.LslFileDeleteH(m_ConnectionHandle, strFile, LSL_DELETE_FILE, out error_Value) == true)
            {
                CDebug.Info("Delete File " + strFile);
                return true;
            }

            CDebug.Error("Failed to delete File " + strFile);
            CDebug.Error("Errorcode : " + error_Value.ToString());
            return false;
        }

        /// <summary>
        /// Same call as DeleteFile but with LSL_DELETE_DIR mode; this method is not part of the
        /// base class interface.
        /// </summary>
        public Boolean DeleteDirectory(String strDirectory)
        {

            int error_Value;

            if (Lasal32.LslFileDeleteH(m_ConnectionHandle, strDirectory, LSL_DELETE_DIR, out error_Value) == true)
            {
                CDebug.Info("Remove Directory " + strDirectory);
                return true;
            }

            CDebug.Error("Failed to delete Directory " + strDirectory);
            CDebug.Error("Errorcode : " + error_Value.ToString());
            return false;
        }
    }
}
