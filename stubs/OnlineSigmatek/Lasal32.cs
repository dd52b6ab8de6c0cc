// Stand-in for the Sigmatek online library (OnlineSigmatek.Lasal32): the static calls the
// generator makes, on the controller folder of the IP (see Stubs.Controller.Target). The test
// library on the controller reacts as the generator expects: writing 1 to TestLib.Command makes
// the next read of TestLib.eState give 1 (running); later reads give the stored value again.
using System;
using System.Collections.Generic;
using System.IO;
using Stubs.Controller;

namespace OnlineSigmatek
{
    public static class Lasal32
    {
        public enum CpState { Unknown = 0, Reset, Init, Stop, Run, Error }

        public enum DDeAttribute : byte { Normal = 0, ReadOnly = 1, Directory = 16, Archive = 32 }

        private class Session
        {
            public string Address;
            public bool TestStarted;
        }

        private static readonly Dictionary<int, Session> m_Sessions = new Dictionary<int, Session>();
        private static int m_s32NextHandle;

        public static int OcbOpen()
        {
            m_Sessions[++m_s32NextHandle] = new Session();
            return m_s32NextHandle;
        }

        public static void OcbClose(int handle)
        {
            m_Sessions.Remove(handle);
        }

        private static Target Controller(int handle)
        {
            return m_Sessions.TryGetValue(handle, out Session session) ? Target.Find(session.Address) : null;
        }

        /// <summary>Goes online over "TCP:&lt;ip&gt;"; false when the controller does not answer.</summary>
        public static bool OnlineH(int handle, string connection, int a, int b, int c, int d)
        {
            if (!m_Sessions.TryGetValue(handle, out Session session) || !connection.StartsWith("TCP:"))
                return false;
            session.Address = connection.Substring(4);
            if (Target.Find(session.Address) != null)
                return true;
            session.Address = null;
            return false;
        }

        public static void OfflineH(int handle)
        {
            if (m_Sessions.TryGetValue(handle, out Session session))
                session.Address = null;
        }

        public static bool IsOnlineH(int handle)
        {
            return Controller(handle) != null;
        }

        public static bool IsPlcRun(int handle)
        {
            return GetCpuStatusH(handle, out CpState state) && state == CpState.Run;
        }

        public static bool GetCpuStatusH(int handle, out CpState state)
        {
            Target target = Controller(handle);
            state = CpState.Unknown;
            return target != null && Enum.TryParse(target.State, true, out state);
        }

        /// <summary>A checksum of the symbol names.</summary>
        public static uint GetDescCrc(int handle)
        {
            uint crc = 0;
            foreach (var symbol in Controller(handle)?.Symbols() ?? new List<KeyValuePair<string, string>>())
                foreach (char c in symbol.Key)
                    crc = (crc << 5 | crc >> 27) ^ c;
            return crc;
        }

        /// <summary>The id of a variable (its place in the symbols), 0 for an unknown name.</summary>
        public static uint GetLasalIdH(int handle, string name)
        {
            Target target = Controller(handle);
            if (target == null)
                return 0;
            var symbols = target.Symbols();
            int index = symbols.FindIndex(s => string.Equals(s.Key, name, StringComparison.OrdinalIgnoreCase));
            return (uint)(index + 1);
        }

        private static string Name(Target target, uint id)
        {
            var symbols = target?.Symbols();
            return symbols != null && id > 0 && id <= symbols.Count ? symbols[(int)id - 1].Key : null;
        }

        public static bool CallReadMethodOfServerH(int handle, out uint value, uint id)
        {
            Target target = Controller(handle);
            string name = Name(target, id);
            value = 0;
            if (name == null)
                return false;
            Session session = m_Sessions[handle];
            if (session.TestStarted && name.Equals("TestLib.eState", StringComparison.OrdinalIgnoreCase))
            {
                session.TestStarted = false;
                value = 1;
                return true;
            }
            return uint.TryParse(target.Read(name), out value);
        }

        public static bool CallWriteMethodOfServerH(int handle, uint value, uint id, out bool accessDenied)
        {
            Target target = Controller(handle);
            string name = Name(target, id);
            accessDenied = false;
            if (name == null)
                return false;
            target.Write(name, value.ToString());
            if (value == 1 && name.Equals("TestLib.Command", StringComparison.OrdinalIgnoreCase))
                m_Sessions[handle].TestStarted = true;
            return true;
        }

        public static bool FileInfoH(int handle, string file, out uint size, out uint date, out uint time, out DDeAttribute attribute)
        {
            Target target = Controller(handle);
            size = date = time = 0;
            attribute = DDeAttribute.Normal;
            if (target == null || !File.Exists(target.Disk(file)))
                return false;
            var info = new FileInfo(target.Disk(file));
            size = (uint)info.Length;
            date = (uint)info.LastWriteTime.ToFileTime();
            attribute = DDeAttribute.Archive;
            return true;
        }

        public static bool FileLoadH(int handle, byte[] buffer, string file, uint size, object progress, int flags)
        {
            Target target = Controller(handle);
            if (target == null || !File.Exists(target.Disk(file)))
                return false;
            byte[] data = File.ReadAllBytes(target.Disk(file));
            if (data.Length > buffer.Length || data.Length != size)
                return false;
            Array.Copy(data, buffer, data.Length);
            return true;
        }

        /// <summary>Mode 0 deletes a file, 1 a directory; error is 0 on success.</summary>
        public static bool LslFileDeleteH(int handle, string file, uint mode, out int error)
        {
            Target target = Controller(handle);
            error = 2;
            if (target == null)
                return false;
            string path = target.Disk(file);
            if (mode == 0 && File.Exists(path))
                File.Delete(path);
            else if (mode == 1 && Directory.Exists(path))
                Directory.Delete(path, true);
            else
                return false;
            error = 0;
            return true;
        }
    }
}
