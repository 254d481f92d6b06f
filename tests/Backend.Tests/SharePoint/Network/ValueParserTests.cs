using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Network;
using Pellara.Office365.SharePoint.Network.Model;
using Pellara.Office365.SharePoint.Util;
using Xunit;

namespace Backend.Tests.SharePoint.Network
{
    /// <summary>
    /// Field values to ValuesOfField JSON (as the backup stores them with the items it loads) and back with ValueParser,
    /// for each field type the sample tenant holds.
    /// </summary>
    [Collection("IncrementPid")]
    public class ValueParserTests : SharePointStandIn
    {
        /// <summary>The items of a list of the Team site or of its Engineering web, as the backup loads them.</summary>
        private static List<IArcListItemEx> Items(string webUrl, string listTitle)
        {
            // The service is built for the Team URL. The URL given to LoadWeb chooses the web,
            // either Team or Engineering.
            var webService = NetworkServiceFactory.NewArcWebServiceForBackupClientdata(TeamUrl);
            var web = webService.LoadWeb(webUrl, null, SelectType.DirectSelect);
            return LoadItems(web, List(webService.LoadLists(webUrl, web, SelectType.DirectSelect), listTitle));
        }

        private static Dictionary<string, object> ClientValues(IArcListItem item)
        {
            return ((ClientObjectBase<ListItem>)item).ClientObject.FieldValues;
        }

        private static Dictionary<string, ValuesOfField> Stored(IArcListItemEx item)
        {
            return JsonConvert.DeserializeObject<List<ValuesOfField>>(item.FieldValues).ToDictionary(m => m.FieldKey);
        }

        /// <summary>One stored value written to JSON, read again and turned back into a field value.</summary>
        private static object Restore(ValuesOfField stored)
        {
            // The value is written to JSON and read back, so the restored value depends only on
            // what the JSON keeps.
            var read = JsonConvert.DeserializeObject<ValuesOfField>(stored.ToString());
            // The parser is chosen by the field type read from the JSON.
            return ValueParser.GetInstance(read.FieldType).DeserializeValue(read);
        }

