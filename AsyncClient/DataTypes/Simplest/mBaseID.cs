using System;
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{
    /// <summary>
    /// These are the same first four fields, in the same order, as mObjID, mObjectInfo and
    /// mSearchResult.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct mBaseID
    {
        // Уникальный id объекта
        public UInt64 id;
        // Id корневого объекта
        public UInt64 root_id;
        // Id подузла
        public UInt64 sub_id;
        // Тип объекта
        public UInt32 type;
    };
}
