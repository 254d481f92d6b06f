using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Simplest;
using FILETIME = AsyncClient.DataTypes.Simplest.FILETIME;

namespace AsyncClient.DataTypes.Full
{
    /// <summary>
    /// A cell of a list or table: text, digit or time, with its icon
    /// </summary>
    public class SimpleField : IDataMarshal<mSimpleField>
    {
        public int Icon;
        public string Text = "";
        public FieldType Type;
        public DateTime Time = DateTime.FromFileTimeUtc(0);
        public int Digit;
        public List<int> ColumnMask = new List<int>();

        public bool MarshalObject(ref mSimpleField marshal)
        {
            marshal.m_icon = Icon;
            marshal.m_text = Text;
            marshal.m_type = (int)Type;
            marshal.m_time = ToFileTime(Time);
            marshal.m_digit = Digit;
            marshal.m_columnMaskCount = ColumnMask.Count;
            marshal.m_columnMask = MarshalHelper.SetIntArray(ColumnMask);
            return true;
        }

        public bool UnmarshalObject(mSimpleField marshal)
        {
            Icon = marshal.m_icon;
            Text = marshal.m_text ?? "";
            Type = (FieldType)marshal.m_type;
            Time = FromFileTime(marshal.m_time);
            Digit = marshal.m_digit;
            ColumnMask = MarshalHelper.GetIntList(marshal.m_columnMask, marshal.m_columnMaskCount);
            return true;
        }

        public bool ReleaseObject(ref mSimpleField marshal)
        {
            if (marshal.m_columnMask != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(marshal.m_columnMask);
            }
            return true;
        }

        protected static FILETIME ToFileTime(DateTime time)
        {
            long value = time.ToFileTimeUtc();
            return new FILETIME { dwLowDateTime = (uint)value, dwHighDateTime = (uint)(value >> 32) };
        }

        protected static DateTime FromFileTime(FILETIME time)
        {
            return DateTime.FromFileTimeUtc(((long)time.dwHighDateTime << 32) | time.dwLowDateTime);
        }

        public override bool Equals(object obj)
        {
            SimpleField cmp = obj as SimpleField;
            return cmp != null && Icon == cmp.Icon && Text == cmp.Text && Type == cmp.Type
                && Time == cmp.Time && Digit == cmp.Digit
                && ColumnMask.SequenceEqual(cmp.ColumnMask);
        }

        public override int GetHashCode()
        {
            return Text.GetHashCode() ^ Digit ^ Time.GetHashCode();
        }
    }

    /// <summary>
    /// A named field of an item (who created, when modified, how size)
    /// </summary>
    public class Field : SimpleField, IDataMarshal<mField>
    {
        public string Name = "";

        public bool MarshalObject(ref mField marshal)
        {
            mSimpleField simple = new mSimpleField();
            base.MarshalObject(ref simple);
            marshal.m_icon = simple.m_icon;
            marshal.m_text = simple.m_text;
            marshal.m_type = simple.m_type;
            marshal.m_time = simple.m_time;
            marshal.m_digit = simple.m_digit;
            marshal.m_columnMask = simple.m_columnMask;
            marshal.m_columnMaskCount = simple.m_columnMaskCount;
            marshal.m_name = Name;
            return true;
        }

        public bool UnmarshalObject(mField marshal)
        {
            base.UnmarshalObject(new mSimpleField
            {
                m_icon = marshal.m_icon,
                m_text = marshal.m_text,
                m_type = marshal.m_type,
                m_time = marshal.m_time,
                m_digit = marshal.m_digit,
                m_columnMask = marshal.m_columnMask,
                m_columnMaskCount = marshal.m_columnMaskCount
            });
            Name = marshal.m_name ?? "";
            return true;
        }

        public bool ReleaseObject(ref mField marshal)
        {
            if (marshal.m_columnMask != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(marshal.m_columnMask);
            }
            return true;
        }

        public override bool Equals(object obj)
        {
            Field cmp = obj as Field;
            return cmp != null && base.Equals(obj) && Name == cmp.Name;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode() ^ Name.GetHashCode();
        }
    }
}
