/*
 * A plain row type; FocusDBCommand maps it to bs_computedefc keyed by id, not bs_computedefc_id.
 */
namespace Focus.Entity
{
    public class bs_computedefc
    {
        public string id { get; set; }

        public string bs_computedefc_id { get; set; }

        public string cfieldname { get; set; }

        public string cscript { get; set; }
    }
}
