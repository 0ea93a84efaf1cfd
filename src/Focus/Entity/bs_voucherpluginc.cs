/*
 * Holds three strings and the int isortno, which is 0 until set.
 */
namespace Focus.Entity
{
    public class bs_voucherpluginc
    {
        public string id { get; set; }

        public string bs_voucherpluginc_id { get; set; }

        public string cplugincode { get; set; }

        public int isortno { get; set; }
    }
}
