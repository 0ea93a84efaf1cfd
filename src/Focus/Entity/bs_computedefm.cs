/*
 * Every field is a string, so all are inserted and updated as text; FocusDBCommand maps it to
 * table bs_computedefm, keyed by id.
 */
namespace Focus.Entity
{
    public class bs_computedefm
    {
        public string id { get; set; }

        public string ccompcode { get; set; }

        public string csql { get; set; }

        public string cconncode { get; set; }

        public string ctablename { get; set; }

        public string ctablekey { get; set; }

        public string ckeyrule { get; set; }

        public string cthreadfield { get; set; }

        public string cbeforesql { get; set; }

        public string caftersql { get; set; }
    }
}
