/*
 * Loads the add-in's settings from one XML system setting, stored under the product name taken
 * from local resources, and exposes them as properties. The constructor parses the stored document
 * once; when the setting is empty it assigns fixed defaults instead. Save rebuilds the whole
 * Settings document from the current property values and overwrites the stored one, so any key it
 * does not write, such as TaxHandling, is gone after the first save. Both directions go through
 * the QWHelpers GetSettingsValue and SetSettingsValue helpers.
 */
using System;
using System.Collections.Generic;
using SOLRINEX.VeldaTro.App_LocalResources;
using System.Xml;

namespace SOLRINEX.VeldaTro
{
    public class VeldaTroSettings
    {
        private QuoteWerks.Application _QWApp;
        /// <summary>
        /// This is the application key for both SystemSettingRead and SystemSettingWrite, so
        /// loading and saving use the same stored entry.
        /// </summary>
        private string _ProductName = LocalResources.txtAppName;

        public VeldaTroSettings(QuoteWerks.Application QWApp)
        {
            this._QWApp = QWApp;
            string settingsXml = _QWApp.SystemSettingRead(this._ProductName, "Settings");
            if (settingsXml != "")
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(settingsXml);
                SingleButtonAdd = Convert.ToBoolean(SOLRINEXComLib.QWHelpers.GetSettingsValue(doc, "Settings", "SingleButtonAdd"));
                SingleButtonAddText = SOLRINEXComLib.QWHelpers.GetSettingsValue(doc, "Settings", "SingleButtonAddText");

                string DealValueSettingString;
                // A TaxHandling value of IncludeTax or ExcludeTax decides the deal value by
                // itself. Only otherwise is DealValueSetting read, and an empty value there means
                // ExcludeTax.
                switch (SOLRINEXComLib.QWHelpers.GetSettingsValue(doc, "Settings", "TaxHandling"))
                {
                    case "IncludeTax":
                        this.DealValueSetting = DealValueSettingValue.IncludeTax;
                        break;
                    case "ExcludeTax":
                        this.DealValueSetting = DealValueSettingValue.ExcludeTax;
                        break;
                    default:
                        DealValueSettingString = SOLRINEXComLib.QWHelpers.GetSettingsValue(doc, "Settings", "DealValueSetting");
                        if (DealValueSettingString == "")
                        {
                            this.DealValueSetting = DealValueSettingValue.ExcludeTax;
                        }
                        else
                        {
                            // Enum.Parse throws on any name that is not a DealValueSettingValue
                            // member, which ends construction. DealValueCustomField is read only
                            // for CustomField, just as Save writes it only in that case.
                            this.DealValueSetting = (DealValueSettingValue)Enum.Parse(typeof(DealValueSettingValue), DealValueSettingString);
                            if (this.DealValueSetting == DealValueSettingValue.CustomField)
                            {
                                this.DealValueCustomField = SOLRINEXComLib.QWHelpers.GetSettingsValue(doc, "Settings", "DealValueCustomField");
                            }
                        }
                        break;
                }
                this.CRMName = SOLRINEXComLib.QWHelpers.GetSettingsValue(doc, "Settings", "CRMName");
                // Account is read under the key Save wrote, CRMName + "Account" ("PipedriveAccount",
                // or just "Account" when no CRM was named). An empty CRMName then becomes "Pipedrive".
                this.Account = SOLRINEXComLib.QWHelpers.GetSettingsValue(doc, "Settings", this.CRMName + "Account");
                if (this.CRMName == "")
                {
                    this.CRMName = "Pipedrive";
                }
                // These flags treat an empty value as false; any other text is parsed by
                // Convert.ToBoolean, for example the "True" that Save writes.
                string hasRemoteLicensesValue = SOLRINEXComLib.QWHelpers.GetSettingsValue(doc, "Settings", "HasRemoteLicenses");
                this.HasRemoteLicenses = hasRemoteLicensesValue == "" ? false : Convert.ToBoolean(hasRemoteLicensesValue);

                string isRemoteLicenseValue = SOLRINEXComLib.QWHelpers.GetSettingsValue(doc, "Settings", "IsRemoteLicense");
                this.IsRemoteLicense = isRemoteLicenseValue == "" ? false : Convert.ToBoolean(isRemoteLicenseValue);

                string eventCreationValue = SOLRINEXComLib.QWHelpers.GetSettingsValue(doc, "Settings", "EventCreation");
                this.EventCreation = eventCreationValue == "" ? false : Convert.ToBoolean(eventCreationValue);

                // Events are stored as numbered keys Event1, Event2 and so on, and reading stops
                // at the first empty value. With Event1 and Event3 set but Event2 empty, only
                // Event1 is loaded.
                this.Events = new List<string>();
                int eventCounter = 1;
                string eventValue = SOLRINEXComLib.QWHelpers.GetSettingsValue(doc, "Settings", "Event" + eventCounter.ToString());
                while (eventValue != "")
                {
                    this.Events.Add(eventValue);
                    eventCounter++;
                    eventValue = SOLRINEXComLib.QWHelpers.GetSettingsValue(doc, "Settings", "Event" + eventCounter.ToString());
                }
            }
            else
            {
                // With no stored settings, Account and Events stay null and EventCreation stays
                // false. CRMName stays empty here, whereas the loading branch turns an empty
                // stored name into "Pipedrive".
                this.SingleButtonAdd = false;
                this.SingleButtonAddText = "Sold To";
                this.DealValueSetting = DealValueSettingValue.ExcludeTax;
                this.DealValueCustomField = "";
                this.CRMName = "";
                this.HasRemoteLicenses = false;
                this.IsRemoteLicense = false;
            }
        }
        public string SingleButtonAddText { get; set; }
        public bool SingleButtonAdd { get; set; }
        public bool ExcludeTax { get; set; }
        public DealValueSettingValue DealValueSetting { get; set; }
        public string DealValueCustomField { get; set; }
        public string CRMName { get; set; }
        public string Account { get; set; }
        public bool HasRemoteLicenses { get; set; }
        public bool IsRemoteLicense { get; set; }
        public bool EventCreation { get; set; }
        public List<string> Events { get; set; }

