namespace Pellara.Office365.Exchange.Data
{ 
    /// <summary>
    /// A catalog job, known by its job name and organization ID.
    /// </summary>
    public interface ICatalogJob : ICatalogInfo, IItemBase
    {
        /// <summary>
        /// 目录名称
        /// </summary>
        string CatalogJobName { get; }
        /// <summary>
        /// 组织ID
        /// </summary>
        string Organization { get; }
    }
}
