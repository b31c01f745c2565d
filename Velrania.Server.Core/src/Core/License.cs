/*
 * Plain licence record with serial, customer, date, SKU, version and a Restrictions field; the
 * constructor creates that map, so it starts empty rather than null.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Velrania.Server.Core
{
    public class License
    {

        public string Serial { get; set; }
        public string Customer { get; set; }
        public DateTime Date { get; set; }
        public string SKU { get; set; }
        public string Version { get; set; }
        public IDictionary<string, object> Restrictions;

        public License()
        {
            Restrictions = new Dictionary<string, object>();
        }
    }
}
