using System;
using System.Collections.Generic;
using Microsoft.Exchange.WebServices.Data;
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.Data.Increment.Com;

namespace Pellara.Office365.Exchange.EwsApi.Impl.ItemUtil
{
    /// <summary>
    /// --------item helper of tasks
    /// </summary>
    public class TaskHelper : CommonItemHelper
    {
        /// <summary>
        /// These task properties are requested on top of the base set, so they load with every task
        /// item.
        /// </summary>
        static PropertySet _customerPropertySet = new PropertySet(TaskSchema.StartDate, TaskSchema.DueDate, TaskSchema.Status, TaskSchema.Owner);

        /// <summary>
        /// constructor
        /// </summary>
        public TaskHelper() {
            // The base set is copied into a fresh PropertySet so adding the task properties leaves
            // the base object unchanged.
            PropertySet tmpSet = _propertySet;
            _propertySet = new PropertySet();
            _propertySet.AddRange(tmpSet);

            // Add the custom properties of the inherited class.
            _propertySet.AddRange(_customerPropertySet);
        }

        /// <summary>
        /// get ItemPropertySet value
        /// </summary>
        public override PropertySet ItemPropertySet
        {
            get { return _propertySet; }
        }

        /// <summary>
        /// New the corresponding type of item dataSync object according to different types of the item
        /// </summary>
        /// <param name="item"> an item of Exchange </param>
        /// <param name="parentFolder"> parent folder </param>
        /// <returns>The corresponding type of item dataSync object</returns>
        public override IItemDataSync NewItemDataSync(Item item, IFolderDataSync parentFolder)
        {
            // SetProperties needs a TaskDataSync, so the object is built here with that type.
            TaskDataSync itemDataSync = new TaskDataSync();
            SetProperties(itemDataSync, item, parentFolder);
            return itemDataSync;
        }

        /// <summary>
        /// Save the properties of Exchange of task item into the itemDataSync object 
        /// </summary>
        /// <param name="itemDataSync"></param>
        /// <param name="item"></param>
        /// <param name="parentFolder"></param>
        public override void SetProperties(IItemDataSync itemDataSync, Microsoft.Exchange.WebServices.Data.Item item, IFolderDataSync parentFolder)
        {
            base.SetProperties(itemDataSync, item, parentFolder);

            // The caller must pass a TaskDataSync; any other type makes the cast null and the next
            // line throws.
            TaskDataSync taskDataSync = itemDataSync as TaskDataSync;
            // Null is passed as the fallback, so a task with no start or due date keeps null
            // rather than a placeholder date.
            taskDataSync.StartTime = GetTimeNullable(item, TaskSchema.StartDate, null);
            taskDataSync.DueDate = GetTimeNullable(item, TaskSchema.DueDate, null);
        }

        #region Inner class

        class TaskDataSync : CommonItemDataSync
        {
            public DateTime? StartTime { get; set; }
            public DateTime? DueDate { get; set; }
            public TaskStatus Status { get; set; }
            public string Owner { get; set; }
        }
        #endregion
    }

    
}
