/*
 * Applies controller commands to the main window: Notification is the single entry point through
 * which the controller drives this form, switching on a UGCommand and casting the untyped payload
 * to whatever that case expects. Each case updates menu items, the progress dialog, search and
 * workspace tabs, focus or saved connections, often by handing work to helper methods of the same
 * form. Some cases marshal to the UI thread through InvokeIfRequired while others touch controls
 * directly. Any exception raised during dispatch, including a failed payload cast, is caught and
 * logged with the command and stack trace rather than returned to the notifier. The menu and
 * string setup methods fill captions and texts from product resources.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using IWshRuntimeLibrary;
using AsyncClient.DataTypes.Full;
using DevComponents.Docking;
using DevComponents.DotNetBar;
using DirectRestore.ServiceClasses;
using DirectRestore.UI.Common;
using DirectRestore.UI.Controls;
using DirectRestore.UI.UserControls;
using DirectRestore.UI.UserForms;
using DirectRestore.Utility;
using esWrapper;
using ExchangeSupport;
using UiCommon;
using UiCommon.src;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using System.Collections.Generic;
using System.Linq;
using DirectRestore.UI.ImportPst;
using Clipboard = System.Windows.Forms.Clipboard;
using Timer = System.Timers.Timer;
using ESUtility;

namespace DirectRestore.UI
{
    public partial class DbMainForm : System.Windows.Forms.Form, IContainer, IMessageFilter, IAutoUpdateMainForm
    {
        /// <summary>
        /// Runs menu setup in a fixed order: the menu text resources are loaded first, then the
        /// menu items are built.
        /// </summary>
        private void InitializeMenu()
        {
            InitializeMenuStrings();
            InitializeMenuItems();
        }

        /// <summary>
        /// Reads localized texts by resource path and keeps the File menu texts in fields for later
        /// use. The item-list toggle's tooltip is the localized text with the Ctrl+R shortcut
        /// appended.
        /// </summary>
        private void InitializeStrings()
        {
            SetFormCaption();
            _openFileText = ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/OpenFile");
            _openLogFolderText = ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/OpenLogFolder");
            _exitText = ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/Exit");

            toolTip.SetToolTip(cbShowConnectionItemList, ProductManager.ReadResource("App/Strings/ESStrings/ShowItemListAndPreview") + " (Ctrl+R)");
        }

        #region Notification

        /// <summary>
        /// obj carries a payload whose type depends on the command and is usually taken with a
        /// direct cast, so a wrong or null payload for a value type throws and ends in the outer
        /// catch. toElement is optional; depending on the case it holds a ControlOwned name, an
        /// integer as text, or is ignored.
        /// </summary>
        public void Notification(UGCommand command, object obj, string toElement = "")
        {
            try
            {
                switch (command)
                {
                    case UGCommand.ControllerInitialized:
                        // Hops to the UI thread before asking the controller to refresh the live
                        // server mode.
                        InvokeIfRequired(() => { _controller.UpdateLiveServerMode(); });
                        break;

                    case UGCommand.SetSplitterInfo:
                        // An empty target is treated like Main; only Main or Destination targets
                        // apply the splitter info, and any other owner is ignored.
                        if (string.IsNullOrEmpty(toElement) || toElement == ControlOwned.Main.ToString() || toElement == ControlOwned.Destination.ToString())
                        {
                            // The as cast yields null for a payload of another type instead of
                            // throwing, so SetSplitterInfo may receive null.
                            var splitterInfo = obj as SplitterInfo;
                            InvokeIfRequired(() => SetSplitterInfo(splitterInfo));
                        }
                        break;

                    case UGCommand.OpenFile:
                    case UGCommand.ReOpenFile:
                        // After the file is opened, the search counter is refreshed and the
                        // reopen-with-logs item is hidden; EnableExtendedLog can show it again.
                        var fileName = obj as string;
                        OpenFileNotify(fileName);
                        _controller.SqlController.RefreshSearchCounter();
                        mReopenDatabaseLogs.Available = false;
                        break;

                    case UGCommand.ReopenDatabaseWithLogs:
                        ReopenDatabaseWithLogs();
                        break;
                    case UGCommand.EnableReloadFile:
                        // Unboxing cast: a null or non-bool payload throws and is logged by the
                        // outer catch.
                        var enable = (bool) obj;
                        EnableFileReload(enable);
                        break;

                    case UGCommand.SetStatus:
                    case UGCommand.SetStatusProgressDialog:
                        var statusInfo = (UGStatusInfo) obj;
                        SetStatusNotify(statusInfo);
                        break;
                    case UGCommand.ReInitProgress:
                        // The dialog counts as hidden whenever the Show progress dialog menu item
                        // is unchecked.
                        _progressDialog.IsHidden = !mShowProgressDialog.Checked;
                        break;
                    case UGCommand.SetStatusEx:
                        var ugStatusInfo = (UGStatusInfoEx) obj;
                        SetStatusExNotify(ugStatusInfo);
                        break;
                    case UGCommand.SendTimerTime:
                        var timeSpan = (TimeSpan) obj;
                        // Skipped when no progress dialog has been created.
                        if (_progressDialog != null)
                            _progressDialog.UpdateTime(timeSpan);
                        break;
                    case UGCommand.EnableProgressDialog:
                        var isVisible = (bool) obj;
                        EnableProgressDialogNotify(isVisible);
                        break;
                    case UGCommand.EnableNotificationPanel:
                        var showNotificationPanel = (bool) obj;
                        InvokeIfRequired(() => mShowNotificationPanel.Enabled = showNotificationPanel);
                        break;
                    case UGCommand.ShowNotificationPanel:
                        InvokeIfRequired(() =>
                        {
                            // Checks the menu item and expands the splitter's second panel
                            // together, so the menu state matches what is shown.
                            mShowNotificationPanel.Checked = true;
                            splitMessages.Panel2Collapsed = false;
                        });
                        break;

                    case UGCommand.DspchNotifyGot:
                        var notify = (Notify) obj;
                        DspchNotifyGot(notify);
                        break;

                    case UGCommand.HideForm:

                        // Hides the main form and the progress dialog, each only if it is
                        // currently visible.
                        if (Visible)
                            Hide();
                        if (_progressDialog.Visible)
                            _progressDialog.Hide();
                        break;
                    case UGCommand.SetInitializingStatus:
                        _progressDialog.SetInitializingStatus();
                        break;
                    case UGCommand.EnableHotkeys:
                        var enableStatus = (bool)obj;
                        // true turns the hotkeys on and false turns them off.
                        if (enableStatus)
                            _hotKeys.EnableHotkeys();
                        else
                            _hotKeys.DisableHotkeys();
                        break;
                    case UGCommand.SaveAndFlushSettings:
                        SaveAndFlushSettings();
                        break;
                    case UGCommand.SetActiveControl:
                        {
                            var control = (Control)obj;
                            try
                            {
                                // The control must be a child of this form, not the form itself,
                                // and be visible and enabled before it is made active and
                                // selected; otherwise the request is dropped without notice.
                                // Failures are logged here with their own message instead of
                                // reaching the outer handler.
                                if (control != null && control != this && Contains(control))
                                {
                                    if (control.Visible && control.Enabled)
                                    {
                                        ActiveControl = control;
                                        control.Select();
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Log(LogType.FileAndConsoleAndReport, "SetActiveControl failed. " + ex.Message);
                            }
                        }
                        break;

                    case UGCommand.PstEncodingChanged:
                        {
                            var encodings = (UGController.PstEncodings) obj;
                            // Only the Unicode value checks the Unicode item; any other encoding
                            // checks ANSI, so exactly one of the two items is checked.
                            var isUnicode = encodings == UGController.PstEncodings.Unicode;
                            PSTUnicode.Checked = isUnicode;
                            PSTAnsi.Checked = !PSTUnicode.Checked;
                        }
                        break;


                    case UGCommand.AddSearchTab:
                        {
                            // The payload is NotifyArgs whose Data holds the FindQuery for the
                            // workspace named by WorkspaceId.
                            var args = (NotifyArgs) obj;
                            var workspaceId = args.WorkspaceId;
                            var query = (FindQuery)args.Data;
                            AddSearchTab(workspaceId, query);
                        }

                        break;
                    case UGCommand.EditSearchTab:
                        {
                            var args = (NotifyArgs) obj;
                            var workspaceId = args.WorkspaceId;
                            var query = (FindQuery)args.Data;
                            EditSearchTab(workspaceId, query);
                        }
                        break;

                    case UGCommand.AddSqlSearchTab:
                        // The raw payload is passed on unchanged, unlike EditSqlSearchTab, which
                        // unpacks NotifyArgs first.
                        AddSqlSearchTab(obj);
                        break;
                    case UGCommand.EditSqlSearchTab:
                    {
                        var args = (NotifyArgs)obj;
                        EditSqlSearchTab(args.Data, args.WorkspaceId);
                        break;
                    }
                    case UGCommand.SelectTab:
                        {
                            var tabIndex = (int) obj;
                            SelectTab(tabIndex);
                        }
                        break;
                    case UGCommand.EnableDestinationTab:
                        EnableDestinationTab();
                        break;

                    case UGCommand.ShowTreeDialog:
                        // Only a Destination target opens the destination dialog; other targets do
                        // nothing.
                        if (toElement == ControlOwned.Destination.ToString())
                            ShowDestinationDialog();
                        break;

                    case UGCommand.OnConnected:
                        var info = (ConnectInfo)obj;
                        OnConnectedNotify(info);
                        break;
                    case UGCommand.LoadConnectionInfo:
                        {
                            var connInfo = (ConnectInfo) obj;
                            LoadConnectionInfo(connInfo);
                            break;
                        }
                    case UGCommand.ConnectToSavedConnection:
                        {
                            var savedConnInfo = (ConnectInfo) obj;
                            // Each saved connection reopens its connect dialog modally over this
                            // form. For EsSql, a host equal to outlook.office365.com, compared
                            // ignoring case, picks the Office 365 form and any other host the
                            // general form; PrivateExchange uses ConnectSqlForm, and other
                            // injection types do nothing.
                            if (savedConnInfo.InjectionType == InjectionTypes.EsSql)
                            {
                                if (string.Equals(savedConnInfo.Host, "outlook.office365.com", StringComparison.OrdinalIgnoreCase))
                                {
                                    var connectO365Form = new ConnectO365Form(_controller, Icon, savedConnInfo);
                                    connectO365Form.ShowDialog(this);
                                }
                                else
                                {
                                    var connectSqlForm = new ConnectEsForm(_controller, Icon, savedConnInfo);
                                    connectSqlForm.ShowDialog(this);
                                }
                            }
                            else if (savedConnInfo.InjectionType == InjectionTypes.PrivateExchange)
                            {
                                var connectExForm = new ConnectSqlForm(_controller, savedConnInfo);
                                connectExForm.ShowDialog(this);
                            }
                        }
                        break;
                    case UGCommand.RemoveSavedConnection:
                        {
                            var removeSavedConnection = (ConnectInfo)obj;
                            RemoveSavedConnections(removeSavedConnection);
                            break;
                        }

                    case UGCommand.SetShowMailboxMismatch:
                        {
                            var setShowMailboxMismatch = (bool) obj;
                            // Keeps the menu item's check mark in step with the setting sent by
                            // the controller.
                            mShowMailboxMismatchWarning.Checked = setShowMailboxMismatch;
                        }
                        break;
                    
                    case UGCommand.SetShowRemoveFolderWarning:
                    {
                        var setReRunWarning = (bool) obj;
                        mShowRemoveFolderWarning.Checked = setReRunWarning;
                        break;
                    }

                    case UGCommand.ShowStandardInjectionForm:
                        {
                            ShowStandardInjectionForm();
                            break;
                        }

                    case UGCommand.AddMailboxInfo:
                        {
                            // The struct carries both the mailbox and its XML text, which are
                            // passed on separately.
                            var mailboxXmlStruct = (MailboxXmlStruct) obj;
                            AddMailboxInfo(mailboxXmlStruct.Mailbox, mailboxXmlStruct.XmlText);
                            break;
                        }

                    case UGCommand.EnableExtendedLog:
                    {
                        var extendedLog = (bool) obj;

                        // Shows or hides the reopen-with-logs menu item on the UI thread.
                        InvokeIfRequired(() => mReopenDatabaseLogs.Available = extendedLog);

                        break;
                    }
                    case UGCommand.EnableExportMode:
                        {
                            var state = (bool) obj;
                            // Export mode is switched on the UI thread.
                            InvokeIfRequired(() => EnableExportMode(state));
                            break;
                        }

                    case UGCommand.ShowHelp:
                        var path = (string) obj;
                        ShowHelp(path);
                        break;

                    case UGCommand.ReloadRecentFiles:
                        var filePath = (string)obj;
                        ReloadRecentFiles(filePath);
                        break;

                    case UGCommand.RequestMailboxes:
                        RequestMailboxes();
                        break;

                    case UGCommand.CurrentStateChanged:
                        // Passed as a method group, so the menu state is recomputed on the UI
                        // thread.
                        InvokeIfRequired(SetMenuItemsByState);
                        break;

                    case UGCommand.CurrentDllChanged:
                        SetMenuItemsByProduct();
                        break;

                    case UGCommand.CancelCurrentOperation:
                        CancelCurrentOperation();
                        break;

                    case UGCommand.StartDialogCloseAnimation:
                        _progressDialog.StartCloseAnimation();
                        break;

                    case UGCommand.SaveCurrentPageQuery:
                        var currentFindQuery = (FindQuery) obj;
                        // Stores the query on the workspace of the currently active page.
                        var activePage = GetActivePageWorkspace();
                        activePage.SearchQuery = currentFindQuery;
                        break;

                    case UGCommand.SetCreateMailboxStatus:
                        _progressDialog.SetCreateMailboxStatus();
                        break;

                    case UGCommand.FileExtensionChanged:
                        SetSaveFileText();
                        break;

                    case UGCommand.CloseDemoBanner:
                        // Hides the demo banner in place; nothing else is changed.
                        demoBanner.Visible = false;
                        break;
                    case UGCommand.SetTabCaption:
                    {
                        // The caption is applied through a delegate so the tab text is set on the
                        // UI thread.
                        MethodInvoker setCaption = null;

                        var caption = (string)obj;
                        // toElement holds the tab owner as an integer string; Convert.ToInt32
                        // parses it.
                        var tabPage = GetTabPageByControlOwned(Convert.ToInt32(toElement));

                        if (tabPage == null)
                            return;

                        if (setCaption == null)
                            setCaption = () => tabPage.Text = caption;

                        InvokeIfRequired(setCaption);

                        break;
                    }

                    case UGCommand.UpdateSearchTabFoundCount:
                    {
                        var found = (int) obj;
                        // toElement identifies the workspace as an integer string; if no workspace
                        // matches, nothing happens.
                        var searchWorkspace = GetWorkspace(Convert.ToInt32(toElement));
                        
                        if (searchWorkspace == null)
                            return;

                        // The found count is written into the search tab's caption.
                        SetSearchTabCaption(searchWorkspace, found);

                        break;
                    }

                    case UGCommand.DisconnectEsTreeControlClick:
                    {
                        var id = (ObjId)obj;
                        // Matching connections are gathered first and disconnected after the loop,
                        // keeping the scan of DropDownItems apart from the disconnect calls.
                        var disconnectItemsToRemove = new List<ConnectInfo>();

                        for (var i = 0; i < mNewConnection.DropDownItems.Count; i++)
                        {
                            // Only menu entries whose Tag is a ConnectInfo are considered;
                            // separators and other entries are skipped.
                            if (mNewConnection.DropDownItems[i] is ToolStripMenuItem && ((ToolStripMenuItem) mNewConnection.DropDownItems[i]).Tag != null &&
                                ((ToolStripMenuItem) mNewConnection.DropDownItems[i]).Tag is ConnectInfo)
                            {
                                var connectionInfo = (ConnectInfo) ((ToolStripMenuItem) mNewConnection.DropDownItems[i]).Tag;

                                // A connection matches when either its main source node or its
                                // server node equals the given id.
                                if (connectionInfo.MainSourceNode != id && connectionInfo.ServerNode != id)
                                    continue;

                                disconnectItemsToRemove.Add(connectionInfo);
                            }
                        }

                        foreach (var item in disconnectItemsToRemove)
                            DisconnectConnection(item);

                        break;
                    }

                    case UGCommand.DisableRecentMenu:
                        // The payload is assigned to Enabled directly, so true enables the Recent
                        // menu and false disables it.
                        menuRecent.Enabled = (bool) obj;
                        break;

                    case UGCommand.SetLastShownYesNoForm:
                        // Keeps the last yes/no form the controller showed.
                        LastShownYesNoForm = (UGYesNoForm) obj;
                        break;

                    case UGCommand.FocusTree:
                        // toElement is parsed with Enum.Parse, which accepts a ControlOwned name
                        // or its numeric text; an unknown value throws and is logged.
                        var workspaceForTreeFocus = GetWorkspace((int) Enum.Parse(typeof (ControlOwned), toElement));
                        // Focus is not moved into the tree while it reports IsSearchInTree.
                        if (workspaceForTreeFocus != null && !workspaceForTreeFocus.TreeControl.IsSearchInTree)
                            workspaceForTreeFocus.TreeControl.NodeTree.Select();
                        break;

                    case UGCommand.FocusItemList:
                        var workspaceForListFocus = GetWorkspace((int) Enum.Parse(typeof (ControlOwned), toElement));
                        if (workspaceForListFocus != null)
                            workspaceForListFocus.ListControl.ItemList.Focus();
                        break;

                    case UGCommand.FocusPreviewTab:
                        var workspaceForPreviewFocus = GetWorkspace((int) Enum.Parse(typeof (ControlOwned), toElement));
                        if (workspaceForPreviewFocus != null)
                            workspaceForPreviewFocus.PreviewTab.Focus();
                        break;

                    case UGCommand.RequestPassword:
                        // The password dialog is built and shown on the UI thread, centered on
                        // this form.
                        InvokeIfRequired(() =>
                        {
                            var requestPasswordForm = new RequestPasswordForm(_controller, Icon)
                            {
                                StartPosition = FormStartPosition.CenterParent
                            };

                            // The incorrect-password message is shown only when a password was
                            // last requested for this same file and a non-empty password is
                            // already stored, meaning an earlier one was tried for it.
                            if (!string.IsNullOrEmpty(_controller.LastRequestedPasswordFileName) &&
                                _controller.LastRequestedPasswordFileName == _controller.FileName &&
                                !string.IsNullOrEmpty(_controller.PstPassword))
                                requestPasswordForm.ShowIncorrectPasswordMsg();

                            var result = requestPasswordForm.ShowDialog(this);

                            // The file is closed either way. On OK the entered password is stored
                            // and the reopen-after-close flag set; on cancel the password is
                            // cleared and the flag reset.
                            if (result == DialogResult.OK)
                            {
                                _controller.PstPassword = requestPasswordForm.Password;
                                _controller.ReopenPasswordProtectionPstAfterClose = true;
                                _controller.CloseFile(false);
                            }
                            else
                            {
                                _controller.PstPassword = string.Empty;
                                _controller.ReopenPasswordProtectionPstAfterClose = false;
                                _controller.CloseFile(false);
                            }
                        });
                        break;

                    case UGCommand.SaveFocusedControlBeforeShowSearch:
                        // Remembers which control had focus so focus can return to it when the
                        // search form closes.
                        _focusedControlBeforeShowSearchForm = UGController.FocusedControl(this);
                        break;

                    case UGCommand.SearchFormClosed:
                        if (_focusedControlBeforeShowSearchForm != null)
                        {
                            // Focus is restored with the prevent-show-search flag set, and the
                            // flag is cleared right after. The saved control is then forgotten so
                            // a later close does not refocus it.
                            _controller.Notify(UGCommand.SetPreventShowSearchFlag, true);
                            _focusedControlBeforeShowSearchForm.Focus();
                            _controller.Notify(UGCommand.SetPreventShowSearchFlag, false);
                            _focusedControlBeforeShowSearchForm = null;
                        }
                        break;

                    case UGCommand.SearchQueryChanged:
                        var findQuery = (FindQuery) obj;
                        var workspace = GetActivePageWorkspace();

                        // Without an active workspace the query is dropped.
                        if (workspace == null)
                            return;

                        workspace.SearchQuery = findQuery;
                        break;

                    case UGCommand.SetUpdateFormOwner:
                        SetUpdateFormOwner();
                        break;

                    case UGCommand.BringToFrontUpdateForm:
                        BringToFrontUpdateForm();
                        break;
                    case UGCommand.SetLiveServerMode:
                        // Unboxing cast; the mode is applied by SetLiveServerMode.
                        var liveServerMode = (LiveServerMode)obj;
                        SetLiveServerMode(liveServerMode);
                        break;

                    case UGCommand.DisconnectServers:
                        var disconnectServers = (List<ConnectInfo>)obj;
                        // Disconnects each connection in the payload list in order.
                        foreach (var connectInfo in disconnectServers)
                        {
                            DisconnectConnection(connectInfo);
                        }

                        break;
                }
            }
            catch (Exception ex)
            {
                // The log entry names the command, so the failing case can be identified from the
                // log.
                Log(LogType.FileAndConsoleAndReport, "Notification Error: " + command + " " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Disables the item itself and hides each dropdown entry by setting Available to false.
        /// Every dropdown entry is cast to ToolStripMenuItem, so an entry of another type throws
        /// InvalidCastException.
        /// </summary>
        private void DisableMenuItem(ToolStripMenuItem item)
        {
            item.Enabled = false;
            
            if (item.DropDown != null)
            {
                foreach (var ddItem in item.DropDown.Items)
                {
                    ((ToolStripMenuItem)ddItem).Available = false;
                }
            }
        }


        #endregion
    }
}
