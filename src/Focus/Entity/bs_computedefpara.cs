/*
 * FocusDBCommand keys this row type by id, not bs_computedefpara_id.
 */
namespace Focus.Entity
{
    public class bs_computedefpara
    {
        public string id { get; set; }

        public string bs_computedefpara_id { get; set; }

        public string cparaname { get; set; }
    }
}
