using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AsyncClient;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;
using AsyncClient.SearchSystem;
using Xunit;
using Client = global::AsyncClient.AsyncClient;

namespace Backend.Tests.AsyncClient
{
    /// <summary>The engine is one per process (one callback, one opened source): its tests run one at a time.</summary>
    [CollectionDefinition("DspchConnector", DisableParallelization = true)]
    public class DspchConnectorCollection
    {
    }

    /// <summary>A source folder tree: folders are the engine's nodes, files its items.</summary>
    public sealed class EngineTree : IDisposable
    {
        /// <summary>
        /// The tests count on this layout: the root holds top.txt plus Inbox and Sent; Inbox holds
        /// a.txt, b.txt and Archive/old.txt. "report" is in a.txt, old.txt and c.txt, but as a
        /// whole word only in the first two.
        /// </summary>
        public EngineTree()
        {
            // A fresh folder per instance, so a second tree made inside a test never meets the
            // shared one.
            Root = Path.Combine(Path.GetTempPath(), "engine-tests-" + Guid.NewGuid().ToString("N"));
            Write("Inbox/a.txt", "Quarterly report for Alice");
            Write("Inbox/b.txt", "Lunch menu");
            Write("Inbox/Archive/old.txt", "Quarterly report 2019");
            Write("Sent/c.txt", "Hello Bob, see the reported numbers");
            Write("top.txt", "Notes");
        }

        public string Root { get; }

