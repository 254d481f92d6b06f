using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;
using AsyncClient.DataTypes.Simplest;
using AsyncClient.SearchSystem;
using Xunit;
using Client = global::AsyncClient.AsyncClient;

namespace Backend.Tests.AsyncClient
{
    /// <summary>Each value is marshalled into native memory, read back the way the engine's answers are read, and compared.</summary>
    public class MarshalTests
    {
        /// <summary>
        /// The value is marshalled into its simple struct, copied to native memory and decoded the
        /// way engine answers are read. The decoded result is compared only after ReleaseObject has
        /// run, so DecodePtr has to copy everything it reads.
        /// </summary>
        private static T RoundTrip<T, TSimple>(T value) where T : IDataMarshal<TSimple>, new() where TSimple : new()
        {
            TSimple simple = new TSimple();
            value.MarshalObject(ref simple);
            IntPtr ptr = Client.GetPtr(simple);
            // Decoding happens before the frees. The frees sit in finally so that a failing decode
            // still releases both the native block and the struct's own allocations.
            try
            {
                return Client.DecodePtr<T, TSimple>(ptr);
            }
            finally
            {
                // GetPtr's block is released with FreeHGlobal, so it has to come from the HGlobal
                // heap.
                Marshal.FreeHGlobal(ptr);
                value.ReleaseObject(ref simple);
            }
        }

        /// <summary>
        /// Every field gets its own non-zero value, so a field that is dropped or swapped during
        /// marshalling breaks equality.
        /// </summary>
        private static ObjId Id(ulong id, ulong parent) =>
            new ObjId { Id = id, RootId = 1, SubId = 3, Type = 2, Color = 7, Parent = new mBaseID { id = parent, root_id = 1, type = 2 } };

        /// <summary>
        /// Alias follows the id, so two descriptions with different ids differ in more than one
        /// field.
        /// </summary>
        private static ObjectInfo Description(ulong id) =>
            new ObjectInfo { Id = id, RootId = 1, SubId = 0, Type = 0x10, Parent = new mBaseID { id = 4, root_id = 1 }, TypeView = 1, DataState = DataState.Full, Alias = "Alias " + id };

        /// <summary>
        /// Type holds two flags at once, so a combined flag value has to survive. The UTC time
        /// carries seconds, and ColumnMask is not empty.
        /// </summary>
        private static Field Field(string name, string text) =>
            new Field { Name = name, Text = text, Icon = 7, Type = FieldType.Text | FieldType.Time, Digit = 42, Time = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc), ColumnMask = { 1, 3 } };

        [Fact]
        public void Ids_descriptions_and_nodes_come_back_equal()
        {
            ObjId id = Id(12, 4);
            ObjId back = RoundTrip<ObjId, mObjID>(id);
            Assert.Equal(id, back);
            Assert.Equal(7UL, back.Color);
            Assert.Equal(4UL, back.Parent.id);
            // Equal objects must hash equally, so the hash has to be built from the same
            // round-tripped fields.
            Assert.Equal(id.GetHashCode(), back.GetHashCode());

            Assert.Equal(Description(5), RoundTrip<ObjectInfo, mObjectInfo>(Description(5)));
            // This fails if Equals ignores the fields that changed.
            Assert.NotEqual(Description(5), RoundTrip<ObjectInfo, mObjectInfo>(Description(6)));

            // Cyrillic and accented Latin text checks that the string marshalling keeps non-ASCII
            // characters.
            var node = new NodeInfo { Description = Description(9), Name = "Входящие", SpecificNames = { "Inbox", "Boîte" }, Type = 2, IconId = 7, ListMode = ListMode.Portion, CountType = 1, ObjectsCount = 3, SearchId = 2 };
            Assert.Equal(node, RoundTrip<NodeInfo, mNodeInfo>(node));
            // The second node leaves most members at their defaults, so default values and empty
            // lists have to round-trip too.
            var nodes = new NodesInfo { Nodes = { node, new NodeInfo { Description = Description(10), Name = "Sent" } } };
            Assert.Equal(nodes.Nodes, RoundTrip<NodesInfo, mNodesInfo>(nodes).Nodes);

            var path = new ObjectPath { Id = id, Nodes = { node }, Path = "/Root/Входящие" };
            Assert.Equal(path, RoundTrip<ObjectPath, mObjectPath>(path));

            var found = new SearchResultInfo { Id = 8, RootId = 1, Type = 0x10, Parent = new mBaseID { id = 2 }, Alias = "a", Color = 3, MessageIndex = 5 };
            Assert.Equal(found, RoundTrip<SearchResultInfo, mSearchResult>(found));
        }

