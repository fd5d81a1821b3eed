using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Web;

namespace Minevio.IEExtensionFramework.Protocol
{
    /// <summary>
    /// Serves the extension's files under its own protocol.
    /// </summary>
    [ComVisible(true)]
    public class ExtensionProtocol : IInternetProtocol, IClassFactory
    {
        private const int S_OK = 0;
        private const int S_FALSE = 1;
        private const int E_NOTIMPL = unchecked((int)0x80004001);
        private const int CLASS_E_NOAGGREGATION = unchecked((int)0x80040110);
        private const int INET_E_RESOURCE_NOT_FOUND = unchecked((int)0x800C0005);
        private const uint BINDSTATUS_MIMETYPEAVAILABLE = 13;
        private const uint BSCF_ALLDATA = 13; // first and last notification, data fully available

        private readonly ExtensionProtocolMetadata _metadata;
        private byte[] _data;
        private int _position;

        public ExtensionProtocol(ExtensionProtocolMetadata metadata)
        {
            _metadata = metadata;
        }

        private string GetFilePath(string url)
        {
            foreach (string baseUrl in new[] { _metadata.BaseUrl, _metadata.SecuredBaseUrl, _metadata.BaseResourceUrl })
            {
                if (url.StartsWith(baseUrl, StringComparison.OrdinalIgnoreCase))
                {
                    string relativePath = url.Substring(baseUrl.Length).Split('?', '#')[0];
                    string path = Path.GetFullPath(_metadata.ExtensionPath + "\\" + Uri.UnescapeDataString(relativePath).Replace("/", "\\"));
                    return path.StartsWith(Path.GetFullPath(_metadata.ExtensionPath + "\\"), StringComparison.OrdinalIgnoreCase) ? path : null;
                }
            }
            return null;
        }

        #region IInternetProtocol Members

        public int Start(string szUrl, IInternetProtocolSink pOIProtSink, IInternetBindInfo pOIBindInfo, uint grfPI, IntPtr dwReserved)
        {
            string path = GetFilePath(szUrl);
            if (path == null || !File.Exists(path))
            {
                return INET_E_RESOURCE_NOT_FOUND;
            }

            _data = File.ReadAllBytes(path);
            _position = 0;
            pOIProtSink.ReportProgress(BINDSTATUS_MIMETYPEAVAILABLE, MimeMapping.GetMimeMapping(path));
            pOIProtSink.ReportData(BSCF_ALLDATA, (uint)_data.Length, (uint)_data.Length);
            pOIProtSink.ReportResult(S_OK, 0, null);
            return S_OK;
        }
        public void Continue(IntPtr pProtocolData)
        {
        }
        public void Abort(int hrReason, uint dwOptions)
        {
        }
        public void Terminate(uint dwOptions)
        {
        }
        public void Suspend()
        {
        }
        public void Resume()
        {
        }
        public int Read(IntPtr pv, uint cb, out uint pcbRead)
        {
            int count = Math.Min((int)cb, _data.Length - _position);
            Marshal.Copy(_data, _position, pv, count);
            _position += count;
            pcbRead = (uint)count;
            return _position < _data.Length ? S_OK : S_FALSE;
        }
        public int Seek(long dlibMove, uint dwOrigin, out ulong plibNewPosition)
        {
            plibNewPosition = 0;
            return E_NOTIMPL;
        }
        public void LockRequest(uint dwOptions)
        {
        }
        public void UnlockRequest()
        {
        }

        #endregion

        #region IClassFactory Members

        public void CreateInstance(object pUnkOuter, ref Guid riid, out IntPtr ppvObject)
        {
            ppvObject = IntPtr.Zero;
            if (pUnkOuter != null)
            {
                Marshal.ThrowExceptionForHR(CLASS_E_NOAGGREGATION);
            }
            IntPtr handler = Marshal.GetIUnknownForObject(new ExtensionProtocol(_metadata));
            try
            {
                Marshal.ThrowExceptionForHR(Marshal.QueryInterface(handler, ref riid, out ppvObject));
            }
            finally
            {
                Marshal.Release(handler);
            }
        }
        public void LockServer(bool fLock)
        {
        }

        #endregion
    }
}
