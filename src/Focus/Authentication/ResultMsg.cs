/*
 * Carries a login check's outcome back to callers. CheckLogin fills most fields, and Login1 stores
 * the token string in data.
 */
namespace Focus.Authentication
{
    public class ResultMsg
    {
        public string Info { get; set; }

        public bool bsuc { get; set; }

        public ResultMsgCode code { get; set; }

        public string msg { get; set; }

        /// <summary>
        /// Status text rather than a flag; read it together with bsuc, since an expired password
        /// returns bsuc true with result "2".
        /// </summary>
        public string result { get; set; }

        public string phone { get; set; }

        public string loginmobile { get; set; }

        public string loginpwd { get; set; }

        public string days { get; set; }

        public string pwddays { get; set; }

        public string soketurl { get; set; }

        public object data { get; set; }
    }
}
