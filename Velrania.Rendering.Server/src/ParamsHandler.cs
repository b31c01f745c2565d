/*
 * Collects a request's dashboard arguments from configuration, cookies and request values, and
 * writes selected arguments back as cookies. ProcessRequest merges four sources, later ones
 * winning: web.config defaults, read-only cookies, read-write cookies, then request values. It
 * cleans every value. Cookie and request names come from comma-separated app settings, so only
 * configured names are ever read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Velrania.Rendering.Common;

namespace Velrania.Rendering.Server
{
    class ParamsHandler
    {
        /// <summary>
        /// Chooses the web.config default list: extrainitparams when true, extrawpfargs when false.
        /// </summary>
        private bool _forSilverlight;

        public ParamsHandler(bool forSilverlight)
        {
            _forSilverlight = forSilverlight;
        }

        /// <summary>
        /// With web.config region=east and a request value region=west, the result holds west.
        /// Every merged value is trimmed and passed through Utils.CleanParam before it is returned.
        /// </summary>
        public Dictionary<string,string> ProcessRequest(HttpContext context)
        {
            Dictionary<string, string> queryStringParams = GetQueryStringParams(context);
            Dictionary<string, string> cookieParamsRW = GetRWCookieParams(context);
            Dictionary<string, string> cookieParamsRO = GetROCookieParams(context);
            
            Dictionary<string, string> webconfigParams = ( _forSilverlight?
                                                            GetWebConfigParams("extrainitparams") :
                                                            GetWebConfigParams("extrawpfargs") );

            Dictionary<string, string> combinedParameters = new Dictionary<string, string>();
            Dictionary<string, string> sanitizedParameters = new Dictionary<string, string>();

                       
            foreach (string key in webconfigParams.Keys)
            {
                combinedParameters[key] = webconfigParams[key];
            }

            foreach (string key in cookieParamsRO.Keys)
            {
                combinedParameters[key] = cookieParamsRO[key];
            }

            foreach (string key in cookieParamsRW.Keys)
            {
                combinedParameters[key] = cookieParamsRW[key];
            }

            foreach (string key in queryStringParams.Keys)
            {
                combinedParameters[key] = queryStringParams[key];
            }

            StringBuilder tokenbuilder = new StringBuilder();
            foreach (string key in combinedParameters.Keys)
            {
                string value = combinedParameters[key].Trim();
                value = Utils.CleanParam(value);

                sanitizedParameters[key] = value;
            }

            return sanitizedParameters;
        }

        /// <summary>
        /// Writes the read-write cookie names from cookieargparams back to the browser. An empty
        /// value removes any cookie of that name already queued on the response; any other value
        /// sets it. Nothing happens when cookieargparams is not configured.
        /// </summary>
        public void ProcessResponse(Dictionary<string,string> responseParameters, HttpContext context)
        {
            string responseCookieParams = Utils.AppSetting("cookieargparams");
            if (string.IsNullOrEmpty(responseCookieParams))
            {
                return;
            }

            string[] cookieParams = responseCookieParams.Split(',');
            foreach (string cookieParam in cookieParams)
            {
                string paramValue = responseParameters[cookieParam];
                if (string.IsNullOrEmpty(paramValue))
                {
                    if (context.Response.Cookies.AllKeys.Contains(cookieParam))
                    {
                        context.Response.Cookies.Remove(cookieParam);
                    }
                }
                else
                {
                    context.Response.SetCookie(new HttpCookie(cookieParam, paramValue));
                }
            }
        }

        /// <summary>
        /// Joins arguments as key=value pairs separated by commas, URL-encoding values but not
        /// keys. Entries a → x y and b → 1 give a=x+y,b=1, with pairs in dictionary order. An empty
        /// dictionary gives an empty string.
        /// </summary>
        public string ConvertArgumentsToUrlEncodedInitParam(Dictionary<string,string> arguments)
        {
            StringBuilder initParams = new StringBuilder();

            foreach (string key in arguments.Keys)
            {
                initParams.Append(key);
                initParams.Append("=");
                initParams.Append(HttpUtility.UrlEncode(arguments[key]));
                initParams.Append(",");
            }

            // Drops the trailing comma left by the loop.
            if (initParams.Length > 0)
            {
                initParams.Remove(initParams.Length - 1, 1);
            }

            return initParams.ToString();
        }

        /// <summary>
        /// A configured name missing from the request cookies still gets an empty value, so it
        /// overrides a web.config default with an empty string.
        /// </summary>
        private Dictionary<string, string> GetRWCookieParams(HttpContext context)
        {
            Dictionary<string, string> cookieParams = new Dictionary<string, string>();
            string cookieParamList = Utils.AppSetting("cookieargparams");

            if (string.IsNullOrEmpty(cookieParamList))
            {
                return cookieParams;
            }

            string[] cookieKeys = cookieParamList.Split(',');

            foreach(string key in cookieKeys)
            {
                if (context.Request.Cookies.AllKeys.Contains(key))
                {
                    cookieParams.Add(key,context.Request.Cookies[key].Value);
                }
                else
                {
                    cookieParams.Add(key, string.Empty);
                }
            }

            return cookieParams;
        }

        /// <summary>
        /// Works like GetRWCookieParams for the names in cookiereadonlyargparams; ProcessResponse
        /// writes back only names from cookieargparams.
        /// </summary>
        private Dictionary<string, string> GetROCookieParams(HttpContext context)
        {
            Dictionary<string, string> cookieParams = new Dictionary<string, string>();
            string cookieParamList = Utils.AppSetting("cookiereadonlyargparams");

            if (string.IsNullOrEmpty(cookieParamList))
            {
                return cookieParams;
            }

            string[] cookieKeys = cookieParamList.Split(',');

            foreach (string key in cookieKeys)
            {
                if (context.Request.Cookies.AllKeys.Contains(key))
                {
                    cookieParams.Add(key, context.Request.Cookies[key].Value);
                }
                else
                {
                    cookieParams.Add(key, string.Empty);
                }
            }

            return cookieParams;
        }

        /// <summary>
        /// Only non-empty values are kept, so an absent value does not override lower sources. The
        /// HttpRequest indexer looks in the query string, form, cookies and server variables, in
        /// that order.
        /// </summary>
        private Dictionary<string, string> GetQueryStringParams(HttpContext context)
        {
            Dictionary<string, string> queryStringParams = new Dictionary<string, string>();
            string paramList = Utils.AppSetting("argparamfromquery");

            if (string.IsNullOrEmpty(paramList))
            {
                return queryStringParams;
            }

            string[] sParamList = paramList.Split(',');

            foreach(string key in sParamList)
            {
                string value = context.Request[key];
                if (!string.IsNullOrEmpty(value))
                {
                    queryStringParams.Add(key,value);
                }
            }

            return queryStringParams;
        }

        /// <summary>
        /// Parses comma-separated name=value pairs. Entries with an empty name are skipped, so
        /// a=1,,b=2 yields a and b, and text after a second equals sign is dropped, so k=a=b gives
        /// k → a.
        /// </summary>
        private Dictionary<string, string> GetWebConfigParams(string key)
        {
            Dictionary<string, string> paramsFromWebconfig = new Dictionary<string, string>();

            string paramlist = Utils.AppSetting(key);

            string[] temp_pairs = paramlist.Split(',');

            foreach (string pair in temp_pairs)
            {
                string[] pair_elements = pair.Split('=');
                if (!string.IsNullOrEmpty(pair_elements[0]))
                {
                    paramsFromWebconfig.Add(pair_elements[0], pair_elements.Length > 1 ? pair_elements[1] : string.Empty);
                }
            }

            return paramsFromWebconfig;
        }        
    }
}
