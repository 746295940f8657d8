/*
 * Plain data holder pairing an integer identifier with a name.
 */
namespace SOLRINEX.VeldaTro
{
    public class LostReason
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
