// Working replacement for MSXML2.XMLHTTPClass (the COM XMLHTTP object): only the members the
// callers use (open, send, responseText), done as one synchronous request with HttpClient.
using System.Net.Http;
using System.Text;

namespace MSXML2
{
    public class XMLHTTPClass
    {
        private static readonly HttpClient _http = new HttpClient();
        private string _method;
        private string _url;

        public string responseText { get; private set; } = "";

        // async, user and password are accepted as the callers pass them; the request is always
        // sent synchronously and without credentials.
        public void open(string method, string url, bool async, object user, object password)
        {
            _method = method;
            _url = url;
        }

        // Sends the body as UTF-8 text and waits for the reply, which is then in responseText.
        public void send(object body)
        {
            var request = new HttpRequestMessage(new HttpMethod(_method), _url);
            if (body != null)
            {
                request.Content = new StringContent(body.ToString(), Encoding.UTF8, "text/xml");
            }
            using (HttpResponseMessage response = _http.Send(request))
            {
                responseText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
        }
    }
}
