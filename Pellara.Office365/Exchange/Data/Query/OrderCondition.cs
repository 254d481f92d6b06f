/*
 * Turns a sort-field name and a direction into a text fragment such as " Sender desc " for use in
 * a query. NewOrderCondition maps each recognised name to a private subclass. Some subclasses fix
 * the column name by overriding the getter, the subject one starts with a default, and the rest
 * have no column name until ConvertOrderCondition gives them one. GetOrderSql then reads
 * ActualFieldName and DescendOrder to build the text. Callers therefore create a condition,
 * convert it where a column name must be supplied, and then render it.
 */
using Pellara.Office365.Exchange.Data.Increment;
using System;

namespace Pellara.Office365.Exchange.Data.Query
{
    public abstract class  OrderCondition
    {
        protected OrderCondition(string fieldName,int descendOrder)
        {
            FieldName = fieldName;
            DescendOrder = descendOrder;
        }

        /// <summary>
        /// Keeps the name exactly as it was passed to NewOrderCondition, e.g. "receivedtime", not
        /// the column that is sorted on.
        /// </summary>
        public string FieldName { get; private set; }

        /// <summary>
        /// GetOrderSql treats only the value 1 as descending; 0, -1 or any other value yields
        /// ascending.
        /// </summary>
        public int DescendOrder { get; private set; }

        /// <summary>
        /// The column name that GetOrderSql writes out. When a subclass overrides only the getter,
        /// writes go to the base auto-property's backing field, and that overriding getter never
        /// reads it.
        /// </summary>
        protected virtual string ActualFieldName { get; set; }


        /// <summary>
        /// Maps "subject" to the column "DisplayName". It does not override the property, so
        /// ConvertOrderCondition can later replace the name set in its constructor.
        /// </summary>
        private class SubjectOrderCondition : OrderCondition
        {
            public const string OldFieldName = "subject";

            public SubjectOrderCondition(string fieldName, int descendOrder) : base(fieldName, descendOrder)
            {
                ActualFieldName = "DisplayName";
            }
        }

        private class ImportanceOrderCondition : OrderCondition
        {
            public const string OldFieldName = "importance";

            public ImportanceOrderCondition(string fieldName, int descendOrder) : base(fieldName, descendOrder)
            {
            }

            /// <summary>
            /// This getter-only override makes GetOrderSql always emit "Important", even after
            /// ConvertOrderCondition stores another name. The sender, received-time, size,
            /// attachment, receiver and sent-time conditions below follow the same pattern with
            /// their own fixed columns.
            /// </summary>
            protected override string ActualFieldName { get { return "Important"; } }
        }

        private class SenderOrderCondition : OrderCondition
        {
            public const string OldFieldName = "sender";

            public SenderOrderCondition(string fieldName, int descendOrder) : base(fieldName, descendOrder)
            {
            }

            protected override string ActualFieldName { get { return "Sender"; } }
        }

        private class ReceivedtimeOrderCondition : OrderCondition
        {
            public const string OldFieldName = "receivedtime";

            public ReceivedtimeOrderCondition(string fieldName, int descendOrder) : base(fieldName, descendOrder)
            {
            }

            protected override string ActualFieldName { get { return "ReceiveTime"; } }
        }

        private class SizeOrderCondition : OrderCondition
        {
            public const string OldFieldName = "size";

            public SizeOrderCondition(string fieldName, int descendOrder) : base(fieldName, descendOrder)
            {
            }

            protected override string ActualFieldName { get { return "Size"; } }
        }

        private class AttachmentOrderCondition : OrderCondition
        {
            public const string OldFieldName = "attachment";

            public AttachmentOrderCondition(string fieldName, int descendOrder) : base(fieldName, descendOrder)
            {
            }

            protected override string ActualFieldName { get { return "HasAttachment"; } }
        }


        private class ReceiverOrderCondition : OrderCondition
        {
            public const string OldFieldName = "receiver";

            public ReceiverOrderCondition(string fieldName, int descendOrder) : base(fieldName, descendOrder)
            {
            }

            protected override string ActualFieldName { get { return "Receiver"; } }
        }

        private class SenttimeOrderCondition : OrderCondition
        {
            public const string OldFieldName = "senttime";

            public SenttimeOrderCondition(string fieldName, int descendOrder) : base(fieldName, descendOrder)
            {
            }

            protected override string ActualFieldName { get { return "SendTime"; } }

          
        }

        /// <summary>
        /// This calendar condition and the contact and calendar classes like it set no column name,
        /// so ActualFieldName stays null. Call ConvertOrderCondition before GetOrderSql to get a
        /// column into the text.
        /// </summary>
        private class StartTimeOrderCondition : OrderCondition
        {
            public const string OldFieldName = "startTime";
            public StartTimeOrderCondition(string fieldName, int descendOrder) : base(fieldName, descendOrder) {}
        }

        private class EndTimeOrderCondition : OrderCondition
        {
            public const string OldFieldName = "endTime";
            public EndTimeOrderCondition(string fieldName, int descendOrder) : base(fieldName, descendOrder) {}
        }

