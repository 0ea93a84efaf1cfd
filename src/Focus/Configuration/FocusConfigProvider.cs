/*
 * Loads configuration key/value pairs from a remote server and keeps the last response in
 * myconfig.json as a fallback. The constructor reads the server address and keys from
 * appsettings.json in the current directory. Load then requests the values, saves them locally,
 * and falls back to the saved copy on any error before filling a case-insensitive Data dictionary.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.FileProviders;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;

namespace Focus.Configuration
{
    public class FocusConfigProvider : ConfigurationProvider
    {
        private string _serverAddress;
        private string _keys;

        public FocusConfigProvider()
        {
            var jsonSrc = new JsonConfigurationSource();
            jsonSrc.FileProvider = new PhysicalFileProvider(Directory.GetCurrentDirectory());
            jsonSrc.Path = "appsettings.json";
            var jsonProvider = new JsonConfigurationProvider(jsonSrc);
            jsonProvider.Load();
            // Colon-separated keys address nested JSON sections, for example
            // {"confcenter":{"configServer":...}}; a missing entry leaves the out value null.
            jsonProvider.TryGet("confcenter:configServer", out string serverAddress);
            jsonProvider.TryGet("confcenter:keys", out string keys);
            if (string.IsNullOrEmpty(serverAddress))
            {
                throw new Exception("Can not find myconfigServer's address from appsettings.json");
            }
            if (serverAddress.EndsWith("/"))
            {
                serverAddress = serverAddress.Remove(serverAddress.Length - 1);
            }
            _keys = keys;
            _serverAddress = serverAddress;
        }

        public override void Load()
        {
            string response = "";
            try
                {
                using var httpClient = new HttpClient();
                httpClient.BaseAddress = new Uri(_serverAddress);
                // Waits on the async request because Load is synchronous; a response is written
                // locally before it is parsed.
                response = httpClient.GetStringAsync("/config/get?key=" + _keys).GetAwaiter().GetResult();
                WriteToLocal(response);
            }
            catch (Exception)
            {
                // Any failure, including one inside WriteToLocal, falls back to the saved file; if
                // that file is missing, ReadAllText throws out of Load.
                response = ReadFromLocal();
            }
            if (string.IsNullOrEmpty(response))
            {
                throw new Exception("Can not request configs from remote config center .");
            }
            var configs = JsonConvert.DeserializeObject<List<KeyValuePair<string, string>>>(response);
            Data = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Console.WriteLine("3");
            // Keys compare case-insensitively, so two entries differing only by case count as
            // duplicates and make Add throw.
            configs.ForEach(c => Data.Add(c));
        }

        private void WriteToLocal(string resp)
        {
            var path = Path.Combine(Directory.GetCurrentDirectory(), "myconfig.json");
            File.WriteAllText(path, resp);
        }

        private string ReadFromLocal()
        {
            var path = Directory.GetCurrentDirectory() + "/myconfig.json";
            return File.ReadAllText(path);
        }
    }
}
