/*
 * Drives an email search panel: it fills the form from a saved query, keeps the set of tree nodes
 * that form the search scope, reacts to the end of a realtime index task and requests result items
 * page by page. Most work arrives through Notification, which the controller calls with a command
 * and an object argument, and which dispatches to the other methods here. mPublisher and
 * _itemRequestManager are created only by the SetPublisher command, and most other commands
 * dereference them. _selectedNodes, _currentWorkspaceId and the per-search semaphores are shared
 * between UI-thread code, thread-pool callbacks and worker threads. Control updates are marshalled
 * to the UI thread with InvokeIfRequired or Invoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using DirectRestore.Properties;
using DirectRestore.ReportCenter;
using DirectRestore.ReportCenter.SearchRelatedReports;
using DirectRestore.Resources;
using DirectRestore.ServiceClasses;
using DirectRestore.UI.Common;
using DirectRestore.UI.Controls;
using DirectRestore.UI.Resources;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;
using UGDocumentType = DirectRestore.ReportCenter.UGDocumentType;
using AsyncClient.DataTypes.Descr;
using System.Linq;

namespace DirectRestore.UI.UserControls
{
    public partial class UGEsrSearchControl : MiddleSearchControlClass
    {
        /// <summary>
        /// Clears every field and then copies each FindField of the query into its control,
        /// matching on FieldName. Names that match no case are ignored. If a name appears twice,
        /// the later field wins because each assignment overwrites the earlier one.
        /// </summary>
        public void LoadSearchFields(FindQuery query)
        {
            // Raised so that each Text or Checked assignment below does not run field-change
            // handling; OnFieldChanged is called once after all fields are loaded.
            _suppressOnFieldChanged = true;
            tHasWords.Text = string.Empty;
            tDoesntHave.Text = string.Empty;
            tFrom.Text = string.Empty;
            tTo.Text = string.Empty;
            tSubject.Text = string.Empty;
            cbHasAttach.Checked = false;
            dtFrom.DateTimeValue = DateTime.MinValue; //from beginning
            dtTo.DateTimeValue = DateTime.MinValue; //till now
            bClearAll.Enabled = false;

            // A null query leaves the form in the cleared state set just above.
            if(query == null) return;

            foreach (FindField field in query.FindFields)
            {
                switch (field.FieldName)
                {
                    case "HaveWords":
                        tHasWords.Text = field.FindString;
                        break;
                    case "Exclude":
                        tDoesntHave.Text = field.FindString;
                        break;
                    case "From":
                        tFrom.Text = field.FindString;
                        break;
                    case "To":
                        tTo.Text = field.FindString;
                        break;
                    case "Subject":
                        tSubject.Text = field.FindString;
                        break;
                    case "DateFrom":
                        DateTime dateFrom;
                        // The DateTimeFormatInfo constructor gives a culture-independent format,
                        // so the stored text must match SearchFieldDateFormat exactly. If parsing
                        // fails, dateFrom stays default(DateTime), which equals DateTime.MinValue,
                        // the "from beginning" state.
                        DateTime.TryParseExact(field.FindString, SearchFieldDateFormat, new DateTimeFormatInfo(), DateTimeStyles.None, out dateFrom);
                        dtFrom.DateTimeValue = dateFrom;
                        break;
                    case "DateTo":
                        DateTime dateTo;
                        DateTime.TryParseExact(field.FindString, SearchFieldDateFormat, new DateTimeFormatInfo(), DateTimeStyles.None, out dateTo);
                        // Stored values on the date of DateTime.MaxValue (9999-12-31) are shown as
                        // MinValue, the "till now" state. A failed parse also gives MinValue here.
                        dtTo.DateTimeValue = (dateTo.Date == DateTime.MaxValue.Date) ? DateTime.MinValue : dateTo;
                        break;
                    case "HaveAtt":
                        int hasAttach;
                        // Parsing "1" gives true. Parsing "0", or text that is not an integer,
                        // leaves 0 and gives false. Any other non-zero number, such as 2, also
                        // gives true.
                        int.TryParse(field.FindString, out hasAttach);
                        bool hasAttachBool = Convert.ToBoolean(hasAttach);
                        cbHasAttach.Checked = hasAttachBool;
                        break;
                }
            }

            // One refresh for the whole loaded query, with no sender or event args.
            OnFieldChanged(null, null);
            _suppressOnFieldChanged = false;
        }



        /// <summary>
        /// Thread entry point called with a boxed IndexTask when a realtime index task ends.
        /// IndexLevel 1 means the task completed; any other level is treated as cancelled. The
        /// search state is updated while holding that search's semaphore. Each exit path below
        /// releases the semaphore exactly once. When there is no error and no cancel, a
        /// RefreshSearch thread is started.
        /// </summary>
        void ThreadProcRealtimeIndexEnded(object indexTask)
        {
            IndexTask task = (IndexTask) indexTask;
            SearchProperties props = GetSearchProperties(task.SearchId);
            // A search id with no registered properties is ignored, and no semaphore is taken.
            if (props == null) return;
            // Only a cancel (level 0) raises BreakFlag, and it is raised before waiting for the
            // semaphore.
            if (task.IndexLevel == 0) props.BreakFlag = true;
            Logger.Log(LogType.Debug, "AcquireSearchSemaphore ThreadProcRealtimeIndexEnded " + task.SearchId);
            AcquireSearchSemaphore(task.SearchId);
            props.RealtimeIndexFinished = true;
            // Levels 0 and 2 both give Cancelled; only 1 gives Completed.
            props.Status = task.IndexLevel == 1 ? SearchProperties.SearchStatuses.Completed : SearchProperties.SearchStatuses.Cancelled;

            // An error recorded on the search stops all further reporting; the status set just
            // above is kept.
            if (!String.IsNullOrEmpty(props.Error))
            {
                Logger.Log(LogType.Debug, "ReleaseSearchSemaphore ThreadProcRealtimeIndexEnded error " + task.SearchId);
                ReleaseSearchSemaphore(task.SearchId);
                return; //Last search error was displayed. Stop
            }

            if(props.Status == SearchProperties.SearchStatuses.Cancelled)
            {
                // The cancelled path reports the results, notifies SearchFinished with the search
                // id as the target string, and shows the completion message and status. All of
                // this happens while the semaphore is still held.
                UpdateSearchResults(props.SearchId, 0);
                mPublisher.Notify(UGCommand.SearchFinished, null, props.SearchId.ToString());
                AddSearchCompletedMessage(props.SearchId);
                ShowSearchCompletedStatus(props.SearchId);
                Logger.Log(LogType.Debug, "ReleaseSearchSemaphore ThreadProcRealtimeIndexEnded props.Status=Cancelled " + task.SearchId);
                ReleaseSearchSemaphore(task.SearchId);
                return;
            }

            Logger.Log(LogType.Debug, "ReleaseSearchSemaphore ThreadProcRealtimeIndexEnded " + task.SearchId);
            // Released before the refresh thread is created, so RefreshSearch does not run inside
            // this lock.
            ReleaseSearchSemaphore(task.SearchId);

            // The refresh uses the id stored on props.IndexTask, not the id of the task passed in.
            Log(LogType.Info, "Refreshing search " + props.IndexTask.SearchId);

            Thread t = new Thread(RefreshSearch)
            {
                Name = "RefreshSearch"
            };
            // SetApartmentState only takes effect when called before Start.
            t.SetApartmentState(ApartmentState.STA);
            t.Start(props.IndexTask.SearchId);            
        }

        /// <summary>
        /// Adds one node to the scope. Null and fake nodes are skipped. The node's integer id is
        /// checked against _selectedNodes, so a second node with the same id is not added.
        /// </summary>
        void AddSelectedNodes(UGTreeNode node)
        {
            if (node == null || node.IsFake) return;
            if (!_selectedNodes.Contains(node.NodeIntId))
            {
                _selectedNodes.Add(node);
            }
        }

        /// <summary>
        /// Null or empty lists are a no-op. Otherwise each node goes through the single-node
        /// overload and its filters.
        /// </summary>
        void AddSelectedNodes(List<UGTreeNode> nodes)
        {
            if (nodes == null || nodes.Count == 0) return;
            foreach (UGTreeNode node in nodes)
            {
                AddSelectedNodes(node);
            }
        }

        /// <summary>
        /// Replaces the search scope with the nodes in the params, under _syncObjSetSelectedNodes,
        /// so that concurrent calls apply one at a time. It then refreshes the warning, the start
        /// button and the "search in" text, and saves the page query. Finally it tells subscribers
        /// the new scope text. For the plain SetSelectedNodes command it also aligns the SQL
        /// controller's search node with the workspace settings.
        /// </summary>
        void ThreadProcSetSelectedNodes(object setSelectedNodesThreadArgs)
        {
            lock (_syncObjSetSelectedNodes)
            {
                var threadArgs = (SetSelectedNodesThreadArgs)setSelectedNodesThreadArgs;
                var setNodesParams = threadArgs.Params;

                IsScopeUserDefined = threadArgs.Command == UGCommand.SetSelectedNodesUserDefined;

                // A snapshot of the incoming nodes is taken before _selectedNodes is cleared
                // below.
                List<UGTreeNode> selectedNodes = new List<UGTreeNode>(setNodesParams.SelectedNodes);

                _selectedNodes.Clear();

                AddSelectedNodes(selectedNodes);

                if (IncludeAdditionalMailboxes)
                {
                    // Move additional mailboxes to selected nodes if IncludeAdditionalMailboxes is true
                    AddAdditionalMailboxes(setNodesParams.SaveCurrentSelection, false);
                    // Re-opens Notification handling, which returns at once while _acceptNotify is
                    // false.
                    _acceptNotify = true;
                }

                CheckSelectedNodesCount();
                // The button is enabled only when at least one node survived the filters in
                // AddSelectedNodes. The lambda runs on the UI thread.
                MethodInvoker enableStartSearch = () => bStartSearch.Enabled = _selectedNodes.Count != 0;
                UGContainer.InvokeIfRequired(enableStartSearch, this);

                var rootNode = mPublisher.Request(UGCommand.GetRootNode, null, ControlOwned.Main.ToString()) as UGTreeNode;
                // The names are built on the calling thread; only the text assignment is
                // marshalled.
                string selectedNames = GetSelectedNodesNames(_selectedNodes, false, UGController.IsEdbDllInited, rootNode);
                MethodInvoker setSearchInText = () => tSearchIn.Text = selectedNames;
                UGContainer.InvokeIfRequired(setSearchInText, this);

                SaveCurrentPageQuery();
                if (threadArgs.Command == UGCommand.SetSelectedNodes)
                {
                    // Receivers get a copy of the list rather than _selectedNodes itself.
                    mPublisher.Notify(UGCommand.SetScopeText, new List<UGTreeNode>(_selectedNodes), "");

                    var ws = (UGWorkspace)mPublisher.Request(UGCommand.GetWorkspace, _currentWorkspaceId, "");
                    var node = ws.SearchFormControlsSettings.SearchNode;
                    // The parser is reloaded only when the workspace's saved search node differs
                    // from the controller's current one. The steps run in order: keys XML, node,
                    // parser rules, then the fields-changed signal.
                    if (node != null && !object.Equals(mPublisher.SqlController.SearchNode, node.NodeInfo))
                    {
                        mPublisher.SqlController.LoadKeysXml(node.KeysXml);
                        mPublisher.SqlController.SearchNode = node.NodeInfo;
                        mPublisher.SqlController.UpdateParserRules();
                        mPublisher.SqlController.OnFieldsChanged();
                    }
                }
                else if (threadArgs.Command == UGCommand.SetSelectedNodesUserDefined)
                {
                    mPublisher.Notify(UGCommand.SetScopeTextUserDefined, new List<UGTreeNode>(_selectedNodes), "");
                }
            }
        }

        /// <summary>
        /// Counts the selected nodes whose parent node has the Mailboxes id. If the count is above
        /// MailboxesCountWarningLimit it adds the warning; otherwise it removes it. Messages are
        /// redrawn in both cases. For example, with a limit of 10, eleven mailbox nodes show the
        /// warning and exactly ten remove it. Nothing happens before the EDB library is
        /// initialised.
        /// </summary>
        void CheckSelectedNodesCount()
        {
            if (_selectedNodes == null || !UGController.IsEdbDllInited)
            {
                return;
            }

            int mailboxNodesSelected = 0;

            foreach (UGTreeNode node in _selectedNodes)
            {
                var parentNode = node.Parent as UGTreeNode;

                // Nodes without a UGTreeNode parent, such as roots, are not counted.
                if (parentNode == null) continue;

                if (parentNode.NodeInfo.Description.Id == (ulong)BH.Mailboxes)
                    mailboxNodesSelected++;
            }

            if (mailboxNodesSelected > MailboxesCountWarningLimit)
            {
                const bool hasLink = false;
                const bool isOneTime = false;
                AddMessage(new NotificationMessage(NotificationMessage.MessageId.MailboxesCountWarning,
                    NotificationMessage.MessageTypes.Warning, ProductManager.ReadResource("App/Strings/SearchStrings/Scope/MailboxesCountWarning"), "", hasLink, isOneTime));
                DrawMessages();
            }
            else
            {
                RemoveMessage(NotificationMessage.MessageId.MailboxesCountWarning);
                DrawMessages();
            }
        }

        /// <summary>
        /// Dispatcher for controller commands. Each case casts obj to the type that command
        /// carries. A wrong type throws, and the exception is caught and logged at the end, so it
        /// never reaches the caller. Some cases marshal to the UI thread and others run on the
        /// notifying thread. toElement carries a tag number only for the export-related cases.
        /// </summary>
        public void Notification(UGCommand command, object obj, string toElement = "")
        {
            try    
            {
                if (!_acceptNotify)
                {
                    return;
                }

                switch (command)
                {
                    case UGCommand.SetPublisher:
                        {
                            // Only the first SetPublisher takes effect. The item request manager
                            // is bound to that same publisher.
                            if (mPublisher == null)
                            {
                                mPublisher = (UGController) obj;

                                _itemRequestManager = new ItemRequestManager(mPublisher);
                            }
                            break;
                        }
                    case UGCommand.ThemeChanged:
                        RedrawButtons();
                        break;
                    case UGCommand.ClearSearchPanel:
                        {
                            // Resets scope and fields on the UI thread. Suppression is lifted
                            // before the single OnFieldChanged call, so that call is handled.
                            MethodInvoker mi = () =>
                            {
                                bStartSearch.Text = UGSearchControl.BStartSearchText;
                                _selectedNodes.Clear();
                                _suppressOnFieldChanged = true;
                                tSearchIn.Text = UGSearchControl.EntireDbText;
                                tHasWords.Text = "";
                                tDoesntHave.Text = "";
                                tFrom.Text = "";
                                tTo.Text = "";
                                tSubject.Text = "";
                                cbHasAttach.Checked = false;
                                dtFrom.DateTimeValue = DateTime.MinValue;
                                dtTo.DateTimeValue = DateTime.MinValue;
                                _suppressOnFieldChanged = false;
                                OnFieldChanged(this, null);
                            };
                            UGContainer.InvokeIfRequired(mi, this);
                            break;
                        }
                    case UGCommand.StartSearch:
                        {
                            // A null argument means "same window".
                            bool newWindow = obj != null && (bool) obj;
                            StartSearch(newWindow);
                            break;
                        }
                    case UGCommand.ResetSearchControl:
                        StopSearch();
                        break;
                    case UGCommand.OpenFile:
                    case UGCommand.ReOpenFile:
                    case UGCommand.ClearSearchStructs:
                        {
                            // All per-file search state is reset together. This covers the search
                            // counter, the workspace id, the node-to-items maps, queries, scope,
                            // search properties and messages.
                            _searchIndex = 0;
                            _currentWorkspaceId = 0;
                            _nodesItemsMap.Clear();
                            _searchQueryList.Clear();
                            _selectedNodes.Clear();
                            _searchPropsList.Clear();
                            ClearMessages();
                            break;
                        }
                    case UGCommand.SetSelectedNodes:
                    case UGCommand.SetSelectedNodesUserDefined:
                        {
                            var threadArgs = new SetSelectedNodesThreadArgs((SetSelectedNodesParams)obj, command);

                            // Runs synchronously on the notifying thread, despite the method's
                            // thread-procedure signature.
                            ThreadProcSetSelectedNodes(threadArgs);
                            break;
                        }
                    case UGCommand.OnSearchItemFound:
                        {
                            var itemInfo = (ItemInfo)obj;
                            OnSearchItemFound(itemInfo, ControlOwned.Main.ToString());
                            break;
                        }
                    case UGCommand.GetItemsFirstPage:
                        {
                            var args = (NotifyArgs)obj;
                            var node = (UGTreeNode)args.Data;
                            GetItemsPage(args.WorkspaceId, node, 1);
                            break;
                        }
                    case UGCommand.GetItemsPage:
                        {
                            var args = (NotifyArgs)obj;
                            var pr = (PageNavigationControl.PageRequestStruct)args.Data;
                            GetItemsPage(args.WorkspaceId, pr.Node, pr.PageNumber);
                            break;
                        }
                    case UGCommand.ClearRequestedItems:

                        var workspaceId = (int)obj;
                        _itemRequestManager.ClearItemRequests(workspaceId);

                        break;

                    case UGCommand.AddSearchItemToNodeMap:

                        var addSearchItemToNodeMapArgs = (AddSearchItemToNodeMapArgs)obj;
                        AddSearchItemToNodeMap(addSearchItemToNodeMapArgs.WorkspaceId, addSearchItemToNodeMapArgs.NodeId, addSearchItemToNodeMapArgs.ItemId);

                        break;

                    case UGCommand.SetNodeItemCheck:
                        // this command is called from export task threads

                        int tagNumber;
                        // An unparsable toElement leaves 0, so the update is skipped.
                        int.TryParse(toElement, out tagNumber);

                        if (tagNumber > 0)
                        {
                            var item = (ItemInfo)obj;
                            var nodesCheckList = GetNodesCheckList(tagNumber);

                            // The item's parent identity keys the node's check list. Only entries
                            // that already exist are updated; none are added.
                            var dataId = new DataId
                                             {
                                                 Id = item.Description.Parent.Id,
                                                 SubId = item.Description.Parent.SubId,
                                                 RootId = item.Description.Parent.RootId
                                             };

                            if (nodesCheckList.ContainsKey(dataId))
                            {
                                var itemsCheckList = nodesCheckList[dataId];
                                var itemId = item.Description.obj_id;

                                if (itemsCheckList.ContainsKey(itemId))
                                {
                                    itemsCheckList[itemId] = item.Checked;
                                }
                            }
                        }
                        break;

                    case UGCommand.NodeCheckChanged:

                        // Node-check notifications are serialised on this control instance.
                        lock (this)
                        {
                            var changedNodes = (List<NodeCheckChangedEnum>)obj;

                            OnNodeCheckChangedNotify(changedNodes);
                        }
                        break;

                    case UGCommand.CancelRealTimeSearch:

                        // Zero means no search is attached. Only a search that is in progress and
                        // has an index task can be cancelled.
                        var searchId= (int)obj;
                        if (searchId == 0) break;

                        var props = GetSearchProperties(searchId);
                        if (props == null || props.Status != SearchProperties.SearchStatuses.InProgress) break;

                        var indexTask = props.IndexTask;
                        if (indexTask == null) break;

                        // The cancel is sent as a new task with the same Id and SearchId and
                        // IndexLevel 0.
                        var newTask = new IndexTask
                                      {
                                          Id = indexTask.Id,
                                          IndexLevel = 0, //cancel
                                          SearchId = indexTask.SearchId
                                      };

                        Logger.Log(LogType.Debug,"CancelRealtimeSearch " + indexTask.SearchId);
                        mPublisher.StartRealtimeSearch(newTask);
                        break;

                    case UGCommand.ShowAdvancedSearch:
                        // Without either library initialised, the advanced search form is not
                        // shown.
                        if (!UGController.IsEdbDllInited && !UGController.IsOlrDllInited)
                        {
                            return;
                        }
                        var props1 = (AdvancedSearchShowProps) obj;
                        ShowAdvancedSearch(props1.Location, props1.Size, props1.IsContext);
                        break;

                    case UGCommand.SetSearchPreventCloseOnLoseFocus:
                        var state = (bool) obj;
                        Logger.Log(LogType.Debug,"[UGSearchControl]SetSearchPreventCloseOnLoseFocus " + state );
                        UGCommonSearchControl.PreventCloseOnLoseFocus = state;
                        // When prevention is switched off and the advanced form does not hold
                        // focus, the form is hidden at once.
                        if (!state && !AdvancedSearchForm.ContainsFocus)
                        {
                            HideAdvancedSearch();
                        }
                        break;

                    case UGCommand.HideAdvancedSearch:
                        Logger.Log(LogType.Debug, "[UGSearchControl]UGCommand.HideAdvancedSearch");
                        UGCommonSearchControl.PreventCloseOnLoseFocus = false;
                        HideAdvancedSearch();
                        break;

                    case UGCommand.SetSearchControlState:
                        // Completed and Cancelled restore the start text and enable the inputs.
                        // Any other status shows the cancel text and locks the inputs.
                        var status = (SearchProperties.SearchStatuses) obj;
                        MethodInvoker mi1 = () =>
                            {
                                if (status == SearchProperties.SearchStatuses.Completed ||
                                    status == SearchProperties.SearchStatuses.Cancelled)
                                {
                                    bStartSearch.Text = UGSearchControl.BStartSearchText;
                                    EnableSearchInput(true);
                                }
                                else
                                {
                                    bStartSearch.Text = UGSearchControl.CancelSearchButtonText;
                                    EnableSearchInput(false);
                                }
                            };
                        if (InvokeRequired)
                        {
                            Invoke(mi1);
                        }
                        else
                        {
                            mi1();
                        }
                        break;

                    case UGCommand.AddAdditionalMailboxes:
                        // A non-list argument keeps the current scope. If the checkbox is already
                        // checked, the mailboxes are added directly here. Otherwise only the
                        // checkbox is checked.
                        var selectedNodes = obj as List<UGTreeNode>;
                        if (selectedNodes != null)
                        {
                            _selectedNodes.Clear();
                            AddSelectedNodes(selectedNodes);
                        }

                        if (cbAdditionalMailboxes.Checked)
                        {
                            AddAdditionalMailboxes(false, true);
                        }
                        else
                        {
                            cbAdditionalMailboxes.Checked = true;
                        }

                        break;

                    case UGCommand.RemoveAdditionalMailboxes:
                        // As with adding, a list argument first replaces the scope before the
                        // checkbox is cleared.
                        var nodes = obj as List<UGTreeNode>;
                        if (nodes != null)
                        {
                            _selectedNodes.Clear();
                            AddSelectedNodes(nodes);
                        }
                        
                        cbAdditionalMailboxes.Checked = false;
                        break;

                    case UGCommand.DspchNotifyGot:
                        var notify = (AsyncClient.DataTypes.Full.Notify)obj;
                        // Only edb2mbx notifications change the label. The text depends on whether
                        // the EDB library is initialised.
                        if (notify.Code != NotifyCode.edb2mbx) break;
                        MethodInvoker mi2 = () =>
                            {
                                cbAdditionalMailboxes.Text = UGController.IsEdbDllInited
                                ? UGSearchControl.AdditionalMailboxesCheckboxText
                                : UGSearchControl.AdditionalMailboxesCheckboxTextPst;
                            };
                        UGContainer.InvokeIfRequired(mi2, this);
                        break;

                    case UGCommand.SetActiveWorkspace:

                        // The workspace id is set on a pool thread under that id's semaphore, so
                        // it waits for any holder of it, and Notification returns without waiting.
                        // ClearMessages below can therefore run before the id changes.
                        WaitCallback waitCallback = activeWorkspaceId =>
                            {
                                var id = (int) activeWorkspaceId;
                                AcquireSearchSemaphore(id);
                                _currentWorkspaceId = id;
                                ReleaseSearchSemaphore(id);
                            };
                        ThreadPool.QueueUserWorkItem(waitCallback, obj);

                       //just cleanup
                        ClearMessages();
                        break;
                    case UGCommand.UpdateSearchControlLabelsText:
                        InitializeStrings();
                        break;
                    case UGCommand.AddWarningMessageToSearchControl:
                        var msg = (string)obj;
                        const bool hasLink = false;
                        const bool isOneTime = false;
                        AddMessage(new NotificationMessage(NotificationMessage.MessageId.SearchControlWarning,
                            NotificationMessage.MessageTypes.Warning, msg, "", hasLink, isOneTime));
                        DrawMessages();
                        break;
                    case UGCommand.RemoveWarningMessageFromSearchControl:
                        RemoveMessage(NotificationMessage.MessageId.SearchControlWarning);
                        DrawMessages();
                        break;
                    case UGCommand.ProcessPendingSearchRequests:
                        // obj must be a boxed ulong; a boxed int would fail to unbox.
                        var nextIndex = (ulong)obj;
                        _itemRequestManager.ProcessPendingRequests(_currentWorkspaceId, nextIndex);
                        break;
                    case UGCommand.UnselectExportedItem:
                        // this command is called from export task threads
                        int tagNumberToUnselect;
                        int.TryParse(toElement, out tagNumberToUnselect);

                        // Same lookup as SetNodeItemCheck, except the ObjId itself keys the item
                        // list and the entry is always set to unchecked.
                        if (tagNumberToUnselect > 0)
                        {
                            var item = (ObjId)obj;
                            var nodesCheckList = GetNodesCheckList(tagNumberToUnselect);

                            var dataId = new DataId
                            {
                                Id = item.Parent.Id,
                                SubId = item.Parent.SubId,
                                RootId = item.Parent.RootId
                            };

                            if (nodesCheckList.ContainsKey(dataId))
                            {
                                var itemsCheckList = nodesCheckList[dataId];

                                if (itemsCheckList.ContainsKey(item))
                                {
                                    itemsCheckList[item] = false;
                                }
                            }
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                // Any failure in a command is logged with its message and stack trace and then
                // swallowed.
                Log(LogType.Error, "Notification Error: " + command + " " + e.Message + " " + e.StackTrace);
            }
        }

        /// <summary>
        /// Requests one page of a node's search items. pageSize comes from the publisher. The page
        /// covers indices start = pageSize * (pageNum - 1) up to finish, capped at the list count.
        /// For example, with pageSize 50, pageNum 3 and 120 items, start is 100, finish is 120, and
        /// 20 items are requested. Page 1 also drops pending requests and records the node's total.
        /// </summary>
        void GetItemsPage(int workspaceId, UGTreeNode node, int pageNum)
        {
            // When called from Notification, this exception is caught and logged there.
            if (node == null) throw new ArgumentNullException("node");

            if (pageNum <= 0)
            {
                Log(LogType.Warn, "[GetItemsPage]pageNum is less than or equal to 0.");
                return;
            }

            _currentWorkspaceId = workspaceId;

            // Workspace ids are 1-based: workspace 1 uses _nodesItemsMap[0].
            Dictionary<DataId, ObjIdMap> workspaceMap = _nodesItemsMap[workspaceId - 1];
            var nodeItemsList = GetNodeItemsList(node, workspaceMap, true);
            // A node without an item list requests nothing.
            if (nodeItemsList == null) return;

            if (pageNum == 1)
            {
                _itemRequestManager.ClearItemRequests(workspaceId);
                node.TotalItemsCount = nodeItemsList.Count;
            }                
            
            int pageSize = (int)mPublisher.Request(UGCommand.GetItemsCountOnPage, new NotifyArgs(workspaceId, null), _currentWorkspaceId.ToString());
            
            int start = pageSize * (pageNum - 1);
            int finish = start + pageSize;
            if (finish >= nodeItemsList.Count) finish = nodeItemsList.Count;

            mPublisher.Notify(UGCommand.SetItemCountOnCurrentPage, finish - start, workspaceId.ToString());

            UGStatusInfo info = new UGStatusInfo(StatusMessagePriority.MP_GETITEMS, 0, finish - start, UGStatusBar.StGetItemsText, false, workspaceId);
            mPublisher.SetStatus(info);
            for (int i = start; i < finish; i++)
            {
                var nodeInfo = nodeItemsList[i].CreateCopy();
                // Color is set on the copy sent for fetching, and carries the id of the owning
                // node.
                nodeInfo.Color = node.NodeInfo.Description.Id;
                // Each item is registered with the request manager before it is fetched.
                _itemRequestManager.AddItemRequest(_currentWorkspaceId, nodeItemsList[i]);
                mPublisher.GetSearchItem(nodeInfo);
            }
        }

        /// <summary>
        /// Switches the whole search form between editable and locked. Text boxes are made
        /// read-only, with a matching back color, rather than disabled. Both this control's and the
        /// advanced form's backgrounds change. Callers here run it on the UI thread.
        /// </summary>
        void EnableSearchInput(bool enable)
        {
            BackColor = enable ? Colors.SearchControlBackColor : SystemColors.ButtonFace;
            AdvancedSearchForm.BackColor = enable ? Colors.SearchControlBackColor : SystemColors.ButtonFace;
            bClearAll.Enabled = enable;
            bSearchIn.Enabled = enable;
            cbAdditionalMailboxes.Enabled = enable;
            cbFindWholeWords.Enabled = enable;
            cbHasAttach.Enabled = enable;
            dtFrom.Enabled = enable;
            // Invalidated so the date box repaints in its new state.
            dtFrom.Invalidate();
            dtTo.Enabled = enable;
            tHasWords.ReadOnly = !enable;
            tHasWords.BackColor = enable ? Colors.TextBoxBackColor : Colors.TextBoxDisabledBackColor;
            tDoesntHave.ReadOnly = !enable;
            tDoesntHave.BackColor = enable ? Colors.TextBoxBackColor : Colors.TextBoxDisabledBackColor;
            tFrom.ReadOnly = !enable;
            tFrom.BackColor = enable ? Colors.TextBoxBackColor : Colors.TextBoxDisabledBackColor;
            tTo.ReadOnly = !enable;
            tTo.BackColor = enable ? Colors.TextBoxBackColor : Colors.TextBoxDisabledBackColor;
            tSubject.ReadOnly = !enable;
            tSubject.BackColor = enable ? Colors.TextBoxBackColor : Colors.TextBoxDisabledBackColor;
        }
    }
}
