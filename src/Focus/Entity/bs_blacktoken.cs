/*
 * A plain row type; FocusDBCommand maps it to table bs_blacktoken, keyed by id.
 */
namespace Focus.Entity
{
    public class bs_blacktoken
    {
        public string id { get; set; }

        public string copercode { get; set; }

        public string ctoken { get; set; }

        public string cflag { get; set; }

        public string ddate { get; set; }
    }
}
