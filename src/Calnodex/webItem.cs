/*
 * A case-insensitive string dictionary that also carries a timestamp, user name, script text and
 * event list; its indexer returns null for a missing key instead of throwing and adds the key on
 * assignment, and its text form lists entries one per line.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calnodex
{
    public class WebItem : Dictionary<string, string>
    {
        public DateTime Last = DateTime.Now;
        public string Username = "";

        public string ClientScript = "";

        public List<string> Events = new List<string>();

        /// <summary>
        /// Lookups ignore case under the invariant culture, so "Name" and "NAME" address one entry.
        /// </summary>
        public WebItem()
            : base(StringComparer.InvariantCultureIgnoreCase)
        {

        }

        public new string this[string key]
        {
            get
            {
                if (this.ContainsKey(key))
                {
                    string value = "";
                    this.TryGetValue(key, out value);
                    return value;
                }
                return null;
            }
            set
            {
                if (this.ContainsKey(key))
                {
                    base[key] = value;
                }
                else
                {
                    this.Add(key, value);
                }
            }
        }



        public override string ToString()
        {
            // With 100 or more entries, only a count message is returned instead of the listing.
            if (this.Count < 100)
            {
                string result = "";
                foreach (var item in this)
                {
                    result += item.Key + ":" + item.Value + "\r\n";
                }

                return result.TrimEnd(new char[] { '\r', '\n' });

            }
            else
            {
                return "To Many Item...(" + this.Count + ")";
            }
        }
    }
}
