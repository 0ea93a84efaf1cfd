/*
 * Exposes license, corporation name, auth type and domain IP as read-only static values that
 * SetSection loads from lower-case configuration keys. LicenseOption is a separate plain pair of
 * license and corporation name that nothing here fills.
 */
using Microsoft.Extensions.Configuration;
using System;

namespace Focus.Options
{
    public class LicenseOption
    {
        public string License { get; set; }

        public string CorpName { get; set; }

    }


    public class LicenseOptionManager
    {
        /// <summary>
        /// These start as empty strings, but SetSection replaces each with Value, which is null for
        /// a key absent from the section.
        /// </summary>
        static string _license = "";
        static string _corpname = "";
        static string _authtype = "";
        static string _domainip= "";

        /// <summary>
        /// Version is the only settable static here and is not filled by SetSection.
        /// </summary>
        public static string Version { get; set; }
        public static string License {
            get
            {
                return _license;
            }
           
        }
        public static string DomainIP
        {
            get
            {
                return _domainip;
            }

        }
        public static string CorpName
        {
            get
            {
                return _corpname;
            }
        }
        public static string AuthType
        {
            get
            {
                return _authtype;
            }
        }

        public static void SetSection(IConfigurationSection section)
        {
          
            if (section.GetSection("license") != null)
            {
                _license = section.GetSection("license").Value;
            }
            if (section.GetSection("corpname") != null)
            {
                _corpname = section.GetSection("corpname").Value;
            }
            if (section.GetSection("authtype") != null)
            {
                _authtype = section.GetSection("authtype").Value;
            } if (section.GetSection("domainip") != null)
            {
                _domainip = section.GetSection("domainip").Value;
            }

        }


    }


}
