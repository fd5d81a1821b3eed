using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace Minevio.IEExtensionFramework.InternetSecurityManager
{
    public static class InternetSecurityHelper
    {
        /// <summary>
        /// Proffers the extension's security manager to the background browser.
        /// </summary>
        public static bool UpdateBrowserInterfaces(WebBrowser browser)
        {
            var serviceProvider = browser.ActiveXInstance as IServiceProvider;
            if (serviceProvider == null)
            {
                return false;
            }
            Guid profferServiceId = typeof(IProfferService).GUID;
            IntPtr profferServicePointer;
            if (serviceProvider.QueryService(ref profferServiceId, ref profferServiceId, out profferServicePointer) != 0 || profferServicePointer == IntPtr.Zero)
            {
                return false;
            }
            var profferService = (IProfferService)Marshal.GetObjectForIUnknown(profferServicePointer);
            Marshal.Release(profferServicePointer);

            Guid securityManagerId = typeof(IInternetSecurityManager).GUID;
            uint cookie;
            profferService.ProfferService(ref securityManagerId, new ExtensionSecurityManager(), out cookie);
            return true;
        }
    }

    /// <summary>
    /// The background browser's security manager: it loads only the extension's pages, whose scripts and actions are allowed.
    /// </summary>
    [ComVisible(true)]
    public class ExtensionSecurityManager : IServiceProvider, IInternetSecurityManager
    {
        private const int S_OK = 0;
        private const int E_NOINTERFACE = unchecked((int)0x80004002);
        private const int INET_E_DEFAULT_ACTION = unchecked((int)0x800C0011);
        private const int URLPOLICY_ALLOW = 0;

        public int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
        {
            ppvObject = IntPtr.Zero;
            if (guidService != typeof(IInternetSecurityManager).GUID)
            {
                return E_NOINTERFACE;
            }
            IntPtr unknown = Marshal.GetIUnknownForObject(this);
            int result = Marshal.QueryInterface(unknown, ref riid, out ppvObject);
            Marshal.Release(unknown);
            return result;
        }

        #region IInternetSecurityManager Members

        public int SetSecuritySite(IntPtr pSite)
        {
            return INET_E_DEFAULT_ACTION;
        }
        public int GetSecuritySite(out IntPtr ppSite)
        {
            ppSite = IntPtr.Zero;
            return INET_E_DEFAULT_ACTION;
        }
        public int MapUrlToZone(string pwszUrl, out uint pdwZone, uint dwFlags)
        {
            pdwZone = 0;
            return INET_E_DEFAULT_ACTION;
        }
        public int GetSecurityId(string pwszUrl, IntPtr pbSecurityId, ref uint pcbSecurityId, IntPtr dwReserved)
        {
            return INET_E_DEFAULT_ACTION;
        }
        public int ProcessUrlAction(string pwszUrl, uint dwAction, IntPtr pPolicy, uint cbPolicy, IntPtr pContext, uint cbContext, uint dwFlags, uint dwReserved)
        {
            if (cbPolicy >= 4)
            {
                Marshal.WriteInt32(pPolicy, URLPOLICY_ALLOW);
            }
            return S_OK;
        }
        public int QueryCustomPolicy(string pwszUrl, ref Guid guidKey, out IntPtr ppPolicy, out uint pcbPolicy, IntPtr pContext, uint cbContext, uint dwReserved)
        {
            ppPolicy = IntPtr.Zero;
            pcbPolicy = 0;
            return INET_E_DEFAULT_ACTION;
        }
        public int SetZoneMapping(uint dwZone, string lpszPattern, uint dwFlags)
        {
            return INET_E_DEFAULT_ACTION;
        }
        public int GetZoneMappings(uint dwZone, out IntPtr ppenumString, uint dwFlags)
        {
            ppenumString = IntPtr.Zero;
            return INET_E_DEFAULT_ACTION;
        }

        #endregion
    }

    [ComImport]
    [Guid("cb728b20-f786-11ce-92ad-00aa00a74cd0")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IProfferService
    {
        void ProfferService(ref Guid rguidService, IServiceProvider psp, out uint pdwCookie);
        void RevokeService(uint dwCookie);
    }

    [ComImport]
    [Guid("79eac9ee-baf9-11ce-8c82-00aa004ba90b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IInternetSecurityManager
    {
        [PreserveSig]
        int SetSecuritySite(IntPtr pSite);
        [PreserveSig]
        int GetSecuritySite(out IntPtr ppSite);
        [PreserveSig]
        int MapUrlToZone([MarshalAs(UnmanagedType.LPWStr)] string pwszUrl, out uint pdwZone, uint dwFlags);
        [PreserveSig]
        int GetSecurityId([MarshalAs(UnmanagedType.LPWStr)] string pwszUrl, IntPtr pbSecurityId, ref uint pcbSecurityId, IntPtr dwReserved);
        [PreserveSig]
        int ProcessUrlAction([MarshalAs(UnmanagedType.LPWStr)] string pwszUrl, uint dwAction, IntPtr pPolicy, uint cbPolicy, IntPtr pContext, uint cbContext, uint dwFlags, uint dwReserved);
        [PreserveSig]
        int QueryCustomPolicy([MarshalAs(UnmanagedType.LPWStr)] string pwszUrl, ref Guid guidKey, out IntPtr ppPolicy, out uint pcbPolicy, IntPtr pContext, uint cbContext, uint dwReserved);
        [PreserveSig]
        int SetZoneMapping(uint dwZone, [MarshalAs(UnmanagedType.LPWStr)] string lpszPattern, uint dwFlags);
        [PreserveSig]
        int GetZoneMappings(uint dwZone, out IntPtr ppenumString, uint dwFlags);
    }
}
