/*
 * Carries a count followed by a fixed block of mailbox items for native calls. The array is
 * embedded by value with SizeConst 1500, so the native layout always reserves 1500 item slots
 * whatever the count holds.
 */
using System;
using System.Runtime.InteropServices;

namespace MonadMgrDlls
{
    /***************************/
    /*Struct mailbox list       */
    /***************************/
    [StructLayout(LayoutKind.Sequential)]
    public struct CMMailboxList
    {
        /***************************/
        /*mail box count            */
        /***************************/
        public Int32 imbItemCount;
        /***************************/
        /*mail box items            */
        /***************************/
        [MarshalAs(
        System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 1500)]
        public MonadMgrDlls.CMMailboxItem[] cmmbItem;

        /***************************/
        /*construct function        */
        /***************************/
        public CMMailboxList(Int32 num)
        {
            // The count starts at zero regardless of num, so a new list reports no items.
            imbItemCount = 0;
            // num only sizes the managed array, while the native length stays at the 1500 set by
            // SizeConst.
            cmmbItem = new CMMailboxItem[num];
        }
    }
}
