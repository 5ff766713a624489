// Stand-in for the Windows COM library MSXML 6.0 (MSXML2), which is not to be had off Windows.
// It holds only what Monthly_Revenue calls and makes the real request with System.Net.Http.
// Setting: when MSXML2_SERVER is set (for example http://127.0.0.1:8080), the request goes to that
// server with the URL's path and query kept; unset, the URL is used as it is.
using System;
using System.Net.Http;

namespace MSXML2
{
    public interface IServerXMLHTTPRequest2
    {
        void open(string method, string url, object async, object user, object password);
        void send(object body);
        object responseBody { get; }
        int status { get; }
    }

    public class ServerXMLHTTP60 : IServerXMLHTTPRequest2
    {
        private HttpRequestMessage request;
        private byte[] body;
        private int code;

        public void open(string method, string url, object async, object user, object password)
        {
            string server = Environment.GetEnvironmentVariable("MSXML2_SERVER");
            if (!string.IsNullOrEmpty(server))
                url = server.TrimEnd('/') + new Uri(url).PathAndQuery;
            request = new HttpRequestMessage(new HttpMethod(method), url);
        }

        public void send(object body)
        {
            if (body is string text && text.Length > 0)
                request.Content = new StringContent(text);
            using (HttpClient client = new HttpClient())
            using (HttpResponseMessage response = client.Send(request))
            {
                // The bytes are handed back whatever the status, as the COM object does.
                this.body = response.Content.ReadAsByteArrayAsync().Result;
                this.code = (int)response.StatusCode;
            }
        }

        public object responseBody
        {
            get { return body; }
        }

        public int status
        {
            get { return code; }
        }
    }
}
