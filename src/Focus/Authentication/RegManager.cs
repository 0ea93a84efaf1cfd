/*
 * Reads licence data and lists this machine's active network adapter MAC addresses. getRegInfo
 * requires reg.json under root, reads the licence as a JWT and checks its UserName claim against
 * corpname. It then unpacks UserPwd into an RSA private key and a cipher text, whose decryption,
 * split on commas, becomes the registration fields. Results sit in static fields shared by all
 * instances and threads. GetActiveMacAddress computes its list once and later returns the stored
 * list.
 */
using Focus.Cache;
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using System.IO;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Linq;

namespace Focus.Authentication
{
    public class RegManager
    {
        /// <summary>
        /// Holds the fields from the last successful getRegInfo.
        /// </summary>
        static string[] arrReg = new string[] { };
        /// <summary>
        /// 企业注册名称
        /// </summary>
        public static string RegCorpName = "";
        /// <summary>
        /// Cache for GetActiveMacAddress. An empty list counts as not computed, so a machine with
        /// no qualifying adapter rescans on every call.
        /// </summary>
        static List<string> _arrmac = new List<string>();
        /// <summary>
        /// 读取授权信息
        /// </summary>
        /// <returns></returns>
        public string[] getRegInfo(string root, string license,string corpname)
        {

            // Only the existence of reg.json is checked here; its contents are not read.
            if (!File.Exists(root + "/reg.json"))
            {
                throw new Exception("软件未注册");
            }
            string streg = "";
            string pwd = license;
            string user = corpname;
         
            var _token = new JwtSecurityTokenHandler().ReadJwtToken(pwd);
            var UserData = _token.Payload.Claims;
            // A missing UserPwd or UserName claim throws KeyNotFoundException, and a repeated
            // claim type makes ToDictionary throw ArgumentException.
            Dictionary<string, string> jsonDic = UserData.ToDictionary(x => x.Type, y => y.Value);
            pwd = jsonDic["UserPwd"].ToString();
            if (jsonDic["UserName"].ToString() != user)
            {
                throw new Exception("企业名称不匹配");
            }
            // UserPwd is Base64 of text shaped "part0~part1". With fewer than two parts, a
            // one-item message array is returned and RegCorpName is left unchanged.
            byte[] outputb = Convert.FromBase64String(pwd);
            pwd = Encoding.Default.GetString(outputb);
            string[] _Arrpwd = pwd.Split('~');
            if (_Arrpwd.Length < 2)
            {
                return new string[] { "授权无效" };
            }
            RegCorpName = corpname;
            // part1 decodes to the Base64 private key. part0 decodes to the Base64 cipher text, so
            // it is Base64 applied twice. Encoding.Default depends on the platform.
            outputb = Convert.FromBase64String(_Arrpwd[1]);
            string funcD = Encoding.Default.GetString(outputb);
             var rsa = new RSACryptoService(funcD);
            string _pwd = _Arrpwd[0];
            byte[] outputb1 = Convert.FromBase64String(_pwd);
            _pwd = Encoding.UTF8.GetString(outputb1);
            string _s = rsa.Decrypt(_pwd);
            // Text "a,b,c" gives three entries, which are also kept in arrReg.
            arrReg = _s.Split(',');
            return arrReg;
        }
        /// <summary>
        /// 获取本机激活的网卡MAC地址
        /// </summary>
        public static List<string> GetActiveMacAddress()
        {
            // The cached list instance itself is returned, so a caller that changes it changes the
            // cache.
            if (_arrmac.Count > 0)
            {
                return _arrmac;
            }
            IPGlobalProperties computerProperties = IPGlobalProperties.GetIPGlobalProperties();
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            String sHostName = computerProperties.HostName;
            String sDomainName = computerProperties.DomainName;
            List<String> arrMac = new List<string>();
            if (nics == null || nics.Length < 1)
            {
                return new List<string>();
            }
            String sMac = "";
            foreach (NetworkInterface adapter in nics)
            {

                // Skips adapters whose description contains "Virtual" (a case-sensitive match),
                // loopback adapters and any adapter that is not Up. After that, only
                // Ethernet-family and Wi-Fi types pass.
                if (adapter.Description.IndexOf("Virtual") >= 0 || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback || adapter.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }
                if (adapter.NetworkInterfaceType != NetworkInterfaceType.Ethernet
                    && adapter.NetworkInterfaceType != NetworkInterfaceType.Wireless80211
                    && adapter.NetworkInterfaceType != NetworkInterfaceType.Ethernet3Megabit
                    && adapter.NetworkInterfaceType != NetworkInterfaceType.FastEthernetFx
                    && adapter.NetworkInterfaceType != NetworkInterfaceType.FastEthernetT
                    && adapter.NetworkInterfaceType != NetworkInterfaceType.GigabitEthernet)
                {
                    continue;
                }
                sMac = "";
                String Name = adapter.Name;
                String Description = adapter.Description;
                PhysicalAddress address = adapter.GetPhysicalAddress();
                byte[] bytes = address.GetAddressBytes();

                // Each byte becomes two uppercase hex digits joined by hyphens, so 00 1A 2B gives
                // "00-1A-2B". An adapter with no address bytes yields "" and is skipped.
                for (int i = 0; i < bytes.Length; i++)
                {
                    sMac += bytes[i].ToString("X2");
                    if (i != bytes.Length - 1)
                    {
                        sMac += "-";
                    }
                }
                if (sMac != "")
                {
                    arrMac.Add(sMac);
                }
            }
            // Sorting makes the result independent of the order in which adapters are enumerated.
            arrMac.Sort();
            _arrmac = arrMac;
            return _arrmac;
        }
    }
}
