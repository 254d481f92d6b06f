namespace Pellara.Office365.Exchange.DataProtect.Tool.Result
{
    /// <summary>
    /// A failure before any command runs: the job type is missing or unknown.
    /// </summary>
    public class ErrorResult : ResultBase
    {
        private ErrorResult() { }

        public ErrorResult(string errorMsg) : base(errorMsg) { }
    }
}