        public void Write(string name, string text)
        {
            string path = Path.Combine(Root, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }

    /// <summary>A connected AsyncClient, inited on a source; Wait() blocks until a handler calls Answer().</summary>
    public sealed class Engine : IDisposable
    {
        /// <summary>
        /// An AutoResetEvent lets one Answer release one Wait. An Answer with no Wait pending still
        /// satisfies the next Wait.
        /// </summary>
        private readonly AutoResetEvent answered = new AutoResetEvent(false);

        public Engine(string source)
        {
            // Handlers are attached before Connect and Init so the first answer can't be missed. A
            // notice answers too, so Wait returns for a source that can't be opened.
            Client.OnInitFinish += Answer;
            Client.OnNotify += n => { Notices.Add(n); return Answer(); };
            Client.Connect();
            Client.Init(new Init { Fname = source });
            Wait();
        }

        /// <summary>
        /// The initializer runs before the constructor body, so Client exists when the handlers are
        /// attached.
        /// </summary>
        public Client Client { get; } = new Client("cube.edb");

        public List<Notify> Notices { get; } = new List<Notify>();

        public QueryState Answer()
        {
            answered.Set();
            return QueryState.Ready;
        }

        public void Wait()
        {
            // The timeout turns an engine that never answers into a failed assertion rather than a
            // hung run.
            Assert.True(answered.WaitOne(10000), "the engine did not answer");
        }

        public NodeInfo Root(string path)
        {
            NodeInfo root = null;
            // The handler is removed afterwards, so later root requests don't call Answer twice.
            Client.GetTreeRootDelegate onRoot = (node, fname) => { root = node; return Answer(); };
            Client.OnGetTreeRoot += onRoot;
            Client.GetTreeRoot(path);
            Wait();
            Client.OnGetTreeRoot -= onRoot;
            return root;
        }

        public List<NodeInfo> SubLayer(ObjId id)
        {
            var nodes = new List<NodeInfo>();
            // Node batches only collect. The end-of-layer callback is what releases Wait, after
            // every batch has arrived.
            Client.NodesDelegate onNodes = list => { nodes.AddRange(list); return QueryState.Ready; };
            Client.ObjIdDelegate onDone = done => Answer();
            Client.OnGetNodes += onNodes;
            Client.OnGetSubLayer += onDone;
            Client.GetSubLayer(id);
            Wait();
            Client.OnGetNodes -= onNodes;
            Client.OnGetSubLayer -= onDone;
            return nodes;
        }

        public List<ItemInfo> Items(ObjId id)
        {
            var items = new List<ItemInfo>();
            // Each item only collects. OnGetItems marks the end and releases Wait.
            Client.ItemDelegate onItem = item => { items.Add(item); return QueryState.Ready; };
            Client.ObjIdDelegate onDone = done => Answer();
            Client.OnGetItem += onItem;
            Client.OnGetItems += onDone;
            Client.GetItems(id);
            Wait();
            Client.OnGetItem -= onItem;
            Client.OnGetItems -= onDone;
            return items;
        }

        public void Dispose()
        {
            Client.Disconnect();
            Client.Close();
        }
    }

    [Collection("DspchConnector")]
    public class EngineJobsTests : IClassFixture<EngineTree>
    {
        private readonly EngineTree tree;

        public EngineJobsTests(EngineTree tree)
        {
            this.tree = tree;
        }

        private ItemInfo Item(Engine engine, string folder, string name)
        {
            // Only the first layer under the root is searched, so the folder must sit directly
            // under it.
            NodeInfo node = engine.SubLayer(engine.Root(tree.Root).Description.obj_id).Single(n => n.Name == folder);
            return engine.Items(node.Description.obj_id).Single(i => i.Name == name);
        }

        [Fact]
        public void Init_finishes_on_a_folder_and_a_missing_path_is_notified()
        {
            using (var engine = new Engine(tree.Root))
                Assert.Empty(engine.Notices);

            string missing = Path.Combine(tree.Root, "no-such-file.edb");
            using (var engine = new Engine(missing))
            {
                Notify notice = Assert.Single(engine.Notices);
                Assert.Equal(NotifyCode.FileLost, notice.Code);
                Assert.Equal(NotifyType.Error, notice.Type);
                Assert.Contains(missing, notice.Description);
            }
        }

        [Fact]
        public void Tree_root_and_sub_layers_follow_the_folders()
        {
            using (var engine = new Engine(tree.Root))
            {
                string rootPath = null;
                // This handler returns Ready rather than Answer. Root's own handler still gives
                // the only answer.
                engine.Client.OnGetTreeRoot += (node, fname) => { rootPath = fname; return QueryState.Ready; };
                NodeInfo root = engine.Root(tree.Root);
                Assert.Equal(Path.GetFileName(tree.Root), root.Name);
                Assert.Equal(tree.Root, rootPath);
                // Only the files directly in a folder count: 1 here is top.txt, and Inbox's 2
                // leave out Archive/old.txt.
                Assert.Equal(1, root.ObjectsCount);

                List<NodeInfo> layer = engine.SubLayer(root.Description.obj_id);
                Assert.Equal(new[] { "Inbox", "Sent" }, layer.Select(n => n.Name));
                Assert.Equal(new[] { 2, 1 }, layer.Select(n => n.ObjectsCount));
                Assert.All(layer, n => Assert.Equal(root.Description.Id, n.Description.Parent.id));
                Assert.Equal("Archive", Assert.Single(engine.SubLayer(layer[0].Description.obj_id)).Name);
                Assert.Empty(engine.SubLayer(layer[1].Description.obj_id));

                int count = -1;
                engine.Client.OnGetSubCnt += (id, n) => { count = n; return engine.Answer(); };
                engine.Client.GetSubCnt(root.Description.obj_id);
                engine.Wait();
                // 2 is Inbox and Sent; Archive, one level down, isn't counted.
                Assert.Equal(2, count);
            }
        }

        [Fact]
        public void Items_and_their_count_are_the_files_of_a_folder()
        {
            using (var engine = new Engine(tree.Root))
            {
                // This takes [0] as Inbox, relying on the Inbox-then-Sent order asserted in the
                // tree test.
                NodeInfo inbox = engine.SubLayer(engine.Root(tree.Root).Description.obj_id)[0];
                List<ItemInfo> items = engine.Items(inbox.Description.obj_id);
                Assert.Equal(new[] { "a.txt", "b.txt" }, items.Select(i => i.Name));
                Field size = items[1].Data.Single(f => f.Name == "Size");
                Assert.Equal(FieldType.Digit, size.Type);
                // WriteAllText writes UTF-8 without a byte order mark, so the ASCII text gives 10
                // bytes for 10 characters.
                Assert.Equal("Lunch menu".Length, size.Digit);
                Field modified = items[1].Data.Single(f => f.Name == "Modified");
                // One second of tolerance allows for file system timestamp resolution.
                Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(tree.Root, "Inbox/b.txt")), modified.Time, TimeSpan.FromSeconds(1));

                int count = -1;
                // -2 marks a count sent for a different id.
                engine.Client.OnGetItemsCnt += (id, n) => { count = id.Equals(inbox.Description.obj_id) ? n : -2; return engine.Answer(); };
                engine.Client.GetItemsCnt(inbox.Description.obj_id);
                engine.Wait();
                Assert.Equal(2, count);
            }
        }