        [Fact]
        public void Fields_items_and_tables_come_back_equal()
        {
            Field field = Field("Subject", "Quarterly report");
            Assert.Equal(field, RoundTrip<Field, mField>(field));
            SimpleField simple = new SimpleField { Text = "cell", Digit = 1, ColumnMask = { 2 } };
            Assert.Equal(simple, RoundTrip<SimpleField, mSimpleField>(simple));

            var item = new ItemInfo { Description = Description(3), Name = "mail.eml", Data = { field, Field("From", "Alice") } };
            Assert.Equal(item, RoundTrip<ItemInfo, mItemInfo>(item));
            // The changed text makes the item differ from a freshly built copy, so Equals must
            // compare the list's elements and not only its count.
            item.Data[1].Text = "Bob";
            Assert.NotEqual(RoundTrip<ItemInfo, mItemInfo>(new ItemInfo { Description = Description(3), Name = "mail.eml", Data = { field, Field("From", "Alice") } }), item);

            // The second row is shorter than the column list, and ragged rows must come back as
            // they went in.
            var table = new Table { Columns = { "Name", "Size" }, Data = { new List<string> { "a.txt", "10" }, new List<string> { "b.txt" } } };
            Assert.Equal(table, RoundTrip<Table, mTable>(table));

            // The empty second row has to come back as an empty row rather than being dropped.
            var fields = new FieldTable { Headers = { "Partition" }, Rows = { new List<SimpleField> { simple, new SimpleField { Text = "C:" } }, new List<SimpleField>() } };
            Assert.Equal(fields, RoundTrip<FieldTable, mFieldTable>(fields));
            var partitions = new TableEx { Headers = { "Disk" }, Rows = { new List<SimpleField> { simple } }, SelectedColumn = 1, SelectedRow = 0 };
            Assert.Equal(partitions, RoundTrip<TableEx, mTableEx>(partitions));

            // The control nests a TableEx inside a list inside the form, so nested structures have
            // to marshal recursively.
            var form = new UserForm { IdDialog = 3, FormRole = 1, StringParam = "Open", NumParam = 9, Controls = { new Control { Text = "OK", Type = ControlType.Button, Cmd = 1, CmdGui = GuiCommand.Reopen, DefaultButton = true, Table = partitions } } };
            Assert.Equal(form, RoundTrip<UserForm, mUserForm>(form));
        }

        [Fact]
        public void Views_and_files_come_back_equal()
        {
            // Body holds both 0 and 255, so the bytes are checked at both ends of their range and
            // not handled as text.
            var attachment = new FileInfo { Icon = 1, Name = "report.pdf", Body = new byte[] { 0, 1, 2, 255 }, AType = 2 };
            Assert.Equal(attachment, RoundTrip<FileInfo, mFileInfo>(attachment));
            // Size is never set here. After the round trip it equals Body's length, which is 4.
            Assert.Equal(4, RoundTrip<FileInfo, mFileInfo>(attachment).Size);

            // The view carries a file list and a table that has columns but no rows.
            var text = new Data { Type = ViewMode.Text, Caption = "Body", StringValue = "Привет, Alice", Files = { attachment }, Table = new Table { Columns = { "To" } } };
            Data back = RoundTrip<Data, mData>(text);
            Assert.Equal(text, back);
            Assert.Equal("Привет, Alice", back.StringValue);

            // One list mixes a string-valued view with a byte-valued view.
            var info = new DataInfo { Description = Description(4), Views = { text, new Data { Type = ViewMode.File, ByteValue = Encoding.ASCII.GetBytes("raw") } } };
            Assert.Equal(info, RoundTrip<DataInfo, mDataInfo>(info));
        }

        [Fact]
        public void Queries_and_highlighted_words_come_back_equal()
        {
            var query = new FindQuery { DateOrder = true, FindWholeWords = true };
            query.FindFields.Add(new FindField { FieldName = "Subject", FindString = "report" });
            query.FindIn.Add(Id(4, 1));
            Assert.Equal(query, RoundTrip<FindQuery, mFindQuery>(query));

            var words = new HighlightedWords { ResultsFoundIn = 3, Body = { "report", "numbers" }, Subject = { "Report" }, Properties = { "x" } };
            Assert.Equal(words, RoundTrip<HighlightedWords, mHighlightedWords>(words));
            // Fewer Body words, together with empty Subject and Properties, must make the objects
            // unequal.
            Assert.NotEqual(words, RoundTrip<HighlightedWords, mHighlightedWords>(new HighlightedWords { ResultsFoundIn = 3, Body = { "report" } }));
        }

        [Fact]
        public void Commands_and_reports_come_back_equal()
        {
            var recover = new Recover { Fname = "/restore", Items = { Id(5, 4), Id(6, 4) }, Additional = new byte[] { 9 } };
            Assert.Equal(recover, RoundTrip<Recover, mRecover>(recover));

            var task = new IndexTask { Id = { Id(5, 4) }, SearchId = 2, IndexLevel = 1 };
            Assert.Equal(task.Id, RoundTrip<IndexTask, mIndexTask>(task).Id);

            var progress = new ProgressEx { Action = "Reading", Percent = 40, Type = 1, K = 2, ReadAverage = 100, Report = { new ReportRow { Description = "Messages", Number = 12 } } };
            Assert.Equal(progress, RoundTrip<ProgressEx, mProgressEx>(progress));
        }
    }
}
