/*
 * Holds eight string properties and no logic; even ddate is text rather than DateTime, so no date
 * format is enforced.
 */
namespace Focus.Entity
{
    public class bs_vouchfiles
    {
        public string id { get; set; }

        public string cvoucherno { get; set; }

        public string cvoucherid { get; set; }

        public string cfileid { get; set; }

        public string cfilename { get; set; }

        public string ctitle { get; set; }

        public string cclass { get; set; }

        public string ddate { get; set; }
    }
}
