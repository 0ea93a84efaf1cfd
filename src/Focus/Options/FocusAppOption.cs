/*
 * Holds application switches and REST endpoint settings in static singletons that configuration
 * setters fill and static getters return. FocusAppOptionSetting turns three string flags into
 * booleans. RestApiOption keeps a private static instance of itself; SetPushAPI fills its push URL
 * and OCR details from a section, and GetPushAPI and GetOcrInfo read them back. The getters return
 * null values until the matching setter has run.
 */
using Microsoft.Extensions.Configuration;
namespace Focus.Options
{
    public class VoiceOption
    {

        public string ApiId { get; set; }
        public string ApiKey { get; set; }
        public string VoiceAPI { get; set; }
      



    }


    public class FocusAppOption
    {
        //是否开启调试
        public bool Debug { get; set; }

        public bool ActionLog { get; set; }

        public bool AppmsgLog { get; set; }

    }

    public class FocusAppOptionSetting
    {
        static FocusAppOption _option = new FocusAppOption();

        public static void SetFocusApp(IConfigurationSection section)
        {
            // Only the exact string "True" counts as true; "true", "1" or a missing key all give
            // false.
            _option.Debug = section.GetSection("Debug").Value == "True" ? true : false;
            _option.ActionLog= section.GetSection("ActionLog").Value == "True" ? true : false;
            _option.AppmsgLog= section.GetSection("AppmsgLog").Value == "True" ? true : false;

        }

        public static FocusAppOption FocusAppInfo
        {
            get
            {
                return _option;
            }
        }


    }

    public class OcrInfo  {
        public string OcrAPI { get; set; }
        public string OcrType  { get; set; }
        public string Token { get; set; }


        public string OcrUrl_Xinhuo { get; set; }

    }


    public class RestApiOption
    {

        static IConfigurationSection _appSection = null;

        static RestApiOption _option = new RestApiOption();
        public string MailAPI { get; set; }
        public string PushAPI { get; set; }

        public string DataCoreAPI { get; set; }


    


        public VoiceOption Voice { get; set; }

        /// <summary>
        /// Created up front so SetPushAPI can assign Ocr fields without first creating the object.
        /// </summary>
        public OcrInfo Ocr { get; set; } = new OcrInfo();

        public static string GetPushAPI()
        {

            return _option.PushAPI;
        }

        public static OcrInfo GetOcrInfo()
        {

          
            return _option.Ocr;

        }

        /// <summary>
        /// Besides PushAPI, only three Ocr fields are read, using colon paths such as "Ocr:Token"
        /// that address keys nested under an Ocr child section. MailAPI, DataCoreAPI, Voice and
        /// Ocr.OcrAPI are not set here.
        /// </summary>
        public static void SetPushAPI(IConfigurationSection section)
        {
            _appSection = section;
            if (_appSection.GetSection("PushAPI") != null)
            {
                _option.PushAPI = _appSection.GetSection("PushAPI").Value;
            }

            if (_appSection.GetSection("Ocr:OcrType") != null)
            {
                _option.Ocr.OcrType = _appSection.GetSection("Ocr:OcrType").Value;
            }

            if (_appSection.GetSection("Ocr:Token") != null)
            {
                _option.Ocr.Token = _appSection.GetSection("Ocr:Token").Value;
            }

            if (_appSection.GetSection("Ocr:OcrUrl_Xinhuo") != null)
            {
                _option.Ocr.OcrUrl_Xinhuo = _appSection.GetSection("Ocr:OcrUrl_Xinhuo").Value;
            }

        }




    }

}
