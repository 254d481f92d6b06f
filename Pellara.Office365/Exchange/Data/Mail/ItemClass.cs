/*
 * Item classes coded like folder classes, with the high byte naming an ItemBase group and the low
 * byte a subtype. IPM_Schedule_Meeting_Request 514 is Appointment 512 plus 2, and
 * IPM_Recall_Report 3329 is Recall 3328 plus 1. Every ItemClass value masked with 0xFF00 gives its
 * ItemBase.
 */
namespace Pellara.Office365.Exchange.Data.Mail
{
    public enum ItemBase : ushort
    {
        None = 0,
        Message = 256,
        Appointment = 512,
        Contact = 768,
        Task = 1024,
        Journal = 1280,
        Notes = 1536,
        Document = 1792,
        Post = 2048,
        Remote = 2304,
        Report = 2560,
        Resend = 2816,
        Ole = 3072,
        Recall = 3328
    }

    public enum ItemClass : ushort
    {
        IPM = 0,
        IPM_Note = 256,
        IPM_Appointment = 512,
        IPM_Contact = 768,
        IPM_Task = 1024,
        /// <summary>
        /// Filed under the contact group: 769 is Contact 768 plus 1.
        /// </summary>
        IPM_DistList = 769,
        IPM_Activity = 1280,
        IPM_Document = 1792,
        IPM_OLE_Class = 3072,
        IPM_Post = 2048,
        IPM_Note_IMC_Notification = 257,
        IPM_Note_Rules_Oof_Template_Microsoft = 258,
        IPM_Note_Secure = 259,
        IPM_Note_Secure_Sign = 260,
        IPM_Note_Rules_ReplyTemplate_Microsoft = 261,
        IPM_Note_Microsoft_Conversation = 262,
        IPM_StickyNote = 1536,
        IPM_Recall_Report = 3329,
        IPM_Outlook_Recall = 3330,
        IPM_Remote = 2304,
        IPM_Report = 2560,
        IPM_Resend = 2816,
        IPM_Schedule_Meeting_Canceled = 513,
        IPM_Schedule_Meeting_Request = 514,
        IPM_Schedule_Meeting_Resp_Neg = 515,
        IPM_Schedule_Meeting_Resp_Pos = 516,
        IPM_Schedule_Meeting_Resp_Tent = 517,
        IPM_TaskRequest_Accept = 1025,
        IPM_TaskRequest_Decline = 1026,
        IPM_TaskRequest = 1027,
        IPM_TaskRequest_Update = 1028,
        /// <summary>
        /// Shares 256 with IPM_Note, so the two can't be told apart once stored as a number, and
        /// converting 256 to a name may give either one.
        /// </summary>
        IPM_SkypeTeams_Message = 256
    }
}
