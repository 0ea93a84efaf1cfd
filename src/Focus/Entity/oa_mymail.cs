/*
 * Holds ten string properties and no logic; bsent, bdel and ddate are strings as well, and mailto
 * and mailcc each hold one string, not a list.
 */
namespace Focus.Entity
{
    public class oa_mymail
    {
        public string id { get; set; }

        public string copercode { get; set; }

        public string title { get; set; }

        public string content { get; set; }

        public string mailto { get; set; }

        public string mailcc { get; set; }

        public string attachment { get; set; }

        public string bsent { get; set; }

        public string bdel { get; set; }

        public string ddate { get; set; }
    }
}
