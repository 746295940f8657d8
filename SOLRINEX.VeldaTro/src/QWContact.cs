/*
 * Contact details as plain strings: company and contact names, title, email, and phone, mobile and
 * fax numbers with extensions.
 */
namespace SOLRINEX.VeldaTro
{
    public class QWContact
    {
        public string Company { get; set; }
        public string Contact { get; set; }
        public string Title { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string PhoneExt { get; set; }
        public string Mobile { get; set; }
        public string Fax { get; set; }
        public string FaxExt { get; set; }
    }
}
