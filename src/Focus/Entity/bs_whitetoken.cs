/*
 * Holds five string properties, cflag and ddate included, with no logic or checks.
 */
namespace Focus.Entity
{
    public class bs_whitetoken
    {
        public string id { get; set; }

        public string copercode { get; set; }

        public string ctoken { get; set; }

        public string cflag { get; set; }

        public string ddate { get; set; }
    }
}
