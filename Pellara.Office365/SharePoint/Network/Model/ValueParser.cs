/*
 * Converts SharePoint list item field values to and from string records (ValuesOfField) so an
 * item's values can be stored and later written back to a ListItem. A table, built once and
 * shared, maps each FieldType to a single parser instance. GetInstance picks the parser. The
 * public SerializeValue wraps the per-type string conversion together with an auxiliary "other
 * value" and a null flag. DeserializeValue skips null records and turns decoding failures into a
 * logged null. SetItemValue drives a restore: it finds each stored record, picks the parser by the
 * stored FieldType and writes non-null results onto the item. Nested subclasses reuse small bases
 * for strings, booleans, integers, doubles and fields that store nothing.
 */
using Pellara.Office365.Log;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pellara.Office365.SharePoint.Network.Model
{
    /// <summary>
    /// The class provide the methods to help to serialize and deserialize the object value by the FieldType.
    /// So we can save the object value into the database  for the backup task.
    /// And it also can get the value from the database and restore it.
    /// </summary>
    public abstract class ValueParser
	{
        #region common methods and properties
        /// <summary>
        /// Cache of parser instances, one per FieldType, shared by every caller; the shown parsers
        /// keep no state besides their FieldType, so one instance can serve many records.
        /// </summary>
        private static Dictionary<FieldType, ValueParser> _valueParsersDic = null;
        /// <summary>
        /// Guards the one-time build of the parser table.
        /// </summary>
        private static readonly object lockObj = new object();
        /// <summary>
        /// Maps enum member names such as "Number" to FieldType values; CalculatedParser uses it to
        /// turn the output type name stored in OtherValue back into a FieldType.
        /// </summary>
        private static Dictionary<string, FieldType> _typeToStrDic = null;
        private static object _typeToStrObj = new object();

        /// <summary>
        /// Double-checked initialisation: the outer null test skips the lock once the table exists,
        /// and the inner test stops a second thread that waited on the lock from building it again.
        /// </summary>
        private static Dictionary<FieldType, ValueParser> ValueParserDic
        {
            get
            {
                if (_valueParsersDic == null)
                {
                    lock (lockObj)
                    {
                        if(_valueParsersDic == null)
                        {
                            // Dictionary.Add throws on a duplicate key, so each FieldType can be
                            // registered only once; a FieldType left out of this list makes
                            // GetInstance throw.
                            Dictionary<FieldType, ValueParser> valueParserDic = new Dictionary<FieldType, ValueParser>();
                            valueParserDic.Add(FieldType.AllDayEvent, new AllDayEventParser());
                            valueParserDic.Add(FieldType.Attachments, new AttachmentsParser());
                            valueParserDic.Add(FieldType.Boolean, new BooleanParser());
                            valueParserDic.Add(FieldType.Calculated, new CalculatedParser());
                            valueParserDic.Add(FieldType.Choice, new ChoiceParser());
                            valueParserDic.Add(FieldType.Computed, new ComputedParser());
                            valueParserDic.Add(FieldType.ContentTypeId, new ContentTypeIdParser());
                            valueParserDic.Add(FieldType.Counter, new CounterParser());
                            valueParserDic.Add(FieldType.CrossProjectLink, new CrossProjectLinkParser());
                            valueParserDic.Add(FieldType.Currency, new CurrencyParser());
                            valueParserDic.Add(FieldType.DateTime, new DateTimeParser());
                            valueParserDic.Add(FieldType.Error, new ErrorParser());
                            valueParserDic.Add(FieldType.File, new FileParser());
                            valueParserDic.Add(FieldType.Geolocation, new GeolocationParser());
                            valueParserDic.Add(FieldType.GridChoice, new GridChoiceParser());
                            valueParserDic.Add(FieldType.Guid, new GuidParser());
                            valueParserDic.Add(FieldType.Integer, new IntegerParser());
                            valueParserDic.Add(FieldType.Invalid, new InvalidParser());
                            valueParserDic.Add(FieldType.Lookup, new LookupParser());
                            valueParserDic.Add(FieldType.MaxItems, new MaxItemsParser());
                            valueParserDic.Add(FieldType.ModStat, new ModStatParser());
                            valueParserDic.Add(FieldType.MultiChoice, new MultiChoiceParser());
                            valueParserDic.Add(FieldType.Note, new NoteParser());
                            valueParserDic.Add(FieldType.Number, new NumberParser());
                            valueParserDic.Add(FieldType.OutcomeChoice, new OutcomeChoiceParser());
                            valueParserDic.Add(FieldType.PageSeparator, new PageSeparatorParser());
                            valueParserDic.Add(FieldType.Recurrence, new RecurrenceParser());
                            valueParserDic.Add(FieldType.Text, new TextParser());
                            valueParserDic.Add(FieldType.ThreadIndex, new ThreadIndexParser());
                            valueParserDic.Add(FieldType.Threading, new ThreadingParser());
                            valueParserDic.Add(FieldType.URL, new URLParser());
                            valueParserDic.Add(FieldType.User, new UserParser());
                            valueParserDic.Add(FieldType.WorkflowEventType, new WorkflowEventTypeParser());
                            valueParserDic.Add(FieldType.WorkflowStatus, new WorkflowStatusParser());
                            valueParserDic.Add(FieldType.Location, new LocationParser());
                            valueParserDic.Add(FieldType.Thumbnail, new ThumbnailParser());
                            // The table is assigned to the shared field only after it is
                            // completely filled, so a thread that passes the outer null test never
                            // sees a partial table.
                            _valueParsersDic = valueParserDic;
                        }
                    }
                }
                return _valueParsersDic;
            }
        }
        /// <summary>
        /// Despite its name, the keys are enum member names and the values are the FieldType
        /// members; it is built once under its own lock in the same double-checked way as the
        /// parser table.
        /// </summary>
        public static Dictionary<string, FieldType> TypeToStrDic
        {
            get
            {
                if(_typeToStrDic == null)
                {
                    lock (_typeToStrObj)
                    {
                        if(_typeToStrDic == null)
                        {
                            Dictionary<string, FieldType> typeToStrDic = new Dictionary<string, FieldType>();
                            Type fieldTypeType = typeof(FieldType);
                            foreach (var value in Enum.GetValues(fieldTypeType))
                            {
                                // For example, FieldType.Currency is added under the key
                                // "Currency", which is the same text that
                                // FieldType.Currency.ToString() writes in CalculatedParser, so the
                                // lookup finds it again on restore.
                                typeToStrDic.Add(Enum.GetName(fieldTypeType, value), (FieldType)value);
                            }
                            _typeToStrDic = typeToStrDic;
                        }
                    }
                }
                return _typeToStrDic;
            }
        }
        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for any FieldType not registered in
        /// ValueParserDic.
        /// </summary>
        public static ValueParser GetInstance(FieldType fieldType)
        {
            return ValueParserDic[fieldType];
        }

        /// <summary>
        /// Restores stored values onto a ListItem: each key of the first dictionary names a record
        /// in valuesInDb, and its value names the field on the item that receives the decoded
        /// value. Only the client-side item object is changed here.
        /// </summary>
        public static void SetItemValue(ListItem item, Dictionary<string, string> needRestoreFieldInternalNamesSessionToLive, Dictionary<string, ValuesOfField> valuesInDb)
        {
            foreach (var pair in needRestoreFieldInternalNamesSessionToLive)
            {
                ValuesOfField valuesOfField;
                // A field with no stored record is logged as a warning and skipped, so the
                // remaining fields are still restored.
                if (!valuesInDb.TryGetValue(pair.Key, out valuesOfField))
                {
                    LogFactory.LogInstance.WriteWarning(string.Format("can't restore the item's field {0} value. Because can't find the field value in db.",pair.Key));
                    continue;
                }
                FieldType fieldType = valuesOfField.FieldType;
                // The parser is chosen by the FieldType stored in the record, not by the live
                // field, so the value is decoded the same way it was encoded.
                ValueParser valueParser = GetInstance(fieldType);
                object value = valueParser.DeserializeValue(valuesOfField);
                // A null result (stored null, a decoding failure or a type that stores nothing)
                // leaves the item's field as it is rather than clearing it.
                if(value != null)
                    item[pair.Value] = value;
            }

            // ContentTypeId is set after the loop, whether or not it was among the fields to
            // restore, with text taken from the stored records.
            item["ContentTypeId"] = ValuesOfField.GetStringValue("ContentTypeId", valuesInDb);
        }
        #endregion

        /// <summary>
        /// Records the FieldType this parser handles; it is stamped onto every record the parser
        /// produces.
        /// </summary>
        protected ValueParser(FieldType fieldType)
        {
            this.FieldType = fieldType;
        }
        public FieldType FieldType { get; private set; }
        /// <summary>
        /// Builds a storable record for one field value. A null value skips the type-specific
        /// conversion, and IsNull is set when either the value or its conversion is null; for
        /// example, an empty multi-choice array serializes to null, so the record is marked null
        /// and a later restore skips it. Any exception is logged and yields null, so callers must
        /// handle a null record.
        /// </summary>
        public ValuesOfField SerializeValue(string key, object value, Microsoft.SharePoint.Client.Field field)
        {
            try
            {
                // SerializeOtherValue below is still called when value is null, so overrides
                // receive null too.
                string serializedValue = value == null ? null : SerializeValue(value, field);

                // field.TypeAsString is stored as FieldStringOfType; on restore, parsers compare
                // it with texts such as "LookupMulti" or "UserMulti" to choose between single and
                // multi-value decoding.
                var valuesOfField = new ValuesOfField(this.FieldType, key)
                {
                    FieldStringOfType = field.TypeAsString,
                    FieldValue = serializedValue,
                    OtherValue = SerializeOtherValue(value, field),
                    IsNull = value == null || serializedValue == null
                };
                return valuesOfField;
            }
            catch (Exception)
            {
                // The log line includes the field's FieldTypeKind and TypeAsString, which identify
                // which parser path failed.
                LogFactory.LogInstance.WriteError(String.Format("Serialize field {0}, {1}, {2} value {3} failed.", key, field.FieldTypeKind, field.TypeAsString, value));
                return null;
            }
            
        }
        /// <summary>
        /// Records marked IsNull return null without calling the subclass. Exceptions from the
        /// subclass are logged and become null, which SetItemValue treats as "leave the field
        /// unchanged".
        /// </summary>
        public object DeserializeValue(ValuesOfField value)
        {
            if (value.IsNull)
                return null;
            try
            {
                return DeserializeValueEx(value);
            }
            catch (Exception)
            {
                LogFactory.LogInstance.WriteError(String.Format("Deserialize field {0} failed.", value.ToString()));
                return null;
            }
        }
        /// <summary>
        /// Each subclass turns the stored FieldValue (and where needed OtherValue and
        /// FieldStringOfType) back into the object assigned to the ListItem.
        /// </summary>
        protected abstract object DeserializeValueEx(ValuesOfField value);
        /// <summary>
        /// Default conversion for types whose ToString text can be read back directly.
        /// </summary>
        protected virtual String SerializeValue(object value, Microsoft.SharePoint.Client.Field field)
        {
            if (value == null)
                return null;
            return value.ToString();
        }
        /// <summary>
        /// Default auxiliary value is an empty string; subclasses override it when restore needs
        /// extra information such as an output type or a value-kind tag.
        /// </summary>
        protected virtual String SerializeOtherValue(object value, Microsoft.SharePoint.Client.Field field)
        {
            return string.Empty;
        }
        /// <summary>
        /// Returns the stored text unchanged; no subclass shown overrides it.
        /// </summary>
        public virtual string GetStringValue(ValuesOfField value)
        {
            return value.FieldValue;
        }

        #region other fields value handle
        /// <summary>
        /// Returns the stored text unchanged on restore; it is the base for text-like fields and
        /// for several parsers that replace both directions with JSON. The protected constructor
        /// means only subclasses can be instantiated.
        /// </summary>
        public class StringParser : ValueParser
        {
            protected StringParser(FieldType fieldType) : base(fieldType)
            {
            }
            protected override object DeserializeValueEx(ValuesOfField value)
            {
                return value.IsNull ? null : value.FieldValue;
            }
        }

        /// <summary>
        /// Stored through bool.ToString ("True"/"False"), which Convert.ToBoolean reads back. The
        /// public constructor registers FieldType.Boolean; the protected one lets AllDayEvent,
        /// CrossProjectLink and Recurrence reuse the same decoding.
        /// </summary>
        class BooleanParser : ValueParser
        {
            public BooleanParser() : base(FieldType.Boolean)
            {
            }
            protected BooleanParser(FieldType fieldType) : base(fieldType)
            {
            }
            protected override object DeserializeValueEx(ValuesOfField value)
            {
                if (value.IsNull)
                    return null;
                return Convert.ToBoolean(value.FieldValue);
            }
        }
        /// <summary>
        /// Decodes with Convert.ToInt32; text that is not an integer or is out of Int32 range
        /// throws, and DeserializeValue turns that into a logged null.
        /// </summary>
        class Int32Parser: ValueParser
        {
            protected Int32Parser(FieldType fieldType) : base(fieldType)
            {
            }
            protected override object DeserializeValueEx(ValuesOfField value)
            {
                if (value.IsNull)
                    return null;
                return Convert.ToInt32(value.FieldValue);
            }
        }
        class DoubleParser: ValueParser
        {
            protected DoubleParser(FieldType fieldType) : base(fieldType)
            {
            }
            protected override object DeserializeValueEx(ValuesOfField value)
            {
                if (value.IsNull)
                    return null;
                return Convert.ToDouble(value.FieldValue);
            }
        }
        /// <summary>
        /// Stores a DateTime as its Ticks count in decimal text, e.g. Ticks 100 is stored as "100"
        /// and restored as new DateTime(100). DateTime.Kind is not stored, so restored values have
        /// DateTimeKind.Unspecified.
        /// </summary>
        public class DateTimeParser : ValueParser
        {
            public DateTimeParser() : base(FieldType.DateTime)
            {
            }
            protected DateTimeParser(FieldType fieldType) : base(fieldType)
            {
            }
            /// <summary>
            /// Typed helper with the same decoding as DeserializeValueEx, but without
            /// DeserializeValue's try/catch, so a malformed value throws to the caller.
            /// </summary>
            public DateTime? GetDateTime(ValuesOfField value)
            {
                if (value.IsNull)
                    return null;
                return new DateTime(Convert.ToInt64(value.FieldValue));
            }
            protected override object DeserializeValueEx(ValuesOfField value)
            {
                if (value.IsNull)
                    return null;
                return new DateTime(Convert.ToInt64(value.FieldValue));
            }
            /// <summary>
            /// The public SerializeValue passes only non-null values here; the empty-string branch
            /// applies only to other callers.
            /// </summary>
            protected override string SerializeValue(object value, Field field)
            {
                if (value == null)
                    return string.Empty;
                return ((DateTime)value).Ticks.ToString();
            }
         }
        /// <summary>
        /// Stores nothing: SerializeValue returns null, so the record is marked IsNull, and restore
        /// returns null, so SetItemValue leaves the field untouched.
        /// </summary>
        class EmptyParser : ValueParser
        {
            public EmptyParser(FieldType fieldType) : base(fieldType)
            {
            }
            protected override string SerializeValue(object value, Field field)
            {
                return null;
            }
            protected override object DeserializeValueEx(ValuesOfField value)
            {
                if (value.IsNull)
                    return null;
                return null;
            }
        }
        #endregion

        #region fields that their value type is BooleanParser
        /// <summary>
        /// All-day-event flags are stored and restored as booleans.
        /// </summary>
        class AllDayEventParser : BooleanParser
        {
            public AllDayEventParser() : base(FieldType.AllDayEvent)
            {
            }
        }
        /// <summary>
        /// Attachment values are not stored; the record is always marked null.
        /// </summary>
        class AttachmentsParser : EmptyParser
        {
            public AttachmentsParser() : base(FieldType.Attachments)
            {

            }
        }
        #endregion

        /// <summary>
        /// Calculated fields are stored according to the field's OutputType, and that type's enum
        /// name goes into OtherValue so restore can pick the matching conversion without the live
        /// field.
        /// </summary>
        class CalculatedParser: StringParser
        {
            public CalculatedParser() : base(FieldType.Calculated)
            {
            }
            protected override String SerializeOtherValue(object value, Field field)
            {
                // For a field that is not a FieldCalculated, the error is logged and OtherValue is
                // null, which makes DeserializeValueEx return null on restore.
                FieldCalculated currentfield = field as FieldCalculated;
                if (currentfield != null)
                    return currentfield.OutputType.ToString();
                else
                    LogFactory.LogInstance.WriteError(string.Format("not support the field type {0},{1}. can not serialize other value", field.FieldTypeKind, value));
                return null;
            }
            protected override String SerializeValue(object value, Field field)
            {
                if (value == null)
                    return null;
                FieldCalculated currentfield = field as FieldCalculated;
                if (currentfield == null)
                    LogFactory.LogInstance.WriteError(string.Format("not support the field type {0},{1}. can not serialize", field.FieldTypeKind, value));
                // Text, Boolean, Number and Currency results are stored with ToString; DateTime
                // results are stored as ticks, as in DateTimeParser. Any other output type is
                // logged and stored as null, which marks the record IsNull.
                switch (currentfield.OutputType)
                {
                    case (FieldType.Text):
                    case (FieldType.Boolean):
                    case (FieldType.Number):
                    case (FieldType.Currency):  return value.ToString();
                    case (FieldType.DateTime) : return ((DateTime)value).Ticks.ToString();
                    default: LogFactory.LogInstance.WriteError(string.Format("not support the field type {0},{1}, {2}.", field.FieldTypeKind, currentfield.OutputType, value)); return null;
                }
            }
            protected override object DeserializeValueEx(ValuesOfField value)
            {
                // Without an output type name in OtherValue there is no way to choose a
                // conversion, so nothing is restored.
                if(value.IsNull || string.IsNullOrEmpty(value.OtherValue))
                {
                    return null;
                }
                FieldType type;
                // The name must match a FieldType member exactly, e.g. "Currency"; an unknown name
                // is logged and yields null.
                if (!ValueParser.TypeToStrDic.TryGetValue(value.OtherValue, out type))
                {
                    LogFactory.LogInstance.WriteError(string.Format("not support the field type {0},{1}, {2}.", value.FieldType, value.OtherValue, value.FieldValue));
                    return null;
                }
                // Number and Currency both come back as double, e.g. FieldValue "12.5" with
                // OtherValue "Number" restores 12.5 (under a culture with a dot decimal
                // separator).
                switch(type)
                {
                    case FieldType.Number:
                    case FieldType.Currency:
                        {
                            return Convert.ToDouble(value.FieldValue);
                        }
                    case FieldType.Text: return value.FieldValue;
                    // Ticks text is read back as in DateTimeParser.
                    case FieldType.DateTime: return new DateTime(Convert.ToInt64(value.FieldValue));
                    case FieldType.Boolean: return Convert.ToBoolean(value.FieldValue);
                    default: LogFactory.LogInstance.WriteError(string.Format("not support the field type {0},{1}, {2}.", value.FieldType, value.OtherValue, value.FieldValue)); return null;
                }
            }
        }
        #region fields that their value type is StringParser
        /// <summary>
        /// Single-choice values are stored as their text. The protected constructor lets
        /// OutcomeChoiceParser reuse this class under its own FieldType.
        /// </summary>
        class ChoiceParser : StringParser
        {
            public ChoiceParser() : base(FieldType.Choice)
            {
            }
            protected ChoiceParser(FieldType fieldType) : base(fieldType)
            {
            }
        }
        class ComputedParser : StringParser
        {
            public ComputedParser() : base(FieldType.Computed)
            {
            }
        }
        class ContentTypeIdParser : StringParser
        {
            public ContentTypeIdParser() : base(FieldType.ContentTypeId)
            {

            }
        }
        /// <summary>
        /// Counter values are restored as Int32.
        /// </summary>
        class CounterParser : Int32Parser
        {
            public CounterParser() : base(FieldType.Counter)
            {
            }
        }
        /// <summary>
        /// Cross-project link values are stored and restored as booleans.
        /// </summary>
        class CrossProjectLinkParser : BooleanParser
        {
            public CrossProjectLinkParser() : base(FieldType.CrossProjectLink)
            {
            }
        }
        /// <summary>
        /// Currency values are restored as double.
        /// </summary>
        class CurrencyParser : DoubleParser
        {
            public CurrencyParser() : base(FieldType.Currency)
            {
            }
        }
        class ErrorParser : StringParser
        {
            public ErrorParser() : base(FieldType.Error)
            {
            }
        }
        class FileParser : StringParser
        {
            public FileParser() : base(FieldType.File)
            {
            }
        }
        class LocationParser : StringParser
        {
            public LocationParser() : base(FieldType.Location)
            {
            }
        }
        class ThumbnailParser : StringParser
        {
            public ThumbnailParser() : base(FieldType.Thumbnail)
            {
            }
        }
        #endregion

        #region fields need serialize and deserialize
        /// <summary>
        /// Geolocation values are stored as Json.NET JSON of the FieldGeolocationValue object and
        /// read back into the same type.
        /// </summary>
        class GeolocationParser : ValueParser
        {
            public GeolocationParser() : base(FieldType.Geolocation)
            {
            }
            protected override object DeserializeValueEx(ValuesOfField value)
            {
                if (value.IsNull)
                    return null;
                return JsonConvert.DeserializeObject<FieldGeolocationValue>(value.FieldValue);
            }
            protected override String SerializeValue(object value, Field field)
            {
                var gpsValue = value as FieldGeolocationValue;

                return JsonConvert.SerializeObject(gpsValue);
            }
        }
        /// <summary>
        /// Grid-choice values are arrays of FieldRatingScaleQuestionAnswer stored as JSON. An empty
        /// array is stored as null, so the record is marked IsNull. Any other value type is logged
        /// and stored as its ToString text.
        /// </summary>
        class GridChoiceParser : StringParser
        {
            public GridChoiceParser() : base(FieldType.GridChoice)
            {}
            protected override String SerializeValue(object value, Field field)
            {
                if(value is FieldRatingScaleQuestionAnswer[])
                {
                    var answerValue = value as FieldRatingScaleQuestionAnswer[];
                    if (answerValue.Length == 0)
                        return null;
                    return JsonConvert.SerializeObject(answerValue);
                }
                else
                {
                    LogFactory.LogInstance.WriteError(String.Format("field type {0} can't serialize. {1}. {2}.", field.FieldTypeKind, field.TypeAsString, value));
                    return value.ToString();
                }
            }
            /// <summary>
            /// Has its own try/catch so that text which is not a JSON answer array (such as
            /// ToString text stored by the fallback branch) is logged with the field's type string
            /// and gives null. An empty array also gives null.
            /// </summary>
            protected override object DeserializeValueEx(ValuesOfField value)
            {
                if (value.IsNull)
                    return null;
                try
                {
                    var fieldRatingScaleQuestionAnswerValue = JsonConvert.DeserializeObject<FieldRatingScaleQuestionAnswer[]>(value.FieldValue);
                    if (fieldRatingScaleQuestionAnswerValue.Length == 0)
                        return null;
                    return fieldRatingScaleQuestionAnswerValue;
                }
                catch (Exception)
                {
                    LogFactory.LogInstance.WriteError(string.Format("field type {0} can't deserialize. {1}. {2}.", value.FieldType, value.FieldStringOfType, value.FieldValue));
                    return null;
                }
            }
        }
        /// <summary>
        /// Guid.ToString() writes the hyphenated form, which new Guid(string) parses back.
        /// </summary>
        class GuidParser : StringParser
        {
            public GuidParser() : base(FieldType.Guid)
            {
            }
            protected override String SerializeValue(object value, Field field)
            {
                return ((Guid)value).ToString();
            }
            protected override object DeserializeValueEx(ValuesOfField value)
            {
                if (value.IsNull)
                    return null;
                return new Guid(value.FieldValue);
            }
        }
        class IntegerParser : Int32Parser
        {
            public IntegerParser() : base(FieldType.Integer)
            {
            }
        }

        /// <summary>
        /// JSON-friendly entry for one dictionary pair. ValueType holds the CLR full type name,
        /// such as "System.String" or "System.Int32", which DeserializeDic uses to choose a
        /// conversion. The parameterless constructor lets Json.NET create instances while
        /// deserializing.
        /// </summary>
        class KeyValueString
        {
            public KeyValueString()
            {
            }
            public KeyValueString(string key, string value, Type type)
            {
                this.Key = key;
                this.Value = value;
                this.ValueType = type == null ? null : type.FullName;
            }
            public string Key { get; set; }
            public string Value { get; set; }
            public string ValueType { get; set; }
        }
        /// <summary>
        /// Handles fields whose kind is FieldType.Invalid, including dictionaries and taxonomy
        /// values. OtherValue carries a tag ("Dic", "Collection", "Item" or "NoSupport") that
        /// selects the restore path.
        /// </summary>
        class InvalidParser: EmptyParser
        {
            public InvalidParser() : base(FieldType.Invalid)
            {
            }
            /// <summary>
            /// Each entry becomes text plus its type name; for example, the pair "WssId" = 5
            /// becomes Key "WssId", Value "5", ValueType "System.Int32", and a null value has both
            /// Value and ValueType null.
            /// </summary>
            string SerializeDic(Dictionary<string, object> value)
            {
                var kvPairList = new List<KeyValueString>(value.Count);
                foreach (var pair in value)
                {
                    kvPairList.Add(new KeyValueString(pair.Key, pair.Value != null ? pair.Value.ToString() : null, pair.Value != null ? pair.Value.GetType() : null));
                }
                return JsonConvert.SerializeObject(kvPairList);
            }
            /// <summary>
            /// A dictionary is checked first and stored as a list of KeyValueString entries. A
            /// single TaxonomyFieldValue is stored as its own JSON, and anything else falls back to
            /// the base ToString.
            /// </summary>
            protected override String SerializeValue(object value, Microsoft.SharePoint.Client.Field field)
            {
                var dictionary = value as Dictionary<string, object>;
                if (dictionary != null)
                    return SerializeDic(dictionary);
                if (value is TaxonomyFieldValue)
                    return JsonConvert.SerializeObject(value);
                return base.SerializeValue(value, field);
            }
            /// <summary>
            /// Writes the tag that DeserializeValueEx branches on. A TaxonomyFieldValueCollection
            /// is tagged "Collection" but is not rebuilt on restore. An unrecognised value type is
            /// logged and tagged "NoSupport".
            /// </summary>
            protected override String SerializeOtherValue(object value, Microsoft.SharePoint.Client.Field field)
            {
                if (value == null)
                    return null;
                if(field.TypeAsString == "TaxonomyFieldType")
                {
                    var dictionary = value as Dictionary<string, object>;
                    if(dictionary != null)
                    {
                        return "Dic";
                    }
                }
                if (value is Dictionary<string, object>)
                {
                    return "Dic";
                }
                else if (value is TaxonomyFieldValueCollection)
                {
                    return "Collection";
                }
                else if(value is TaxonomyFieldValue)
                {
                    return "Item";
                }
                else
                {
                    LogFactory.LogInstance.WriteWarning(string.Format("Not support backup the field type {0},{1}.", FieldType, field.TypeAsString));
                    return "NoSupport";
                }
            }
            /// <summary>
            /// Rebuilds a dictionary from the KeyValueString list. Only string and Int32 values are
            /// supported, e.g. ValueType "System.Int32" with Value "5" becomes 5. Any other type
            /// name, including null for an entry that held null, logs a warning and discards the
            /// whole dictionary by returning null.
            /// </summary>
            object DeserializeDic(string fieldValue)
            {
                var kvPairList = JsonConvert.DeserializeObject<List<KeyValueString>>(fieldValue);
                var dictionary = new Dictionary<string, object>(kvPairList.Count);
                foreach (var pair in kvPairList)
                {
                    if (pair.ValueType == typeof(string).FullName)
                        dictionary.Add(pair.Key, pair.Value);
                    else if (pair.ValueType == typeof(int).FullName)
                        dictionary.Add(pair.Key, Convert.ToInt32(pair.Value));
                    else
                    {
                        LogFactory.LogInstance.WriteWarning(String.Format("Not support value type {0}.", pair.ValueType));
                        return null;
                    }
                }

                return dictionary;
            }
            /// <summary>
            /// Rebuilds a TaxonomyFieldValue from the stored dictionary, which must contain Label,
            /// TermGuid and WssId. A missing key or a null dictionary throws, and DeserializeValue
            /// turns that into a logged null. A WssId that is null or not an integer logs a warning
            /// and yields null.
            /// </summary>
            object DeserializeTax(string fieldValue)
            {
                var dic = (Dictionary<string, object>)DeserializeDic(fieldValue);
                TaxonomyFieldValue value = new TaxonomyFieldValue();
                value.Label = dic["Label"].ToString();
                value.TermGuid = dic["TermGuid"].ToString();
                int wssid = 0;
                if (dic["WssId"] == null || !int.TryParse(dic["WssId"].ToString(), out wssid))
                {
                    LogFactory.LogInstance.WriteWarning(String.Format("parse {0} wssid error.", fieldValue));
                    return null;
                }
                value.WssId = wssid;
                return value;

            }
            /// <summary>
            /// The FieldStringOfType test comes before the OtherValue tags, so every record from a
            /// field typed "TaxonomyFieldType" goes through DeserializeTax whatever its tag. Other
            /// records restore "Dic" as a dictionary and "Item" as a TaxonomyFieldValue;
            /// "Collection" and all other tags give null with a warning.
            /// </summary>
            protected override object DeserializeValueEx(ValuesOfField value)
            {
                if (value.IsNull)
                    return null;
                else if(value.FieldStringOfType == "TaxonomyFieldType")
                {
                    return DeserializeTax(value.FieldValue);
                }
                else if (value.OtherValue == "Dic")
                    return DeserializeDic(value.FieldValue);
                else if (value.OtherValue == "Collection")
                {
                    LogFactory.LogInstance.WriteWarning(string.Format("Not support restore the field type {0},{1},{2}.", FieldType, value.FieldValue, value.FieldStringOfType));
                    return null;
                }
                else if (value.OtherValue == "Item")
                {
                    return JsonConvert.DeserializeObject<TaxonomyFieldValue>(value.FieldValue);
                }
                else
                {
                    LogFactory.LogInstance.WriteWarning(string.Format("Not support restore the field type {0},{1},{2}.", FieldType, value.FieldValue, value.FieldStringOfType));
                    return null;
                }
            }
        }
        /// <summary>
        /// Lookup fields: a field whose TypeAsString is "LookupMulti" holds a FieldLookupValue
        /// array, and other lookups hold a single FieldLookupValue or plain text. OtherValue
        /// records which of these forms was stored so restore can rebuild it.
        /// </summary>
        class LookupParser : ValueParser
        {
            public LookupParser() : base(FieldType.Lookup)
            {
            }
            protected override String SerializeValue(object value, Field field)
            {
                // The same TypeAsString text is stored as FieldStringOfType, and
                // DeserializeValueEx repeats this comparison on it.
                string fieldStringOfType = field.TypeAsString; //must use TypeAsString
                if (fieldStringOfType == "LookupMulti")
                {
                    var lookupMultVlaue = value as FieldLookupValue[];
                    // An empty array is stored as null, so the record is marked IsNull.
                    if (lookupMultVlaue.Length == 0)
                        return null;
                    return JsonConvert.SerializeObject(lookupMultVlaue);
                }
                else
                {
                    var lookupValue = value as FieldLookupValue;
                    if (lookupValue != null)
                    {
                        return JsonConvert.SerializeObject(lookupValue);
                    }
                    else
                    {
                        return value.ToString();
                    }
                }
            }
            /// <summary>
            /// Tags the stored form: a lookup object or array gives "True" (bool.ToString), a
            /// string gives "string", and any other type gives "False".
            /// </summary>
            protected override String SerializeOtherValue(object value, Field field)
            {
                if(value is FieldLookupValue || value is FieldLookupValue[])
                    return true.ToString();
                else if(value is string)
                    return "string";
                return false.ToString();

            }
            protected override object DeserializeValueEx(ValuesOfField value)
            {
                if (value.IsNull)
                    return null;
                string fieldStringOfType = value.FieldStringOfType;
                if (fieldStringOfType == "LookupMulti")
                {
                        var lookupMultVlaue = JsonConvert.DeserializeObject<FieldLookupValue[]>(value.FieldValue);
                        if (lookupMultVlaue.Length == 0)
                            return null;
                        return lookupMultVlaue;
                }
                else 
                {
                    // "string" and "False" both restore the raw text, while "True" restores a
                    // FieldLookupValue from JSON. Convert.ToBoolean throws on any other non-null
                    // text, which DeserializeValue turns into a logged null.
                    if (value.OtherValue == "string")
                    {
                        return value.FieldValue;
                    }
                    else if(Convert.ToBoolean(value.OtherValue))
                    {
                        return JsonConvert.DeserializeObject<FieldLookupValue>(value.FieldValue);
                    }
                    return value.FieldValue;

                }
            }
        }
        /// <summary>
        /// MaxItems values are not stored; the record is always marked null.
        /// </summary>
        class MaxItemsParser : EmptyParser
        {
            public MaxItemsParser() : base(FieldType.MaxItems)
            {
            }
        }
        /// <summary>
        /// ModStat values are restored as Int32.
        /// </summary>
        class ModStatParser : Int32Parser
        {
            public ModStatParser() : base(FieldType.ModStat)
            {
            }
        }
        /// <summary>
        /// Multi-choice values are string arrays stored as a JSON array; a null, empty or
        /// non-string-array value is stored as null, so the record is marked IsNull.
        /// </summary>
        class MultiChoiceParser : StringParser
        {
            public MultiChoiceParser() : base(FieldType.MultiChoice)
            {
            }
            protected override String SerializeValue(object value, Field field)
            {
                string[] choices = value as string[];
                if (choices == null || choices.Length == 0) return null;
                return JsonConvert.SerializeObject(choices);
            }
            /// <summary>
            /// No IsNull test is needed here because DeserializeValue already returns before
            /// calling this for null records. For example, ["A","B"] is restored as a two-element
            /// string array, while an empty array gives null.
            /// </summary>
            protected override object DeserializeValueEx(ValuesOfField value)
            {
                string[] choices = JsonConvert.DeserializeObject<string[]>(value.FieldValue);
                if (choices.Length == 0)
                    return null;
                return choices;
            }
        }
        class NoteParser : StringParser
        {
            public NoteParser() : base(FieldType.Note)
            {
            }
        }
        /// <summary>
        /// Number values are restored as double.
        /// </summary>
        class NumberParser : DoubleParser
        {
            public NumberParser() : base(FieldType.Number)
            {
            }
        }
        /// <summary>
        /// Outcome-choice values use the same text handling as ChoiceParser.
        /// </summary>
        class OutcomeChoiceParser : ChoiceParser
        {
            public OutcomeChoiceParser() : base(FieldType.OutcomeChoice)
            {
            }
        }
        /// <summary>
        /// Page separators store nothing; the record is always marked null.
        /// </summary>
        class PageSeparatorParser : EmptyParser
        {
            public PageSeparatorParser() : base(FieldType.PageSeparator)
            {
            }
        }
        /// <summary>
        /// Recurrence flags are stored and restored as booleans.
        /// </summary>
        class RecurrenceParser : BooleanParser
        {
            public RecurrenceParser() : base(FieldType.Recurrence)
            {
            }
        }
        class TextParser : StringParser
        {
            public TextParser() : base(FieldType.Text)
            {
            }
        }
        class ThreadIndexParser : StringParser
        {
            public ThreadIndexParser() : base(FieldType.ThreadIndex)
            {
            }

        }
        class ThreadingParser : StringParser
        {
            public ThreadingParser() : base(FieldType.Threading)
            {
            }
        }
        /// <summary>
        /// URL values are stored as JSON of the FieldUrlValue object (its Url and Description) and
        /// read back into the same type.
        /// </summary>
        class URLParser: StringParser
        {
            public URLParser() : base(FieldType.URL)
            {}
            protected override String SerializeValue(object value, Field field)
            {
                var urlValue = value as FieldUrlValue;
                return JsonConvert.SerializeObject(urlValue);
            }
            protected override object DeserializeValueEx(ValuesOfField value)
            {
                if (value.IsNull)
                    return null;
                return JsonConvert.DeserializeObject<FieldUrlValue>(value.FieldValue);
            }
        }
        /// <summary>
        /// User fields follow the same scheme as LookupParser: a TypeAsString of "UserMulti" means
        /// an array, and OtherValue tags the stored form as "True", "string" or "False".
        /// GetFieldUserValue also lets callers read just the numeric user id from a record.
        /// </summary>
        public class UserParser: StringParser
        {
            public UserParser() : base(FieldType.User)
            {}
            /// <summary>
            /// Returns 0 when no id can be found: null records, multi-user records, text that is
            /// not an integer, and a "False" tag. For example, stored text "12" tagged "string"
            /// gives 12, and a JSON FieldUserValue gives its LookupId.
            /// </summary>
            public int GetFieldUserValue(ValuesOfField value)
            {
                if (value.IsNull)
                    return 0;
                int userId = 0;
                if(value.FieldStringOfType == "UserMulti")
                {
                    LogFactory.LogInstance.WriteWarning(String.Format("not support get field multi user value {0}, {1}, {2}.", value.FieldType, value.FieldStringOfType, value.GetType().FullName));
                    return 0;
                }
                else if (value.OtherValue == "string")
                {
                    if (int.TryParse(value.FieldValue, out userId))
                        return userId;
                    LogFactory.LogInstance.WriteWarning(String.Format("not support get field user string value {0}, {1}, {2}.", value.FieldType, value.FieldStringOfType, value.GetType().FullName));
                    return 0;
                }
                else if (Convert.ToBoolean(value.OtherValue))
                {
                    var fieldUserValue = JsonConvert.DeserializeObject<FieldUserValue>(value.FieldValue);
                    return fieldUserValue.LookupId;
                }
                else
                {
                    LogFactory.LogInstance.WriteWarning(String.Format("not support get field user value {0}, {1}, {2}.", value.FieldType, value.FieldStringOfType, value.GetType().FullName));
                    return 0;
                }
            }
            /// <summary>
            /// Multi-user arrays and single FieldUserValue objects become JSON, an empty array
            /// becomes null, strings are kept as they are, and any other type is logged and stored
            /// as ToString text.
            /// </summary>
            protected override String SerializeValue(object value, Field field)
            {
                string fieldStringOfType = field.TypeAsString;
                if (fieldStringOfType == "UserMulti")
                {
                    var userMultiValue = value as FieldUserValue[];
                    if (userMultiValue.Length == 0)
                        return null;
                    return JsonConvert.SerializeObject(userMultiValue);
                }
                else if (value is FieldUserValue)
                {
                    var userValue = value as FieldUserValue;
                    return JsonConvert.SerializeObject(userValue);
                }
                else if (value is String)
                    return value.ToString();
                else
                {
                    LogFactory.LogInstance.WriteWarning(string.Format("not support field {0}, {1}, {2}.", field.FieldTypeKind, fieldStringOfType, value.GetType().FullName));
                    return value.ToString();
                }
            }
            /// <summary>
            /// Produces the same tags as LookupParser: user objects or arrays give "True", strings
            /// give "string", and anything else gives "False".
            /// </summary>
            protected override String SerializeOtherValue(object value, Field field)
            {
                if (value is FieldUserValue || value is FieldUserValue[])
                    return true.ToString();
                else if (value is string)
                    return "string";
                return false.ToString();

            }
            /// <summary>
            /// The "UserMulti" test comes first and an empty array gives null. A "False" tag logs a
            /// warning but still restores the raw text, and non-boolean tag text makes
            /// Convert.ToBoolean throw, which DeserializeValue turns into a logged null.
            /// </summary>
            protected override object DeserializeValueEx(ValuesOfField value)
            {
                if (value.IsNull)
                    return null;
                if(value.FieldStringOfType == "UserMulti")
                {
                    var userMultiValue = JsonConvert.DeserializeObject<FieldUserValue[]>(value.FieldValue);
                    return userMultiValue.Length == 0 ? null : userMultiValue;
                }
                else if (value.OtherValue == "string")
                {
                    return value.FieldValue;
                }
                else if (Convert.ToBoolean(value.OtherValue))
                {
                    return JsonConvert.DeserializeObject<FieldUserValue>(value.FieldValue);
                }
                else
                {
                    LogFactory.LogInstance.WriteWarning(string.Format("not support restore field {0}, {1}, {2}.", value.FieldType, value.FieldStringOfType, value.GetType().FullName));
                    return value.FieldValue;
                }
            }
        }
        /// <summary>
        /// Workflow event types are stored and restored as text.
        /// </summary>
        class WorkflowEventTypeParser : StringParser
        {
            public WorkflowEventTypeParser() : base(FieldType.WorkflowEventType)
            {}
        }
        /// <summary>
        /// Workflow status values are restored as Int32.
        /// </summary>
        class WorkflowStatusParser : Int32Parser
        {
            public WorkflowStatusParser() : base(FieldType.WorkflowStatus)
            {}
        }
        #endregion

    }
}
