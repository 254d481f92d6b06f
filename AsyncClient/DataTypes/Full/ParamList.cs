using System.Collections.Generic;
using System.Runtime.InteropServices;
using AsyncClient.DataTypes.Simplest;

namespace AsyncClient.DataTypes.Full
{
    /// <summary>
    /// Key - Value parameter list
    /// </summary>
    public class ParamList : IDataMarshal<mParamList>
    {
        /// <summary>
        /// Key - Value config
        /// </summary>
        public List<InitParam> Params = new List<InitParam>();

        /// <summary>
        /// Convert object from native into managed
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if convert success</returns>
        public bool MarshalObject(ref mParamList marshal)
        {
            // Pairs are flattened as key, value, key, value. Two params become four strings.
            List<string> arr = new List<string>();
            foreach(InitParam param in Params)
            {
                arr.Add(param.Key);
                arr.Add(param.Value);
            }
            marshal.paramsList = MarshalHelper.SetStringList(arr);
            // paramsSize counts strings, not pairs, so it is twice Params.Count.
            marshal.paramsSize = arr.Count;

            return true;
        }

        /// <summary>
        /// Convert object from managed into native
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if convert success</returns>
        public bool UnmarshalObject(mParamList marshal)
        {
            string[] arr = MarshalHelper.GetStringList(
                 marshal.paramsList, marshal.paramsSize).ToArray();           
            // Pairs are read from index 1 in steps of 2. With 5 strings this yields 2 params and
            // drops the last one. Entries are appended, so params already in the list stay.
            for(int i = 1; i < arr.Length; i += 2)
            {
                InitParam param = new InitParam();
                param.Key = arr[i - 1];
                param.Value = arr[i];
                Params.Add(param);
            }

            return true;
        }

        /// <summary>
        /// Clear all allocated memory in native struct
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if release success</returns>
        public bool ReleaseObject(ref mParamList marshal)
        {
            if (marshal.paramsSize > 0
                && marshal.paramsList != System.IntPtr.Zero)
            {
                // Every entry is a BSTR from SetStringList. Each must be freed before the pointer
                // block, because the pointers are read from that block.
                for (int i = 0; i < marshal.paramsSize; i++)
                {
                    System.IntPtr data = Marshal.ReadIntPtr(marshal.paramsList,
                        System.IntPtr.Size * i);
                    Marshal.FreeBSTR(data);
                }

                Marshal.FreeHGlobal(marshal.paramsList);
            }

            return true;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;

            ParamList cmp = obj as ParamList;
            if (cmp == null) return false;

            if (Params.Count != cmp.Params.Count) return false;
            for (int i = 0; i < Params.Count; i++)
            {
                // Params must match in order, key and value alike.
                if (Params[i].Key != cmp.Params[i].Key
                    || Params[i].Value != cmp.Params[i].Value) return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            return Params.GetHashCode();
        }
    }
}
