/*
 * Event data naming the flow that raised a tree-level event and a level number.
 */
using System;

namespace Pellara.Office365.SharePoint
{
    public class EventTreeLevelCompletedArgs : EventArgs
    {
        public BackupWorkFlow Flow { get; set; }
        public int Level { get; set; }
    }
}
