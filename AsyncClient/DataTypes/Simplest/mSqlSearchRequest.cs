/*
 * SQL search request for one object: its id, the request text and its id, and a criteria array
 * with its count.
 */
using System;
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{
    [StructLayout(LayoutKind.Sequential)]
    public struct mSqlSearchRequest
    {
        public mObjID objId;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string sqlRequest;
        public Int32 sqlRequestId;
        public IntPtr sqlSearchCriterions;
        public Int32 count;
    }
}
