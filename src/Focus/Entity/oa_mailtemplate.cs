/*
 * Holds three string properties; buse is a string, not a bool.
 */
namespace Focus.Entity
{
    public class oa_mailtemplate
    {
        public string id { get; set; }

        public string copercode { get; set; }

        public string buse { get; set; }
    }
}
