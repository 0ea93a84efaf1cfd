/*
 * A plain row type for table bs_syspara, keyed by id.
 */
namespace Focus.Entity
{
    public class bs_syspara
    {
        public string id { get; set; }

        public string chosturl { get; set; }

        public string csmsurl { get; set; }

        public string csmsuser { get; set; }

        public string csmspwd { get; set; }

        public string csmstype { get; set; }

        public string bpwdcheck { get; set; }

        /// <summary>
        /// The only int field, so when unset it is written as 0, not NULL.
        /// </summary>
        public int ipwdcount { get; set; }

        public string bloginpwd { get; set; }
    }
}
