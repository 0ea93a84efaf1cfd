/*
 * Holds the int fx_formuladefc_autoid, 0 until set, and two strings.
 */
namespace Focus.Entity
{
    public class fx_formuladefc
    {
        public int fx_formuladefc_autoid { get; set; }

        public string fx_formuladefc_id { get; set; }

        public string cdsfield { get; set; }
    }
}
