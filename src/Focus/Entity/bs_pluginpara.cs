/*
 * Keyed by id, not bs_pluginpara_id, in table bs_pluginpara.
 */
namespace Focus.Entity
{
    public class bs_pluginpara
    {
        public string id { get; set; }

        public string bs_pluginpara_id { get; set; }

        public string cparaname { get; set; }

        public string cparavalue { get; set; }

        public string bscript { get; set; }

        public string cvalscript { get; set; }

        /// <summary>
        /// An int, so an unset value is inserted as 0 rather than NULL.
        /// </summary>
        public int isortno { get; set; }
    }
}
