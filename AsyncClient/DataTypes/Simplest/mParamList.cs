/*
 * Pointer to a parameter array and its size, in sequential layout.
 */
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{
    [StructLayout(LayoutKind.Sequential)]
    public struct mParamList
    {
        public System.IntPtr paramsList;
        public System.Int32 paramsSize;
    }
}
