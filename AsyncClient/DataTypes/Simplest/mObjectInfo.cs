using System;
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{

    /// <summary>
    /// It shares mBaseID's first four fields. mSearchResult repeats this layout but inserts color
    /// after type, so the two are not interchangeable.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct mObjectInfo
    {
        // Уникальный id объекта
        public UInt64 id;
        // Id корневого объекта
        public UInt64 root_id;
        // Id подузла
        public UInt64 sub_id;
        // Тип объекта
        public UInt32 type;
        // Id родительского объекта
        public mBaseID parent;
        // The way to show items of node (documents view/messages view)
        public Int32 type_view;
        // Enum ItemDataState
        public Int32 data_state;
        // Root node alias
        [MarshalAs(UnmanagedType.LPWStr)]
        public string alias;       
    };
}
