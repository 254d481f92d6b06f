using System;
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{
    /// <summary>
    /// Four padding bytes follow type so that color aligns to eight, which makes this layout differ
    /// from mObjectInfo.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct mObjID
    {
        // Уникальный id объекта
        public UInt64 id;
        // Id корневого объекта
        public UInt64 root_id;
        // Id подузла
        public UInt64 sub_id;
        // Тип объекта
        public UInt32 type;
        // Цвет объекта
        public UInt64 color;
        // Id родительского объекта
        public mBaseID parent;
    }
}
