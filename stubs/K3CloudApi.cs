// Working replacement for Kingdee.CDP.WebApi.SDK.K3CloudApi (the K3 Cloud Web API client): only
// the members Focus calls. InitClient keeps the account and server; each operation posts
// {"acctid","appid","username","lcid","orgnum","formid","opNumber","data"} as JSON to
// <serverurl>/k3cloud/<operation> and returns the reply text.
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace Kingdee.CDP.WebApi.SDK
{
    public class K3CloudApi
    {
        private static readonly HttpClient _http = new HttpClient();
        private string _acctid;
        private string _appid;
        private string _username;
        private int _lcid;
        private string _orgnum;
        private string _serverurl;

        public void InitClient(string acctid, string appid, string appsec, string username, int lcid, string orgnum, string serverurl)
        {
            _acctid = acctid;
            _appid = appid;
            _username = username;
            _lcid = lcid;
            _orgnum = orgnum;
            _serverurl = (serverurl ?? "").TrimEnd('/');
        }

        public string Save(string formid, string data) { return Post("Save", formid, null, data); }
        public string BatchSave(string formid, string data) { return Post("BatchSave", formid, null, data); }
        public string Delete(string formid, string data) { return Post("Delete", formid, null, data); }
        public string Submit(string formid, string data) { return Post("Submit", formid, null, data); }
        public string Audit(string formid, string data) { return Post("Audit", formid, null, data); }
        public string UnAudit(string formid, string data) { return Post("UnAudit", formid, null, data); }
        public string CancelAssign(string formid, string data) { return Post("CancelAssign", formid, null, data); }
        public string Push(string formid, string data) { return Post("Push", formid, null, data); }
        public string ExcuteOperation(string formid, string opNumber, string data) { return Post("ExcuteOperation", formid, opNumber, data); }

        // Each row is a JSON object of field key -> value, so a single row (or the error object the
        // server sends as the only row) serializes back to an object.
        public List<Dictionary<string, object>> ExecuteBillQuery(string data)
        {
            string reply = Post("ExecuteBillQuery", null, null, data);
            return JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(reply);
        }

        private string Post(string operation, string formid, string opNumber, string data)
        {
            string body = JsonConvert.SerializeObject(new
            {
                acctid = _acctid,
                appid = _appid,
                username = _username,
                lcid = _lcid,
                orgnum = _orgnum,
                formid = formid,
                opNumber = opNumber,
                data = data
            });
            var request = new HttpRequestMessage(HttpMethod.Post, _serverurl + "/k3cloud/" + operation);
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            using (HttpResponseMessage response = _http.Send(request))
            {
                return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
        }
    }
}
