using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AsyncClient;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;
using AsyncClient.SearchSystem;

namespace AsyncClientHost
{
    /// <summary>
    /// Opens the engine on a source, reads its tree, items and one item's data, searches,
    /// recovers two items and closes, printing what the engine's events deliver.
    /// Usage: AsyncClientHost source query target
    /// </summary>
    public static class Program
    {
        static readonly AutoResetEvent Answered = new AutoResetEvent(false);

        static void Wait(string step)
        {
            if (!Answered.WaitOne(10000))
                throw new TimeoutException("No answer to " + step);
        }

        static QueryState Done()
        {
            Answered.Set();
            return QueryState.Ready;
        }

        static string Show(Field field)
        {
            switch (field.Type)
            {
                case FieldType.Digit: return field.Name + "=" + field.Digit;
                case FieldType.Time: return field.Name + "=" + field.Time.ToString("u");
                default: return field.Name + "=" + field.Text;
            }
        }

        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: AsyncClientHost source query target");
                return 1;
            }
            var client = new global::AsyncClient.AsyncClient("cube.edb");
            bool failed = false;
            NodeInfo root = null;
            var nodes = new List<NodeInfo>();
            var items = new List<ItemInfo>();
            Searcher searcher = null;

            client.OnNotify += n => { Console.WriteLine("Notify {0} {1}: {2}", n.Type, n.Code, n.Description); failed = true; return Done(); };
            client.OnInitFinish += () => { Console.WriteLine("Init finished"); return Done(); };
            client.OnGetTreeRoot += (node, path) => { root = node; Console.WriteLine("Tree root: {0} ({1})", node.Name, path); return Done(); };
            client.OnGetNodes += list => { nodes.AddRange(list); return QueryState.Ready; };
            client.OnGetSubLayer += id => { Console.WriteLine("Sub-layer of {0}: {1}", id.Id, string.Join(", ", nodes.Select(n => n.Name + " (" + n.ObjectsCount + " items)"))); return Done(); };
            client.OnGetItem += item => { items.Add(item); return QueryState.Ready; };
            client.OnGetItems += id => { Console.WriteLine("Items of {0}: {1}", id.Id, string.Join(", ", items.Select(i => i.Name + " " + string.Join(" ", i.Data.Select(Show))))); return Done(); };
            client.OnGetItemsCnt += (id, count) => { Console.WriteLine("Item count of {0}: {1}", id.Id, count); return Done(); };
            client.OnGetDataItem += (id, data) => { Console.WriteLine("Data of {0}: {1}", data.Views[0].Caption, data.Views[0].StringValue); return Done(); };
            client.OnStartSearch += s => { searcher = s; return Done(); };
            client.OnEndSearch += () => { Console.WriteLine("Search ended"); return Done(); };
            client.OnProgressChange += p => { Console.WriteLine("Progress {0}%: {1}", p.Percent, p.Action); return QueryState.Ready; };
            client.OnRecoverFinish += () => { Console.WriteLine("Recover finished"); return Done(); };

            client.Connect();
            client.Init(new Init { Fname = args[0] });
            Wait("Init");
            if (!failed)
            {
                client.GetTreeRoot(args[0]);
                Wait("GetTreeRoot");
                if (failed)
                {
                    client.Disconnect();
                    client.Close();
                    Console.WriteLine("Closed");
                    return 2;
                }
                client.GetSubLayer(root.Description.obj_id);
                Wait("GetSubLayer");
                NodeInfo folder = nodes.FirstOrDefault(n => n.ObjectsCount > 1) ?? root;
                client.GetItemsCnt(folder.Description.obj_id);
                Wait("GetItemsCnt");
                client.GetItems(folder.Description.obj_id);
                Wait("GetItems");
                if (items.Count == 0)
                {
                    Console.WriteLine("No item in {0}", folder.Name);
                }
                else
                {
                    client.GetDataItem(items[0].Description.obj_id);
                    Wait("GetDataItem");
                }

                client.StartSearch();
                Wait("StartSearch");
                var query = new FindQuery();
                query.FindFields.Add(new FindField { FieldName = "HaveWords", FindString = args[1] });
                Console.WriteLine("Search '{0}': {1} found", args[1], searcher.DoSearch(query));
                SearchResultInfo found = null;
                while (searcher.GetNextSearchValue(ref found))
                    Console.WriteLine("  found #{0}: item {1} in folder {2}", found.MessageIndex, found.Id, found.Parent.id);
                client.EndSearch();
                Wait("EndSearch");

                var recover = new Recover { Fname = args[2] };
                recover.Items.AddRange(items.Take(2).Select(i => i.Description.obj_id));
                client.Recover(recover);
                Wait("Recover");
            }
            client.Disconnect();
            client.Close();
            Console.WriteLine("Closed");
            return failed ? 2 : 0;
        }
    }
}
