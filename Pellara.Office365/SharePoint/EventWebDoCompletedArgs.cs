/*
 * Event data giving the web that was just processed and whether it is the root.
 */
using Pellara.Office365.SharePoint.Model;
using System;

namespace Pellara.Office365.SharePoint
{
    public class EventWebDoCompletedArgs: EventArgs
    {
        public IArcWeb CurrentWeb { get; set; }
        public int Level { get; set; }
        public bool IsRoot { get; set; }
    }
}
