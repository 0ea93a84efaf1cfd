/*
 * A plain row type with ddate as a string; FocusDBCommand maps it to bs_loginuser by id.
 */
namespace Focus.Entity
{
    public class bs_loginuser
    {
        public string id { get; set; }

        public string cusercode { get; set; }

        public string csessionid { get; set; }

        public string ddate { get; set; }

        public string cip { get; set; }
    }
}
