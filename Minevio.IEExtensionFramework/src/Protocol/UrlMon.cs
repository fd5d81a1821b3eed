using System;
using System.Runtime.InteropServices;

namespace Minevio.IEExtensionFramework.Protocol
{
    // urlmon's interfaces for an asynchronous pluggable protocol

    [ComImport]
    [Guid("79eac9e4-baf9-11ce-8c82-00aa004ba90b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IInternetProtocol
    {
        // IInternetProtocolRoot
        [PreserveSig]
        int Start([MarshalAs(UnmanagedType.LPWStr)] string szUrl, IInternetProtocolSink pOIProtSink, IInternetBindInfo pOIBindInfo, uint grfPI, IntPtr dwReserved);
        void Continue(IntPtr pProtocolData);
        void Abort(int hrReason, uint dwOptions);
        void Terminate(uint dwOptions);
        void Suspend();
        void Resume();

        [PreserveSig]
        int Read(IntPtr pv, uint cb, out uint pcbRead);
        [PreserveSig]
        int Seek(long dlibMove, uint dwOrigin, out ulong plibNewPosition);
        void LockRequest(uint dwOptions);
        void UnlockRequest();
    }

    [ComImport]
    [Guid("79eac9e5-baf9-11ce-8c82-00aa004ba90b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IInternetProtocolSink
    {
        void Switch(IntPtr pProtocolData);
        void ReportProgress(uint ulStatusCode, [MarshalAs(UnmanagedType.LPWStr)] string szStatusText);
        void ReportData(uint grfBSCF, uint ulProgress, uint ulProgressMax);
        void ReportResult(int hrResult, uint dwError, [MarshalAs(UnmanagedType.LPWStr)] string szResult);
    }

    [ComImport]
    [Guid("79eac9e1-baf9-11ce-8c82-00aa004ba90b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IInternetBindInfo
    {
    }

    [ComImport]
    [Guid("79eac9e7-baf9-11ce-8c82-00aa004ba90b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IInternetSession
    {
        [PreserveSig]
        int RegisterNameSpace(IClassFactory pCF, ref Guid rclsid, [MarshalAs(UnmanagedType.LPWStr)] string pwzProtocol, uint cPatterns, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] ppwzPatterns, uint dwReserved);
    }

    // IClassFactory with the outer unknown that urlmon passes
    [ComImport]
    [Guid("00000001-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IClassFactory
    {
        void CreateInstance([MarshalAs(UnmanagedType.IUnknown)] object pUnkOuter, ref Guid riid, out IntPtr ppvObject);
        void LockServer([MarshalAs(UnmanagedType.Bool)] bool fLock);
    }
}
