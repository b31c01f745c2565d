/*
 * Plain record for a script runtime build: id, description, version, build time, and two
 * string-to-string maps, Mobile and Web.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Server.Core
{
    public class JsRuntime
    {
        public string Id { get; set; }
        public string  Description { get; set; }
        public string Version { get; set; }
        public DateTime BuildTime { get; set; }
        public Dictionary<string,string> Mobile { get; set; }
        public Dictionary<string, string> Web { get; set; }
    }
}
