/*
 * Holds every column as a string, so values such as bislock or dchangedate come back as text.
 * Having no attributes, FocusDBCommand maps it to table PB_Operator keyed by id, whereas UserInfo
 * names pb_operator and keys on copercode.
 */
namespace Focus.Entity
{
    public class PB_Operator
    {
        public string id { get; set; }

        public string copercode { get; set; }

        public string copername { get; set; }

        public string cOperPwd { get; set; }

        public string cdepcode { get; set; }

        public string ccorpcode { get; set; }

        public string cmobile { get; set; }

        public string cemail { get; set; }

        public string cadcode { get; set; }

        public string bislock { get; set; }

        public string bisout { get; set; }

        public string bloginpwd { get; set; }

        public string dchangedate { get; set; }

        public string cjwtpwd { get; set; }

        public string copenid { get; set; }

        public string cdeviceid { get; set; }

        public string cdevlogo { get; set; }
    }
}