        [Fact]
        public void An_items_data_holds_its_text_and_bytes()
        {
            using (var engine = new Engine(tree.Root))
            {
                ItemInfo item = Item(engine, "Inbox", "a.txt");
                DataInfo data = null;
                engine.Client.OnGetDataItem += (id, info) => { data = info; return engine.Answer(); };
                engine.Client.GetDataItem(item.Description.obj_id);
                engine.Wait();

                Assert.Equal(item.Description.Id, data.Description.Id);
                Assert.Equal(ViewMode.Text, data.Views[0].Type);
                Assert.Equal("a.txt", data.Views[0].Caption);
                Assert.Equal("Quarterly report for Alice", data.Views[0].StringValue);
                // The second view holds the file's raw bytes.
                Assert.Equal(File.ReadAllBytes(Path.Combine(tree.Root, "Inbox/a.txt")), data.Views[1].ByteValue);
            }
        }

        [Fact]
        public void Search_finds_items_by_name_or_text_within_the_chosen_folders()
        {
            using (var engine = new Engine(tree.Root))
            {
                NodeInfo root = engine.Root(tree.Root);
                NodeInfo inbox = engine.SubLayer(root.Description.obj_id)[0];
                Searcher searcher = null;
                engine.Client.OnStartSearch += s => { searcher = s; return engine.Answer(); };
                engine.Client.OnEndSearch += engine.Answer;
                engine.Client.StartSearch();
                engine.Wait();

                Func<FindQuery, List<SearchResultInfo>> search = query =>
                {
                    // The count DoSearch returns must equal the number of results drained.
                    int count = searcher.DoSearch(query);
                    List<SearchResultInfo> found = Results(searcher);
                    Assert.Equal(count, found.Count);
                    return found;
                };
                var report = new FindQuery();
                report.FindFields.Add(new FindField { FieldName = "HaveWords", FindString = "REPORT" });
                List<SearchResultInfo> all = search(report);
                Assert.Equal(3, all.Count);
                // Results are numbered from 1 in the order they are found.
                Assert.Equal(new ulong[] { 1, 2, 3 }, all.Select(r => r.MessageIndex));
                Assert.Contains(Item(engine, "Inbox", "a.txt").Description.Id, all.Select(r => r.Id));

                // Whole words drop c.txt, whose text only holds "reported".
                report.FindWholeWords = true;
                Assert.Equal(2, search(report).Count);
                report.FindWholeWords = false;
                // Still 2, because Inbox's Archive subfolder is searched too: a.txt and old.txt.
                report.FindIn.Add(inbox.Description.obj_id);
                Assert.Equal(2, search(report).Count);

                var byName = new FindQuery();
                // top.txt holds only "Notes", so this match comes from the name.
                byName.FindFields.Add(new FindField { FieldName = "HaveWords", FindString = "top.txt" });
                Assert.Equal(root.Description.Id, Assert.Single(search(byName)).Parent.id);

                engine.Client.EndSearch();
                engine.Wait();
            }
        }

        /// <summary>
        /// result is reset to null before each call so that every result is a new object.
        /// </summary>
        private static List<SearchResultInfo> Results(Searcher searcher)
        {
            var found = new List<SearchResultInfo>();
            SearchResultInfo result = null;
            while (searcher.GetNextSearchValue(ref result))
            {
                found.Add(result);
                result = null;
            }
            return found;
        }

