/*
 * Holds three string properties, id, cvoucherno and ctype, and no logic.
 */
namespace Focus.Entity
{
    public class bs_voucherplugin
    {
        public string id { get; set; }

        public string cvoucherno { get; set; }

        public string ctype { get; set; }
    }
}
