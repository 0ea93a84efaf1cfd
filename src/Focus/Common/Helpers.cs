/*
 * Groups small static helpers: hashing and fixed-key AES over UTF-8 text, a holder for the host's
 * service provider and root paths, loading a type from an assembly file, random digit strings, and
 * filling {property} placeholders from a UserInfo. The only state is the AES key and IV and the
 * values that AppHttpContext.Configure stores, so GetSerivce works only after Configure has run.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Focus.Common
{
    public class Md5Helper
    {
        /// <summary>
        /// MD5 of the UTF-8 text as upper-case hex.
        /// </summary>
        public static string CreateMd5Str(string str)
        {
            // Null is hashed as empty text; the result is always 32 hex digits.
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(str ?? "")));
        }
    }

    public class EncryptHelper
    {
        public static string Sha1(string str)
        {
            // Lower-cased, unlike Md5Helper, giving 40 lower-case hex digits; null is hashed as
            // empty text.
            return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(str ?? ""))).ToLower();
        }
    }

    /// <summary>
    /// AES with a fixed key and IV, so the same text always gives the same cipher text.
    /// </summary>
    public class AESCryptoHelper
    {
        /// <summary>
        /// A 32-byte SHA-256 digest, so AES runs with a 256-bit key; the 16-byte MD5 of that key
        /// matches the AES block size and serves as the IV.
        /// </summary>
        static readonly byte[] _key = SHA256.HashData(Encoding.UTF8.GetBytes("Focus.AESCryptoHelper"));
        static readonly byte[] _iv = MD5.HashData(_key);

        static Aes Create()
        {
            var aes = Aes.Create();
            aes.Key = _key;
            return aes;
        }

        public static string Encrypt(string text)
        {
            using (var aes = Create())
            {
                // EncryptCbc pads with PKCS7 by default, so empty or null text still gives one
                // 16-byte block, which is 24 Base64 characters.
                return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(text ?? ""), _iv));
            }
        }

        public static string Decrypt(string text)
        {
            using (var aes = Create())
            {
                // Unlike Encrypt, null is not mapped to empty text: null or non-Base64 input
                // throws, as does cipher text whose padding does not check out under this key.
                return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(text), _iv));
            }
        }
    }

    /// <summary>
    /// The host's services and root paths, set by the start.
    /// </summary>
    public class AppHttpContext
    {
        static IServiceProvider _services;

        public static string AppRootPath { get; private set; }

        public static string WebRootPath { get; private set; }

        public static void Configure(IServiceProvider services, string approot, string webroot)
        {
            _services = services;
            AppRootPath = approot;
            WebRootPath = webroot;
        }

        public static T GetSerivce<T>()
        {
            // Resolves from the provider stored by Configure and returns null for an unregistered
            // service; before Configure the provider is null and the call throws.
            return _services.GetService<T>();
        }
    }

    public class FocusTypeFactory
    {
        public static Type GetType(string dllpath, string typename)
        {
            // GetType returns null when typename, which needs its full namespace-qualified form,
            // is not in the loaded assembly.
            return Assembly.LoadFrom(dllpath).GetType(typename);
        }
    }

    /// <summary>
    /// 单点登录插件
    /// </summary>
    public interface ILogin
    {
        bool DoLogin(string opercode, string password);
    }

    public class Lang
    {
        /// <summary>
        /// 多语言描述; the texts are kept in Chinese.
        /// </summary>
        public static string GetLangDes(string des)
        {
            // Returns the text unchanged.
            return des;
        }
    }

    public class Utility
    {
        public static string GenerateRandomNumber(int length)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < length; i++)
            {
                // GetInt32(10) draws 0 to 9 from the cryptographic generator, so leading zeros are
                // kept: length 6 can give "004192", and zero or negative length gives an empty
                // string.
                sb.Append(RandomNumberGenerator.GetInt32(10));
            }
            return sb.ToString();
        }
    }

    public class Encoder
    {
        /// <summary>
        /// Fills the user's values into the {name} placeholders of text, e.g. {usercode}.
        /// </summary>
        public static string TranslateString(Focus.Entity.UserInfo user, string text)
        {
            if (user == null || string.IsNullOrEmpty(text)) { return text; }
            foreach (var p in typeof(Focus.Entity.UserInfo).GetProperties())
            {
                // Every public property of UserInfo, NotField ones included, is replaced without
                // regard to case, and Regex.Escape keeps the braces literal. With UserCode "A01",
                // "Hi {usercode}" becomes "Hi A01"; null values become empty, and unknown
                // placeholders stay as they are.
                text = Regex.Replace(text, Regex.Escape("{" + p.Name + "}"), Convert.ToString(p.GetValue(user)) ?? "", RegexOptions.IgnoreCase);
            }
            return text;
        }
    }
}
