/*
 * Gathers several small setting types: a static push URL, JSON-mapped token settings, message
 * queue connection details loaded from configuration, and a shared corporation name.
 */
using System;
using Microsoft.Extensions.Configuration;

namespace Focus.Options
{
    public class PushApiOption
    {
        public static string srvurl { get; set; }

        public static void SetPushUrl(string url)
        {
            srvurl = url;
        }
    }

    public class AuthOptions
    {

        /// <summary>
        /// The JsonProperty names map these properties to camelCase keys when Newtonsoft.Json
        /// serializes or deserializes them.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("secret")]
        public string Secret { get; set; }

        [Newtonsoft.Json.JsonProperty("issuer")]
        public string Issuer { get; set; }

        [Newtonsoft.Json.JsonProperty("audience")]
        public string Audience { get; set; }

        [Newtonsoft.Json.JsonProperty("accessExpiration")]
        public int AccessExpiration { get; set; }

        [Newtonsoft.Json.JsonProperty("refreshExpiration")]
        public int RefreshExpiration { get; set; }
    }

    public class QueueOptions
    {
        public string HostName { get; set; }

        public int Port { get; set; }

        public string UserName { get; set; }
        public string Password { get; set; }

    }


    public class QueueOptionSetting
    {
        /// <summary>
        /// Stays null until SetQueueOption runs, so GetOption returns null before then.
        /// </summary>
        static QueueOptions _option;

        public static QueueOptions GetOption
        {
            get
            {
                return _option;
            }

        }

        public static void SetQueueOption(IConfigurationSection section)
        {
            // Each call builds a fresh instance, so a reference taken earlier from GetOption keeps
            // the old values.
            _option = new QueueOptions();
            _option.HostName = section.GetSection("HostName").Value;
            _option.UserName = section.GetSection("UserName").Value;
            _option.Password = section.GetSection("Password").Value;
            // Convert.ToInt32 turns a missing Port (null) into 0 and throws FormatException on
            // text such as "abc".
            _option.Port = Convert.ToInt32(section.GetSection("Port").Value);


        }
        
    }


    public class FocusOptions
    {

        public string CheckAuth { get; set; }
        /// <summary>
        /// Static, unlike CheckAuth, so one value is shared by the whole process.
        /// </summary>
        public static string CorpName = "";

    }



}
