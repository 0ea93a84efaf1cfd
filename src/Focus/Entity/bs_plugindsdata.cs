/*
 * A plain string row type; FocusDBCommand maps it to bs_plugindsdata keyed by id, so bmain is
 * stored as text, not as a boolean.
 */
namespace Focus.Entity
{
    public class bs_plugindsdata
    {
        public string id { get; set; }

        public string cdsid { get; set; }

        public string cdsdatacode { get; set; }

        public string ccmdtype { get; set; }

        public string csql { get; set; }

        public string cprocedure { get; set; }

        public string ckeyparaname { get; set; }

        public string bmain { get; set; }
    }
}
