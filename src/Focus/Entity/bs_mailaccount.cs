/*
 * Maps opercode and email to the copercode and cemail columns of table bs_mailaccount, keyed by
 * id.
 */
using Focus.DBFactory;

namespace Focus.Entity
{
    public class bs_mailaccount
    {
        public string id { get; set; }

        [FieldName("copercode")]
        public string opercode { get; set; }

        [FieldName("cemail")]
        public string email { get; set; }
    }
}
