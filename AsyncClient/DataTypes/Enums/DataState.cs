namespace AsyncClient.DataTypes.Enums
{
    // Corresponds to server's enum ItemDataState
    public enum DataState
    {
        /// <summary>
        /// Each value is a single bit, so states can be combined with OR.
        /// </summary>
        Full = 0x01,
        Pending = 0x02,
        Corrupt = 0x04,
        ItemFromLogs = 0x08
    }
}
