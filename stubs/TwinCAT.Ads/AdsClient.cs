// Stand-in for the TwinCAT ADS client library (TwinCAT.Ads): variables of the controller
// folder that the AMS NetId names (see Stubs.Controller.Target), with the reactions of the test
// library on the controller: GVL_Test.bStart TRUE sets GVL_Test.bReady TRUE, PRG_SccX.i_bStart
// TRUE sets PRG_SccX.o_eState to 6.
using System;
using System.Collections.Generic;
using Stubs.Controller;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Handles here are the list position plus one, so a name gets a new handle on each call and 0
    /// is never issued; the real client gets its handles from the ADS server.
    /// </summary>
    public enum AdsState
    {
        Invalid, Idle, Reset, Init, Start, Run, Stop, SaveConfig, LoadConfig, PowerFailure,
        PowerGood, Error, Shutdown, Suspend, Resume, Config, Reconfig, Stopping, Incompatible, Exception
    }

    public enum AmsPort
    {
        PlcRuntime_851 = 851,
        PlcRuntime_852 = 852,
        PlcRuntime_853 = 853,
        PlcRuntime_854 = 854
    }

    public class AmsNetId
    {
        private readonly string m_strNetId;

        public AmsNetId(string strNetId)
        {
            string[] parts = strNetId.Split('.');
            if (parts.Length != 6 || Array.Exists(parts, p => !byte.TryParse(p, out _)))
                throw new FormatException("Invalid AmsNetId '" + strNetId + "'");
            m_strNetId = strNetId;
        }

        public override string ToString()
        {
            return m_strNetId;
        }
    }

    public class AdsErrorException : Exception
    {
        public AdsErrorException(string message) : base(message) { }
    }

    public class AdsClient : IDisposable
    {
        private const string LocalNetId = "127.0.0.1.1.1";
        private string m_strNetId;
        private readonly List<string> m_Handles = new List<string>();

        public bool IsConnected { get; private set; }

        /// <summary>Attaches to the local router; succeeds whether or not the target answers.</summary>
        public void Connect(AmsNetId netId, AmsPort port)
        {
            m_strNetId = netId.ToString();
            IsConnected = true;
        }

        public void Connect(int port)
        {
            if (!IsConnected)
                Connect(new AmsNetId(LocalNetId), (AmsPort)port);
        }

        private Target Controller()
        {
            Target target = IsConnected ? Target.Find(m_strNetId) : null;
            if (target == null)
                throw new AdsErrorException("Target port not found - ADS Server not started (" + m_strNetId + ")");
            return target;
        }

        public uint CreateVariableHandle(string strName)
        {
            if (Controller().Read(strName) == null)
                throw new AdsErrorException("Symbol not found (" + strName + ")");
            m_Handles.Add(strName);
            return (uint)m_Handles.Count;
        }

        private string Name(uint handle)
        {
            if (handle == 0 || handle > m_Handles.Count)
                throw new AdsErrorException("Invalid symbol handle (" + handle + ")");
            return m_Handles[(int)handle - 1];
        }

        public object ReadAny(uint handle, Type type)
        {
            string value = Controller().Read(Name(handle));
            if (type == typeof(bool))
                return value.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || value == "1";
            // Values are kept as text and converted with Convert.ChangeType, where the real client
            // reads the variable's binary data into the type.
            return Convert.ChangeType(value, type);
        }

        public void WriteAny(uint handle, object value)
        {
            Target target = Controller();
            string name = Name(handle);
            string text = value is bool b ? (b ? "TRUE" : "FALSE") : Convert.ToString(value);
            target.Write(name, text);
            if (text != "TRUE")
                return;
            if (name.Equals("GVL_Test.bStart", StringComparison.OrdinalIgnoreCase))
                target.Write("GVL_Test.bReady", "TRUE");
            if (name.Equals("PRG_SccX.i_bStart", StringComparison.OrdinalIgnoreCase))
                target.Write("PRG_SccX.o_eState", "6");
        }

        public void Dispose()
        {
            IsConnected = false;
        }
    }
}
