/*
 * Holds twelve string properties and no logic; even cautoid, cstate and ddate are strings, so
 * whatever those values are, they pass through as unchecked text.
 */
namespace Focus.Entity
{
    public class pb_logdetail
    {
        public string id { get; set; }

        public string clogid { get; set; }

        public string cvoucherno { get; set; }

        public string cvocherid { get; set; }

        public string cvochercid { get; set; }

        public string cautoid { get; set; }

        public string cstate { get; set; }

        public string cdatafield { get; set; }

        public string coldvalue { get; set; }

        public string cnewvalue { get; set; }

        public string copername { get; set; }

        public string ddate { get; set; }
    }
}
