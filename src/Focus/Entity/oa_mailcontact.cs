/*
 * Holds two string properties, id and copercode, with no logic.
 */
namespace Focus.Entity
{
    public class oa_mailcontact
    {
        public string id { get; set; }

        public string copercode { get; set; }
    }
}
