/*
 * Declares a COM interface, bound by its Guid attribute and deriving only from IUnknown, whose
 * methods map URLs to zones, fetch security IDs, process URL actions and set zone mappings. The
 * methods are laid out in native slot order. PreserveSig makes each call return the raw HRESULT as
 * an int instead of throwing, so callers must check that value themselves.
 */
using System;
using System.Runtime.InteropServices;

namespace FastActiveX
{
    [ComImport]
    [Guid("79EAC9EE-BAF9-11CE-8C82-00AA004BA90B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IInternetSecurityManager
    {

        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int SetSecuritySite([In] IntPtr pSite);


        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int GetSecuritySite([Out] IntPtr pSite);


        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int MapUrlToZone([In, MarshalAs(UnmanagedType.LPWStr)] string pwszUrl, out uint pdwZone, uint dwFlags);


        /// <summary>
        /// SizeParamIndex = 2 counts parameters from zero, so pcbSecurityId gives the byte count
        /// used when pbSecurityId is marshaled.
        /// </summary>
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int GetSecurityId([MarshalAs(UnmanagedType.LPWStr)] string pwszUrl, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U1, SizeParamIndex = 2)]
            byte[] pbSecurityId, ref uint pcbSecurityId, uint dwReserved);
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int ProcessUrlAction([In, MarshalAs(UnmanagedType.LPWStr)] string pwszUrl, uint dwAction, out byte pPolicy, uint cbPolicy, byte pContext, uint cbContext, uint dwFlags, uint dwReserved);
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int QueryCustomPolicy([In, MarshalAs(UnmanagedType.LPWStr)] string pwszUrl, ref Guid guidKey, ref byte ppPolicy, ref uint pcbPolicy, ref byte pContext, uint cbContext, uint dwReserved);
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int SetZoneMapping(uint dwZone, [In, MarshalAs(UnmanagedType.LPWStr)] string lpszPattern, uint dwFlags);
    }


}
