using System;
using System.Runtime.InteropServices;

namespace SharePointCom
{
    /// <summary>
    /// A list of SharePointObjects read one after the other: ResetPosition, then GetNext GetCount times.
    /// </summary>
    [ComVisible(true)]
    [Guid("4ce1f6c3-6fea-4959-adc2-d163f30c05b7")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ISharePointObjectCollection
    {
        int GetCount();

        void ResetPosition();

        /// <summary>
        /// the object at the position, which moves on; null past the end.
        /// </summary>
        SharePointObject GetNext();

        void AddItem(SharePointObject item);
    }
}