        /// <summary>
        /// Returns false instead of throwing when building or writing the document fails; it does
        /// not say which step failed.
        /// </summary>
        public bool Save()
        {
            bool ret;
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlNode rootNode = doc.CreateElement("Settings");
                doc.AppendChild(rootNode);
                SOLRINEXComLib.QWHelpers.SetSettingsValue(doc, rootNode, "SingleButtonAddText", this.SingleButtonAddText);
                SOLRINEXComLib.QWHelpers.SetSettingsValue(doc, rootNode, "SingleButtonAdd", this.SingleButtonAdd.ToString());
                SOLRINEXComLib.QWHelpers.SetSettingsValue(doc, rootNode, "DealValueSetting", this.DealValueSetting.ToString());
                if (this.DealValueSetting == DealValueSettingValue.CustomField)
                {
                    SOLRINEXComLib.QWHelpers.SetSettingsValue(doc, rootNode, "DealValueCustomField", this.DealValueCustomField);
                }
                SOLRINEXComLib.QWHelpers.SetSettingsValue(doc, rootNode, "CRMName", this.CRMName);
                SOLRINEXComLib.QWHelpers.SetSettingsValue(doc, rootNode, this.CRMName + "Account", this.Account);
                SOLRINEXComLib.QWHelpers.SetSettingsValue(doc, rootNode, "HasRemoteLicenses", this.HasRemoteLicenses.ToString());
                SOLRINEXComLib.QWHelpers.SetSettingsValue(doc, rootNode, "IsRemoteLicense", this.IsRemoteLicense.ToString());

                // EventCreation is recomputed, not taken from the property: it is true exactly
                // when the list has at least one entry. A null list writes neither EventCreation
                // nor any EventN key, which a later load reads as false and an empty list.
                if (this.Events != null)
                {
                    this.EventCreation = this.Events.Count > 0 ? true : false;
                    SOLRINEXComLib.QWHelpers.SetSettingsValue(doc, rootNode, "EventCreation", this.EventCreation.ToString());
                    int Counter = 0;
                    foreach (string eventItem in this.Events)
                    {
                        Counter++;
                        // Numbering starts at 1 to match the constructor's loop, and Counter - 1
                        // indexes the same item as eventItem.
                        SOLRINEXComLib.QWHelpers.SetSettingsValue(doc, rootNode, "Event" + Counter.ToString(), this.Events[Counter - 1]);
                    }
                }

                System.IO.StringWriter sw = new System.IO.StringWriter();
                XmlTextWriter xw = new XmlTextWriter(sw);
                xw.Formatting = Formatting.Indented;
                doc.WriteTo(xw);
                this._QWApp.SystemSettingWrite(this._ProductName, "Settings", sw.ToString());
                ret = true;
            }
            catch
            {
                ret = false;
            }
            return ret;
        }
    }
}
