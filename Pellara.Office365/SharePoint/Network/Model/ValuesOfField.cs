/*
 * Holds one SharePoint field's value as strings, tagged with its FieldType and key. Its static
 * lookups read a typed value from a dictionary of these entries, keyed by field name. Each lookup
 * finds the entry, gets the ValueParser instance for that entry's FieldType, and lets that parser
 * convert it. A missing key or a parser of the wrong kind gives the lookup's empty result instead
 * of an exception. ToString serializes the whole entry to JSON.
 */
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Pellara.Office365.SharePoint.Network.Model
{
    public class ValuesOfField
    {
        public ValuesOfField()
        {

        }

        public ValuesOfField(FieldType fieldType, string fieldKey)
        {
            this.FieldType = fieldType;
            this.FieldKey = fieldKey;
        }

        public FieldType FieldType { get; set; }

        public string FieldStringOfType { get; set; }


        public string FieldValue { get; set; }

        public string OtherValue { get; set; }

        public string FieldKey { get; set; }

        public bool IsNull { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// The as cast turns a parser of some other kind into null, and each caller treats null as
        /// "this field cannot be read as the requested type".
        /// </summary>
        private static TParser GetParser<TParser>(ValuesOfField value) where TParser : ValueParser
        {
            var parser = ValueParser.GetInstance(value.FieldType);

            return parser as TParser;
        }

        /// <summary>
        /// This returns 0 when the key is absent or the entry's FieldType has no UserParser. For
        /// example, a text field passed as the user field yields 0.
        /// </summary>
        internal static int GetUserId(string userFieldName, Dictionary<string, ValuesOfField> fieldKeyToValue)
        {
            if (fieldKeyToValue.TryGetValue(userFieldName, out var value))
            {
                var parser = GetParser<ValueParser.UserParser>(value);

                if (parser == null)
                {
                    return 0;
                }

                return parser.GetFieldUserValue(value);
            }
            return 0;
        }

        /// <summary>
        /// Zero is the "no user" result from GetUserId, so it maps to null and no user lookup is
        /// built for it.
        /// </summary>
        internal static FieldUserValue GetUserValue(int userId)
        {
            if (userId == 0)
            {
                return null;
            }

            FieldUserValue value = new FieldUserValue()
            {
                LookupId = userId
            };

            return value;
        }

        /// <summary>
        /// This returns null both for a missing key and for a field whose parser is not a
        /// StringParser.
        /// </summary>
        public static string GetStringValue(string fieldName, Dictionary<string, ValuesOfField> fieldKeyToValue)
        {
            if (fieldKeyToValue.TryGetValue(fieldName, out var value))
            {
                var parser = GetParser<ValueParser.StringParser>(value);

                if (parser == null)
                {
                    return null;
                }

                return parser.GetStringValue(value);
            }
            return null;
        }

        /// <summary>
        /// This returns null when the key is absent or the entry's FieldType has no DateTimeParser.
        /// </summary>
        internal static DateTime? GetDateTimeValue(string fieldName, Dictionary<string, ValuesOfField> fieldKeyToValue)
        {
            if (fieldKeyToValue.TryGetValue(fieldName, out var value))
            {
                var parser = GetParser<ValueParser.DateTimeParser>(value);

                if (parser == null)
                {
                    return null;
                }

                return parser.GetDateTime(value);
            }

            return null;
        }
    }
}
