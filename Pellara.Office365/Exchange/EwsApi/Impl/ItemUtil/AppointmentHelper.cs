using System;
using Microsoft.Exchange.WebServices.Data;
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.Data.Increment.Com;

namespace Pellara.Office365.Exchange.EwsApi.Impl.ItemUtil
{
    /// <summary>Item helper of calendar items (IPM.Appointment): start, end, place and organizer.</summary>
    public class AppointmentHelper : CommonItemHelper
    {
        private static readonly PropertySet _customerPropertySet = new PropertySet(AppointmentSchema.Start, AppointmentSchema.End,
            AppointmentSchema.Location, AppointmentSchema.Organizer);

        public AppointmentHelper()
        {
            PropertySet tmpSet = _propertySet;
            _propertySet = new PropertySet();
            _propertySet.AddRange(tmpSet);
            _propertySet.AddRange(_customerPropertySet);
        }

        public override PropertySet ItemPropertySet
        {
            get { return _propertySet; }
        }

        public override IItemDataSync NewItemDataSync(Item item, IFolderDataSync parentFolder)
        {
            var itemDataSync = new AppointmentDataSync();
            SetProperties(itemDataSync, item, parentFolder);
            return itemDataSync;
        }

        public override void SetProperties(IItemDataSync itemDataSync, Item item, IFolderDataSync parentFolder)
        {
            base.SetProperties(itemDataSync, item, parentFolder);
            SetMeetingProperties((AppointmentDataSync)itemDataSync, item);
            itemDataSync.Sender = GetItemValue<EmailAddress>(item, AppointmentSchema.Organizer, m => GetNameFromEmailAddress(m), string.Empty);
        }

        internal static void SetMeetingProperties(AppointmentDataSync itemDataSync, Item item)
        {
            itemDataSync.Start = GetTime(item, AppointmentSchema.Start, null);
            itemDataSync.End = GetTime(item, AppointmentSchema.End, null);
            itemDataSync.MeetingLocation = GetItemValue<string>(item, AppointmentSchema.Location, string.Empty);
        }

        protected override string DoGetSenderForRestoreBrowser(IItemDataSync itemDataSync, ItemTypes parentFolderTypes)
        {
            return itemDataSync.Sender;
        }

        internal class AppointmentDataSync : CommonItemDataSync
        {
            public DateTime? Start { get; set; }

            public DateTime? End { get; set; }

            public string MeetingLocation { get; set; }
        }
    }

    /// <summary>
    /// Item helper of meeting requests (IPM.Schedule.Meeting.Request): a message from the organizer to the attendees,
    /// with the meeting's start, end and place.
    /// </summary>
    public class AppointmentRequestHelper : EmailMessageHelper
    {
        private static readonly PropertySet _meetingPropertySet = new PropertySet(AppointmentSchema.Start, AppointmentSchema.End, AppointmentSchema.Location);

        public AppointmentRequestHelper() : base(false)
        {
            _propertySet.AddRange(_meetingPropertySet);
        }

        public override IItemDataSync NewItemDataSync(Item item, IFolderDataSync parentFolder)
        {
            var itemDataSync = new AppointmentHelper.AppointmentDataSync();
            SetProperties(itemDataSync, item, parentFolder);
            return itemDataSync;
        }

        public override void SetProperties(IItemDataSync itemDataSync, Item item, IFolderDataSync parentFolder)
        {
            base.SetProperties(itemDataSync, item, parentFolder);
            AppointmentHelper.SetMeetingProperties((AppointmentHelper.AppointmentDataSync)itemDataSync, item);
        }
    }

    /// <summary>Item helper of meeting cancellations (IPM.Schedule.Meeting.Canceled): a meeting message like a request.</summary>
    public class AppointmentCanceledHelper : AppointmentRequestHelper
    {
    }

    /// <summary>Item helper of meeting responses (IPM.Schedule.Meeting.Resp.Pos/Neg/Tent): a message from an attendee to the organizer.</summary>
    public class AppointmentResponseHelper : EmailMessageHelper
    {
        public AppointmentResponseHelper() : base(false)
        {
        }
    }
}
