using System;
using System.Runtime.InteropServices;
using System.Resources;

namespace MonadMgrDlls
{
    /*****************************/
    /*CExchangeServerInfo        */
    /*****************************/
    [StructLayout(LayoutKind.Sequential)]
    public struct CExchangeServerInfo
    {
        /*****************************/
        /*domain                     */
        /*****************************/
        [MarshalAs(UnmanagedType.LPWStr)]
        public String sDomain;
    }
}
