/*
 * A plain row type; FocusDBCommand maps it to bs_objtag, keyed by id.
 */
namespace Focus.Entity
{
    public class bs_objtag
    {
        public string id { get; set; }

        public string ctarget { get; set; }

        public string ckeyid { get; set; }

        public string ctagcode { get; set; }
    }
}
