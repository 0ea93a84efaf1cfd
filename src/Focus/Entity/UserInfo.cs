/*
 * Maps four properties to pb_operator columns through FieldName, with copercode as key; NotField
 * properties never reach SQL but still fill Encoder.TranslateString placeholders such as
 * {SessionID}.
 */
using Focus.DBFactory;
using System;

namespace Focus.Entity
{
    /// <summary>
    /// The logged-in user, read from the operator row; the rest is filled in at login.
    /// </summary>
    [TableName("pb_operator")]
    public class UserInfo
    {
        [KeyField]
        [FieldName("copercode")]
        public string UserCode { get; set; }

        [FieldName("copername")]
        public string UserName { get; set; }

        [FieldName("cdepcode")]
        public string DepCode { get; set; }

        [FieldName("ccorpcode")]
        public string CorpCode { get; set; }

        [NotField]
        public string DepId { get; set; }

        [NotField]
        public string CorpId { get; set; }

        [NotField]
        public string CorpName { get; set; }

        [NotField]
        public string SessionID { get; set; }

        [NotField]
        public string IsOut { get; set; }

        /// <summary>
        /// Not nullable, so an unset value is DateTime.MinValue.
        /// </summary>
        [NotField]
        public DateTime LoginDate { get; set; }
    }
}
