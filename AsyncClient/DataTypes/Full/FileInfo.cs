using System;
using System.Linq;
using System.Runtime.InteropServices;
using AsyncClient.DataTypes.Simplest;

namespace AsyncClient.DataTypes.Full
{
    /// <summary>
    /// Content of a view or an attached file: name, icon and body
    /// </summary>
    public class FileInfo : IDataMarshal<mFileInfo>
    {
        public int Icon;
        public string Name = "";
        public byte[] Body = new byte[0];
        public byte AType;

        public int Size
        {
            get { return Body.Length; }
        }

        public bool MarshalObject(ref mFileInfo marshal)
        {
            marshal.ficon = Icon;
            marshal.fname = Name;
            marshal.fsize = (UInt64)Body.Length;
            marshal.fbody = IntPtr.Zero;
            if (Body.Length > 0)
            {
                marshal.fbody = Marshal.AllocHGlobal(Body.Length);
                Marshal.Copy(Body, 0, marshal.fbody, Body.Length);
            }
            marshal.atype = AType;
            return true;
        }

        public bool UnmarshalObject(mFileInfo marshal)
        {
            Icon = marshal.ficon;
            Name = marshal.fname ?? "";
            Body = new byte[marshal.fbody == IntPtr.Zero ? 0 : (int)marshal.fsize];
            if (Body.Length > 0)
            {
                Marshal.Copy(marshal.fbody, Body, 0, Body.Length);
            }
            AType = marshal.atype;
            return true;
        }

        public bool ReleaseObject(ref mFileInfo marshal)
        {
            if (marshal.fbody != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(marshal.fbody);
            }
            return true;
        }

        public override bool Equals(object obj)
        {
            FileInfo cmp = obj as FileInfo;
            return cmp != null && Icon == cmp.Icon && Name == cmp.Name
                && AType == cmp.AType && Body.SequenceEqual(cmp.Body);
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode() ^ Body.Length;
        }
    }
}
