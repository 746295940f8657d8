/*
 * Runs CRMManager's ActiveCampaign path end to end against an in-process server that is seeded
 * from the JSON below and reached through the ActiveCampaignApi client. xUnit builds a new
 * instance for each fact, so every test gets a fresh server, a fresh in-memory QuoteWerks
 * Application and a manager whose settings were saved and reloaded through that Application. Each
 * fact calls one or more manager methods, then checks either the returned objects or the rows the
 * server now holds in its Data collections. Facts about activities connect first, because task
 * type names are only resolved once ConnectionOK has run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ActiveCampaignApi;
using ActiveCampaignServer;
using Newtonsoft.Json.Linq;
using SOLRINEX.VeldaTro;
using Xunit;

namespace SOLRINEX.Tests
{
    /// <summary>
    /// CRMManager with ActiveCampaign, end to end through the ActiveCampaignApi library against
    /// the stand-in server started in-process with the small data below.
    /// </summary>
    public class ActiveCampaignTests : IDisposable
    {
        /// <summary>
        /// The server accepts only this token; the first fact swaps in a client built with another
        /// token to see the connection refused.
        /// </summary>
        private const string Token = "test-token";

        // Single-quoted JSON, which Newtonsoft reads.
        private const string Seed = @"{
  'currentUserId': 1,
  'users': [
    { 'id': 1, 'firstName': 'Jane', 'lastName': 'Doe', 'email': 'jane@crm.test', 'phone': '100' },
    { 'id': 2, 'firstName': 'Mark', 'lastName': 'Lee', 'email': 'mark@crm.test', 'phone': '200' } ],
  'accounts': [ { 'id': 1, 'name': 'Acme' }, { 'id': 2, 'name': 'Globex' }, { 'id': 3, 'name': 'Initech' } ],
  'contacts': [
    { 'id': 1, 'firstName': 'Alice', 'lastName': 'Walker', 'email': 'alice@acme.test', 'phone': '555', 'orgid': 1 },
    { 'id': 2, 'firstName': 'Bob', 'lastName': 'Stone', 'email': 'bob@globex.test', 'phone': '556', 'orgid': 2 } ],
  'accountCustomFieldMeta': [
    { 'id': 2, 'fieldLabel': 'Address 1', 'fieldType': 'text' }, { 'id': 3, 'fieldLabel': 'Address 2', 'fieldType': 'text' },
    { 'id': 4, 'fieldLabel': 'City', 'fieldType': 'text' }, { 'id': 5, 'fieldLabel': 'State / Province', 'fieldType': 'text' },
    { 'id': 6, 'fieldLabel': 'Postal Code', 'fieldType': 'text' }, { 'id': 7, 'fieldLabel': 'Country', 'fieldType': 'text' },
    { 'id': 8, 'fieldLabel': 'Industries', 'fieldType': 'multiselect' }, { 'id': 9, 'fieldLabel': 'Credit Limit', 'fieldType': 'currency' } ],
  'accountCustomFieldData': [
    { 'id': 1, 'accountId': 1, 'customFieldId': 2, 'fieldValue': '1 Main St' },
    { 'id': 2, 'accountId': 1, 'customFieldId': 4, 'fieldValue': 'Chicago' },
    { 'id': 3, 'accountId': 1, 'customFieldId': 5, 'fieldValue': 'Illinois' },
    { 'id': 4, 'accountId': 1, 'customFieldId': 6, 'fieldValue': '60601' },
    { 'id': 5, 'accountId': 1, 'customFieldId': 7, 'fieldValue': 'United States' },
    { 'id': 6, 'accountId': 1, 'customFieldId': 8, 'fieldValue': [ 'Retail', 'Energy' ] },
    { 'id': 7, 'accountId': 2, 'customFieldId': 7, 'fieldValue': 'Canada' } ],
  'fields': [
    { 'id': 1, 'title': 'Job Title', 'type': 'text' }, { 'id': 2, 'title': 'Interests', 'type': 'checkbox' },
    { 'id': 3, 'title': 'Birthday', 'type': 'date' }, { 'id': 4, 'title': 'Notes', 'type': '' },
    { 'id': 5, 'title': 'Ship Street', 'type': 'text' }, { 'id': 6, 'title': 'Ship City', 'type': 'text' } ],
  'fieldValues': [
    { 'id': 1, 'contact': 1, 'field': 1, 'value': 'Buyer' },
    { 'id': 2, 'contact': 1, 'field': 2, 'value': '||Pumps||Valves||' },
    { 'id': 3, 'contact': 1, 'field': 3, 'value': '1985-04-12' },
    { 'id': 4, 'contact': 1, 'field': 5, 'value': '7 Dock Rd' },
    { 'id': 5, 'contact': 1, 'field': 6, 'value': 'Gary' } ],
  'dealCustomFieldMeta': [
    { 'id': 1, 'fieldLabel': 'Install Date', 'fieldType': 'date' }, { 'id': 2, 'fieldLabel': 'Discount', 'fieldType': 'number' },
    { 'id': 3, 'fieldLabel': 'Products', 'fieldType': 'multiselect' }, { 'id': 4, 'fieldLabel': 'Quote Ref', 'fieldType': 'text' },
    { 'id': 5, 'fieldLabel': 'Site Street', 'fieldType': 'text' }, { 'id': 6, 'fieldLabel': 'Site City', 'fieldType': 'text' } ],
  'dealCustomFieldData': [
    { 'id': 1, 'dealId': 1, 'customFieldId': 1, 'fieldValue': '2024-09-30' },
    { 'id': 2, 'dealId': 1, 'customFieldId': 2, 'fieldValue': '7.5' },
    { 'id': 3, 'dealId': 1, 'customFieldId': 3, 'fieldValue': [ 'Pumps', 'Service' ] },
    { 'id': 4, 'dealId': 1, 'customFieldId': 5, 'fieldValue': '12 Plant Ln' },
    { 'id': 5, 'dealId': 1, 'customFieldId': 6, 'fieldValue': 'Joliet' } ],
  'dealGroups': [ { 'id': 1, 'title': 'New Business' }, { 'id': 2, 'title': 'Renewals' } ],
  'dealStages': [ { 'id': 1, 'title': 'Qualified', 'group': 1 }, { 'id': 2, 'title': 'Quote Sent', 'group': 1 }, { 'id': 3, 'title': 'Due', 'group': 2 } ],
  'deals': [
    { 'id': 1, 'title': 'Pump upgrade', 'account': 1, 'contact': 1, 'group': 1, 'stage': 2, 'owner': 2, 'value': 1234550, 'currency': 'usd', 'status': 0 },
    { 'id': 2, 'title': 'Old service', 'account': 1, 'contact': 1, 'group': 2, 'stage': 3, 'owner': 1, 'value': 45000, 'currency': 'usd', 'status': 1 },
    { 'id': 3, 'title': 'Globex order', 'account': 2, 'contact': 2, 'group': 1, 'stage': 1, 'owner': 1, 'value': 100, 'currency': 'cad', 'status': 0 } ],
  'dealTasktypes': [ { 'id': 1, 'title': 'Call' }, { 'id': 2, 'title': 'Email' } ],
  'dealTasks': [ { 'id': 1, 'relid': 1, 'reltype': 'Deal', 'dealTasktype': 1, 'user': 1, 'title': 'Call Alice', 'status': 0,
                   'duedate': '2024-08-01T15:00:00+00:00', 'edate': '2024-08-01T15:30:00+00:00' } ],
  'notes': [],
  'eventTrackingEvents': [ { 'name': 'quote created' } ]
}";

        /// <summary>
        /// Created per test instance from Seed, so rows written by one fact never reach another;
        /// its Data collections are read directly to check what a call stored.
        /// </summary>
        private readonly ActiveCampaignStandIn _server = new ActiveCampaignStandIn(Token, Seed);
        /// <summary>
        /// The settings saved below and the AddressGroups and DataLink objects built in tests all
        /// read and write this one in-memory host object.
        /// </summary>
        private readonly QuoteWerks.Application _app = new QuoteWerks.Application();
        private readonly CRMManager _crm;
        /// <summary>
        /// Passed where a call needs a token but the test never cancels it.
        /// </summary>
        private readonly CancellationToken _none = CancellationToken.None;

        public ActiveCampaignTests()
        {
            // The settings are saved through one object and read back through a second one built
            // on the same Application, so Save must come first or the manager would find no CRM
            // name or account.
            var settings = new VeldaTroSettings(_app);
            settings.CRMName = "ActiveCampaign";
            settings.Account = "acme";
            settings.Save();
            _crm = new CRMManager(new VeldaTroSettings(_app));
            // Set after construction so that every manager call goes to the in-process server's
            // BaseUrl with the accepted token.
            _crm.ActiveCampaignClient = new ActiveCampaignClient(Token, _server.BaseUrl);
        }

        public void Dispose()
        {
            // Stops the server after each fact.
            _server.Dispose();
        }

        /// <summary>
        /// Fails the test at once if connecting fails, and otherwise returns the manager with task
        /// types loaded, as the activity facts need.
        /// </summary>
        private async Task<CRMManager> Connected()
        {
            Assert.True(await _crm.ConnectionOK());
            return _crm;
        }

        private JToken Stored(string collection, string ownerKey, int owner, string fieldKey, int field)
        {
            // Single throws on no match or on several, so a write that adds a second row instead
            // of updating the first fails here. Contact values sit under "value" and account and
            // deal custom values under "fieldValue"; for example Stored("fieldValues", "contact",
            // 1, "field", 2) returns the seeded checkbox text.
            return _server.Data[collection].Single(v => (int)v[ownerKey] == owner && (int)v[fieldKey] == field)[collection == "fieldValues" ? "value" : "fieldValue"];
        }

        /// <summary>
        /// Map("Deal", "3", ...) gives QuoteWerksField "QDeal3" with CRMKey and CRMFieldName "3".
        /// Built-in deal fields pass custom false with lower-case keys such as "value", and write
        /// tests fill StringValue through value.
        /// </summary>
        private static Mapping Map(string entity, string key, string fieldType, qwType dataType, bool custom = true, string value = null)
        {
            return new Mapping
            {
                QuoteWerksField = "Q" + entity + key, QuoteWerksLabel = key, DataType = dataType, CRMEntity = entity, CRMKey = key,
                CRMFieldName = key, CRMFieldType = fieldType, CRMWritable = true, CustomField = custom, Action = "RetrieveSoldTo", StringValue = value
            };
        }

        [Fact]
        public async Task ConnectionRefusesAWrongTokenAndLoadsTaskTypes()
        {
            // A refused token makes ConnectionOK return false rather than throw.
            _crm.ActiveCampaignClient = new ActiveCampaignClient("wrong", _server.BaseUrl);
            Assert.False(await _crm.ConnectionOK());

            _crm.ActiveCampaignClient = new ActiveCampaignClient(Token, _server.BaseUrl);
            // The seeded task's type can only be named once ConnectionOK has loaded the types.
            await Assert.ThrowsAnyAsync<Exception>(() => _crm.GetActivitiesForDeal(1, _none));
            Assert.True(await _crm.ConnectionOK());
            // CRMUsers counts the two seeded users once connected.
            Assert.Equal(2, _crm.CRMUsers);
            // The seeded task on deal 1 has task type id 1, which now reads back as "Call".
            Assert.Equal("Call", (await _crm.GetActivitiesForDeal(1, _none)).Single().Type);
        }

        [Fact]
        public async Task ListsUsersAndTheCurrentUser()
        {
            var users = await _crm.GetAllUsers(_none);
            // Users come back in seed order with first and last name joined by a space.
            Assert.Equal(new[] { "Jane Doe", "Mark Lee" }, users.Select(u => u.Name));
            Assert.Equal("mark@crm.test", users[1].Email);
            // Matches the seed's currentUserId.
            Assert.Equal(1, await _crm.GetCurrentUser(_none));
        }

        [Fact]
        public async Task SearchesContactsByNameAndEmail()
        {
            // A company lookup on "globex" returns the one contact on account 2, with that
            // account's id and name joined in.
            var byEmail = (await _crm.ContactSearch("globex", LookupType.Company, _none)).Single();
            Assert.Equal(new object[] { 2, "Bob Stone", 2, "Globex", "556" },
                new object[] { byEmail.ContactId, byEmail.ContactName, byEmail.CompanyId, byEmail.CompanyName, byEmail.PrimaryPhone });
            // Contact lookup ignores case: the upper-case term still matches a seeded last name.
            Assert.Equal("Alice Walker", (await _crm.ContactSearch("WALKER", LookupType.Contact, _none)).Single().ContactName);
            Assert.Empty(await _crm.ContactSearch("nobody", LookupType.Contact, _none));
        }

        [Fact]
        public async Task ListsOpenDealsThenAddsADealAndEditsItToWon()
        {
            // Only the status 0 deal of the two on account 1 comes back. The stored 1234550 cents
            // read as 12345.50, and "usd" is upper-cased.
            var open = (await _crm.GetDealsOpps(1, 1, _none)).Single();
            Assert.Equal(new object[] { 1, 12345.50m, "USD", 1, 2 }, new object[] { open.Id, open.Value, open.Currency, open.PipelineId, open.StageId });

            var added = await _crm.AddDealOpp(new DealOpportunity
            {
                Title = "Quote 77", Value = 99.95m, Currency = "eur", PipelineId = 1, StageId = 1, CompanyId = 2, ContactId = 2
            }, _none);
            var stored = (JObject)_server.Data["deals"].Single(d => (int)d["id"] == added.Id);
            // The stored owner is 1 although the new deal named no user, and 99.95 is stored as
            // 9995 cents with the currency kept lower-case as given.
            Assert.Equal(new object[] { 1, 9995, "eur" }, new object[] { (int)stored["owner"], (int)stored["value"], (string)stored["currency"] });

            var deal = await _crm.GetDealOppById(added.Id, _none);
            deal.Status = DealOppStatus.Won;
            // Only Status is changed on the object read back, so the edit must keep value and
            // currency.
            Assert.True(await _crm.EditDealOpp(deal, _none));
            var reread = await _crm.GetDealOppById(added.Id, _none);
            Assert.Equal(new object[] { DealOppStatus.Won, 99.95m, "EUR", 1 }, new object[] { reread.Status, reread.Value, reread.Currency, reread.UserId });
            // A won deal no longer appears among the open deals for the ids it was added with.
            Assert.DoesNotContain(await _crm.GetDealsOpps(2, 2, _none), d => d.Id == added.Id);
        }

        [Fact]
        public async Task ReadsAddressesFromAccountContactAndDealFields()
        {
            var groups = new AddressGroups(_app, _crm);
            // The second argument of AddressField is the custom field id, so "Ship" reads contact
            // fields 5 and 6 and "Site" reads deal custom fields 5 and 6.
            groups.Add(new AddressGroup { Id = 2, AddressGroupName = "Ship", Entity = "Contact", Address1 = new AddressField("Ship Street", "5"), City = new AddressField("Ship City", "6") });
            groups.Add(new AddressGroup { Id = 3, AddressGroupName = "Site", Entity = "Deal", Address1 = new AddressField("Site Street", "5"), City = new AddressField("Site City", "6") });

            // The first id is the account; the account, contact and deal addresses come back in
            // that order.
            var addresses = await _crm.GetAllAddresses(1, 1, 1, groups, _none);

            Assert.Equal(new[] { "Account", "Contact", "Deal" }, addresses.Select(a => a.AddressType));
            var account = addresses[0];
            // The account address comes from account custom fields matched by label. Address 2 has
            // no seeded value and Address 3 has no field, so both read as empty strings.
            Assert.Equal(new[] { "1 Main St", "", "", "Chicago", "Illinois", "60601", "United States" },
                new[] { account.Address1, account.Address2, account.Address3, account.City, account.State, account.PostalCode, account.Country });
            Assert.Equal(new[] { "7 Dock Rd", "Gary", "12 Plant Ln", "Joliet" },
                new[] { addresses[1].Address1, addresses[1].City, addresses[2].Address1, addresses[2].City });
        }

        [Fact]
        public async Task ListsPipelinesAndTheStagesOfOne()
        {
            // Pipelines are the seeded deal groups in id order.
            Assert.Equal(new[] { "New Business", "Renewals" }, (await _crm.GetAllPipelines(_none)).Select(p => p.Name));
            // Stages are filtered by their group, so pipeline 1 gets stages 1 and 2 and pipeline 2
            // only "Due".
            Assert.Equal(new[] { 1, 2 }, (await _crm.GetStagesForPipeline(1, _none)).Select(s => s.Id));
            Assert.Equal("Due", (await _crm.GetStagesForPipeline(2, _none)).Single().Name);
        }

        [Fact]
        public async Task AddsListsReadsCompletesAndDeletesATask()
        {
            var crm = await Connected();
            Assert.Equal(new[] { "Call", "Email" }, (await crm.GetActivityTypes(_none)).Select(t => t.Name));
            // Local kind, so the read-back comparison checks that the due time survives the round
            // trip in local time.
            var due = new DateTime(2024, 9, 3, 10, 0, 0, DateTimeKind.Local);

            // 50 minutes is not a quarter-hour multiple and is rounded up on storage.
            int id = await crm.AddActivity(new Activity { Title = "Send quote", Type = "Email", DueDate = due, duration = TimeSpan.FromMinutes(50), DealId = 3, UserId = 2 }, _none);

            var listed = (await crm.GetActivitiesForDeal(3, _none)).Single();
            Assert.Equal(new object[] { id, "Send quote", "Email", false, 2 }, new object[] { listed.Id, listed.Title, listed.Type, listed.Done, listed.UserId });
            var read = await crm.GetActivity(id, _none);
            Assert.Equal(due, read.DueDate);
            // 50 minutes rounds up to the next quarter hour, 60.
            Assert.Equal(TimeSpan.FromMinutes(60), read.duration);

            // An edit with only Id and Done set must leave the title and type as they were.
            Assert.True(await crm.EditActivity(new Activity { Id = id, Done = true }, _none));
            var done = await crm.GetActivity(id, _none);
            Assert.Equal(new object[] { true, "Send quote", "Email" }, new object[] { done.Done, done.Title, done.Type });

            Assert.True(await crm.DeleteActivity(id, _none));
            // After deletion deal 3 has no tasks; the seeded task belongs to deal 1.
            Assert.Empty(await crm.GetActivitiesForDeal(3, _none));
        }

        [Fact]
        public async Task AddsANoteToTheDeal()
        {
            Assert.True(await _crm.AddNote(new Note { DealId = 3, Content = "Quote Q-77 sent" }, _none));
            var note = _server.Data["notes"].Single();
            // The note is stored against the deal through relid and reltype "Deal".
            Assert.Equal(new object[] { 3, "Deal", "Quote Q-77 sent" }, new object[] { (int)note["relid"], (string)note["reltype"], (string)note["note"] });
            Assert.True(await _crm.QuoteLinkNoteCreated(3, "Q-77", _none));
            // Deal 99 does not exist, and the server's error text reaches the exception message.
            var refused = await Assert.ThrowsAsync<Exception>(() => _crm.AddNote(new Note { DealId = 99, Content = "x" }, _none));
            Assert.Contains("Deal with id 99", refused.Message);
        }

        [Fact]
        public async Task ListsAccountContactBuiltInDealAndCustomDealFields()
        {
            var fields = (await _crm.GetFields(_none)).Select(f => f.Entity + " " + f.Key + " " + f.Name + " " + f.FieldType + " " + f.CustomField).ToList();

            // 8 account fields, 6 contact fields, 5 built-in deal fields and 6 custom deal fields,
            // returned in that group order.
            Assert.Equal(8 + 6 + 5 + 6, fields.Count);
            Assert.Contains("Account 8 Industries multiselect True", fields);
            // A contact field with no type counts as text.
            Assert.Contains("Contact 4 Notes text True", fields);
            // Skipping the 14 account and contact fields leaves the 5 built-in deal fields and
            // then the first custom one.
            Assert.Equal(new[] { "Deal id Id number False", "Deal title Title text False", "Deal description Description text False",
                "Deal value Value currency False", "Deal currency Currency text False", "Deal 1 Install Date date True" }, fields.Skip(14).Take(6));
        }

        [Fact]
        public async Task ReadsMappedFieldsFromAccountContactAndDeal()
        {
            var dataLink = new DataLink(_app, _crm);
            foreach (var m in new[] {
                Map("Account", "7", "text", qwType.qwString), Map("Account", "8", "multiselect", qwType.qwString),
                Map("Contact", "2", "checkbox", qwType.qwString), Map("Contact", "3", "date", qwType.qwDate),
                Map("Deal", "value", "currency", qwType.qwDecimal, false), Map("Deal", "title", "text", qwType.qwString, false),
                Map("Deal", "1", "date", qwType.qwDate), Map("Deal", "2", "number", qwType.qwDecimal), Map("Deal", "3", "multiselect", qwType.qwString) })
            {
                dataLink.Add(m);
            }

            // Keyed by entity and CRM key, so each of the nine mappings must come back exactly
            // once.
            var read = (await _crm.GetMappedFields(dataLink, 1, 1, 1, _none)).ToDictionary(m => m.CRMEntity + " " + m.CRMKey);

            Assert.Equal(9, read.Count);
            // Multiselect arrays and "||"-delimited checkbox text are both joined with ", ", so
            // "||Pumps||Valves||" reads as "Pumps, Valves".
            Assert.Equal(new[] { "United States", "Retail, Energy", "Pumps, Valves", "Pump upgrade", "Pumps, Service" },
                new[] { "Account 7", "Account 8", "Contact 2", "Deal title", "Deal 3" }.Select(k => read[k].StringValue));
            // The deal value 1234550 is stored in cents and reads as 12345.5; the custom number
            // "7.5" is parsed as written.
            Assert.Equal(new decimal?[] { 12345.5m, 7.5m }, new[] { read["Deal value"].DecimalValue, read["Deal 2"].DecimalValue });
            // Date-only values are read as midnight UTC and handed on in local time.
            Assert.Equal(new DateTime(1985, 4, 12), read["Contact 3"].DateValue.Value.ToUniversalTime());
            // The deal custom date "2024-09-30" follows the same midnight-UTC rule.
            Assert.Equal(new DateTime(2024, 9, 30), read["Deal 1"].DateValue.Value.ToUniversalTime());
        }

        [Fact]
        public async Task WritesMappedFieldsBackToTheCrm()
        {
            var mappings = new List<Mapping> {
                Map("Account", "9", "currency", qwType.qwDecimal, value: "1234.56"),
                Map("Account", "8", "multiselect", qwType.qwString, value: "Retail, Finance"),
                Map("Contact", "2", "checkbox", qwType.qwString, value: "Seals, Pumps"),
                Map("Deal", "3", "multiselect", qwType.qwString, value: "Pumps, Valves"),
                Map("Deal", "4", "text", qwType.qwString, value: "Ref \"A\"") };

            // One call writes account, contact and deal values for the three ids 1.
            Assert.True(await _crm.UpdateMappedFieldsToCRM(mappings, 1, 1, 1, _none));

            // A currency custom field is sent in whole cents: 1234.56 becomes "123456".
            Assert.Equal("123456", (string)Stored("accountCustomFieldData", "accountId", 1, "customFieldId", 9));
            // Multiselect text is split on ", " into a JSON array.
            Assert.Equal(new[] { "Retail", "Finance" }, Stored("accountCustomFieldData", "accountId", 1, "customFieldId", 8).Select(v => (string)v));
            // Checkbox values are sent in the "||" form the seed uses.
            Assert.Equal("||Seals||Pumps||", (string)Stored("fieldValues", "contact", 1, "field", 2));
            Assert.Equal(new[] { "Pumps", "Valves" }, Stored("dealCustomFieldData", "dealId", 1, "customFieldId", 3).Select(v => (string)v));
            // The embedded quotes arrive unchanged.
            Assert.Equal("Ref \"A\"", (string)Stored("dealCustomFieldData", "dealId", 1, "customFieldId", 4));

            // Where the culture writes a decimal comma, the cents are still sent whole.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            // Under de-DE, "99,995" parses as 99.995, and the cents are truncated rather than
            // rounded: 9999.
            Assert.True(await _crm.UpdateMappedFieldsToCRM(new List<Mapping> { Map("Account", "9", "currency", qwType.qwDecimal, value: "99,995") }, 1, 1, 1, _none));
            Assert.Equal("9999", (string)Stored("accountCustomFieldData", "accountId", 1, "customFieldId", 9));
        }

        [Fact]
        public async Task TracksAnEventOnceAndRefusesTheSameNameAgain()
        {
            // The seed already tracks only "quote created", so this new name is accepted.
            Assert.True(await _crm.AddEvent("quote printed", _none));
            Assert.Contains("quote printed", _server.Data["eventTrackingEvents"].Select(e => (string)e["name"]));

            var again = await Assert.ThrowsAsync<Exception>(() => _crm.AddEvent("quote printed", _none));
            // A second add of the same name throws with the server's message.
            Assert.Contains("already being tracked", again.Message);
        }

        [Fact]
        public async Task CancelStopsTheCallUntilTheTokenIsCleared()
        {
            // The returned source drives the cancellation the next call sees.
            var source = _crm.SetCancellationToken();
            _crm.CancelAsyncTasks(source.Token);

            // A call given the cancelled token throws rather than returning empty.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _crm.GetAllUsers(source.Token));
            // The client keeps the cancelled token for calls that pass none, so the search finds
            // nothing until it is cleared.
            Assert.Empty(await _crm.ContactSearch("alice", LookupType.Contact, _none));
            // Only after this call does the search with no token reach the server again.
            _crm.ClearCancellationToten();
            Assert.Single(await _crm.ContactSearch("alice", LookupType.Contact, _none));
        }

        [Fact]
        public async Task AnAccountAddressWithOnlyACountryIsKeptAndAnEmptyOneDropped()
        {
            var groups = new AddressGroups(_app, _crm);

            // Account 2 holds only a country value, yet its address is kept; deal id 0 and an
            // empty group list add no other addresses.
            var countryOnly = (await _crm.GetAllAddresses(2, 2, 0, groups, _none)).Single();
            Assert.Equal(new[] { "Account", "Canada", "" }, new[] { countryOnly.AddressType, countryOnly.Country, countryOnly.Address1 });
            // Account 3 has no address values, so nothing is returned.
            Assert.Empty(await _crm.GetAllAddresses(3, 2, 0, groups, _none));
        }

        [Fact]
        public async Task AnUpdateSucceedsWhenEverySentEntityIsStoredAndFailsWhenOneIsRefused()
        {
            // Contact field 1 already has a seeded value, so this updates it.
            Assert.True(await _crm.UpdateMappedFieldsToCRM(new List<Mapping> { Map("Contact", "1", "text", qwType.qwString, value: "Owner") }, 1, 1, 1, _none));
            Assert.Equal("Owner", (string)Stored("fieldValues", "contact", 1, "field", 1));
            // Deal 1 has no value for field 4 in the seed, so this creates one.
            Assert.True(await _crm.UpdateMappedFieldsToCRM(new List<Mapping> { Map("Deal", "4", "text", qwType.qwString, value: "R1") }, 1, 1, 1, _none));

            // Field 42 does not exist, so the service refuses the account values.
            var refused = new List<Mapping> { Map("Account", "42", "text", qwType.qwString, value: "x"), Map("Contact", "1", "text", qwType.qwString, value: "Lead") };
            // The call returns false when any entity's values are refused, even though the contact
            // value in the same list is valid.
            Assert.False(await _crm.UpdateMappedFieldsToCRM(refused, 1, 1, 1, _none));
        }

        [Fact]
        public async Task DealValuesAreSentInWholeCentsAndReadBackFromCents()
        {
            var added = await _crm.AddDealOpp(new DealOpportunity { Title = "Odd", Value = 12.349m, Currency = "usd", PipelineId = 1, StageId = 1, ContactId = 1, CompanyId = 1 }, _none);

            // 12.349 is truncated to 1234 cents, not rounded to 1235.
            Assert.Equal(1234, (int)_server.Data["deals"].Single(d => (int)d["id"] == added.Id)["value"]);
            Assert.Equal(12.34m, (await _crm.GetDealOppById(added.Id, _none)).Value);
            // Seeded deal 3 holds 100 cents, read as 1.00.
            Assert.Equal(1.00m, (await _crm.GetDealOppById(3, _none)).Value);
        }

        [Fact]
        public async Task TaskDurationsRoundUpToAQuarterHourAndStopAtEightHours()
        {
            var crm = await Connected();
            var due = new DateTime(2024, 9, 3, 9, 0, 0, DateTimeKind.Local);
            // Pairs of sent minutes and expected stored minutes: 1 and 16 round up to the next
            // quarter hour, 15 stays, and 600 is capped at 480.
            foreach (var pair in new[] { new[] { 1, 15 }, new[] { 15, 15 }, new[] { 16, 30 }, new[] { 600, 480 } })
            {
                int id = await crm.AddActivity(new Activity { Title = "t", Type = "Call", DueDate = due, duration = TimeSpan.FromMinutes(pair[0]), DealId = 1 }, _none);
                Assert.Equal(TimeSpan.FromMinutes(pair[1]), (await crm.GetActivity(id, _none)).duration);
            }
            // "Fax" names no seeded task type, so the add throws.
            await Assert.ThrowsAsync<Exception>(() => crm.AddActivity(new Activity { Title = "t", Type = "Fax", DueDate = due, DealId = 1 }, _none));
        }
    }
}
