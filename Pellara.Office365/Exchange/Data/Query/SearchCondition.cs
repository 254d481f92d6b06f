
/*
 * Plain holder for one search: a field name and the value to match.
 */
namespace Pellara.Office365.Exchange.Data.Query
{
    public class SearchCondition
    {
        public string FieldName { get; set; }

        public string SearchValue { get; set; }
    }

}
