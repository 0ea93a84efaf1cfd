/*
 * Loads three voice service credentials from a configuration section into one shared static
 * BaidAIOption instance. Option hands out that same instance, so callers also see values written
 * by later SetBaiduAISection calls.
 */
using Microsoft.Extensions.Configuration;

namespace Focus.Options
{
    public class BaiduAIOptionSettings
    {
        static IConfigurationSection _appSection = null;

        static BaidAIOption _option = new BaidAIOption();

        public static BaidAIOption Option
        {
            get
            {
                return _option;
            }
        }

        public static void SetBaiduAISection(IConfigurationSection section)
        {
            _appSection = section;
            // GetSection returns an empty section rather than null for an absent key, so a missing
            // key sets the property to null instead of keeping its old value.
            if (_appSection.GetSection("aivoiceappid") != null)
            {
                _option.AIVoiceappid = _appSection.GetSection("aivoiceappid").Value;
            }
            if (_appSection.GetSection("aivoiceapikey") != null)
            {
                _option.AIVoiceapikey = _appSection.GetSection("aivoiceapikey").Value;
            }
            if (_appSection.GetSection("aivoicesecretkey") != null)
            {
                _option.AIVvoicesecretkey = _appSection.GetSection("aivoicesecretkey").Value;
            }
        }
    }

    public class BaidAIOption
    {
        public string AIVoiceappid { get; set; }
        public string AIVoiceapikey { get; set; }
        public string AIVvoicesecretkey { get; set; }



    }


}
