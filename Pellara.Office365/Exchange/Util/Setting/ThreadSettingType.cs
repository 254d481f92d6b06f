namespace Pellara.Office365.Exchange.Util.Setting
{
    /// <summary>
    /// how a multi-threaded SharePoint backup picks its thread counts.
    /// </summary>
    public enum ThreadSettingType
    {
        /// <summary>
        /// the thread counts of the settings file.
        /// </summary>
        Manual = 0,

        /// <summary>
        /// from the number of processor cores.
        /// </summary>
        Auto = 1,
    }
}
