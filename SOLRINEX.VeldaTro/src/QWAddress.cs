/*
 * Flat set of address and phone strings tagged with an AddressType. Its parts match the twelve
 * AddressField slots of AddressGroup one to one, and OriginalAddress and FormattedAddress have no
 * counterpart there.
 */
namespace SOLRINEX.VeldaTro
{
    public class QWAddress
    {
        public string AddressType { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string Address3 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Country { get; set; }
        public string PostalCode { get; set; }
        public string OriginalAddress { get; set; }
        public string FormattedAddress { get; set; }
        public string Phone { get; set; }
        public string PhoneExt { get; set; }
        public string Mobile { get; set; }
        public string Fax { get; set; }
        public string FaxExt { get; set; }

    }
}
