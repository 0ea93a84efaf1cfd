/*
 * Sends GET and POST requests through one HttpClient shared by all HttpHelper instances and
 * returns the response body as text. POST bodies are built from key/value pairs, either as a
 * URL-encoded form or as child elements of an xml root, with optional extra request headers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Focus.Common
{
    public enum FormContentType
    {
        application_x_www_form_urlencoded,
        XML
    }

    public class HttpHelper
    {
        static readonly HttpClient _client = new HttpClient();

        public string GetData(string url)
        {
            // Blocks the calling thread until the body arrives; GetStringAsync throws for
            // non-success status codes.
            return _client.GetStringAsync(url).GetAwaiter().GetResult();
        }

        public async Task<string> Get(string url)
        {
            return await _client.GetStringAsync(url);
        }

        /// <summary>
        /// Posts the pairs as a form, or as the elements of one xml document.
        /// </summary>
        public async Task<string> DoPost(FormContentType type, string url, List<KeyValuePair<string, string>> paras, Dictionary<string, string> headers)
        {
            // With XML, each pair becomes an element named by its key, so the pair (a, 1) gives an
            // xml root holding <a>1</a>; a key that is not a valid XML name throws.
            HttpContent content = type == FormContentType.XML
                ? new StringContent(new XElement("xml", paras.Select(a => new XElement(a.Key, a.Value))).ToString(), Encoding.UTF8, "text/xml")
                : new FormUrlEncodedContent(paras);
            var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
            if (headers != null)
            {
                foreach (var h in headers) { req.Headers.Add(h.Key, h.Value); }
            }
            var resp = await _client.SendAsync(req);
            // The body is read whatever the status code, unlike the GET methods, which throw on
            // failure.
            return await resp.Content.ReadAsStringAsync();
        }
    }
}
