// Stand-in for the WooCommerceNET client library (not served by NuGet here): the REST client that
// the program's MyRestAPI derives from. Real HTTP and JSON; only what the program calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace WooCommerceNET
{
    /// <summary>
    /// Sends each request with the shop's credentials, passes the reply body to the subclass's JSON
    /// methods, and turns a failed reply into an exception holding the shop's message.
    /// </summary>
    public enum APIVersion
    {
        Unknown = 0,
        Legacy = 1,
        Version1,
        Version2,
        Version3,
        ThirdPartyPlugins = 99
    }

    public abstract class RestAPI
    {
        private readonly string url;
        private readonly string key;
        private readonly string secret;
        private readonly bool authorizedHeader;
        private readonly Func<string, string> jsonSerializeFilter;
        private readonly Func<string, string> jsonDeserializeFilter;
        private readonly Action<HttpWebRequest> requestFilter;
        private readonly Action<HttpWebResponse> responseFilter;

        protected RestAPI(string url, string key, string secret, bool authorizedHeader = true,
            Func<string, string> jsonSerializeFilter = null, Func<string, string> jsonDeserializeFilter = null,
            Action<HttpWebRequest> requestFilter = null, Action<HttpWebResponse> responseFilter = null)
        {
            this.url = url.EndsWith("/") ? url : url + "/";
            this.key = key;
            this.secret = secret;
            this.authorizedHeader = authorizedHeader;
            this.jsonSerializeFilter = jsonSerializeFilter;
            this.jsonDeserializeFilter = jsonDeserializeFilter;
            this.requestFilter = requestFilter;
            this.responseFilter = responseFilter;
        }

        public abstract T DeserializeJSon<T>(string jsonString);

        public abstract string SerializeJSon<T>(T t);

        /// <summary>
        /// Sends one request to the shop and returns the body; a reply that is not a success
        /// throws an exception carrying the shop's message.
        /// </summary>
        internal async Task<string> SendHttpClientRequest(string endpoint, string method, object body, Dictionary<string, string> parms)
        {
            var query = new List<string>();
            // With the header off, key and secret go into the query over plain http as well as
            // https; WooCommerceNET signs plain-http requests with OAuth 1.0a instead.
            if (!authorizedHeader)
            {
                query.Add("consumer_key=" + Uri.EscapeDataString(key));
                query.Add("consumer_secret=" + Uri.EscapeDataString(secret));
            }
            if (parms != null)
                query.AddRange(parms.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));

            var request = (HttpWebRequest)WebRequest.Create(url + endpoint + (query.Count > 0 ? "?" + string.Join("&", query) : ""));
            request.Method = method;
            request.Accept = "application/json";
            if (authorizedHeader)
                request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(key + ":" + secret));
            requestFilter?.Invoke(request);

            if (body != null)
            {
                string json = SerializeJSon(body);
                if (jsonSerializeFilter != null)
                    json = jsonSerializeFilter(json);
                byte[] data = Encoding.UTF8.GetBytes(json);
                request.ContentType = "application/json";
                using (Stream stream = await request.GetRequestStreamAsync())
                    stream.Write(data, 0, data.Length);
            }

            try
            {
                using (var response = (HttpWebResponse)await request.GetResponseAsync())
                {
                    responseFilter?.Invoke(response);
                    return ReadBody(response);
                }
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse error)
            {
                string text = ReadBody(error);
                Match message = Regex.Match(text, "\"message\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
                throw new Exception(message.Success ? Regex.Unescape(message.Groups[1].Value) : text);
            }
        }

        internal async Task<T> Send<T>(string endpoint, string method, object body = null, Dictionary<string, string> parms = null)
        {
            return DeserializeJSon<T>(await SendHttpClientRequest(endpoint, method, body, parms));
        }

        private string ReadBody(HttpWebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                string text = reader.ReadToEnd();
                return jsonDeserializeFilter != null ? jsonDeserializeFilter(text) : text;
            }
        }
    }
}

namespace WooCommerceNET.Base
{
    /// <summary>
    /// The calls the program makes on one kind of shop object at the endpoint given.
    /// </summary>
    public class WCItem<T>
    {
        protected readonly RestAPI API;
        protected readonly string Endpoint;

        public WCItem(RestAPI api, string endpoint)
        {
            API = api;
            Endpoint = endpoint;
        }

        public Task<List<T>> GetAll(Dictionary<string, string> parms = null) => API.Send<List<T>>(Endpoint, "GET", null, parms);

        public Task<T> Get(int id, Dictionary<string, string> parms = null) => API.Send<T>(Endpoint + "/" + id, "GET", null, parms);

        public Task<T> Add(T item, Dictionary<string, string> parms = null) => API.Send<T>(Endpoint, "POST", item, parms);

        public Task<T> Update(int id, T item, Dictionary<string, string> parms = null) => API.Send<T>(Endpoint + "/" + id, "PUT", item, parms);
    }
}
