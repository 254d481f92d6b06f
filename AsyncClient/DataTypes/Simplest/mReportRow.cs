/*
 * One report line: a UTF-16 description and an unsigned number.
 */
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{
    [StructLayout(LayoutKind.Sequential)]
    public struct mReportRow
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string description;
        public uint number;
    }
}
