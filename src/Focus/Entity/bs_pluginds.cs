/*
 * A plain row type; FocusDBCommand maps it to bs_pluginds by id.
 */
namespace Focus.Entity
{
    public class bs_pluginds
    {
        public string id { get; set; }

        public string cconncode { get; set; }
    }
}
