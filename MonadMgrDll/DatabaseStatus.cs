using System;
using System.Runtime.InteropServices;

namespace MonadMgrDlls
{
    /*************************/
    /*DatabaseStatus         */
    /*************************/
    [StructLayout(LayoutKind.Sequential)]
    public struct DatabaseStatus
    {
        /**************************/
        /*last backup up time     */
        /**************************/
        public Int64 LastFullBackupTime;
        /**************************/
        /*last incremental backup */
        /**************************/
        public Int64 LastIncrBackupTime;
        /*************************/
        /*mounted or not         */
        /*************************/
        [MarshalAs(UnmanagedType.Bool)]
        public Boolean Mounted;
        /*************************/
        /*backuping or not       */
        /*************************/
        [MarshalAs(UnmanagedType.Bool)]
        public Boolean BackupInProgress;
    };
}
