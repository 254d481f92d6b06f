/*
 * Describes one database for native callers: UTF-16 string pointers and two flags in declaration
 * order, declared in the global namespace rather than MonadMgrDlls.
 */
using System;
using System.Runtime.InteropServices;

/********************************/
/*DatabaseInfo struct            */
/********************************/
[StructLayout(LayoutKind.Sequential)]
public struct DatabaseInfo
{
    /*****************************/
    /*display name				 */
    /*****************************/
    [MarshalAs(UnmanagedType.LPWStr)]
    public String sDisplayName;

    /*****************************/
    /*guid						 */
    /*****************************/
    [MarshalAs(UnmanagedType.LPWStr)]
    public String 	sGuid;

    /// <summary>
    /// Marshaled as a 4-byte Win32 BOOL, so any nonzero native value reads as true.
    /// </summary>
    [MarshalAs(UnmanagedType.Bool)]
    public Boolean	bIsMountedNow;

    [MarshalAs(UnmanagedType.Bool)]
    public Boolean	bIsPublicFolderDatabase;


    /// <summary>
    /// This string and the three that follow are also UTF-16 pointers, kept in this order.
    /// </summary>
    [MarshalAs(UnmanagedType.LPWStr)]
    public String sSGGuid;

    [MarshalAs(UnmanagedType.LPWStr)]
    public String sSGName;

    [MarshalAs(UnmanagedType.LPWStr)]
    public String strMasterType;

    [MarshalAs(UnmanagedType.LPWStr)]
    public String strActiveServer;
};
