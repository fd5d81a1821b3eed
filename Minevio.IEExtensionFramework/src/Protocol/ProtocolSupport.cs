using System;
using System.Runtime.InteropServices;

namespace Minevio.IEExtensionFramework.Protocol
{
    public static class ProtocolSupport
    {
        [DllImport("urlmon.dll")]
        private static extern int CoInternetGetSession(uint dwSessionMode, out IInternetSession ppIInternetSession, uint dwReserved);

        /// <summary>
        /// Registers the protocol with urlmon for this process; its class factory hands out a handler for each request.
        /// </summary>
        public static void RegisterTemporaryProtocolHandler(string protocolName, ExtensionProtocol protocol)
        {
            IInternetSession session;
            Marshal.ThrowExceptionForHR(CoInternetGetSession(0, out session, 0));
            Guid classId = typeof(ExtensionProtocol).GUID;
            Marshal.ThrowExceptionForHR(session.RegisterNameSpace(protocol, ref classId, protocolName, 0, null, 0));
        }
    }
}
