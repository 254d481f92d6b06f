namespace Pellara.Office365.Exchange.Data.Query
{
    /// <summary>
    /// What the COM browse asks for: a search on one field and a sort order (either may be null).
    /// </summary>
    public class QueryCondition
    {
        public SearchCondition Search { get; set; }

        public OrderCondition Order { get; set; }
    }
}