        private class OrganizerOrderCondition : OrderCondition
        {
            public const string OldFieldName = "organizer";
            public OrganizerOrderCondition(string fieldName, int descendOrder) : base(fieldName, descendOrder) {}
        }

        private class AttendeesCondition : OrderCondition
        {
            public const string OldFieldName = "attendees";
            public AttendeesCondition(string fieldName, int descendOrder) : base(fieldName, descendOrder) {}
        }

        private class FullNameOrderCondition : OrderCondition
        {
            public const string OldFieldName = "fullName";
            public FullNameOrderCondition(string fieldName, int descendOrder) : base(fieldName, descendOrder) { }
        }
        private class EmailAddressOrderCondition : OrderCondition
        {
            public const string OldFieldName = "emailAddress";
            public EmailAddressOrderCondition(string fieldName, int descendOrder) : base(fieldName, descendOrder) {}
        }

        private class CompanyOrderCondition : OrderCondition
        {
            public const string OldFieldName = "company";
            public CompanyOrderCondition(string fieldName, int descendOrder) : base(fieldName, descendOrder) {}
        }

        private class JobTitleOrderCondition : OrderCondition
        {
            public const string OldFieldName = "jobTitle";
            public JobTitleOrderCondition(string fieldName, int descendOrder) : base(fieldName, descendOrder) {}
        }

        private class MobileOrderCondition : OrderCondition
        {
            public const string OldFieldName = "mobile";
            public MobileOrderCondition(string fieldName, int descendOrder) : base(fieldName, descendOrder) {}
        }


        /// <summary>
        /// Stores actualName through the base setter and returns this same instance, so a call to
        /// GetOrderSql can be chained on it. The new name only shows in the output for classes that
        /// do not override the getter.
        /// </summary>
        public virtual OrderCondition ConvertOrderCondition(Pellara.Office365.Exchange.Data.Increment.IFolderDataSync folder, string actualName)
        {
            ActualFieldName = actualName;
            return this;
        }


        
        public string GetOrderSql()
        {
            // Example: a sender condition with DescendOrder 1 gives " Sender desc ", and with 0 it
            // gives " Sender asc ". The spaces on both sides keep the fragment apart from the text
            // it is joined to.
            return $" {ActualFieldName} {(DescendOrder == 1 ? "desc" : "asc")} ";
        }

        /// <summary>
        /// Builds a new instance on each call. The switch matches fieldName exactly and is
        /// case-sensitive: "subject" and "senttime" are all lowercase, while the calendar and
        /// contact keys are camelCase, such as "startTime" or "jobTitle". So "Subject" or
        /// "starttime" finds no match.
        /// </summary>
        public static OrderCondition NewOrderCondition(string fieldName, int descendOrder)
        {
            switch (fieldName)
            {
                case SubjectOrderCondition.OldFieldName:
                    return new SubjectOrderCondition(fieldName, descendOrder);
                case ImportanceOrderCondition.OldFieldName:
                    return new ImportanceOrderCondition(fieldName, descendOrder);
                case SenderOrderCondition.OldFieldName:
                    return new SenderOrderCondition(fieldName, descendOrder);
                case ReceivedtimeOrderCondition.OldFieldName:
                    return new ReceivedtimeOrderCondition(fieldName, descendOrder);
                case SizeOrderCondition.OldFieldName:
                    return new SizeOrderCondition(fieldName, descendOrder);
                case AttachmentOrderCondition.OldFieldName:
                    return new AttachmentOrderCondition(fieldName, descendOrder);
                case ReceiverOrderCondition.OldFieldName:
                    return new ReceiverOrderCondition(fieldName, descendOrder);
                case SenttimeOrderCondition.OldFieldName:
                    return new SenttimeOrderCondition(fieldName, descendOrder);
                
                case FullNameOrderCondition.OldFieldName:
                    return new FullNameOrderCondition(fieldName, descendOrder);
                case CompanyOrderCondition.OldFieldName:
                    return new CompanyOrderCondition(fieldName, descendOrder);
                case JobTitleOrderCondition.OldFieldName:
                    return new JobTitleOrderCondition(fieldName, descendOrder);
                case EmailAddressOrderCondition.OldFieldName:
                    return new EmailAddressOrderCondition(fieldName, descendOrder);
                case MobileOrderCondition.OldFieldName:
                    return new MobileOrderCondition(fieldName, descendOrder);
                // Calendar properties start
                case StartTimeOrderCondition.OldFieldName:
                    return new StartTimeOrderCondition(fieldName, descendOrder);
                case EndTimeOrderCondition.OldFieldName:
                    return new EndTimeOrderCondition(fieldName, descendOrder);
                case OrganizerOrderCondition.OldFieldName:
                    return new OrganizerOrderCondition(fieldName, descendOrder);
                case AttendeesCondition.OldFieldName:
                    return new AttendeesCondition(fieldName, descendOrder);
                // Calendar properties end
                default:
                    // A null or unrecognised field name ends up here and throws
                    // NotImplementedException instead of returning a default sort.
                    throw new NotImplementedException(string.Format("program error, not support this field [{0}] sort.", fieldName));
            }
        }
    }
}
