/*
 * Supplies the WooCommerceNET REST client used by RunCustomWoocomm, with its JSON handled by
 * Newtonsoft.Json, together with enums for API versions and HTTP request methods.
 */
using Newtonsoft.Json;
using System;
using System.Net;

namespace Woocommerce_TelreVan
{
    /// <summary>
    /// Members without an explicit value count on from the one before, so Version1 is 2, Version2
    /// is 3 and Version3 is 4.
    /// </summary>
    public enum APIVersion
    {
        /// <summary>
        /// Unknown
        /// </summary>
        Unknown = 0,

        Legacy = 1,

        Version1,

        Version2,

        Version3,

        ThirdPartyPlugins = 99
    }

    /// <summary>
    /// HTTP request method.
    /// </summary>
    public enum RequestMethod
    {
        /// <summary>
        /// Head
        /// </summary>
        HEAD = 1,

        /// <summary>
        /// Get
        /// </summary>
        GET,

        /// <summary>
        /// Post
        /// </summary>
        POST,

        /// <summary>
        /// Put
        /// </summary>
        PUT,

        /// <summary>
        /// Patch
        /// </summary>
        PATCH,

        /// <summary>
        /// Delete
        /// </summary>
        DELETE
    }

    public class MyRestAPI : WooCommerceNET.RestAPI
    {
        /// <summary>
        /// Passes every argument unchanged to the base RestAPI constructor, with null for its last
        /// parameter.
        /// </summary>
        public MyRestAPI(string url, string key, string secret,
            bool authorizedHeader = true, Func<string, string>  jsonSerializeFilter = null,
            Func<string, string> jsonDeserializeFilter = null, Action<HttpWebRequest> requestFilter = null) :
            base(url, key, secret, authorizedHeader, jsonSerializeFilter, jsonDeserializeFilter, requestFilter, null)
        {

        }

        /// <summary>
        /// Both overrides call JsonConvert with its default settings and no extra converters.
        /// </summary>
        public override T DeserializeJSon<T>(string jsonString)
        {
            return JsonConvert.DeserializeObject<T>(jsonString);
        }

        public override string SerializeJSon<T>(T t)
        {
            return JsonConvert.SerializeObject(t);
        }
    }
}
