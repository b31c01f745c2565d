/*
 * Carries a render request and its results between the host and the rendering application domain
 * as one serializable object. It also derives the cache key for a rendered result from its own
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using Velrania.Rendering.Common;

namespace Velrania.Rendering.Common
{
    /// <summary>
    /// Marked serializable so instances cross the application domain boundary by value.
    /// </summary>
    [Serializable]

    public class InterDomainData
    {
        public Error Error;
        public string Command;
        public string CommandParameter;
        public string XamlFile;
        public bool FirstLoad;
        public double Width;
        public double Height;
        public Layout Layout;
        public string Token;
        public double Scale;
        public bool LoadPartial;
        public string DataContext;
        public string Device;
        public DeliveryMode DeliveryMode;
        public bool NoJs;
        public Dictionary<string, string> Arguments;
        public Dictionary<string, string> Filters;
        public string[] CookieParameters;        
        public string RestQuery;
        public string RootPanel;
        public string Data;
        public string JSONDataContext;
        public List<DashboardImage> ImageData;
        public string CacheBaseDir;
        public double DevicePixelRatio;
        public System.Collections.Specialized.NameValueCollection CacheSettings;
        public DateTime CacheExpiration;
        public DateTime CacheDate;        
        public bool CacheValid;
        public bool AlwaysCallCtor;
        public string BrowserUserAgent;
        public string DashboardTitle;
        public string DashboardSubtitle;
        public DateTime CachedDefinitionDate;
        public DateTime CachedDataDate;
        
        
        /// <summary>
        /// Returns the key parts only when CacheSettings has "cache.enabled" containing "true" in
        /// any letter case or set to "1", as the cache itself reads it, and the data is marked valid or overrideCacheValid is set. The override
        /// form leaves out Token and BrowserUserAgent, so one entry serves every user and browser.
        /// Otherwise it returns a new GUID, a key that matches no stored entry. CacheSettings must
        /// be non-null, and so must Filters whenever the key parts are built.
        /// </summary>
        public object[] CreateCacheKey(bool overrideCacheValid = false)
        {            
            if ((CacheSettings["cache.enabled"] ?? "").ToLower().Contains("true") || CacheSettings["cache.enabled"] == "1")
            {
                if (CacheValid || overrideCacheValid)
                {
                    return overrideCacheValid
                        ? new object[] {
                            DictToString(Filters),
                            XamlFile,
                            DeliveryMode,
                            Width,
                            Height,
                            DevicePixelRatio,
                            RootPanel}
                        : new object[] {
                            DictToString(Filters),
                            XamlFile,
                            Token,
                            BrowserUserAgent,
                            DeliveryMode,
                            Width,
                            Height,
                            DevicePixelRatio,
                            RootPanel };
                }
            }

            return new object[] { Guid.NewGuid().ToString() };
        }

        /// <summary>
        /// Pairs are concatenated in enumeration order with no separator, so {a: bc} and {ab: c}
        /// both give "abc".
        /// </summary>
        private object DictToString(Dictionary<string, string> dictionary)
        {
            var val = string.Empty;
            foreach (var item in dictionary)
            {
                val += item.Key + item.Value;
            }
            return val;
        }
    }

    
}
