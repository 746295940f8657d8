/*
 * Maps state, province and territory names to postal codes through one case-insensitive table per
 * country, built once from "Name=Code" strings. GetCountry looks for the name in each table in
 * turn, while GetStateCode needs the country first and then looks up the name. Names are trimmed
 * before lookup; country names are matched exactly, case included. A miss or a null argument gives
 * the "Not Found" text, never null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLRINEX.PipedriveApi
{
    /// <summary>
    /// Postal codes of the states, provinces and territories of the United States, Australia and
    /// Canada, by their full names as geocoding gives them (case does not matter).
    /// </summary>
    public class StateCodes
    {
        /// <summary>
        /// The text returned on any miss, so callers must compare with it rather than test for
        /// null.
        /// </summary>
        private const string NotFound = "Not Found";

        /// <summary>
        /// Both spellings of Quebec map to QC; the same code can appear in two countries, as WA and
        /// NT do.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Codes = new Dictionary<string, Dictionary<string, string>>
        {
            ["United States"] = Table(
                "Alabama=AL", "Alaska=AK", "Arizona=AZ", "Arkansas=AR", "California=CA", "Colorado=CO", "Connecticut=CT",
                "Delaware=DE", "District of Columbia=DC", "Florida=FL", "Georgia=GA", "Hawaii=HI", "Idaho=ID", "Illinois=IL",
                "Indiana=IN", "Iowa=IA", "Kansas=KS", "Kentucky=KY", "Louisiana=LA", "Maine=ME", "Maryland=MD",
                "Massachusetts=MA", "Michigan=MI", "Minnesota=MN", "Mississippi=MS", "Missouri=MO", "Montana=MT",
                "Nebraska=NE", "Nevada=NV", "New Hampshire=NH", "New Jersey=NJ", "New Mexico=NM", "New York=NY",
                "North Carolina=NC", "North Dakota=ND", "Ohio=OH", "Oklahoma=OK", "Oregon=OR", "Pennsylvania=PA",
                "Rhode Island=RI", "South Carolina=SC", "South Dakota=SD", "Tennessee=TN", "Texas=TX", "Utah=UT",
                "Vermont=VT", "Virginia=VA", "Washington=WA", "West Virginia=WV", "Wisconsin=WI", "Wyoming=WY",
                "Puerto Rico=PR", "Guam=GU", "U.S. Virgin Islands=VI", "American Samoa=AS", "Northern Mariana Islands=MP"),
            ["Australia"] = Table(
                "New South Wales=NSW", "Victoria=VIC", "Queensland=QLD", "Western Australia=WA", "South Australia=SA",
                "Tasmania=TAS", "Australian Capital Territory=ACT", "Northern Territory=NT"),
            ["Canada"] = Table(
                "Alberta=AB", "British Columbia=BC", "Manitoba=MB", "New Brunswick=NB", "Newfoundland and Labrador=NL",
                "Nova Scotia=NS", "Ontario=ON", "Prince Edward Island=PE", "Quebec=QC", "Québec=QC", "Saskatchewan=SK",
                "Northwest Territories=NT", "Nunavut=NU", "Yukon=YT")
        };

        /// <summary>
        /// Each pair is split at '='; the first part is the name and the second the code.
        /// </summary>
        private static Dictionary<string, string> Table(params string[] pairs)
        {
            // Only the name comparison ignores case; a name repeated in one table makes
            // ToDictionary throw when the class is first used.
            return pairs.Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1], StringComparer.OrdinalIgnoreCase);
        }

        // The country whose state, province or territory has this name, or "Not Found".
        public string GetCountry(string stateName)
        {
            // A null name matches no country; " Ontario " is trimmed and found in the Canada
            // table.
            var country = Codes.FirstOrDefault(c => stateName != null && c.Value.ContainsKey(stateName.Trim()));
            // With no match, FirstOrDefault gives the default pair, whose Key is null, so NotFound
            // is returned.
            return country.Key ?? NotFound;
        }

        // The code of the named state in the country, or "Not Found".
        public string GetStateCode(string country, string stateName)
        {
            // The country must match exactly: ("Australia", "victoria") gives "VIC", but
            // ("australia", "Victoria") gives NotFound.
            if (country != null && stateName != null && Codes.TryGetValue(country, out var states) && states.TryGetValue(stateName.Trim(), out var code))
            {
                return code;
            }
            return NotFound;
        }
    }
}
