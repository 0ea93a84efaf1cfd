/*
 * Reads a key and secret from a configuration section into a shared static InvoiceOption, which
 * Option returns as the same live instance.
 */
using Microsoft.Extensions.Configuration;

namespace Focus.Options
{
    public class InvoiceOptionSettings
    {
        static IConfigurationSection _appSection = null;

        static InvoiceOption _option = new InvoiceOption();

        public static InvoiceOption Option
        {
            get
            {
                return _option;
            }
        }

        public static void SetInvoiceSection(IConfigurationSection section)
        {
            _appSection = section;
            // An absent key yields an empty section whose Value is null, so the property is
            // overwritten with null.
            if (_appSection.GetSection("lsvoicekey") != null)
            {
                _option.Lsvoicekey = _appSection.GetSection("lsvoicekey").Value;
            }
            if (_appSection.GetSection("lsvoicesecret") != null)
            {
                _option.Lsvoicesecret = _appSection.GetSection("lsvoicesecret").Value;
            }
        }
    }

    public class InvoiceOption
    {
        public string Lsvoicekey { get; set; }
        public string Lsvoicesecret { get; set; }
    }
}
