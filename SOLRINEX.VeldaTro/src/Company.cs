/*
 * Plain data holder pairing an integer company identifier with a name.
 */
namespace SOLRINEX.VeldaTro
{

    public class Company
    {
        public int CompanyId { get; set; }
        public string Name { get; set; }
    }
}
