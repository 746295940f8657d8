/*
 * Holds a user's Id, Name, Email and Phone as plain properties.
 */
namespace SOLRINEX.VeldaTro
{
    public class User
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }

    }
}
