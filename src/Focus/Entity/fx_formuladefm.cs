/*
 * Holds four string properties, among them cusersql and ccmdtype, and no logic.
 */
namespace Focus.Entity
{
    public class fx_formuladefm
    {
        public string id { get; set; }

        public string cfxcode { get; set; }

        public string ccmdtype { get; set; }

        public string cusersql { get; set; }
    }
}
