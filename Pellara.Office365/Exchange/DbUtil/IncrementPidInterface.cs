namespace Pellara.Office365.Exchange.DbUtil
{
    /// <summary>
    /// increment pid is will continus growth 
    /// </summary>
    public interface IIncrementalPid
    {
        string DbName { get; set; }
        string DbIncrementStringValue { get; set; }
    }

    /// <summary>
    /// Accepts a long id assigned from outside the object.
    /// </summary>
    public interface ISetIncrementUniqueId
    {
        void SetIncrementUniqueId(long incrementId);
    }
}
