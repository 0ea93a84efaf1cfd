/*
 * Holds two string properties, id and ctagccode, and no logic.
 */
namespace Focus.Entity
{
    public class bs_tagdata
    {
        public string id { get; set; }

        public string ctagccode { get; set; }
    }
}
