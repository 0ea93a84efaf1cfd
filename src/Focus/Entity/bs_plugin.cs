/*
 * Every field is a string and none carries attributes, so FocusDBCommand maps it to table
 * bs_plugin, with each property as its own column and id as key. UpdateAsync with a fields list
 * can write just a few of its many columns, such as "cweburl,cmethod".
 */
namespace Focus.Entity
{
    public class bs_plugin
    {
        public string id { get; set; }

        public string ccode { get; set; }

        public string cplugintype { get; set; }

        public string cprodtype { get; set; }

        public string cprodname { get; set; }

        public string cdllname { get; set; }

        public string cclassname { get; set; }

        public string cdsid { get; set; }

        public string cweburl { get; set; }

        public string cmethod { get; set; }

        public string cwsurl { get; set; }

        public string cwsmethod { get; set; }

        public string ceaicode { get; set; }

        public string u8transtype { get; set; }

        public string cbeforeprod { get; set; }

        public string cafterprod { get; set; }

        public string cafterprod1 { get; set; }

        public string cafterscript { get; set; }

        public string ck3_acctid { get; set; }

        public string ck3_appid { get; set; }

        public string ck3_appsec { get; set; }

        public string ck3_username { get; set; }

        public string ck3_serverurl { get; set; }

        public string ck3_type { get; set; }

        public string ck3formid { get; set; }
    }
}
