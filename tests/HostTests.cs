/*
 * Tests the host-side configuration classes against an in-memory host Application: stored
 * settings, the data-link mapping table, the address group table, header writes for a chosen
 * contact, and how CRMManager configures itself. Most tests follow one pattern. They write raw XML
 * with SystemSettingWrite or call Save, build a fresh object over the same Application so it
 * reloads, and then assert on loaded properties or DataTable rows. The Manager helper saves the
 * CRM name and account first and then builds CRMManager from a newly loaded VeldaTroSettings, so
 * every manager reflects only what survived persistence. Each test creates its own Application
 * objects, so no stored setting carries from one test into another.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SOLRINEX.VeldaTro;
using Xunit;

namespace SOLRINEX.Tests
{
    /// <summary>
    /// Settings, mappings, address groups and the quote, on the QuoteWerks stand-in.
    /// </summary>
    public class HostTests
    {
        /// <summary>
        /// Saves and then reads the settings back through a second VeldaTroSettings before building
        /// the manager. A value that Save did not persist would therefore appear here as its
        /// default, not as the value just assigned. Save must run before the second instance is
        /// constructed.
        /// </summary>
        private static CRMManager Manager(QuoteWerks.Application app, string crmName, string account)
        {
            VeldaTroSettings settings = new VeldaTroSettings(app);
            settings.CRMName = crmName;
            settings.Account = account;
            settings.Save();
            return new CRMManager(new VeldaTroSettings(app));
        }

        [Fact]
        public void SettingsLoadDefaultsThenRoundTripEveryValue()
        {
            QuoteWerks.Application app = new QuoteWerks.Application();
            VeldaTroSettings settings = new VeldaTroSettings(app);
            // These are the defaults when nothing has been stored: "Sold To" for the button text,
            // ExcludeTax, and an empty CRM name.
            Assert.Equal("Sold To", settings.SingleButtonAddText);
            Assert.Equal(DealValueSettingValue.ExcludeTax, settings.DealValueSetting);
            Assert.Equal("", settings.CRMName);
            // With nothing stored, Events is null rather than an empty list. Stored settings
            // without events load as an empty list instead (see the next test), so code that reads
            // Events must handle both.
            Assert.Null(settings.Events);

            settings.SingleButtonAdd = true;
            settings.SingleButtonAddText = "Ship To";
            settings.DealValueSetting = DealValueSettingValue.CustomField;
            settings.DealValueCustomField = "GrandTotal";
            settings.CRMName = "ActiveCampaign";
            settings.Account = "acme";
            settings.HasRemoteLicenses = true;
            settings.IsRemoteLicense = true;
            settings.Events = new List<string> { "Quote Sent", "Quote Won" };
            // Save reports success as true. The loaded instance below is what proves each value
            // was written and parsed back.
            Assert.True(settings.Save());

            // A second instance over the same Application reads only from the stored setting, not
            // from the object above.
            VeldaTroSettings loaded = new VeldaTroSettings(app);
            Assert.True(loaded.SingleButtonAdd);
            Assert.Equal("Ship To", loaded.SingleButtonAddText);
            Assert.Equal(DealValueSettingValue.CustomField, loaded.DealValueSetting);
            Assert.Equal("GrandTotal", loaded.DealValueCustomField);
            Assert.Equal("ActiveCampaign", loaded.CRMName);
            Assert.Equal("acme", loaded.Account);
            Assert.True(loaded.HasRemoteLicenses);
            Assert.True(loaded.IsRemoteLicense);
            // EventCreation was never assigned, yet it loads as true once a non-empty Events list
            // was saved. In the next test, with no events stored, it loads as false.
            Assert.True(loaded.EventCreation);
            Assert.Equal(new[] { "Quote Sent", "Quote Won" }, loaded.Events);
        }

        [Fact]
        public void SettingsTaxHandlingWinsAndEmptyCrmNameBecomesPipedriveWithItsAccount()
        {
            QuoteWerks.Application app = new QuoteWerks.Application();
            // Raw stored form under section "Better CRM", key "Settings". It carries both
            // TaxHandling IncludeTax and DealValueSetting CustomField, and an empty CRMName
            // element.
            app.SystemSettingWrite("Better CRM", "Settings",
                "<Settings><SingleButtonAdd>False</SingleButtonAdd><TaxHandling>IncludeTax</TaxHandling>" +
                "<DealValueSetting>CustomField</DealValueSetting><CRMName></CRMName><Account>acme</Account></Settings>");
            VeldaTroSettings settings = new VeldaTroSettings(app);
            // When both elements are present, TaxHandling decides the result: IncludeTax wins over
            // the stored CustomField.
            Assert.Equal(DealValueSettingValue.IncludeTax, settings.DealValueSetting);
            // An empty stored CRM name loads as "Pipedrive", and the stored account is kept
            // alongside it.
            Assert.Equal("Pipedrive", settings.CRMName);
            Assert.Equal("acme", settings.Account);
            // No Events element gives EventCreation false and an empty, non-null Events list.
            Assert.False(settings.EventCreation);
            Assert.Empty(settings.Events);

            // Saved with no CRM name, the account lands under "Account" and is read back as the
            // Pipedrive company domain of the open-in-browser links.
            QuoteWerks.Application empty = new QuoteWerks.Application();
            CRMManager crm = Manager(empty, "", "acme");
            Assert.Equal("Pipedrive", crm.CRMName);
            // The open-in-browser deal link uses the saved account as the Pipedrive subdomain,
            // followed by the deal path.
            Assert.Equal("https://acme.pipedrive.com/deal/", crm.OpenDealURL);
        }

        [Fact]
        public void DataLinkLoadsOlderNamesAddsDeletesAndSaves()
        {
            QuoteWerks.Application app = new QuoteWerks.Application();
            // Two mapping records under section "VeldaTro", key "DataLinkMappings". The first uses
            // older element names (PipedriveEntity, PipedriveField, PipedriveLabel, Direction) and
            // has no CRMFieldType, Action or CRMWritable. The second uses the current names with
            // every column present.
            app.SystemSettingWrite("VeldaTro", "DataLinkMappings",
                "<DataLinkMappings>" +
                "<QuoteWerksField><Name>CustomText01</Name><Label>Industry</Label><DataType>qwString</DataType>" +
                "<PipedriveEntity>Organization</PipedriveEntity><PipedriveField>abc123</PipedriveField><PipedriveLabel>Industry</PipedriveLabel>" +
                "<Direction>ToPipedrive</Direction></QuoteWerksField>" +
                "<QuoteWerksField><Name>CustomNumber01</Name><Label>Budget</Label><DataType>qwDecimal</DataType>" +
                "<CRMEntity>Deal</CRMEntity><CRMKey>value</CRMKey><CRMFieldName>Value</CRMFieldName><CRMFieldType>monetary</CRMFieldType>" +
                "<Action>RetrieveShipTo</Action><CRMWritable>false</CRMWritable><CustomField>false</CustomField></QuoteWerksField>" +
                "</DataLinkMappings>");
            CRMManager crm = Manager(app, "Pipedrive", "acme");
            DataLink dataLink = new DataLink(app, crm);

            // The older record loads into the current columns: PipedriveEntity becomes CRMEntity
            // and PipedriveField becomes CRMKey. The missing field type becomes "Not Set", and the
            // ToPipedrive record with no Action loads as SaveDocument and writable.
            DataRow older = dataLink.MappingTable.Rows[0];
            Assert.Equal("Organization", older["CRMEntity"]);
            Assert.Equal("abc123", older["CRMKey"]);
            Assert.Equal("Not Set", older["CRMFieldType"]);
            Assert.Equal("SaveDocument", older["Action"]);
            Assert.True((bool)older["CRMWritable"]);
            // A record written with the current names keeps its stored Action and its false
            // CustomField unchanged.
            DataRow newer = dataLink.MappingTable.Rows[1];
            Assert.Equal("RetrieveShipTo", newer["Action"]);
            Assert.False((bool)newer["CustomField"]);

            // The added mapping is given Id 3 while two rows are loaded. Delete(1) then removes
            // the first loaded mapping, CustomText01, as the reload below shows.
            dataLink.Add(new Mapping { Id = 3, QuoteWerksField = "CustomDate01", QuoteWerksLabel = "Close", DataType = qwType.qwDate,
                CRMEntity = "Deal", CRMKey = "close_time", CRMFieldName = "Close", CRMFieldType = "date", CRMWritable = true, Action = "RetrieveSoldTo" });
            dataLink.Delete(1);
            dataLink.Save();

            DataLink reloaded = new DataLink(app, crm);
            // Rows keep their order across the save: the surviving loaded mapping comes first,
            // then the added one.
            Assert.Equal(new[] { "CustomNumber01", "CustomDate01" }, reloaded.MappingTable.Rows.Cast<DataRow>().Select(r => (string)r["QuoteWerksField"]));
            // DataType is stored as the enum name text, so qwDate reloads as the string "qwDate".
            Assert.Equal("qwDate", reloaded.MappingTable.Rows[1]["DataType"]);
            // The mapping added with Id 3 reloads with Id 2, its 1-based row position. Ids are not
            // kept as given, so callers should not hold an Id across a save.
            Assert.Equal(2, reloaded.MappingTable.Rows[1]["Id"]);
        }

        [Fact]
        public void AddressGroupsLoadStoredOrDefaultThenAddUpdateDeleteAndSave()
        {
            QuoteWerks.Application acApp = new QuoteWerks.Application();
            // With nothing stored, an ActiveCampaign manager gets exactly one default group with a
            // fixed name and city key.
            AddressGroups defaults = new AddressGroups(acApp, Manager(acApp, "ActiveCampaign", "acme"));
            DataRow main = defaults.AddressGroupTable.Rows.Cast<DataRow>().Single();
            Assert.Equal("*Account Main Address", main["AddressGroupName"]);
            Assert.Equal("4", main["CityFieldKey"]);
            // An address field with no key loads as DBNull, not null or "". Readers of these
            // columns must check for DBNull.
            Assert.Equal(DBNull.Value, main["PhoneFieldKey"]);

            QuoteWerks.Application pdApp = new QuoteWerks.Application();
            CRMManager pipedrive = Manager(pdApp, "Pipedrive", "acme");
            // A Pipedrive manager with nothing stored gets no default group, which matches its
            // empty AddressGroupDefault.
            Assert.Equal(0, new AddressGroups(pdApp, pipedrive).AddressGroupTable.Rows.Count);

            // A fresh install: nothing stored and no CRM chosen gives an empty table.
            QuoteWerks.Application freshApp = new QuoteWerks.Application();
            Assert.Equal(0, new AddressGroups(freshApp, new CRMManager(new VeldaTroSettings(freshApp))).AddressGroupTable.Rows.Count);

            // In the stored form, each address field element holds the display name in its Field
            // attribute and the CRM key as its text. The second group has only a name and an
            // entity.
            pdApp.SystemSettingWrite("VeldaTro", "AddressGroups",
                "<AddressGroups><AddressGroup><Name>Site</Name><Entity>Organization</Entity><Address1 Field=\"Site Street\">k1</Address1>" +
                "<City Field=\"Site Town\">k2</City></AddressGroup><AddressGroup><Name>Old</Name><Entity>Person</Entity></AddressGroup></AddressGroups>");
            AddressGroups groups = new AddressGroups(pdApp, pipedrive);
            // The Field attribute fills the FieldName column and the element text fills the
            // FieldKey column.
            Assert.Equal("Site Street", groups.AddressGroupTable.Rows[0]["Address1FieldName"]);
            Assert.Equal("k2", groups.AddressGroupTable.Rows[0]["CityFieldKey"]);

            // The update object sets only the name and City. Address1 keeps its stored key "k1"
            // after the save, so fields left null in an update keep their stored values rather
            // than being cleared.
            groups.Update(new AddressGroup { Id = 1, AddressGroupName = "Billing", City = new AddressField("Bill Town", "k9") });
            // Removes the second group, "Old".
            groups.Delete(2);
            // The group added with Id 3 reloads as Id 2, its row position, just as mappings do.
            groups.Add(new AddressGroup { Id = 3, AddressGroupName = "Deal Site", Entity = "Deal", Country = new AddressField("Land", "k5") });
            groups.Save();

            DataTable reloaded = new AddressGroups(pdApp, pipedrive).AddressGroupTable;
            Assert.Equal(new[] { "Billing", "Deal Site" }, reloaded.Rows.Cast<DataRow>().Select(r => (string)r["AddressGroupName"]));
            Assert.Equal("k1", reloaded.Rows[0]["Address1FieldKey"]);
            Assert.Equal("Bill Town", reloaded.Rows[0]["CityFieldName"]);
            Assert.Equal("k5", reloaded.Rows[1]["CountryFieldKey"]);
            Assert.Equal(2, reloaded.Rows[1]["Id"]);
        }

        [Fact]
        public void UpdateWritesEveryFieldWithTheContactTypePrefix()
        {
            QuoteWerks.Application app = new QuoteWerks.Application();
            // QuoteWerksAddress writes into document header fields named by the contact type
            // followed by the field, such as "SoldTo" + "Company". The search result supplies the
            // company and contact, and QWAddress supplies the address lines.
            QuoteWerksAddress quote = new QuoteWerksAddress(app);
            quote.ContactSearchResult = new ContactSearchResult { CompanyId = 7, CompanyName = "Acme Ltd", ContactId = 12, ContactName = "Ann Lee",
                PrimaryEmail = "ann@acme.test", PrimaryPhone = "555 0100" };
            quote.QWAddress = new QWAddress { Address1 = "1 High St", Address2 = "Unit 2", Address3 = "", City = "Springfield", State = "IL",
                Country = "United States", PostalCode = "62701", Mobile = "555 0199", Fax = "555 0102" };

            // The same data is written under each of the three prefixes. Every pass must succeed
            // and leave all three sets of header fields filled.
            foreach (ContactType type in new[] { ContactType.SoldTo, ContactType.ShipTo, ContactType.BillTo })
            {
                AddressUpdateResults results = quote.Update(type);
                Assert.True(results.success);
                // For this data, Update returns a success flag and 17 entries in results on every
                // contact type.
                Assert.Equal(17, results.results.Count);
                string prefix = type.ToString();
                Assert.Equal("Acme Ltd", app.DocFunctions.GetDocumentHeaderValue(prefix + "Company"));
                Assert.Equal("Ann Lee", app.DocFunctions.GetDocumentHeaderValue(prefix + "Contact"));
                Assert.Equal("1 High St", app.DocFunctions.GetDocumentHeaderValue(prefix + "Address1"));
                Assert.Equal("Springfield", app.DocFunctions.GetDocumentHeaderValue(prefix + "City"));
                Assert.Equal("62701", app.DocFunctions.GetDocumentHeaderValue(prefix + "PostalCode"));
                Assert.Equal("ann@acme.test", app.DocFunctions.GetDocumentHeaderValue(prefix + "Email"));
                // Numeric IDs are written as text: CompanyId 7 becomes "7" in the CMCompanyRecID
                // header field.
                Assert.Equal("7", app.DocFunctions.GetDocumentHeaderValue(prefix + "CMCompanyRecID"));
                Assert.Equal("12", app.DocFunctions.GetDocumentHeaderValue(prefix + "CMContactRecID"));
                // The address has no phone, so the contact's primary phone is written.
                Assert.Equal("555 0100", app.DocFunctions.GetDocumentHeaderValue(prefix + "Phone"));
            }

            // Once the address has its own phone, that phone replaces the contact's primary phone
            // in the header.
            quote.QWAddress.Phone = "555 0111";
            quote.Update(ContactType.SoldTo);
            Assert.Equal("555 0111", app.DocFunctions.GetDocumentHeaderValue("SoldToPhone"));
        }

        [Fact]
        public void UpdateDataLinkFieldWritesTheValueOfItsType()
        {
            QuoteWerks.Application app = new QuoteWerks.Application();
            QuoteWerksAddress quote = new QuoteWerksAddress(app);
            DateTime close = new DateTime(2026, 12, 24);
            // Each field carries values in several slots, but only the slot that matches DataType
            // is written. The text field ignores DecimalValue 5, the decimal field ignores
            // StringValue "x", and the date field ignores DecimalValue 3.
            quote.UpdateDataLinkField(new QWMappedField { QuoteWerksField = "CustomText01", DataType = qwType.qwString, StringValue = "Retail", DecimalValue = 5 });
            quote.UpdateDataLinkField(new QWMappedField { QuoteWerksField = "CustomNumber01", DataType = qwType.qwDecimal, StringValue = "x", DecimalValue = 12.5m });
            quote.UpdateDataLinkField(new QWMappedField { QuoteWerksField = "CustomDate01", DataType = qwType.qwDate, DecimalValue = 3, DateValue = close });
            Assert.Equal("Retail", app.DocFunctions.GetDocumentHeaderValue("CustomText01"));
            // The decimal is stored as a decimal value, not as text.
            Assert.Equal(12.5m, app.DocFunctions.GetDocumentHeaderValue("CustomNumber01"));
            Assert.Equal(close, app.DocFunctions.GetDocumentHeaderValue("CustomDate01"));
            // A DataType cast from 2 is expected to throw a plain Exception instead of writing a
            // value.
            Assert.Throws<Exception>(() => quote.UpdateDataLinkField(new QWMappedField { DataType = (qwType)2 }));
        }

        [Fact]
        public void ManagerIsConfiguredFromTheSettings()
        {
            // For Pipedrive, the manager passes the token as a query parameter and keeps the due
            // date and due time separate. It also lists three entities and turns on PDF upload,
            // probability and pinned notes.
            CRMManager pipedrive = Manager(new QuoteWerks.Application(), "Pipedrive", "acme");
            Assert.Equal(CRMManager.ConnectedCRM.Pipedrive, pipedrive.CRM);
            Assert.Equal(CRMManager.APITokenType.QueryParameter, pipedrive.APITokenProvidedAs);
            Assert.Equal(ActivityTimeType.DueDateandDueTimeAsSeparate, pipedrive.activityTimeType);
            Assert.Equal(new[] { "Organization", "Person", "Deal" }, pipedrive.Entities);
            Assert.True(pipedrive.UploadPDFtoDeal && pipedrive.ProbabilityEnabled && pipedrive.PinnedNotes);
            Assert.Equal("https://acme.pipedrive.com/deal/", pipedrive.OpenDealURL);
            Assert.Equal("https://acme.pipedrive.com/organization/", pipedrive.OpenCompanyURL);
            Assert.Equal("https://acme.pipedrive.com/person/", pipedrive.OpenContactURL);
            // Pipedrive has no default address group name, which matches its empty default group
            // table.
            Assert.Equal("", pipedrive.AddressGroupDefault);

            // For ActiveCampaign, the token goes in an HTTP header and the due date is one
            // DateTime. Durations are required, and PDF upload, probability and close date are
            // off.
            CRMManager activeCampaign = Manager(new QuoteWerks.Application(), "ActiveCampaign", "acme");
            Assert.Equal(CRMManager.ConnectedCRM.ActiveCampaign, activeCampaign.CRM);
            Assert.Equal(CRMManager.APITokenType.HTTPHeader, activeCampaign.APITokenProvidedAs);
            Assert.Equal(ActivityTimeType.DueDateAsDateTime, activeCampaign.activityTimeType);
            Assert.False(activeCampaign.UploadPDFtoDeal || activeCampaign.ProbabilityEnabled || activeCampaign.CloseDateEnabled);
            Assert.True(activeCampaign.ActivityDurationRequired);
            // These links are built from the same account but follow ActiveCampaign's own path
            // scheme, not Pipedrive's.
            Assert.Equal("https://acme.activehosted.com/app/deals/", activeCampaign.OpenDealURL);
            Assert.Equal("https://acme.activehosted.com/app/contacts/", activeCampaign.OpenContactURL);

            // The filters are DataTable.Select expressions over the field type.
            DataTable fields = new DataTable();
            // A one-column table of five field type names, used to evaluate each filter
            // expression.
            fields.Columns.Add("CRMFieldType");
            foreach (string type in new[] { "text", "currency", "date", "org", "double" })
            {
                fields.Rows.Add(type);
            }
            // ActiveCampaign's number filter keeps only "currency", and its string filter keeps
            // only "text".
            Assert.Equal(new[] { "currency" }, fields.Select(activeCampaign.NumberFilterText).Select(r => (string)r[0]));
            Assert.Equal(new[] { "text" }, fields.Select(activeCampaign.StringFilterText).Select(r => (string)r[0]));
            // Pipedrive's string filter keeps four of the five types, all but "org", so numbers
            // and dates can also map to text fields. The rows are sorted before comparing so the
            // test does not depend on the order Select returns them.
            Assert.Equal(new[] { "currency", "date", "double", "text" }, fields.Select(pipedrive.StringFilterText).Select(r => (string)r[0]).OrderBy(t => t));
            Assert.Equal(new[] { "date" }, fields.Select(pipedrive.DateFilterText).Select(r => (string)r[0]));

            // With no CRM chosen, the name is empty and the links are null. Common resources still
            // resolve, so the application name comes back as "Better CRM".
            CRMManager none = new CRMManager(new VeldaTroSettings(new QuoteWerks.Application()));
            Assert.Equal("", none.CRMName);
            Assert.Null(none.OpenDealURL);
            Assert.Equal("Better CRM", none.ResourceHandler("txtAppName"));
        }

        [Fact]
        public void ContactIdsAndResourcesAreLookedUp()
        {
            CRMManager crm = Manager(new QuoteWerks.Application(), "Pipedrive", "acme");
            // Both IDs must be non-empty numeric text. An empty contact ID or a non-numeric
            // company ID makes the check fail.
            Assert.True(crm.ValidContactIDs("12", "7"));
            Assert.False(crm.ValidContactIDs("", "7"));
            Assert.False(crm.ValidContactIDs("12", "abc"));

            // The same resource key gives CRM-specific text: this Pipedrive text differs from the
            // ActiveCampaign one asserted below.
            Assert.Equal("Connected to Pipedrive", crm.ResourceHandler("txtConnectedToCRM"));
            Assert.StartsWith("<p><b>Settings: </b>", crm.ResourceHandler("Help_Settings"));
            // A missing key gives "" for text and null for objects, so callers get no exception
            // for unknown keys.
            Assert.Equal("", crm.ResourceHandler("noSuchKey"));
            Assert.IsType<System.Drawing.Icon>(crm.ResourceObjectHandler("MelroRio"));
            Assert.Null(crm.ResourceObjectHandler("noSuchKey"));

            CRMManager activeCampaign = Manager(new QuoteWerks.Application(), "ActiveCampaign", "acme");
            Assert.True(activeCampaign.ValidContactIDs("12", "7"));
            Assert.False(activeCampaign.ValidContactIDs("12", "abc"));
            // The lowercase key still returns the icon for this manager, so the object lookup here
            // ignores case.
            Assert.IsType<System.Drawing.Icon>(activeCampaign.ResourceObjectHandler("melrorio"));
            Assert.Equal("Connected", activeCampaign.ResourceHandler("txtConnectedToCRM"));
        }

        [Fact]
        public void DurationsRoundToTheNearestQuarterHour()
        {
            // Each duration rounds to a multiple of 15 minutes: 8 minutes is past halfway and goes
            // up to 15, while 7 minutes goes down to zero.
            Assert.Equal(TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(8).RoundToNearestMinutes(15));
            Assert.Equal(TimeSpan.Zero, TimeSpan.FromMinutes(7).RoundToNearestMinutes(15));
            // 1:22:30 is 82.5 minutes, exactly between 75 and 90, and is expected at 75.
            Assert.Equal(TimeSpan.FromMinutes(75), new TimeSpan(1, 22, 30).RoundToNearestMinutes(15));
        }
    }
}
