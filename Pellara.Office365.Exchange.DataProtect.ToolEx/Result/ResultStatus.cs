namespace Pellara.Office365.Exchange.DataProtect.Tool.Result
{
    /// <summary>
    /// How a command ended; the tool exits with its value.
    /// </summary>
    public enum ResultStatus
    {
        Success = 0,
        Failure = 1
    }
}
