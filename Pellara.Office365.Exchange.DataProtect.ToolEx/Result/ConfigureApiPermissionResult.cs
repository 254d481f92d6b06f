namespace Pellara.Office365.Exchange.DataProtect.Tool.Result
{
    /// <summary>
    /// The application's API permissions: "1" when they are granted.
    /// </summary>
    public class ConfigureApiPermissionResult : ResultBase
    {
        private ConfigureApiPermissionResult() { }

        public ConfigureApiPermissionResult(string errorMsg) : base(errorMsg) { }

        public ConfigureApiPermissionResult(string adminConsentGranted, ResultStatus status)
        {
            Status = status;
            AdminConsentGranted = adminConsentGranted;
        }

        public string AdminConsentGranted { get; set; }
    }
}
