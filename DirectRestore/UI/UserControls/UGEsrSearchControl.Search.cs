/*
 * Runs a search on a worker thread and places each result into the results tree. ThreadProcSearch
 * adds a message-index lower bound to the query, so only messages newer than those already
 * recorded for the workspace are returned. It then collects every result from _searcher and asks
 * the publisher for each result's parent tree node. Items without a parent node are retried, then
 * deferred to a second pass through MissedItems. Accepted items are recorded in _searchItemMap and
 * _nodesItemsMap. Both are lists indexed by SearchId - 1, and the highest MessageIndex stored in
 * _searchItemMap sets the lower bound for the next run. After distribution the thread updates
 * SearchProperties totals, the notification message and the status bar, then hands the button
 * reset and semaphore release to the UI thread; the other helpers turn form fields into FindField
 * key-value pairs, build preview text from a query, and set the clear-all button state.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using DirectRestore.UI.Common;
using DirectRestore.UI.Controls;
using DirectRestore.ServiceClasses;
using AsyncClient;
using AsyncClient.DataTypes.Full;
using AsyncClient.SearchSystem;
using System.Drawing;
using System.Globalization;

namespace DirectRestore.UI.UserControls
{
    /// <summary>
    /// User control for executing search operations
    /// </summary>
    public partial class UGEsrSearchControl : MiddleSearchControlClass
    {
        #region Thread proc
        /// <summary>
        /// Thread procedure for starting search
        /// </summary>
        /// <param name="searchQuery">Search parameters</param>
        private void ThreadProcSearch(object searchQuery)
        {
            // The workspace id is read once into a local, so every notification, lookup and total
            // in this run goes to the same workspace even if the field is changed while the thread
            // runs.
            int workspaceId = _currentWorkspaceId;
            Log(LogType.L_INFORMATION, String.Format("ThreadProcSearch Start workspaceId={0}", workspaceId));
            mPublisher.Notify(UGCommand.SearchStarted, null, workspaceId.ToString());
            // The normal path clears this in the UI-thread delegate near the end of the method.
            // StopSearch and OnSearchFinish read it to decide whether the start button can be
            // reset.
            _isSearching = true;
            FindQuery query = (FindQuery)searchQuery;
            // Incremental search: the lower bound is one past the highest MessageIndex already
            // recorded for this search, or 0 when nothing is recorded. For example, if the
            // recorded maximum is 41 the field value is "42". If there are no results yet it is
            // "0".
            ulong maxMessageIndex = GetMaxMessageIndex(workspaceId);                        
            FindQuery doSearchQuery = CreateQueryForDll(query, mPublisher.TimeZone);
            // The invariant culture keeps the digits culture-independent for the search engine.
            string indexValue = (maxMessageIndex > 0 ? (maxMessageIndex + 1) : 0).ToString(CultureInfo.InvariantCulture);
            // Add SearchByMessageIndexGreatherThan
            doSearchQuery.FindFields.Add(new FindField { FieldName = "SearchByMessageIndexGreatherThan", FindString = indexValue });
            try
            {
                // DoSearch only starts the search; the results are pulled one at a time below with
                // GetNextSearchValue.
                _searcher.DoSearch(doSearchQuery);
            }
            catch (AccessViolationException ex)
            {
                // An access violation from the searcher is handled as a critical error. The search
                // is marked Cancelled with the error text, totals are finalized with zero added,
                // and listeners are told the search finished and real-time search is cancelled.
                // The user sees an error, the query is logged and the global critical flag is set.
                // Because the method returns here, the end-of-method steps (button reset,
                // completion message, status update, OnSearchFinish) do not run on this path.
                SearchProperties searchProperties = GetSearchProperties(workspaceId);
                searchProperties.Status = SearchProperties.SearchStatuses.Cancelled;
                searchProperties.Error = ex.Message;
                UpdateSearchResults(workspaceId, 0);
                mPublisher.Notify(UGCommand.SearchFinished, null, workspaceId.ToString());
                mPublisher.Notify(UGCommand.CancelRealTimeSearch, workspaceId, "");
                string searchError = ProductManager.ReadResource("App/Strings/SearchStrings/Messages/SearchError");
                mPublisher.Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageTypes.MT_ERROR, searchError, ""), "");
                Log(LogType.L_ERROR, "ThreadProcSearch Error: " + ex.Message + " " + ex.StackTrace);
                Log(LogType.L_ERROR, String.Format("Query: {0}", query.Dump()));
                mPublisher.Notify(UGCommand.CriticalError, null, "");
                ProductManager.CriticalErrorOccured = true;
                return;
            }
            
            // eodInfo is passed by ref on every GetNextSearchValue call. That is why each value is
            // copied into a new SearchResultInfo before storing, so one call cannot overwrite an
            // entry already in the list.
            SearchResultInfo eodInfo = null;
            int totalFound = 0;
            List<SearchResultInfo> foundMessages = new List<SearchResultInfo>(); // contains messages that were found by DLL
           
            while (_searcher.GetNextSearchValue(ref eodInfo))
            {
                // The stop flag set by StopSearch, or the publisher-wide stop, only cuts
                // collection short. Results collected so far are still distributed below, unless
                // NeedStopActions also ends that loop.
                if (_stopSearchFlag || mPublisher.NeedStopActions)
                {
                    break;
                }
                SearchResultInfo temp = new SearchResultInfo();
                eodInfo.CopyTo(temp);
                foundMessages.Add(temp);
            }
            
            Logger.Log(LogType.L_DEBUG, "Controller.EndSearch " + workspaceId, false);
            // EndSearch is called once all results are collected and before any of them are placed
            // in the tree.
            mPublisher.EndSearch();
            SearchProperties searchProps = GetSearchProperties(workspaceId);  
            // Loop through result set and add nodes to tree.
            foreach (SearchResultInfo msg in foundMessages)
            {
                // NeedStopActions releases the semaphore and returns at once, so totals and
                // completion messages are skipped. BreakFlag only leaves the loop, and the
                // missed-item pass and finalization still run.
                if(mPublisher.NeedStopActions)
                {
                    ReleaseSearchSemaphore(workspaceId);
                    return;
                } 
                if (searchProps.BreakFlag)
                {
                    break;
                } 
                // The parent node may not exist in the tree yet. The code polls every 50 ms, up to
                // MailboxesCountWarningLimit attempts, giving at most that many times 50 ms of
                // sleep per item. BreakFlag stops the waiting early.
                UGTreeNode parentNode = (UGTreeNode)mPublisher.Request(UGCommand.GetItemParentNodeById,
                    new NotifyArgs(0, msg), "");
                int nDSheckParentNodeCount = 0;
                while (parentNode == null && nDSheckParentNodeCount < MailboxesCountWarningLimit)
                {
                    if (searchProps.BreakFlag)
                    {
                        break;
                    }
                    System.Threading.Thread.Sleep(50);
                    parentNode = (UGTreeNode)mPublisher.Request(UGCommand.GetItemParentNodeById,
                        new NotifyArgs(0, msg), "");
                    nDSheckParentNodeCount++;
                }

                if (parentNode != null && (nDSheckParentNodeCount > 0))
                {
                    Log(LogType.L_INFORMATION, string.Format("Node was received after {0} tries", nDSheckParentNodeCount));
                }

                // An item that still has no parent is stored once in MissedItems, since Contains
                // prevents duplicates. It is not counted now and is retried in the second pass.
                if (parentNode == null)
                { 
                    Log(LogType.L_WARNING, "Couldn't find parent node for item. Add in missed items list.");
                    if (!searchProps.MissedItems.Contains(msg))
                    {
                        searchProps.MissedItems.Add(msg);
                    }
                    continue;
                }
                // Item was distributed, so we shouldn't do it at the postprocessing search operation being performed.
                searchProps.MissedItems.RemoveAll(m => m.Equals(msg));
                SearchItemInfo searchItemInfo = new SearchItemInfo { ObjInfo = msg };
                // AddSearchItemId returns false when adding to the node map throws. In that case
                // the item is not counted, not added to the check lists, and no tree notifications
                // are sent.
                bool added = AddSearchItemId(searchItemInfo, searchProps.SearchId);
                if (added)
                {
                    totalFound++;
                    AddItemInEmulList(searchItemInfo, searchProps.SearchId);
                    // The node is added under the parent first, and then the found count for that
                    // item's node is updated.
                    mPublisher.Notify(UGCommand.AddSearchNode, parentNode, workspaceId.ToString());
                    mPublisher.Notify(UGCommand.UpdateFoundCountForNode, searchItemInfo.ObjInfo, workspaceId.ToString());
                }
            }
            // Second pass: each missed item gets one more parent lookup, without waiting or
            // retrying. Items still without a parent stay in MissedItems and are not counted.
            if (searchProps.MissedItems.Count > 0)
            {
                Log(LogType.L_INFORMATION, String.Format("Missing {0} items", searchProps.MissedItems.Count));
                Log(LogType.L_INFORMATION, "Try to distribute missing items after the search is finished");
                foreach (ObjectInfo temp in searchProps.MissedItems)
                {
                    if (mPublisher.NeedStopActions)
                    {
                        ReleaseSearchSemaphore(workspaceId);
                        return;
                    }
                    if (searchProps.BreakFlag)
                    {
                        break;
                    }

                    SearchResultInfo msg = (SearchResultInfo)temp;
                    // Entries whose ObjId conversion gives null are skipped, because they cannot
                    // be looked up in the tree.
                    if ((ObjId)msg == null) continue;
                    UGTreeNode parentNode = (UGTreeNode)mPublisher.Request(UGCommand.GetItemParentNodeById,
                        new NotifyArgs(0, msg), "");
                    if (parentNode == null) continue;
                    Log(LogType.L_WARNING, "Found parent node for missing item");
                    SearchItemInfo searchItemInfo = new SearchItemInfo { ObjInfo = msg };
                    bool added = AddSearchItemId(searchItemInfo, searchProps.SearchId);
                    if (added)
                    {
                        totalFound++;
                        AddItemInEmulList(searchItemInfo, searchProps.SearchId);
                        mPublisher.Notify(UGCommand.AddSearchNode, parentNode, workspaceId.ToString());
                        mPublisher.Notify(UGCommand.UpdateFoundCountForNode, searchItemInfo.ObjInfo, workspaceId.ToString());
                    }                    
                }
            }
            else
            {
                Log(LogType.L_INFORMATION, String.Format("No items missing"));
            }


            Log(LogType.L_INFORMATION, String.Format("Total found: {0}", totalFound));
            // This runs on the worker thread, so the button reset and flag clearing are marshalled
            // to the control's thread through InvokeIfRequired.
            MethodInvoker mi = () => { 
                // sync
                if (!bStartSearch.Enabled) { bStartSearch.Enabled = true; }                
                _searchThread = null;
                _isSearching = false;
            };

            UGContainer.InvokeIfRequired(mi, this);           
            Log(LogType.L_INFORMATION, String.Format("ThreadProcSearch End workspace = {0}; total found = {1}", workspaceId, totalFound));
            // TotalFound has to be updated before the completion message and status are built,
            // because both read sprop.TotalFound.
            UpdateSearchResults(workspaceId, totalFound);
            mPublisher.Notify(UGCommand.SearchFinished, null, workspaceId.ToString());
            AddSearchCompletedMessage(workspaceId);
            ShowSearchCompletedStatus(workspaceId);
            // sync
            SearchFinishDelegate searchFinishDelegate = new SearchFinishDelegate(OnSearchFinish);
            if (InvokeRequired) Invoke(searchFinishDelegate, new object[] { workspaceId });
            else searchFinishDelegate(workspaceId);
        }
        #endregion        
        #region Search properties accessors

        /// <summary>
        /// Gets max found message sequence number for specified workspace
        /// </summary>
        /// <param name="workspaceId">Workspace id</param>
        /// <returns>Sequence message number</returns>
        private ulong GetMaxMessageIndex(int workspaceId)
        {
            // The workspace id is used as the search id for the lookup. The map slot for SearchId
            // N is at index N - 1, so SearchId 3 needs at least 3 entries and reads index 2. The
            // method returns 0 when the slot is missing or empty, which starts a full search.
            SearchProperties sprop = GetSearchProperties(workspaceId);
            if (_searchItemMap.Count >= sprop.SearchId)
            {
                if (_searchItemMap[sprop.SearchId - 1].Count > 0)
                {
                    SearchInfoMap info = _searchItemMap[sprop.SearchId - 1];
                    return info.IndexedMessagesMaxSequenceNumber;
                }                
            }   
            return 0;
        }

        /// <summary>
        /// Puts search result to SearchProperties instance, updates root node and update search tab header
        /// </summary>
        /// <param name="workspaceId">Identifier of workspace</param>
        /// <param name="foundCount">Total found</param>
        private void UpdateSearchResults(int workspaceId, int foundCount)
        {
            // Totals accumulate: foundCount is added to TotalFound, so repeated runs on the same
            // workspace add up. For example, 10 earlier plus 5 now gives 15. A missing
            // SearchProperties leaves everything unchanged.
            SearchProperties sprop = GetSearchProperties(workspaceId);
            if (sprop == null) return;
            sprop.TotalFound += foundCount;

            // The no-results node is only considered once the search has ended (Completed or
            // Cancelled) and the accumulated total is still zero.
            if(sprop.Status == SearchProperties.SearchStatuses.Completed || sprop.Status == SearchProperties.SearchStatuses.Cancelled)
            {
                if(sprop.TotalFound == 0)
                {
                    AddNoResultsNode(workspaceId);                    
                }
            }           

            // Update root search result node preview text  
            if (sprop.TotalFound != 0)
            {
                UGTreeNode rootNode = (UGTreeNode)mPublisher.Request(UGCommand.GetRootNode, null, workspaceId.ToString());

                if(rootNode != null)
                {
                    rootNode.NodeInfo.PreviewText = GetSearchRootPreview(true, rootNode.SearchNodes);
                }
            }            

            // Update search tab caption found count
            if (sprop.TotalFound > sprop.PreviousFoundCnt)
            {
                mPublisher.Notify(UGCommand.UpdateSearchTabFoundCount, sprop.TotalFound, sprop.SearchId.ToString());
            }
            sprop.PreviousFoundCnt = sprop.TotalFound;
        }

        /// <summary>
        /// Adds a notification message about the finished search
        /// </summary>
        /// <param name="workspaceId">Identifier of workspace</param>
        private void AddSearchCompletedMessage(int workspaceId)
        {
            SearchProperties sprop = GetSearchProperties(workspaceId);
            if (sprop == null) return;
            // Messages are only produced for finished searches; Active or other statuses return
            // without notifying.
            if (sprop.Status != SearchProperties.SearchStatuses.Completed &&
                sprop.Status != SearchProperties.SearchStatuses.Cancelled) return;

            NotificationMessage.MessageTypes messageType = NotificationMessage.MessageTypes.MT_INFORMATION;
            string message = "";
            if (sprop.Status == SearchProperties.SearchStatuses.Completed)
            {
                // Ampersands in the query caption are escaped as the XML/HTML entity before the
                // caption goes into the message text. Cancelled searches get the cancelled mask
                // and a warning type instead of information.
                message = string.Format(Resources.UGSearchControl.SearchCompletedMessageMask, GetSearchQueryCaption(sprop.Query, sprop.SearchId, false).Replace("&", "&amp;"));                              
            }
            else if (sprop.Status == SearchProperties.SearchStatuses.Cancelled)
            {
                message = string.Format(Resources.UGSearchControl.SearchCancelledMessageMask, GetSearchQueryCaption(sprop.Query, sprop.SearchId, false).Replace("&", "&amp;"));                               
                messageType = NotificationMessage.MessageTypes.MT_WARNING;
            }
            // N0 formats with the current culture's group separator and no decimals, so 12345
            // shows as "12,345" in en-US. A zero total uses the no-results text instead of a
            // count.
            string foundCount = sprop.TotalFound == 0 ? Resources.UGTreeControl.NoSearchResultsNodeText : string.Format(Resources.UGSearchControl.FoundCountMask, sprop.TotalFound.ToString("N0", CultureInfo.CurrentCulture));
            string messageText = string.Format("{0} {1}", message, foundCount);
            // Offsetting the message id by SearchId gives each search its own id; search 2 gets
            // 10002.
            NotificationMessage.MessageId id = (NotificationMessage.MessageId)(10000 + sprop.SearchId);
            mPublisher.Notify(UGCommand.AddMessage, new NotificationMessage(id, messageType, messageText, "", false, true), "");
        }

        /// <summary>
        /// Adds node to tree if there is no results
        /// </summary>
        /// <param name="workspaceId">Identidfier of workspace</param>
        private void AddNoResultsNode(int workspaceId)
        {            
            SearchProperties sprop = GetSearchProperties(workspaceId);
            if (sprop == null) return;

            UGTreeNode rootNode = (UGTreeNode)mPublisher.Request(UGCommand.GetRootNode, null, workspaceId.ToString());
            if (rootNode == null) return;
            
            // The placeholder is only added when the root node has no search items attached, so
            // existing results are never replaced by the no-results node.
            int searchNodeCount = (int)mPublisher.Request(UGCommand.GetSearchItemsCountForNode, rootNode, workspaceId.ToString());
            if (searchNodeCount != 0) return;
            
            rootNode.NodeInfo.PreviewText = GetEmptyBody(sprop);
            mPublisher.Notify(UGCommand.AddNoSearchResultsNode, null, workspaceId.ToString());
            mPublisher.Notify(UGCommand.HidePageNavigation, null, workspaceId.ToString());
        }

        /// <summary>
        /// Shows status message about result of search operation
        /// </summary>
        /// <param name="workspaceId">Identifier of workspace</param>
        private void ShowSearchCompletedStatus(int workspaceId)
        {            
            SearchProperties sprop = GetSearchProperties(workspaceId);
            // Nothing changes while the search is still Active. Otherwise three updates are sent
            // in order: the search-priority status is reset with empty text, normal-priority
            // default text is set, and then the same text is set at search priority.
            if (sprop == null || sprop.Status == SearchProperties.SearchStatuses.Active) return;
            UGStatusInfo statusInfo = new UGStatusInfo(StatusMessagePriority.MP_SEARCH, -1, -1, String.Empty, false, sprop.SearchId);
            mPublisher.SetStatus(statusInfo);
            // Search is inactive now => we want the bottom status bar to show default status text.
            statusInfo = new UGStatusInfo(StatusMessagePriority.MP_NORMAL, 0, -1, GetSearchStatusText(sprop, UGController.IsEdbDllInited), false, sprop.SearchId);
            mPublisher.SetStatus(statusInfo);
            statusInfo = new UGStatusInfo(StatusMessagePriority.MP_SEARCH, 0, -1, GetSearchStatusText(sprop, UGController.IsEdbDllInited), false, sprop.SearchId);
            mPublisher.SetStatus(statusInfo);
        }
        /// <summary>
        /// Gets search properties for specific search identifier
        /// </summary>
        /// <param name="searchId">Identifier of search tab</param>
        /// <returns>Search properties</returns>
        private SearchProperties GetSearchProperties(int searchId)
        {
            // Linear scan that returns the first entry with a matching id, or null when none
            // matches. Callers pass workspace ids and active-page ids here as search ids.
            foreach (SearchProperties sp in _searchPropsList)
            {
                if (sp.SearchId == searchId)
                {
                    return sp;
                }
            }
            return null;
        }

        /// <summary>
        /// Add search result
        /// </summary>
        /// <param name="searchId">Search identifier</param>
        /// <param name="nodeId">Search result node identifier</param>
        /// <param name="itemId">Search result item identifier</param>
        /// <returns>Result of operation</returns>
        private bool AddSearchItemToNodeMap(int searchId, DataId nodeId, ObjId itemId)
        {
            try
            {
                // The node map is indexed by searchId - 1. Any exception, such as an index outside
                // the list or a failing Add, is logged and turned into false, and the caller then
                // does not count the item.
                Dictionary<DataId, ObjIdMap> searchItems = _nodesItemsMap[searchId - 1];
                ObjIdMap nodeItems;
                // An ObjIdMap is created for a node the first time an item is added under it;
                // later items for the same node are added to that map.
                searchItems.TryGetValue(nodeId, out nodeItems);
                if (nodeItems != null)
                {
                    nodeItems.Add(itemId);
                }
                else
                {
                    nodeItems = new ObjIdMap {itemId};
                    searchItems.Add(nodeId, nodeItems);
                }                
                return true;              
            }
            catch (Exception ex)
            {
                Log(LogType.L_ERROR, "AddSearchItemToNodeMap (maybe mailbox db contains duplicate message? "+itemId+"): " + ex.Message + " " + ex.StackTrace);                
                return false;
            }
        }

        /// <summary>
        /// Add item to _searchItemMap and _nodesItemsMap
        /// </summary>
        /// <param name="info">Search item info</param>
        /// <param name="searchId">Search tab identifier</param>
        /// <returns>Result of operation</returns>
        private bool AddSearchItemId(SearchItemInfo info, int searchId)
        {
            // When a slot already exists for this search id, the entry with the same ItemId gets
            // its ObjInfo and Range refreshed, or the item is added, and the maximum MessageIndex
            // is raised if needed. For example, a maximum of 41 with an item of 45 becomes 45, and
            // an item of 30 leaves it at 41.
            if(searchId > 0 && _searchItemMap.Count >= searchId)
            {
                if (_searchItemMap[searchId - 1].Contains(info.ItemId))
                {
                    _searchItemMap[searchId - 1][info.ItemId].ObjInfo = info.ObjInfo;
                    _searchItemMap[searchId - 1][info.ItemId].Range = info.Range;
                }
                else
                {
                    _searchItemMap[searchId - 1].Add(info);
                }
                if(_searchItemMap[searchId - 1].IndexedMessagesMaxSequenceNumber < info.ObjInfo.MessageIndex) 
                {
                    _searchItemMap[searchId - 1].IndexedMessagesMaxSequenceNumber = info.ObjInfo.MessageIndex;
                }
            }
            else
            {
                // Otherwise a new SearchInfoMap is appended to the end of the list. It lands at
                // index searchId - 1 only when the list holds exactly searchId - 1 entries; for
                // example, searchId 1 with an empty list gives index 0.
                SearchInfoMap item = new SearchInfoMap { IndexedMessagesMaxSequenceNumber = info.ObjInfo.MessageIndex };
                SearchItemInfo temp = new SearchItemInfo { ObjInfo = info.ObjInfo, Range = info.Range };
                item.Add(temp);

                _searchItemMap.Add(item);                
            }

            // The node map is keyed by the item's parent key. Its result decides whether the
            // caller counts and shows the item.
            return AddSearchItemToNodeMap(searchId, info.ObjInfo.Parent.Key, info.ObjInfo.obj_id);
        }

        /// <summary>
        /// Add search item to emulated list of item for multithread search
        /// </summary>
        /// <param name="info">Search item info</param>
        /// <param name="searchId">Search tab id</param>
        private void AddItemInEmulList(SearchItemInfo info, int searchId)
        {
            // The result is wrapped as an ItemInfo whose Description is the found object. It is
            // passed to UpdateCheckLists with the new item's Checked value.
            SearchItemFullInfo newItem = new SearchItemFullInfo();
            newItem.ItemInfo = new ItemInfo();
            
            newItem.ItemInfo.Description = info.ObjInfo;
            UpdateCheckLists(newItem.ItemInfo, newItem.ItemInfo.Checked, searchId); 
        }
        #endregion
        #region Search and first filter fields visualization (not complex search properties)

        /// <summary>
        /// Add search field to FindField list
        /// </summary>
        /// <param name="fieldList">FindField list</param>
        /// <param name="field">Search field value</param>
        /// <param name="addEmptyFields">If true - always add field, otherway looks <see cref="GetSearchFieldText"/></param>
        /// <returns>Result of operation</returns>
        private AsfResult AddSearchField(ref List<FindField> fieldList, SearchField field, bool addEmptyFields)
        {
            // The result is Error when the field has no query key (the default case of
            // GetSearchFieldName). It is NotAdded when the text is empty and addEmptyFields is
            // false, and Added otherwise.
            string fieldName = GetSearchFieldName(field);
            string fieldText = GetSearchFieldText(field);
            if (!String.IsNullOrEmpty(fieldName))
            {
                if (!String.IsNullOrEmpty(fieldText) || addEmptyFields)
                {
                    FindField fld = new FindField { FieldName = fieldName, FindString = fieldText };
                    fieldList.Add(fld);
                    return AsfResult.Added;
                }

                return AsfResult.NotAdded;
            }        
            return AsfResult.Error;
        }

        /// <summary>
        /// Add search date field to FindField list
        /// </summary>
        /// <param name="fieldList">FindField list</param>
        /// <param name="field">Search field value</param>
        /// <param name="addEmptyFields">If true - always add field, otherway looks <see cref="GetSearchFieldText"/></param>
        /// <returns>Result of operation</returns>
        private AsfResult AddSearchDateField(ref List<FindField> fieldList, SearchField field, bool addEmptyFields)
        {
            // An empty date with addEmptyFields still appends a field with an empty FindString,
            // but the method returns NotAdded. A missing key returns Error without adding
            // anything.
            string fieldName = GetSearchFieldName(field);
            string fieldText = GetSearchFieldText(field);
            
            if (string.IsNullOrEmpty(fieldName))
            {
                return AsfResult.Error;
            }
            if (string.IsNullOrEmpty(fieldText))
            {
                if (addEmptyFields)
                {
                    FindField emptyFld = new FindField { FieldName = fieldName, FindString = "" };
                    fieldList.Add(emptyFld);
                }
                return AsfResult.NotAdded;
            }

            DateTime tempDate;
            // The text comes from GetSearchFieldText as day.month.year with two-digit day and
            // month. It is parsed with a fresh invariant DateTimeFormatInfo and re-emitted in
            // SearchFieldDateFormat. Text that fails to parse adds nothing and returns NotAdded.
            if (DateTime.TryParseExact(fieldText, "dd.MM.yyyy", new DateTimeFormatInfo(), DateTimeStyles.None, out tempDate))
            {
                FindField fld = new FindField {FieldName = fieldName, FindString = tempDate.ToString(SearchFieldDateFormat)};
                fieldList.Add(fld);
                return AsfResult.Added;
            }
            return AsfResult.NotAdded;
        }

        /// <summary>
        /// Gets names of fields that are used as key in key-value queries
        /// </summary>
        /// <param name="field">Search field</param>
        /// <returns>Field name</returns>
        public static string GetSearchFieldName(SearchField field)
        {
            // These strings are the keys the search engine receives and that GetSearchFieldValue
            // and CreatePreviewStringFromQuery look up later. An unmapped field gives an empty
            // string, which AddSearchField reports as Error.
            switch (field)
            {
                case SearchField.HasWords: return "HaveWords";
                case SearchField.DoesntHaveWords: return "Exclude";
                case SearchField.From: return "From";
                case SearchField.To: return "To";
                case SearchField.Subject: return "Subject";
                case SearchField.DateFrom: return "DateFrom";
                case SearchField.DateTo: return "DateTo";
                case SearchField.HasAttach: return "HaveAtt";
                default: return "";
            }
        }

        /// <summary>
        /// Gets value that should be in key-value query
        /// </summary>
        /// <param name="field">Search field</param>
        /// <returns>Text in search control edit box</returns>
        private string GetSearchFieldText(SearchField field)
        {
            switch (field)
            {
                // A lone "*" in a text box means no filter and becomes empty. DateTime.MinValue
                // marks an unset date picker, and the attachment checkbox maps to "1" or empty.
                case SearchField.HasWords: return tHasWords.Text == "*" ? string.Empty : tHasWords.Text;
                case SearchField.DoesntHaveWords: return tDoesntHave.Text == "*" ? string.Empty : tDoesntHave.Text;
                case SearchField.From: return tFrom.Text == "*" ? string.Empty : tFrom.Text;
                case SearchField.To: return tTo.Text == "*" ? string.Empty : tTo.Text;
                case SearchField.Subject: return tSubject.Text == "*" ? string.Empty : tSubject.Text;
                case SearchField.DateFrom: return dtFrom.DateTimeValue == DateTime.MinValue ? string.Empty : dtFrom.DateTimeValue.ToString("dd.MM.yyyy");
                case SearchField.DateTo: return dtTo.DateTimeValue == DateTime.MinValue ? string.Empty : dtTo.DateTimeValue.ToString("dd.MM.yyyy");
                case SearchField.HasAttach: return cbHasAttach.Checked ? "1" : "";
                default: return "";
            }
        }

        /// <summary>
        /// Gets value from query by field name
        /// </summary>
        /// <param name="query">FindQuery instance</param>
        /// <param name="fieldName">Field name</param>
        /// <returns>Search string for specified field name</returns>
        private string GetSearchFieldValue(FindQuery query, string fieldName)
        {
            // Returns the FindString of the first field whose name matches exactly, using a
            // case-sensitive ordinal comparison. Returns empty for a null query, an empty name or
            // no match.
            if (query == null || string.IsNullOrEmpty(fieldName)) return string.Empty;
            foreach (FindField field in query.FindFields)
            {
                if (string.Equals(field.FieldName, fieldName))
                {
                    return field.FindString;
                }
            }
            return string.Empty;
        }
        #endregion
        #region Other

        /// <summary>
        /// Shows error notification message in main form
        /// </summary>
        /// <param name="message">Text to show</param>
        private void ShowError(String message)
        {
            mPublisher.Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageTypes.MT_ERROR, message, ""), "");
        }

        /// <summary>
        /// Stops search
        /// </summary>
        private void StopSearch()
        {
            // Only the flag is set. The worker checks it between results while collecting, so a
            // running search stops at its next result. The button caption is reset here only when
            // no search is running.
            _stopSearchFlag = true;
            if(!_isSearching) { bStartSearch.Text = Resources.UGSearchControl.BStartSearchText; }
        }
        #endregion        

        /// <summary>
        /// Runs on the UI thread through the Invoke at the end of ThreadProcSearch. A failing
        /// semaphore release is logged, so the button and thread field are still reset after it.
        /// </summary>
        private void OnSearchFinish(int searchId)
        {

            try
            {
                Logger.Log(LogType.L_DEBUG, "ReleaseSearchSemaphore OnSearchFinish " + searchId, false);
                ReleaseSearchSemaphore(searchId);
            }
            catch (Exception ex)
            {
                Log(LogType.L_ERROR, "OnSearchFinish ReleaseSemaphore Error: " + ex.Message + " " + ex.StackTrace);
            }

            if (!_isSearching)
            {
                bStartSearch.Enabled = true;
            }
            _searchThread = null;
        }

        private void bSearchIn_Click(object sender, EventArgs e)
        {
            try
            {
                // The flag is set before the publisher is asked to show the tree dialog for the
                // main control.
                UGCommonSearchControl.PreventCloseOnLoseFocus = true;
                Log(LogType.L_INFORMATION, "bSearchIn Click");              
                mPublisher.Notify(UGCommand.ShowTreeDialog, null, ControlOwned.Main.ToString());             
            }
            catch (Exception ex)
            {
                Log(LogType.L_ERROR, "bSearchIn_Click Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Builds a multi-line preview with one line for each non-empty field. Labels come from the
        /// form's labels with "&amp;" mnemonic markers removed.
        /// </summary>
        private string CreatePreviewStringFromQuery(FindQuery query)
        {
            String query_string = "";

            string text = GetSearchFieldValue(query, "HaveWords");
            if (!string.IsNullOrEmpty(text))
            {
                // A complex HaveWords query is shown alone as its raw text. If parsing the text
                // yields more than one field, the preview is built from that parsed query instead
                // of this one.
                if (IsComplexQuery(text))
                {
                    query_string += String.Format("{0}\n", text);
                    return query_string;
                }
                FindQuery iquery = CreateQueryFromString(text, true);
                if (iquery.FindFields.Count > 1)
                {
                    return CreatePreviewStringFromQuery(iquery);
                }
                query_string += String.Format("{0}\n", text);
            }
            text = GetSearchFieldValue(query, "Exclude");
            if (!string.IsNullOrEmpty(text)) query_string += String.Format("{0} {1}\n", lDoesntHave.Text.Replace("&", ""), text);

            text = GetSearchFieldValue(query, "From");
            if (!string.IsNullOrEmpty(text)) query_string += String.Format("{0} {1}\n", lFrom.Text.Replace("&", ""), text);

            text = GetSearchFieldValue(query, "To");
            if (!string.IsNullOrEmpty(text)) query_string += String.Format("{0} {1}\n", lTo.Text.Replace("&", ""), text);

            text = GetSearchFieldValue(query, "Subject");
            if (!string.IsNullOrEmpty(text)) query_string += String.Format("{0} {1}\n", lSubject.Text.Replace("&", ""), text);

            string textFrom = GetSearchFieldValue(query, "DateFrom");
            string textTo = GetSearchFieldValue(query, "DateTo");

            // The date line appears only when both DateFrom and DateTo are present, both parsed
            // with SearchFieldDateFormat. A minimum start date shows "before" the end date, and an
            // end date on DateTime.MaxValue's day shows "after" the start date. Any other pair
            // shows as a start - end range; note that secondDate holds the DateFrom value and
            // firstDate holds the DateTo value.
            if (!string.IsNullOrEmpty(textFrom) && !string.IsNullOrEmpty(textTo))
            {
                DateTime secondDate = DateTime.ParseExact(textFrom, SearchFieldDateFormat, CultureInfo.CurrentCulture);
                if (secondDate == DateTime.MinValue)
                {
                    query_string += String.Format("{0} {1} ", lDateRange.Text.Replace("&", ""), Resources.UGSearchControl.SearchDateBeforeText);
                    secondDate = DateTime.ParseExact(textTo, SearchFieldDateFormat, CultureInfo.CurrentCulture);
                    query_string += String.Format("{0}\n", secondDate.ToShortDateString());
                } else
                {
                    DateTime firstDate = DateTime.ParseExact(textTo, SearchFieldDateFormat, CultureInfo.CurrentCulture);
                    if (firstDate.Date == DateTime.MaxValue.Date)
                    {
                        query_string += String.Format("{0} {1} ", lDateRange.Text.Replace("&", ""), Resources.UGSearchControl.SearchDateAfterText);
                        query_string += String.Format("{0}\n", secondDate.ToShortDateString());
                    }
                    else
                    {
                        query_string += String.Format("{0} {1} - ", lDateRange.Text.Replace("&", ""), secondDate.ToShortDateString());
                        query_string += String.Format("{0}\n", firstDate.ToShortDateString());
                    }
                }
            }

            text = GetSearchFieldValue(query, "HaveAtt");
            // For attachments only the checkbox label is shown, because the field's value is just
            // a flag.
            if (!string.IsNullOrEmpty(text)) query_string += String.Format("{0} {1}\n", cbHasAttach.Text.Replace("&", ""), "");

            return query_string;
        }      

        private void bClearAll_Click(object sender, EventArgs e)
        {
            // The search scope is kept (false); focus then moves to the scope button.
            ClearSearchFields(false);
            bSearchIn.Select();
        }

        /// <summary>
        /// Clears strings with specified field data
        /// </summary>
        /// <param name="clearScope">Indicates that scope of search also should be updated</param>
        public void ClearSearchFields(bool clearScope)
        {
            try
            {
                // The suppress flag stays set for the whole reset and is cleared in finally, so an
                // exception cannot leave it set.
                _suppressOnFieldChanged = true;
                Log(LogType.L_INFORMATION, "ClearSearchFields");
                tHasWords.Text = string.Empty;
                tDoesntHave.Text = string.Empty;
                tFrom.Text = string.Empty;
                tTo.Text = string.Empty;
                tSubject.Text = string.Empty;
                cbHasAttach.Checked = false;
                dtFrom.DateTimeValue = DateTime.MinValue;
                dtTo.DateTimeValue = DateTime.MinValue;

                // Only a full clear resets the scope text to the entire database and notifies the
                // publisher.
                if (clearScope)
                {
                    tSearchIn.Text = Resources.UGSearchControl.EntireDbText;
                    mPublisher.Notify(UGCommand.ClearSearchFields, null, "");
                }
                CheckClearAllState();
            }
            catch (Exception ex)
            {
                Log(LogType.L_ERROR, "ClearSearchFields Error: " + ex.Message + " " + ex.StackTrace);
            }
            finally
            {
                _suppressOnFieldChanged = false;
            }
        }

        private void CheckClearAllState()
        {
            try
            {
                // The active page's owner id is used as the search id. Clear-all is disabled while
                // that search is Active, or when no nodes are selected and every field is at its
                // empty default. Otherwise it is enabled.
                int iControlOwned = (int)mPublisher.Request(UGCommand.GetActivePageControlOwned, null, "");
                SearchProperties sprop = GetSearchProperties(iControlOwned);
                if (sprop != null && sprop.Status == SearchProperties.SearchStatuses.Active)
                {
                    bClearAll.Enabled = false;
                    return;
                }
                if (_selectedNodes.Count == 0 &&
                    tHasWords.Text == string.Empty && tDoesntHave.Text == string.Empty && tFrom.Text == string.Empty && tTo.Text == string.Empty &&
                    tSubject.Text == string.Empty && !cbHasAttach.Checked &&
                    dtFrom.DateTimeValue == DateTime.MinValue && dtTo.DateTimeValue == DateTime.MinValue)
                {
                    bClearAll.Enabled = false;
                    return;
                }
                bClearAll.Enabled = true;
            }
            catch (Exception ex)
            {
                Log(LogType.L_ERROR, "CheckClearAllState Error: " + ex.Message + " " + ex.StackTrace);
            }
        }
        private void RedrawButtons()
        {
            // Without visual styles the three buttons get the classic ButtonFace color explicitly.
            // With visual styles they go back to the themed background.
            if (!Application.RenderWithVisualStyles)
            {
                bStartSearch.BackColor = bSearchIn.BackColor = bClearAll.BackColor = SystemColors.ButtonFace;
            }
            else
            {
                bStartSearch.UseVisualStyleBackColor = bSearchIn.UseVisualStyleBackColor = bClearAll.UseVisualStyleBackColor = true;
            }
        }        

        /// <summary>
        /// Handles window messages
        /// </summary>
        /// <param name="m">Windwows message</param>
        protected override void WndProc(ref Message m)
        {
            // The button colors are re-applied whenever the theme changes, and the message is then
            // passed on to the base handler as usual.
            if (m.Msg == 0x031A) // WM_THEMECHANGED
            {
                RedrawButtons();
            }
            base.WndProc(ref m);
        }

    }
}
