/*
 * Describes one named address group for an Entity: an Id plus twelve optional AddressField slots,
 * from address lines to fax extension. AddressGroups fills these from XML and copies each non-null
 * slot into a table row.
 */
namespace SOLRINEX.VeldaTro
{
    public class AddressGroup
    {
        public int Id { get; set; }
        public string AddressGroupName { get; set; }
        public string Entity { get; set; }
        public AddressField Address1 { get; set; }
        public AddressField Address2 { get; set; }
        public AddressField Address3 { get; set; }
        public AddressField City { get; set; }
        public AddressField State { get; set; }
        public AddressField PostalCode { get; set; }
        public AddressField Country { get; set; }
        public AddressField Phone { get; set; }
        public AddressField PhoneExt { get; set; }
        public AddressField Mobile { get; set; }
        public AddressField Fax { get; set; }
        public AddressField FaxExt { get; set; }
    }
}
