/*
 * A plain row type; FocusDBCommand maps it to bs_invoice by id.
 */
namespace Focus.Entity
{
    public class bs_invoice
    {
        public string id { get; set; }

        public string cinvoice_daima { get; set; }

        public string cinvoice_haoma { get; set; }
    }
}
