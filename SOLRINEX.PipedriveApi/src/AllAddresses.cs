/*
 * Gathers the filled address fields of an organization, a person and a deal into one flat list of
 * AddressDetails. For each nonzero id it reads that entity kind's field definitions through a
 * field service and keeps the address fields that are not subfields. It then reads the record and
 * copies each such field's text together with its geocoded parts, found under the field's key plus
 * a suffix. Results come in the order organization, person, deal, and the requests run one after
 * another.
 */
using Newtonsoft.Json.Linq;
using SOLRINEX.PipedriveApi.EntityServices;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SOLRINEX.PipedriveApi
{
    /// <summary>
    /// One filled address field of an organization, person or deal: the text as typed and the parts
    /// Pipedrive's geocoding stored beside it under the field's key ("address_locality" and so on).
    /// </summary>
    public class AddressDetails
    {
        public string AddressType { get; set; }
        public string Address { get; set; }
        public string FormattedAddress { get; set; }
        public string SubPremise { get; set; }
        public string StreetNumber { get; set; }
        public string Route { get; set; }
        public string SubLocality { get; set; }
        public string Locality { get; set; }
        public string AdminAreaLevel1 { get; set; }
        public string PostalCode { get; set; }
        public string Country { get; set; }
    }

    public class AllAddresses
    {
        private readonly PipedriveClient _client;

        public AllAddresses(PipedriveClient client)
        {
            _client = client;
        }

        // Ids of 0 are skipped. The address type is the field's name and the entity's initial, e.g. "Address (O)".
        public async Task<IReadOnlyList<AddressDetails>> GetAddresses(int orgId, int personId, int dealId)
        {
            var result = new List<AddressDetails>();
            if (orgId != 0)
            {
                // A new field service is made on each call, so the field definitions are read
                // again every time.
                result.AddRange(await GetAddresses("O", "organizations/" + orgId, new OrganizationFieldEntityService<JObject>(_client)).ConfigureAwait(false));
            }
            if (personId != 0)
            {
                result.AddRange(await GetAddresses("P", "persons/" + personId, new PersonFieldEntityService<JObject>(_client)).ConfigureAwait(false));
            }
            if (dealId != 0)
            {
                result.AddRange(await GetAddresses("D", "deals/" + dealId, new DealFieldEntityService<JObject>(_client)).ConfigureAwait(false));
            }
            return result;
        }

        private async Task<List<AddressDetails>> GetAddresses(string initial, string path, FieldsEntityService<JObject> fieldService)
        {
            var fields = await fieldService.GetAllAsync().ConfigureAwait(false);
            // The record's values sit under "data" and are looked up there by each definition's
            // key.
            var data = (await _client.SendAsync(System.Net.Http.HttpMethod.Get, path).ConfigureAwait(false))["data"];
            var result = new List<AddressDetails>();
            // is_subfield is compared with true, so a definition without it counts as a main
            // address field.
            foreach (var field in fields.Where(f => (string)f["field_type"] == "address" && (bool?)f["is_subfield"] != true))
            {
                string key = (string)field["key"];
                string address = (string)data[key];
                // An empty or absent address is skipped; with key "address", the parts are read
                // from address_locality, address_route and so on.
                if (!string.IsNullOrEmpty(address))
                {
                    // FormattedAddress falls back to "" when absent, while the other parts stay
                    // null.
                    result.Add(new AddressDetails
                    {
                        AddressType = $"{field["name"]} ({initial})",
                        Address = address,
                        FormattedAddress = (string)data[key + "_formatted_address"] ?? "",
                        SubPremise = (string)data[key + "_subpremise"],
                        StreetNumber = (string)data[key + "_street_number"],
                        Route = (string)data[key + "_route"],
                        SubLocality = (string)data[key + "_sublocality"],
                        Locality = (string)data[key + "_locality"],
                        AdminAreaLevel1 = (string)data[key + "_admin_area_level_1"],
                        PostalCode = (string)data[key + "_postal_code"],
                        Country = (string)data[key + "_country"]
                    });
                }
            }
            return result;
        }
    }
}