        [Fact]
        public void Recover_copies_the_chosen_items_to_the_target()
        {
            // The target sits beside the source tree, not inside it, so recovered files never
            // become part of the source.
            string target = tree.Root + "-recovered";
            using (var engine = new Engine(tree.Root))
            {
                var progress = new List<Progress>();
                engine.Client.OnProgressChange += p => { progress.Add(p); return QueryState.Ready; };
                engine.Client.OnRecoverFinish += engine.Answer;
                var recover = new Recover { Fname = target };
                recover.Items.Add(Item(engine, "Inbox", "a.txt").Description.obj_id);
                recover.Items.Add(Item(engine, "Sent", "c.txt").Description.obj_id);
                engine.Client.Recover(recover);
                engine.Wait();

                Assert.Equal("Quarterly report for Alice", File.ReadAllText(Path.Combine(target, "a.txt")));
                Assert.Equal("Hello Bob, see the reported numbers", File.ReadAllText(Path.Combine(target, "c.txt")));
                Assert.Equal(100, progress.Last().Percent);
            }
            // The folder is deleted only after the engine is disposed.
            Directory.Delete(target, true);
        }

        [Fact]
        public void Cancel_stops_a_running_recover()
        {
            // A separate tree keeps the 20 extra files out of the counts the shared fixture's
            // tests assert.
            using (var bulk = new EngineTree())
            {
                // Two-digit names, 00 to 19, keep the files in order by name.
                for (int i = 0; i < 20; i++)
                    bulk.Write("Bulk/" + i.ToString("00") + ".txt", "message " + i);
                string target = bulk.Root + "-recovered";
                using (var engine = new Engine(bulk.Root))
                {
                    NodeInfo folder = engine.SubLayer(engine.Root(bulk.Root).Description.obj_id).Single(n => n.Name == "Bulk");
                    var cancelled = new ManualResetEvent(false);
                    bool? stopParse = null, stopRecover = null;
                    engine.Client.OnCancelFinish += (parse, recover) => { stopParse = parse; stopRecover = recover; cancelled.Set(); return QueryState.Ready; };
                    engine.Client.OnProgressChange += p =>
                    {
                        // Only the first progress report cancels. WaitOne(0) checks without
                        // blocking.
                        if (!cancelled.WaitOne(0))
                        {
                            // Stop the recover only, not the parse, which the assertions below
                            // check.
                            engine.Client.Cancel(false, true);
                            // Blocking in the progress callback until the cancel is confirmed is
                            // what keeps the copy to one file.
                            cancelled.WaitOne(10000);
                        }
                        return QueryState.Ready;
                    };
                    engine.Client.OnRecoverFinish += engine.Answer;
                    var job = new Recover { Fname = target };
                    job.Items.Add(folder.Description.obj_id);
                    engine.Client.Recover(job);
                    engine.Wait();

                    Assert.False(stopParse);
                    Assert.True(stopRecover);
                    // Recovering a folder recreates it by name under the target.
                    Assert.Single(Directory.GetFiles(Path.Combine(target, "Bulk")));
                }
                Directory.Delete(target, true);
            }
        }

        [Fact]
        public void After_disconnect_and_close_the_client_refuses_commands_until_reopened()
        {
            using (var engine = new Engine(tree.Root))
            {
                Assert.True(engine.Client.Disconnect());
                Assert.False(engine.Client.IsConnected);
                Assert.Contains("not connected", Assert.ThrowsAny<Exception>(() => engine.Client.GetRootLayer()).Message);
                engine.Client.Close();
                // After Close even Connect fails until Open is called again.
                Assert.Contains("not inited", Assert.ThrowsAny<Exception>(() => engine.Client.Connect()).Message);

                engine.Client.Open("cube.edb");
                Assert.True(engine.Client.Connect());
                // The constructor's OnInitFinish handler is still attached, so this Init answers
                // the Wait.
                engine.Client.Init(new Init { Fname = tree.Root });
                engine.Wait();
                Assert.Equal("Inbox", engine.SubLayer(engine.Root(tree.Root).Description.obj_id)[0].Name);
            }
        }
    }
}
