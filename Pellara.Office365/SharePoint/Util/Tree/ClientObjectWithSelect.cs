using Pellara.Office365.SharePoint.Model;

namespace Pellara.Office365.SharePoint.Util.Tree
{
    /// <summary>
    /// Save Object and select type.
    /// </summary>
    public class ClientObjectWithSelect
    {
        /// <summary>
        /// This must hold an IArcWeb or an IArcList; the tree key functions throw
        /// NotSupportedException for anything else.
        /// </summary>
        public IClientObject ClientObject { get; set; }
        public SelectType SelectType { get; set; }
    }
}
