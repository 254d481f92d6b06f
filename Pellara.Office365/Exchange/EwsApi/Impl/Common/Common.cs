namespace Pellara.Office365.Exchange.EwsApi.Impl.Common
{
    /// <summary>
    /// Specifies the different types of group.
    /// </summary>
    public enum GroupType
    {
        /// <summary>
        /// An office 365 group
        /// </summary>
        MS365,

        /// <summary>
        /// A distribution group
        /// </summary>
        DISTRIBUTION,

        /// <summary>
        /// A mail-enabled securitiy group
        /// </summary>
        MAIL_ENABLED_SECURITY,

        /// <summary>
        /// A pure-securitiy group
        /// </summary>
        SECURITY
    }

    /// <summary>
    /// Document upload method 
    /// </summary>
    public enum CreateActionType : byte
    {
        /// <summary>
        /// Backed by a byte and numbered from 0 in declaration order, so reordering members changes
        /// the stored values.
        /// </summary>
        CreateNew,
        Update,
        UpdateOrCreate,
        None,
    }
}