        /// <summary>A field value as text that tells equal values (of the service's or the restored type) apart.</summary>
        private static string Comparable(object value)
        {
            // Cases are matched in order. A string is IEnumerable, so it is kept out of the list
            // case and falls to the default. Times compare by ticks, so DateTime.Kind is ignored.
            // Doubles use "R", so a lost digit shows.
            switch (value)
            {
                case null: return null;
                case FieldUserValue user: return "user " + user.LookupId + " " + user.LookupValue + " " + user.Email;
                case FieldLookupValue lookup: return "lookup " + lookup.LookupId + " " + lookup.LookupValue;
                case FieldUrlValue url: return "url " + url.Url + " " + url.Description;
                case DateTime time: return "time " + time.Ticks;
                case ContentTypeId contentTypeId: return contentTypeId.StringValue;
                case double number: return number.ToString("R", CultureInfo.InvariantCulture);
                case System.Collections.IEnumerable values when !(value is string):
                    // Multi-values are joined with '|', each part made comparable the same way.
                    return string.Join("|", values.Cast<object>().Select(Comparable));
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        [Fact]
        public void EachFieldValueOfTheSampleComesBackFromItsJson()
        {
            TeamPool();
            var types = new HashSet<FieldType>();
            var lists = new[] { (TeamUrl, "Tasks"), (TeamUrl, "Projects"), (TeamUrl, "Documents"), (EngineeringUrl, "Issues") };

            foreach (var (webUrl, listTitle) in lists)
            {
                foreach (var item in Items(webUrl, listTitle))
                {
                    var clientValues = ClientValues(item);
                    foreach (var stored in Stored(item).Values)
                    {
                        // Each restored value is compared with the service's own value for that
                        // field.
                        Assert.Equal(Comparable(clientValues[stored.FieldKey]), Comparable(Restore(stored)));
                        types.Add(stored.FieldType);
                    }
                }
            }

            // The set must match exactly. A field type newly added to the sample must be listed
            // here, and a type that drops out fails the test.
            Assert.Equal(new[] { FieldType.Integer, FieldType.Text, FieldType.DateTime, FieldType.Counter, FieldType.Choice, FieldType.Lookup, FieldType.Boolean,
                FieldType.MultiChoice, FieldType.Guid, FieldType.File, FieldType.User, FieldType.ContentTypeId, FieldType.URL, FieldType.Number }.OrderBy(m => m),
                types.OrderBy(m => m));
        }

        [Theory]
        [InlineData("Project", typeof(FieldLookupValue), "lookup 1 Apollo")]
        [InlineData("AssignedTo", typeof(FieldUserValue), "user 9 Alice Wood alice@contoso.com")]
        [InlineData("DueDate", typeof(DateTime), "time 638413056000000000")]
        [InlineData("Priority", typeof(string), "High")]
        [InlineData("Done", typeof(bool), "True")]
        [InlineData("Effort", typeof(double), "4.5")]
        [InlineData("Tags", typeof(string[]), "Planning")]
        [InlineData("Link", typeof(FieldUrlValue), "url https://contoso.sharepoint.com/sites/Team Team site")]
        [InlineData("ID", typeof(int), "1")]
        [InlineData("FileRef", typeof(string), "/sites/Team/Lists/Tasks/1_.000")]
        public void AValueIsRestoredAsTheTypeOfItsField(string field, Type type, string value)
        {
            TeamPool();

            // Items are sorted by id, so index 0 is item 1.
            var restored = Restore(Stored(Items(TeamUrl, "Tasks")[0])[field]);

            Assert.IsType(type, restored);
            Assert.Equal(value, Comparable(restored));
        }

        [Fact]
        public void NullValuesAndAttachmentFlagsAreNotStored()
        {
            TeamPool();
            var items = Items(TeamUrl, "Tasks");
            // The Link field of the list only gives SerializeValue a field to work with.
            var link = ((ClientObjectBase<ListItem>)items[1]).ClientObject.ParentList.Fields.GetByInternalNameOrTitle("Link");

            var nullValue = ValueParser.GetInstance(FieldType.URL).SerializeValue("Link", null, link);

            // Item 2 has no Link value and item 3 no Effort value, and neither key is stored.
            // Attachments is never stored for any item.
            Assert.DoesNotContain("Link", Stored(items[1]).Keys);
            Assert.DoesNotContain("Effort", Stored(items[2]).Keys);
            Assert.All(items, m => Assert.DoesNotContain("Attachments", Stored(m).Keys));
            Assert.True(nullValue.IsNull);
            Assert.Null(ValueParser.GetInstance(FieldType.URL).DeserializeValue(nullValue));
        }

        [Fact]
        public void ADictionaryValueOfAFieldOfNoKnownTypeIsStoredAndRestored()
        {
            TeamPool();
            // Priority is only a field to pass in. FieldType.Invalid selects the parser used for
            // values of no known type.
            var priority = ((ClientObjectBase<ListItem>)Items(TeamUrl, "Tasks")[0]).ClientObject.ParentList.Fields.GetByInternalNameOrTitle("Priority");
            var value = new Dictionary<string, object> { ["Label"] = "Finance", ["TermGuid"] = "5d3a8c1e-2b47-4f9a-8e61-1a2b3c4d7001", ["WssId"] = 3 };

            var stored = ValueParser.GetInstance(FieldType.Invalid).SerializeValue("Department", value, priority);

            Assert.Equal(value, Assert.IsType<Dictionary<string, object>>(Restore(stored)));
        }

        [Fact]
        public void StoredValuesAreWrittenBackToAnItem()
        {
            var pool = TeamPool();
            var source = Stored(Items(TeamUrl, "Tasks")[0]);
            var fields = new[] { "Title", "Project", "AssignedTo", "DueDate", "Priority", "Done", "Effort", "Tags", "Link" };

            pool.ExecuteQuery(TeamUrl, context =>
            {
                // Item 3 is overwritten with the stored values of item 1.
                var item = context.Web.Lists.GetByTitle("Tasks").GetItemById(3);
                ValueParser.SetItemValue(item, fields.ToDictionary(m => m), source);
                item.Update();
                context.ExecuteQuery();
            }, "Restore the values of item [{0}]", 3);
            // Index 2 of the items sorted by id is item 3, read again after the update.
            var restored = ClientValues(Items(TeamUrl, "Tasks")[2]);

            // Both sides are compared with the value restored from JSON, not with item 1's raw
            // values.
            Assert.All(fields, m => Assert.Equal(Comparable(Restore(source[m])), Comparable(restored[m])));
        }
    }
}
