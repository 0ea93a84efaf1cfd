/*
 * A plain row type; FocusDBCommand maps it to bs_connection, keyed by id.
 */
namespace Focus.Entity
{
    public class bs_connection
    {
        public string id { get; set; }

        public string cconncode { get; set; }

        public string cconnstr { get; set; }

        public string cdbtype { get; set; }
    }
}
