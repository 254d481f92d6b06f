namespace Pellara.Office365.SharePoint.Protect.Restore
{
    using Pellara.Office365.SharePoint.DbModel;
    using Pellara.Office365.Util;
    using Microsoft.SharePoint.Client;

    /// <summary>
    /// The properties of a list field that would refuse the restored items (a validation formula and its message, a required value)
    /// and its default value. Before the items are restored, SetFieldDefaultValue(f, fieldInDb, out ...) takes the validation off
    /// the field in server and sets its default value from the catalog, keeping the validation of the catalog;
    /// once the items are in, SetFieldDefaultValue(f) puts that validation on the field.
    /// </summary>
    public class FieldChangedProperties
    {
        private FieldChangedProperties(ArcField fieldInDb)
        {
            this.DefaultValue = fieldInDb.DefaultValue;
            this.ValidationFormula = fieldInDb.ValidationFormula;
            this.ValidationMessage = fieldInDb.ValidationMessage;
            this.Required = fieldInDb.Required;
        }

        private string DefaultValue { get; set; }

        private string ValidationFormula { get; set; }

        private string ValidationMessage { get; set; }

        private bool Required { get; set; }

        /// <summary>
        /// Whether the field in the catalog has a validation to put back after the items.
        /// </summary>
        private bool HasValidation
        {
            get { return !string.IsNullOrEmpty(this.ValidationFormula) || this.Required; }
        }

        /// <summary>
        /// Prepares the field in server for the restore of the items: sets the default value of the catalog and takes off
        /// the validation formula, its message and the required flag.
        /// </summary>
        /// <param name="f">the field in server, loaded</param>
        /// <param name="fieldInDb">the field in the catalog</param>
        /// <param name="changedProperties">the validation of the catalog, to set with SetFieldDefaultValue(f) after the items; null when it has none</param>
        /// <returns>whether the field in server was changed (it needs an update), or has a validation to put back</returns>
        public static bool SetFieldDefaultValue(Field f, ArcField fieldInDb, out FieldChangedProperties changedProperties)
        {
            var properties = new FieldChangedProperties(fieldInDb);
            // Null when the catalog has neither a formula nor Required, so the caller has nothing
            // to put back after the items.
            changedProperties = properties.HasValidation ? properties : null;

            bool isUpdated = false;
            // An empty default in the catalog leaves the server's default value as it is.
            if (!string.IsNullOrEmpty(properties.DefaultValue))
            {
                // The results are or-ed, so a single changed property is enough to report that the
                // field needs an update.
                isUpdated |= (f.DefaultValue ?? string.Empty).Compare(properties.DefaultValue, () => { f.DefaultValue = properties.DefaultValue; });
            }
            // The message is cleared only together with a formula. A message on a field without a
            // formula stays.
            if (!string.IsNullOrEmpty(f.ValidationFormula))
            {
                isUpdated |= f.ValidationFormula.Compare(string.Empty, () => { f.ValidationFormula = string.Empty; });
                isUpdated |= (f.ValidationMessage ?? string.Empty).Compare(string.Empty, () => { f.ValidationMessage = string.Empty; });
            }
            // Required is set to false whatever the catalog says, so items with no value in this
            // field are accepted during the restore.
            isUpdated |= f.Required.Compare(false, () => { f.Required = false; });

            // a validation to put back counts as a change, so that the caller keeps it
            return isUpdated || changedProperties != null;
        }

        /// <summary>
        /// Puts the validation of the catalog on the field in server, once the items are restored.
        /// </summary>
        /// <returns>whether the field in server was changed (it needs an update)</returns>
        public bool SetFieldDefaultValue(Field f)
        {
            bool isUpdated = false;
            // With no formula in the catalog, the formula and message stay as the first pass left
            // them, and only Required is put back.
            if (!string.IsNullOrEmpty(this.ValidationFormula))
            {
                isUpdated |= (f.ValidationFormula ?? string.Empty).Compare(this.ValidationFormula, () => { f.ValidationFormula = this.ValidationFormula; });
                isUpdated |= (f.ValidationMessage ?? string.Empty).Compare(this.ValidationMessage ?? string.Empty, () => { f.ValidationMessage = this.ValidationMessage; });
            }
            isUpdated |= f.Required.Compare(this.Required, () => { f.Required = this.Required; });
            return isUpdated;
        }
    }
}
