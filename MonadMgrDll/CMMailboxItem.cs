/*
 * Describes one mailbox in sequential layout for native code: two strings marshaled as UTF-16
 * pointers, then a 64-bit size.
 */
using System;
using System.Runtime.InteropServices;

namespace MonadMgrDlls
{
    /********************************/
    /*Struct mailbox item            */
    /********************************/
    [StructLayout(LayoutKind.Sequential)]
    public struct CMMailboxItem
    {
        /*******************************/
        /*display name                 */
        /*******************************/
        [MarshalAs(UnmanagedType.LPWStr)]
        public String sDisplayName;
        /*******************************/
        /*guid                         */
        /*******************************/
        [MarshalAs(UnmanagedType.LPWStr)]
        public String sGuid;

        /// <summary>
        /// A signed 64-bit value with no marshal attribute, laid out directly after the two string
        /// pointers.
        /// </summary>
        public Int64 ExtendedSize;
    }
}
