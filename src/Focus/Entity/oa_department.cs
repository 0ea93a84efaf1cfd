/*
 * Holds two string properties, id and cdepcode, with no logic.
 */
namespace Focus.Entity
{
    public class oa_department
    {
        public string id { get; set; }

        public string cdepcode { get; set; }
    }
}
