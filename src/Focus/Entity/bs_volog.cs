/*
 * Holds eight string properties and no logic; ddate is a string too, so its format is whatever the
 * writer stores.
 */
namespace Focus.Entity
{
    public class bs_volog
    {
        public string id { get; set; }

        public string copercode { get; set; }

        public string ctype { get; set; }

        public string cvoucherid { get; set; }

        public string ddate { get; set; }

        public string cmemo { get; set; }

        public string cformid { get; set; }

        public string cvoucherno { get; set; }
    }
}
