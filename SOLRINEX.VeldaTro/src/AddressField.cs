/*
 * Pairs a display Name with a Key; the empty constructor leaves both null, the other sets both.
 */
namespace SOLRINEX.VeldaTro
{
    public class AddressField
    {
        public string Name { get; set; }
        public string Key { get; set; }

        public AddressField()
        {
        }

        public AddressField(string name, string key)
        {
            Name = name;
            Key = key;
        }
    }
}
