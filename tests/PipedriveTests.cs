/*
 * Runs CRMManager's Pipedrive path end to end over HTTP. Each test gets a local server started
 * in-process and seeded from the JSON in Data, with the manager's PipedriveClient pointed at that
 * server's BaseUrl using the matching token. The constructor saves Pipedrive settings in a fresh
 * Application and builds the manager from reloaded settings before swapping in the client, and
 * Dispose stops the server and restores TZ. xUnit builds a new class instance for every test, so
 * each test starts from the seed data and writes made by one test are not seen by another. Tests
 * then read server state through _server.Data to check what the manager wrote.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PipedriveServer;
using SOLRINEX.VeldaTro;
using Xunit;

namespace SOLRINEX.Tests
{
    /// <summary>
    /// TZ and the TimeZoneInfo cache are process-wide. Disabling parallelization keeps this
    /// collection from running at the same time as any other test, which could otherwise see the
    /// changed zone.
    /// </summary>
    [CollectionDefinition("Local time", DisableParallelization = true)]
    public class LocalTimeCollection
    {
    }

    /// <summary>
    /// CRMManager with Pipedrive, end to end through the SOLRINEX.PipedriveApi library against the
    /// Pipedrive stand-in, started in-process with the small data below. They run west of UTC (Mono
    /// reads the zone from TZ), alone, so that no other test sees the changed zone.
    /// </summary>
    [Collection("Local time")]
    public class PipedriveTests : IDisposable
    {
        /// <summary>
        /// The server accepts only this token. The connection test builds a client with a different
        /// token to get a refusal.
        /// </summary>
        private const string Token = "test-token";

        // Custom field keys (Pipedrive's are 40-character hashes; these are short, with no "_").
        private const string Industry = "a1b2c3d4", Credit = "c0ffee01", Since = "da7e0001", JobTitle = "b0b0b0b0";
        /// <summary>
        /// Site is a deal address field, and its sub-field key is formed by appending "_locality"
        /// to it.
        /// </summary>
        private const string MailStreet = "ba11a001", MailTown = "ba11a002", PoNumber = "0e0e0e0e", Site = "5a5a5a5a";

        /// <summary>
        /// Seed data the assertions rely on. User 3 is inactive and user 1 is the current user.
        /// Stages are split across two pipelines. Organizations 2 to 7 have addresses geocoded to
        /// different depths, or not at all, with raw lengths of 40, 80 and 93 characters. Persons
        /// mix primary and non-primary phones. Deals differ in status, owner, organization and
        /// person for the deal-list filter. The raw string literal strips the indentation of its
        /// closing quotes from every line.
        /// </summary>
        private const string Data = """
        {
          "company_domain": "acme",
          "users": [
            { "id": 1, "name": "Ann Owner", "email": "ann@acme.example", "active_flag": true, "is_you": true, "default_currency": "AUD" },
            { "id": 2, "name": "Bob Sales", "email": "bob@acme.example", "active_flag": true, "is_you": false, "default_currency": "USD" },
            { "id": 3, "name": "Carl Former", "email": "carl@acme.example", "active_flag": false, "is_you": false, "default_currency": "AUD" }
          ],
          "pipelines": [ { "id": 1, "name": "Sales", "deal_probability": true }, { "id": 2, "name": "Renewals", "deal_probability": false } ],
          "stages": [
            { "id": 1, "name": "Lead", "pipeline_id": 1, "deal_probability": 10 },
            { "id": 2, "name": "Proposal", "pipeline_id": 1, "deal_probability": 50 },
            { "id": 3, "name": "Due", "pipeline_id": 2, "deal_probability": 100 }
          ],
          "organizations": [
            { "id": 1, "name": "Harbour Traders", "a1b2c3d4": "12", "c0ffee01": 25000.5, "da7e0001": "2019-03-15",
              "address": "Unit 3/25 High St, Kew VIC 3101, Australia", "address_formatted_address": "3/25 High St, Kew VIC 3101, Australia",
              "address_subpremise": "3", "address_street_number": "25", "address_route": "High Street", "address_locality": "Kew",
              "address_admin_area_level_1": "Victoria", "address_postal_code": "3101", "address_country": "Australia" },
            { "id": 2, "name": "Northwind", "address": "3/10 Dock Rd, Level 2, Rear Shed, Port Melbourne, VIC, 3207, Australia" },
            { "id": 3, "name": "Maple Leaf", "address": "Suite 9, Bay Street, Toronto, Ontario", "address_formatted_address": "Toronto, ON, Canada",
              "address_locality": "Toronto", "address_admin_area_level_1": "Ontario", "address_country": "Canada" },
            { "id": 4, "name": "Acme US", "address": "1600 Amphitheatre Pkwy, Mountain View, CA 94043, USA",
              "address_formatted_address": "1600 Amphitheatre Pkwy, Mountain View, CA 94043, USA", "address_street_number": "1600",
              "address_route": "Amphitheatre Parkway", "address_locality": "Mountain View", "address_admin_area_level_1": "California",
              "address_postal_code": "94043", "address_country": "United States" },
            { "id": 5, "name": "Dairy 40", "address": "Lot 17 Old Dairy Farm Road Kangaroo Vale" },
            { "id": 6, "name": "Dairy 80", "address": "Lot 7 The Old Dairy Farm Long Gully Rd. Upper Kangaroo Valley NSW 2577 Australia" },
            { "id": 7, "name": "Dairy 93", "address": "Lot 7 The Old Dairy Farm Long Gully Road Upper Kangaroo Valley New South Wales 2577 Australia" }
          ],
          "persons": [
            { "id": 1, "name": "Jane Citizen", "org_id": 1, "b0b0b0b0": "Buyer", "ba11a001": "PO Box 7", "ba11a002": "Kew",
              "email": [ { "label": "work", "value": "jane@harbour.example", "primary": true } ],
              "phone": [ { "label": "work", "value": "03 9000 1111", "primary": true }, { "label": "mobile", "value": "0400 111 222", "primary": false } ] },
            { "id": 2, "name": "Tom Buyer", "org_id": 1, "email": [ { "label": "work", "value": "tom@harbour.example", "primary": true } ],
              "phone": [ { "label": "work", "value": "03 9000 2222", "primary": true } ] },
            { "id": 3, "name": "Sam Solo", "org_id": null, "email": [ { "label": "home", "value": "sam@solo.example", "primary": true } ], "phone": [] }
          ],
          "deals": [
            { "id": 1, "title": "Harbour fit-out", "value": 12000, "currency": "AUD", "status": "open", "pipeline_id": 1, "stage_id": 2,
              "probability": 50, "org_id": 1, "person_id": 1, "user_id": 1, "0e0e0e0e": "PO-7781" },
            { "id": 2, "title": "Harbour spares", "value": 800, "currency": "AUD", "status": "open", "pipeline_id": 1, "stage_id": 1, "org_id": 1, "person_id": null, "user_id": 1 },
            { "id": 3, "title": "Tom's refresh", "value": 5400, "currency": "AUD", "status": "open", "pipeline_id": 1, "stage_id": 2, "org_id": 1, "person_id": 2, "user_id": 2 },
            { "id": 4, "title": "Harbour 2023", "value": 9900, "currency": "AUD", "status": "won", "pipeline_id": 1, "stage_id": 2, "org_id": 1, "person_id": 1, "user_id": 1 },
            { "id": 5, "title": "Maple licences", "value": 30000, "currency": "CAD", "status": "open", "pipeline_id": 2, "stage_id": 3, "org_id": 3, "person_id": 1, "user_id": 1 },
            { "id": 6, "title": "Jane's own", "value": 700, "currency": "AUD", "status": "open", "pipeline_id": 1, "stage_id": 1, "org_id": null, "person_id": 1, "user_id": 1 }
          ],
          "activityTypes": [ { "id": 1, "name": "Call", "key_string": "call" }, { "id": 2, "name": "Meeting", "key_string": "meeting" } ],
          "activities": [
            { "id": 1, "subject": "Site visit", "type": "meeting", "deal_id": 1, "user_id": 1, "due_date": "2024-06-10", "due_time": "", "duration": "", "done": true }
          ],
          "notes": [],
          "organizationFields": [
            { "id": 1, "key": "name", "name": "Name", "field_type": "varchar", "edit_flag": false },
            { "id": 2, "key": "address", "name": "Address", "field_type": "address", "edit_flag": false, "subfields": [
              { "key": "address_locality", "name": "City", "field_type": "varchar" }, { "key": "address_postal_code", "name": "Postcode", "field_type": "varchar" } ] },
            { "id": 3, "key": "a1b2c3d4", "name": "Industry", "field_type": "enum", "edit_flag": true,
              "options": [ { "id": 11, "label": "Retail" }, { "id": 12, "label": "Wholesale" } ] },
            { "id": 4, "key": "c0ffee01", "name": "Credit limit", "field_type": "double", "edit_flag": true },
            { "id": 5, "key": "da7e0001", "name": "Customer since", "field_type": "date", "edit_flag": true }
          ],
          "personFields": [
            { "id": 21, "key": "name", "name": "Name", "field_type": "varchar", "edit_flag": false },
            { "id": 22, "key": "phone", "name": "Phone", "field_type": "phone", "edit_flag": false },
            { "id": 23, "key": "b0b0b0b0", "name": "Job title", "field_type": "varchar", "edit_flag": true },
            { "id": 24, "key": "ba11a001", "name": "Mail street", "field_type": "varchar", "edit_flag": true },
            { "id": 25, "key": "ba11a002", "name": "Mail town", "field_type": "varchar", "edit_flag": true }
          ],
          "dealFields": [
            { "id": 41, "key": "title", "name": "Title", "field_type": "varchar", "edit_flag": false },
            { "id": 42, "key": "0e0e0e0e", "name": "PO number", "field_type": "varchar", "edit_flag": true },
            { "id": 43, "key": "5a5a5a5a", "name": "Site address", "field_type": "address", "edit_flag": true, "subfields": [
              { "key": "5a5a5a5a_locality", "name": "City", "field_type": "varchar" } ] }
          ]
        }
        """;

        private readonly CancellationToken _none = CancellationToken.None;
        private readonly QuoteWerks.Application _app = new QuoteWerks.Application();
        private readonly PipedriveStandIn _server = new PipedriveStandIn(Token, Data);
        private readonly CRMManager _crm;
        /// <summary>
        /// TZ is captured before the constructor changes it, so Dispose can put it back. If it was
        /// unset this is null, and setting null removes the variable again.
        /// </summary>
        private readonly string _zone = Environment.GetEnvironmentVariable("TZ");

        public PipedriveTests()
        {
            // A zone west of UTC makes date-only values and local times show any wrong UTC
            // conversion. Clearing the cache makes TimeZoneInfo.Local read the new TZ instead of
            // the zone cached earlier.
            Environment.SetEnvironmentVariable("TZ", "America/Chicago");
            TimeZoneInfo.ClearCachedData();
            // Same save-then-reload sequence as the host tests, so the manager is configured from
            // stored Pipedrive settings with the account as company domain.
            VeldaTroSettings settings = new VeldaTroSettings(_app);
            settings.CRMName = "Pipedrive";
            settings.Account = "acme";
            settings.Save();
            _crm = new CRMManager(new VeldaTroSettings(_app));
            // Points the manager at the local server's BaseUrl with the token the server expects.
            _crm.PipedriveClient = new PipedriveApi.PipedriveClient(Token, _server.BaseUrl);
        }

        public void Dispose()
        {
            _server.Dispose();
            // Restores the zone and clears the cache again, so tests that run later see the
            // original local time.
            Environment.SetEnvironmentVariable("TZ", _zone);
            TimeZoneInfo.ClearCachedData();
        }

        private async Task<QWAddress> OrganizationAddress(int orgId)
        {
            // Person 0, deal 0 and address groups with nothing stored leave only the
            // organization's address. Assert.Single fails if any other address is returned.
            List<QWAddress> addresses = await _crm.GetAllAddresses(orgId, 0, 0, new AddressGroups(_app, _crm), _none);
            return Assert.Single(addresses);
        }

        private static Mapping Row(string entity, string key, string name, string fieldType, qwType dataType)
        {
            // Builds a writable custom mapping retrieved into SoldTo fields. The QuoteWerks field
            // is "SoldTo" plus the label with spaces removed, so "Credit limit" gives
            // "SoldToCreditlimit", and the label is what the read test keys on.
            return new Mapping
            {
                QuoteWerksField = "SoldTo" + name.Replace(" ", ""), QuoteWerksLabel = name, DataType = dataType, Action = "RetrieveSoldTo",
                CRMEntity = entity, CRMKey = key, CRMFieldName = name, CRMFieldType = fieldType, CRMWritable = true, CustomField = true
            };
        }

        [Fact]
        public async Task ConnectionCountsActiveUsersAndRefusesAWrongToken()
        {
            // Three users are seeded, but one is inactive, so the count is 2.
            Assert.Equal(2, await _crm.NumberOfCRMUsers());
            Assert.True(await _crm.ConnectionOK());

            _crm.PipedriveClient = new PipedriveApi.PipedriveClient("wrong-token", _server.BaseUrl);
            // A refused token makes ConnectionOK return false rather than throw.
            Assert.False(await _crm.ConnectionOK());
        }

        [Fact]
        public async Task UsersAreTheActiveOnesAndTheCurrentUserBringsItsCurrency()
        {
            List<User> users = await _crm.GetAllUsers(_none);
            // Only active users are returned, in the order they appear in the data.
            Assert.Equal(new[] { "Ann Owner", "Bob Sales" }, users.Select(u => u.Name));
            // The current user is the one flagged is_you, Id 1.
            Assert.Equal(1, await _crm.GetCurrentUser(_none));
            // After these calls, DefaultCurrency holds the current user's currency, not the other
            // active user's USD.
            Assert.Equal("AUD", _crm.DefaultCurrency);
        }

        [Fact]
        public async Task ContactSearchFindsACompanyWithItsPeopleAndAContact()
        {
            // A company search returns one result per person of the matching organization, with
            // the company name and Id repeated on each.
            List<ContactSearchResult> byCompany = await _crm.ContactSearch("harbour", LookupType.Company, _none);
            Assert.Equal(new[] { "Jane Citizen", "Tom Buyer" }, byCompany.Select(c => c.ContactName));
            Assert.All(byCompany, c => Assert.Equal("Harbour Traders", c.CompanyName));
            // Email and phone come from the entries flagged primary. The first person's mobile is
            // not primary and is not used here.
            Assert.Equal("jane@harbour.example", byCompany[0].PrimaryEmail);
            Assert.Equal("03 9000 1111", byCompany[0].PrimaryPhone);

            // An organization with no people is still found, with no contact.
            ContactSearchResult acme = Assert.Single(await _crm.ContactSearch("acme", LookupType.Company, _none));
            // The organization with no people comes back once, with ContactId 0 standing for no
            // contact.
            Assert.Equal(4, acme.CompanyId);
            Assert.Equal("Acme US", acme.CompanyName);
            Assert.Equal(0, acme.ContactId);

            ContactSearchResult sam = Assert.Single(await _crm.ContactSearch("sam", LookupType.Contact, _none));
            // A person with a null org_id is returned with CompanyId 0.
            Assert.Equal(3, sam.ContactId);
            Assert.Equal(0, sam.CompanyId);
            Assert.Equal("sam@solo.example", sam.PrimaryEmail);
        }

        [Fact]
        public async Task DealsAreListedAddedEditedAndReadBack()
        {
            // Open deals of the organization for Jane or for nobody, then Jane's elsewhere; Tom's and won ones are left out.
            List<DealOpportunity> open = await _crm.GetDealsOpps(1, 1, _none);
            // For organization 1 and person 1, the list holds deals 1 (both match), 2
            // (organization, no person), 5 (person, other organization) and 6 (person, no
            // organization). Deal 3 belongs to another person and deal 4 is won.
            Assert.Equal(new[] { 1, 2, 5, 6 }, open.Select(d => d.Id));
            // Every listed deal carries the requested ContactId 1, even deal 2, which has no
            // person.
            Assert.All(open, d => Assert.Equal(1, d.ContactId));
            // CompanyId stays each deal's own organization, with 0 where the deal has none.
            Assert.Equal(new int?[] { 1, 1, 3, 0 }, open.Select(d => d.CompanyId));
            DealOpportunity spares = await _crm.GetDealOppById(2, _none);
            // Fetched by Id, deal 2 reports ContactId 0, unlike its entry in the list above.
            Assert.Equal(((int?)1, (int?)0), (spares.CompanyId, spares.ContactId));

            DealOpportunity deal = await _crm.AddDealOpp(new DealOpportunity
            {
                Title = "Harbour extension", CompanyId = 1, ContactId = 1, PipelineId = 1, StageId = 1, Value = 1500m,
                ExpectedCloseDate = new DateTime(2030, 3, 31)
            }, _none);
            // The server assigns an Id past the six seeded deals. The owner becomes the current
            // user, Id 1, although UserId was never set.
            Assert.True(deal.Id > 6);
            Assert.Equal(1, deal.UserId);
            // cc_email is built from the company domain and the new deal's Id.
            Assert.Equal($"acme+deal{deal.Id}@pipedrivemail.com", deal.cc_email);

            // The pipeline and probability changes are flagged with PipelineChange and
            // ProbablityChange alongside the new values, and the read-back expects every one to
            // have been written.
            deal.Status = DealOppStatus.Won;
            deal.PipelineId = 2;
            deal.StageId = 3;
            deal.Probability = 90;
            deal.PipelineChange = true;
            deal.ProbablityChange = true;
            Assert.True(await _crm.EditDealOpp(deal, _none));

            DealOpportunity read = await _crm.GetDealOppById(deal.Id, _none);
            Assert.Equal(("Harbour extension", DealOppStatus.Won, 2, 3, 90), (read.Title, read.Status, read.PipelineId, read.StageId, read.Probability));
            // Currency was never set on the new deal, yet it reads back as AUD, the current user's
            // default currency in the data.
            Assert.Equal((1500m, "AUD", 1, 1), (read.Value, read.Currency, read.CompanyId, read.ContactId));
            Assert.Equal(new DateTime(2030, 3, 31), read.ExpectedCloseDate);
        }

        [Fact]
        public async Task AddressesAreParsedAndAddressGroupsRead()
        {
            AddressGroups groups = new AddressGroups(_app, _crm);
            // A Person group maps its address lines to person custom fields. Phones use keys of
            // the form "phone+label" to pick entries by label.
            groups.Add(new AddressGroup
            {
                Id = 1, AddressGroupName = "Billing", Entity = "Person",
                Address1 = new AddressField("Mail street", MailStreet), City = new AddressField("Mail town", MailTown),
                Phone = new AddressField("Phone (work)", "phone+work"), Mobile = new AddressField("Phone (mobile)", "phone+mobile")
            });

            // Organization 1, person 1 and no deal give two addresses: the organization's own
            // address first, then the group's address read from the person.
            List<QWAddress> addresses = await _crm.GetAllAddresses(1, 1, 0, groups, _none);
            Assert.Equal(2, addresses.Count);
            QWAddress org = addresses[0];
            // The address type is suffixed "(O)" for an organization. Address1 keeps the raw
            // text's sub-premise prefix and street, Address2 is null, and the state name is
            // shortened to its code.
            Assert.Equal(("Address (O)", "Unit 3/25 High St", null), (org.AddressType, org.Address1, org.Address2));
            Assert.Equal(("Kew", "VIC", "3101", "Australia"), (org.City, org.State, org.PostalCode, org.Country));
            QWAddress billing = addresses[1];
            // The group's address is labelled with the group name and "(P)" for Person, and its
            // lines come from the person's custom fields.
            Assert.Equal(("Billing (P)", "PO Box 7", "Kew"), (billing.AddressType, billing.Address1, billing.City));
            // The work-labelled phone fills Phone, and the mobile-labelled phone fills Mobile even
            // though it is not primary.
            Assert.Equal(("03 9000 1111", "0400 111 222"), (billing.Phone, billing.Mobile));
        }

        [Fact]
        public async Task PipelinesAndTheirStages()
        {
            List<Pipeline> pipelines = await _crm.GetAllPipelines(_none);
            // Each pipeline carries its deal_probability flag as DealProbability.
            Assert.Equal(new[] { ("Sales", true), ("Renewals", false) }, pipelines.Select(p => (p.Name, p.DealProbability)));
            List<Stage> stages = await _crm.GetStagesForPipeline(1, _none);
            // Only the stages of pipeline 1 are returned. Stage 3 belongs to pipeline 2.
            Assert.Equal(new[] { (1, "Lead", 10), (2, "Proposal", 50) }, stages.Select(s => (s.Id, s.Name, s.DealProbability)));
        }

        [Fact]
        public async Task ActivitiesAreAddedListedReadMarkedDoneAndDeleted()
        {
            Assert.Equal(new[] { "Call", "Meeting" }, (await _crm.GetActivityTypes(_none)).Select(t => t.Name));

            // A local time west of UTC. Reading back the same value shows it survives the
            // conversion out to the server and back.
            DateTime due = new DateTime(2030, 7, 1, 9, 15, 0, DateTimeKind.Local);
            int id = await _crm.AddActivity(new Activity
            {
                Type = "Call", Title = "Follow up", DueDate = due, DueTimeSet = true, duration = TimeSpan.FromMinutes(45), DealId = 1
            }, _none);
            // Activities for a deal come back in order, with the seeded one before the one just
            // added.
            Assert.Equal(new[] { "Site visit", "Follow up" }, (await _crm.GetActivitiesForDeal(1, _none)).Select(a => a.Title));
            // A due date with no due time is a calendar day, the same west of UTC.
            Assert.Equal(new DateTime(2024, 6, 10), (await _crm.GetActivitiesForDeal(1, _none))[0].DueDate);
            Activity visit = await _crm.GetActivity(1, _none);
            // An empty due_time reads as DueTimeSet false.
            Assert.Equal((new DateTime(2024, 6, 10), false), (visit.DueDate, visit.DueTimeSet));

            Activity read = await _crm.GetActivity(id, _none);
            // Type reads back as the key_string "call", though the activity was added with the
            // name "Call". The 45-minute duration survives the round trip.
            Assert.Equal(("call", due, true, TimeSpan.FromMinutes(45), false), (read.Type, read.DueDate, read.DueTimeSet, read.duration, read.Done));

            // The edit carries only the Id and Done. The title is still there afterwards, so the
            // edit does not blank fields left unset.
            Assert.True(await _crm.EditActivity(new Activity { Id = id, Done = true }, _none));
            Activity done = await _crm.GetActivity(id, _none);
            Assert.Equal(("Follow up", true), (done.Title, done.Done));

            Assert.True(await _crm.DeleteActivity(id, _none));
            Assert.Equal(new[] { "Site visit" }, (await _crm.GetActivitiesForDeal(1, _none)).Select(a => a.Title));
        }

        [Fact]
        public async Task QuoteLinkNoteIsFoundByItsDocumentNumber()
        {
            // Before any note exists, the deal has no quote link note.
            Assert.False(await _crm.QuoteLinkNoteCreated(1, "Q2002", _none));
            // The note content contains the document number, which is what QuoteLinkNoteCreated
            // searches the deal's notes for.
            Assert.True(await _crm.AddNote(new Note
            {
                DealId = 1, PinnedToDealFlag = true, Content = "Quote Q2002: <a href=\"https://www.qwcontent.com/q/Q2002\">view</a>"
            }, _none));
            Assert.True(await _crm.QuoteLinkNoteCreated(1, "Q2002", _none));
            // A different document number is not matched by the note just added.
            Assert.False(await _crm.QuoteLinkNoteCreated(1, "Q2003", _none));
        }

        [Fact]
        public async Task FieldsSplitPhonesByLabelAndNameAddressPartsUnderTheirAddress()
        {
            List<Field> fields = await _crm.GetFields(_none);
            // The single person phone field is expanded into four keys by label, in the order
            // work, home, mobile, other.
            Assert.Equal(new[] { "phone+work", "phone+home", "phone+mobile", "phone+other" },
                fields.Where(f => f.FieldType == "phone").Select(f => f.Key));
            // Each expanded phone field is named after the phone field with its label in
            // parentheses.
            Assert.Equal("Phone (mobile)", fields.Single(f => f.Key == "phone+mobile").Name);
            // Address sub-fields are named "Parent/Child" after the address field that holds them.
            Assert.Equal(new[] { "Address/City", "Address/Postcode" },
                fields.Where(f => f.Key.StartsWith("address_")).Select(f => f.Name));
            // A deal's custom address field names its sub-field the same way, under the deal
            // field's own name.
            Assert.Equal("Site address/City", fields.Single(f => f.Key == Site + "_locality").Name);
            Field industry = fields.Single(f => f.Key == Industry);
            // The Entity comes from which field list the field was in, and Writable follows
            // edit_flag.
            Assert.Equal(("Organization", "enum", true), (industry.Entity, industry.FieldType, industry.Writable));
        }

        [Fact]
        public async Task MappedFieldsAreReadFromTheCrm()
        {
            // Nothing is stored for this Application, so the mapping table starts empty and holds
            // just the seven rows added below.
            DataLink dlm = new DataLink(_app, _crm);
            dlm.Add(Row("Organization", "name", "Company", "varchar", qwType.qwString));
            dlm.Add(Row("Organization", Credit, "Credit limit", "double", qwType.qwDecimal));
            dlm.Add(Row("Organization", Since, "Customer since", "date", qwType.qwDate));
            dlm.Add(Row("Organization", Industry, "Industry", "enum", qwType.qwString));
            dlm.Add(Row("Person", "phone+mobile", "Phone (mobile)", "phone", qwType.qwString));
            dlm.Add(Row("Person", "name", "Contact", "varchar", qwType.qwString));
            dlm.Add(Row("Deal", PoNumber, "PO number", "varchar", qwType.qwString));

            // Results are keyed by label, so each label must be unique among the rows added above.
            Dictionary<string, Mapping> read = (await _crm.GetMappedFields(dlm, 1, 1, 1, _none)).ToDictionary(m => m.QuoteWerksLabel);
            Assert.Equal("Harbour Traders", read["Company"].StringValue);
            // The numeric custom field value 25000.5 is read into DecimalValue as decimal.
            Assert.Equal((25000.5m, qwType.qwDecimal), (read["Credit limit"].DecimalValue, read["Credit limit"].DataType));
            // The date text is read into DateValue as a date, with no shift from the west-of-UTC
            // zone.
            Assert.Equal((new DateTime(2019, 3, 15), qwType.qwDate), (read["Customer since"].DateValue, read["Customer since"].DataType));
            // The enum field stores option Id "12", and the read returns that option's label,
            // "Wholesale".
            Assert.Equal("Wholesale", read["Industry"].StringValue);
            // The phone+mobile key picks the mobile-labelled entry even though it is not primary,
            // and the mapping keeps its key.
            Assert.Equal(("0400 111 222", "phone+mobile"), (read["Phone (mobile)"].StringValue, read["Phone (mobile)"].CRMKey));
            Assert.Equal("Jane Citizen", read["Contact"].StringValue);
            Assert.Equal("PO-7781", read["PO number"].StringValue);

            // With no person, the person rows read nothing (not the organization's values).
            List<Mapping> noPerson = await _crm.GetMappedFields(dlm, 1, 0, 1, _none);
            Assert.DoesNotContain(noPerson, m => m.QuoteWerksLabel == "Contact" || m.QuoteWerksLabel == "Phone (mobile)");
            // Seven rows minus the two person rows leaves five.
            Assert.Equal(5, noPerson.Count);
        }

        [Fact]
        public async Task MappedFieldsAreWrittenToTheCrm()
        {
            // Each mapping carries only the entity, key and value to be written.
            List<Mapping> mappings = new List<Mapping>
            {
                new Mapping { CRMEntity = "Person", CRMKey = JobTitle, StringValue = "Head \"buyer\"" },
                new Mapping { CRMEntity = "Organization", CRMKey = Credit, StringValue = "30000" },
                new Mapping { CRMEntity = "Deal", CRMKey = PoNumber, StringValue = "PO-9000" }
            };
            // Writes to organization 1, person 1 and deal 1 in one call, and reports true on
            // success.
            Assert.True(await _crm.UpdateMappedFieldsToCRM(mappings, 1, 1, 1, _none));
            // Embedded double quotes reach the server unchanged.
            Assert.Equal("Head \"buyer\"", (string)_server.Data["persons"][0][JobTitle]);
            // The value is sent as the text "30000", even though the field type is numeric.
            Assert.Equal("30000", (string)_server.Data["organizations"][0][Credit]);
            Assert.Equal("PO-9000", (string)_server.Data["deals"][0][PoNumber]);
        }

        [Fact]
        public async Task FileIsUploadedToTheDeal()
        {
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Quote Q2002.pdf");
            // The bytes are written as they are, and only their count is compared on the server.
            byte[] content = { 0x25, 0x50, 0x44, 0x46, 0x0d, 0x0a, 0xff, 0x00, 0x2d, 0x2d };
            System.IO.File.WriteAllBytes(path, content);
            Assert.True(await _crm.AddFileToDeal(1, path, _none));
            // The server records exactly one file, linked to deal 1 and named after the file name
            // in the path.
            var file = _server.Data["files"].Single();
            Assert.Equal((1, "Quote Q2002.pdf", content.Length), ((int)file["deal_id"], (string)file["file_name"], (int)file["file_size"]));
        }

        [Fact]
        public async Task CancelAsyncTasksStopsACallInFlight()
        {
            CancellationTokenSource source = _crm.SetCancellationToken();
            Task<List<User>> call;
            // The stand-in answers under a lock on its data, so holding it keeps the call in flight.
            lock (_server.Data)
            {
                // The call starts while the lock is held, so it cannot be answered before the
                // cancellation below.
                call = _crm.GetAllUsers(source.Token);
                // Cancels through the manager using the same token the call was given.
                _crm.CancelAsyncTasks(source.Token);
            }
            // The in-flight call ends with an OperationCanceledException or a subclass of it.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => call);

            // The client keeps the cancelled token until it is cleared; NumberOfCRMUsers sets none of its own.
            Assert.Equal(0, await _crm.NumberOfCRMUsers());
            // ClearCancellationToten drops the cancelled token, and the same call then counts the
            // two active users again.
            _crm.ClearCancellationToten();
            Assert.Equal(2, await _crm.NumberOfCRMUsers());
        }

        [Fact]
        public async Task AddressParsingFollowsHowFarTheAddressIsGeocoded()
        {
            // Not geocoded: the sub-premise joins the next part, and every later part is used once, in order.
            QWAddress plain = await OrganizationAddress(2);
            // The comma-separated parts fill Address1 to Address3 in turn, and the remaining parts
            // become city, state code, postcode and country.
            Assert.Equal(("3/10 Dock Rd", "Level 2", "Rear Shed"), (plain.Address1, plain.Address2, plain.Address3));
            Assert.Equal(("Port Melbourne", "VIC", "3207", "Australia"), (plain.City, plain.State, plain.PostalCode, plain.Country));

            // Geocoded to the locality only: Address1 is the text before it.
            QWAddress partly = await OrganizationAddress(3);
            // Address1 keeps the text before the locality as it was cut, trailing comma and space
            // included. Ontario becomes "ON", and the postcode is null because none was geocoded.
            Assert.Equal(("Suite 9, Bay Street, ", "Toronto", "ON", null, "Canada"),
                (partly.Address1, partly.City, partly.State, partly.PostalCode, partly.Country));

            // Fully geocoded: state and postcode in one part, and a country abbreviation.
            QWAddress full = await OrganizationAddress(4);
            // With every part geocoded, Address2 is null, state and postcode are separated out of
            // one part, and the country comes from the geocoded value.
            Assert.Equal(("1600 Amphitheatre Pkwy", null, "Mountain View", "CA", "94043", "United States"),
                (full.Address1, full.Address2, full.City, full.State, full.PostalCode, full.Country));
        }

        [Fact]
        public async Task AddressWithoutPartsFallsBackTo40CharacterLines()
        {
            QWAddress forty = await OrganizationAddress(5);
            // This address is exactly 40 characters, so it fills Address1 and leaves Address2
            // empty.
            Assert.Equal(("Lot 17 Old Dairy Farm Road Kangaroo Vale", ""), (forty.Address1, forty.Address2));

            QWAddress eighty = await OrganizationAddress(6);
            // At 80 characters the text is split into two 40-character lines, the first ending in
            // a space, and Address3 is empty.
            Assert.Equal(("Lot 7 The Old Dairy Farm Long Gully Rd. ", "Upper Kangaroo Valley NSW 2577 Australia", ""),
                (eighty.Address1, eighty.Address2, eighty.Address3));

            QWAddress longer = await OrganizationAddress(7);
            // At 93 characters the lines are 40, 40 and 13 characters. The cut ignores word
            // breaks, so the postcode is split across two lines.
            Assert.Equal(("Lot 7 The Old Dairy Farm Long Gully Road", " Upper Kangaroo Valley New South Wales 2", "577 Australia"),
                (longer.Address1, longer.Address2, longer.Address3));
        }

        [Fact]
        public void StateCodesByStateNameForTheParsersCountries()
        {
            PipedriveApi.StateCodes codes = new PipedriveApi.StateCodes();
            var expected = new[]
            {
                ("Texas", "United States", "TX"), ("District of Columbia", "United States", "DC"), ("Western Australia", "Australia", "WA"),
                ("new south wales", "Australia", "NSW"), ("Northern Territory", "Australia", "NT"), ("British Columbia", "Canada", "BC"),
                ("Northwest Territories", "Canada", "NT")
            };
            // GetCountry finds the country from the state name, ignoring case, as the lowercase
            // "new south wales" shows. GetStateCode needs the country too, because "NT" is used in
            // both Australia and Canada.
            foreach (var (state, country, code) in expected)
            {
                Assert.Equal(country, codes.GetCountry(state));
                Assert.Equal(code, codes.GetStateCode(country, state));
            }
            // An unknown or null state gives the text "Not Found", not null.
            Assert.Equal("Not Found", codes.GetCountry("Bavaria"));
            Assert.Equal("Not Found", codes.GetCountry(null));
            // A state looked up under the wrong country also gives "Not Found".
            Assert.Equal("Not Found", codes.GetStateCode("Canada", "Texas"));
        }
    }
}
