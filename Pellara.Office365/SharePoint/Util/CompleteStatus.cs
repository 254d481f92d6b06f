namespace Pellara.Office365.SharePoint.Util
{
    /// <summary>
    /// Every completed value has the 0x01 bit set, so a test for Complete matches all of them.
    /// CompleteSuccessWithSkip (0x51) also carries the 0x10 bit of CompleteSuccess.
    /// </summary>
    public enum CompleteStatus
    {
        // Summary:
        //     None.
        None = 0,
        //
        // Summary:
        //     Completed.
        Complete = 0x01,
        //
        // Summary:
        //     Completed with success.
        CompleteSuccess = 0x11,
        //
        // Summary:
        //     Completed with failed.
        CompleteFailed = 0x21,
        //
        // Summary:
        //     Completed with success but some items are skipped
        CompleteSuccessWithSkip = 0x51

    }
}
