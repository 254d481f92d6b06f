/*
 * Declares a private enum naming the four screen edges a taskbar can occupy, and an event-argument
 * class that carries a map from menu items to actions.
 */
#region Using directives

using System;
using System.IO;
using System.Windows.Forms;
using System.ComponentModel;
using Microsoft.Win32;
using System.Security.Permissions;
using System.Security.Principal;
using System.Collections.Generic;
using DirectRestore.ServiceClasses;
using DirectRestore.UI.UserControls.GralUserClasses;
using DirectRestore.UI.UserControls.Restore;
using DirectRestore.UI.UserControls.Statistic;
using DirectRestore.UI.UserControls;
using UiCommon.remote;
using Path = System.IO.Path;
using UiCommon.src;
using UiCommon.src.Exception;
using UiCommon.src.Resources;
using UiCommon.src.UserControls;
using UiCommon.src.UserControls.Grid;
#endregion

namespace DirectRestore.UI
{
    public partial class DbMainForm : Form, UserControls.IContainer, IMessageFilter, IAutoUpdateMainForm
    {
        #region TaskBarLocation

        /// <summary>
        /// Being private, only DbMainForm's own code can use it; with no explicit values, Top is 0
        /// and Right is 3.
        /// </summary>
        private enum TaskBarLocation
        {
            Top,
            Bottom,
            Left,
            Right
        }
        #endregion
    }
    #region UGVisibilityEventArgs
    public class UGVisibilityEventArgs : EventArgs
    {
        /// <summary>
        /// Starts as an empty dictionary, so handlers can add entries without a null check; Add
        /// throws on a duplicate key.
        /// </summary>
        public Dictionary<UGMenuItems, UGMenuItemsActions> ItemsActions = new Dictionary<UGMenuItems, UGMenuItemsActions>();
    }
    #endregion
}
