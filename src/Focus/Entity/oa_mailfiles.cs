/*
 * Holds a Guid id, the byte array cfiledata and three strings, including dreatedatetime.
 */
namespace Focus.Entity
{
    public class oa_mailfiles
    {
        public System.Guid id { get; set; }

        public string cmailid { get; set; }

        public string cfilename { get; set; }

        public byte[] cfiledata { get; set; }

        public string dreatedatetime { get; set; }
    }
}
