/*
 * One contact search hit: company and contact names with integer ids, primary phone and email, and
 * a DealId held as a string.
 */
namespace SOLRINEX.VeldaTro
{
    public class ContactSearchResult
    {
        public string CompanyName { get; set; }
        public int CompanyId { get; set; }
        public string ContactName { get; set; }
        public int ContactId { get; set; }
        public string PrimaryPhone { get; set; }
        public string PrimaryEmail { get; set; }
        public string DealId { get; set; }
    }
}
