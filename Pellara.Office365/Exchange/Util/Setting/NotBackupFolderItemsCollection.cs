/*
 * Defines a configuration collection of folder entries keyed by FolderWellknowName. The
 * configuration system fills it by calling CreateNewElement for each child element and indexes
 * each entry through GetElementKey.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace Pellara.Office365.Exchange.Util.Setting
{
    public class NotBackupFolderItemsCollection:ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new NotBackupFolderItem();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((NotBackupFolderItem)element).FolderWellknowName;
        }

        public NotBackupFolderItem GetElement(string name)
        {
            // BaseGet returns null when no entry has the given key, so callers must check the
            // result.
            return (NotBackupFolderItem)BaseGet(name);
        }

        public IEnumerable<NotBackupFolderItem> GetAllElements()
        {
            // The keys are captured now, but each element is looked up only when the sequence is
            // enumerated, in the collection's key order.
            return BaseGetAllKeys()
                   .Select(m => GetElement((string)m));
        }

    }

    public class NotBackupFolderItem: ParsedConfigurationElement
    {
        #region [Config Property]
        [ConfigurationProperty("FolderWellknowName",IsKey=true)]
        public string FolderWellknowName
        {
            get { return this["FolderWellknowName"].ToString(); }
            set { this["FolderWellknowName"] = value; }
        }


        [ConfigurationProperty("IsRestoreItem", DefaultValue = false)]
        public bool IsRestoreItem
        {
            get { return GetBoolValue("IsRestoreItem", true); }
            set { SetBoolValue("IsRestoreItem", value); }
        }     
        #endregion

        #region [Serialization]
        public override string ToString()
        {
            // Only the key is printed; IsRestoreItem is left out.
            return String.Format("FolderWellknowName:{0}", FolderWellknowName);
        }
        #endregion
    }
}
