/*
 * A plain row type; FocusDBCommand maps it to bs_flowdata, keyed by id.
 */
namespace Focus.Entity
{
    public class bs_flowdata
    {
        public string id { get; set; }

        public string cvoucherno { get; set; }

        public string cflowdata { get; set; }

        public string cflowdata1 { get; set; }
    }
}
