/*
 * Holds thirteen string properties and no logic; binnermail, bread and bdel are strings rather
 * than bool, and ddate is text rather than DateTime, so callers compare and format them as text.
 */
namespace Focus.Entity
{
    public class oa_myrecmail
    {
        public string id { get; set; }

        public string copercode { get; set; }

        public string ctitle { get; set; }

        public string ccontent { get; set; }

        public string cfrom { get; set; }

        public string cto { get; set; }

        public string ccc { get; set; }

        public string cemail { get; set; }

        public string cattachment { get; set; }

        public string binnermail { get; set; }

        public string bread { get; set; }

        public string bdel { get; set; }

        public string ddate { get; set; }
    }
}
