/*
 * Subclasses the WooCommerceNET RestAPI so that request and response bodies go through
 * Newtonsoft.Json with its default settings.
 */
using System;
using System.Net;
using Newtonsoft.Json;
using WooCommerceNET;

namespace Woocommerce_Valvirel_Integration
{
    public class MyRestAPI : RestAPI
    {
        /// <summary>
        /// Every option is forwarded to the base constructor unchanged, and null is passed as its
        /// final argument.
        /// </summary>
        public MyRestAPI(String url, string key, string secret,
            bool authorizedHeader = true, Func<string, string> jsonSerializeFilter = null,
            Func<string, string> jsonDeserializeFilter = null,
           Action<HttpWebRequest> requestFilter = null) :
            base(url, key, secret, authorizedHeader, jsonSerializeFilter, jsonDeserializeFilter, requestFilter, null) 
             {
        }

        /// <summary>
        /// Converts both ways with no filters of its own.
        /// </summary>
        public override T DeserializeJSon<T>(string jsonString)
        {
            T retObj = JsonConvert.DeserializeObject<T>(jsonString);
            return retObj;
        }

        public override string SerializeJSon<T>(T t)
        {
            string jsonString = JsonConvert.SerializeObject(t);
            return jsonString;
        }
    }
}
