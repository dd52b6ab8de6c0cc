/*
 * Implements a COM message filter so calls into an out-of-process automation server are retried
 * when rejected instead of failing at once. Register installs a new filter for the calling thread
 * and Revoke removes it. The interface below declares the three callbacks with their raw integer
 * results.
 */
using System;
using System.Runtime.InteropServices;

namespace ElraTec.VisualStudio
{
    class CMessageFilter : IOleMessageFilter
    {
        [DllImport("Ole32.dll")]
        private static extern int CoRegisterMessageFilter(IOleMessageFilter newFilter, out IOleMessageFilter oldFilter);

        public static void Register()
        {
            CMessageFilter newFilter = new CMessageFilter();
            IOleMessageFilter oldMsgFilter;
            // The previous filter is discarded and not restored later, because Revoke installs
            // null rather than the old filter. The filter needs an STA thread, which Main's
            // STAThread attribute provides.
            CoRegisterMessageFilter(newFilter, out oldMsgFilter);
        }

        public static void Revoke()
        {
            IOleMessageFilter oldMsgFilter;
            CoRegisterMessageFilter(null, out oldMsgFilter);
        }

        int IOleMessageFilter.HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo)
        {
            return 0; //SERVERCALL_ISHANDLED
        }

        int IOleMessageFilter.RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType)
        {
            if (dwRejectType == 2) // SERVERCALL_RETRYLATER
            {
                return 99;  // Retry Call in 99ms
            }

            return -1; // Cancel Call
        }

        int IOleMessageFilter.MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType)
        {
            return 2; // PENDINGMSG_WAITNOPROCESS
        }
    }

    /// <summary>
    /// This GUID is the IID of the COM IOleMessageFilter interface, which COM uses to match this
    /// managed declaration.
    /// </summary>
    [ComImport(), Guid("00000016-0000-0000-C000-000000000046"),
 InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IOleMessageFilter
    {
        /// <summary>
        /// PreserveSig makes each integer the direct return value instead of an HRESULT that would
        /// be turned into an exception.
        /// </summary>
        [PreserveSig]
        int HandleInComingCall(
            int dwCallType,
            IntPtr hTaskCaller,
            int dwTickCount,
            IntPtr lpInterfaceInfo);

        [PreserveSig]
        int RetryRejectedCall(
            IntPtr hTaskCallee,
            int dwTickCount,
            int dwRejectType);

        [PreserveSig]
        int MessagePending(
            IntPtr hTaskCallee,
            int dwTickCount,
            int dwPendingType);
    }
}
