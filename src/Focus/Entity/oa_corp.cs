/*
 * Holds two string properties, id and ccorpcode, with no logic.
 */
namespace Focus.Entity
{
    public class oa_corp
    {
        public string id { get; set; }

        public string ccorpcode { get; set; }
    }
}
