/*
 * Learns, for numeric keys, how often each value was seen, then answers a query for any key with a
 * text distribution of those values in percent. Add accumulates weighted counts per key and marks
 * the model dirty. Detect rebuilds the sorted keys and their midpoints when dirty, then either
 * reports one key's distribution or blends the two nearest keys linearly. ShowResult turns a count
 * map into 'value pct%;' text.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Calnodex.AI
{
    public class DecisionLinear {
        public List<decimal> Keys = new List<decimal>();
        private List<decimal> Border = new List<decimal>();
        private Dictionary<decimal, int> KeyFrequency = new Dictionary<decimal,int>();
        /// <summary>
        /// Per key, maps each observed value to its summed weight; ShowResult reads these counts.
        /// </summary>
        private Dictionary<decimal, Dictionary<object, int>> KeyFrequencyKind = new Dictionary<decimal, Dictionary<object, int>>();

        /// <summary>
        /// Set by every Add so that the next Detect sorts Keys and recomputes Border before using
        /// them.
        /// </summary>
        private bool _FlagBuild = false;
        public void Add(decimal key, object value) {
            Add(key, value, 1);
        }
        
        /// <summary>
        /// A repeated key and value pair sums its weights; a new key starts its own value map
        /// holding just this entry.
        /// </summary>
        public void Add(decimal key, object value, int weight) {
            Dictionary<object, int> d;
            if (Keys.Contains(key)) {
                KeyFrequency[key] += weight;

                d = KeyFrequencyKind[key];
                if (d.ContainsKey(value)) {
                    d[value] += weight;
                }
                else {
                    d.Add(value, weight);
                }
            }
            else {
                KeyFrequency.Add(key, weight);
                Keys.Add(key);

                d = new Dictionary<object, int>();
                d.Add(value, weight);
                KeyFrequencyKind.Add(key, d);
            }

            _FlagBuild = true;
        }

        /// <summary>
        /// Border[i] is the midpoint between Keys[i] and Keys[i+1], so Border has one fewer entry
        /// than Keys; keys 10 and 20 give a border of 15.
        /// </summary>
        public void Build() {
            Border.Clear();
            Keys.Sort();
            for (int i = 1; i < Keys.Count; i++) {
                decimal d1 = Keys[i - 1];
                decimal d2 = Keys[i];
                Border.Add(d1 + (d2 - d1) / 2m);
            }
            _FlagBuild = false;
        }

        public String Detect(decimal key) {
            if (_FlagBuild) {
                Build();
            }
            if (Keys.Count == 0) {
                return "No Data to detect";
            }
            if (KeyFrequencyKind.ContainsKey(key)) {
                Dictionary<object, int> d = KeyFrequencyKind[key];
                return ShowResult(d, 1m);
            }
            // A key below the smallest or above the largest key takes that end key's distribution
            // unblended.
            if (key < Keys[0]) {
                return ShowResult(KeyFrequencyKind[Keys[0]], 1m);
            }
            if (key > Keys[Keys.Count - 1]) {
                return ShowResult(KeyFrequencyKind[Keys[Keys.Count - 1]], 1m);
            }
            // The first border above the key places it near Keys[i]; the code then blends Keys[i]
            // with the neighbour on the key's side, weighting that neighbour by the key's relative
            // distance toward it.
            for (int i = 0; i < Border.Count; i++) {
                if (key < Border[i]) {
                    decimal k2 = Keys[i];
                    if (key < k2) {
                        if (i > 0) {
                            decimal k1 = Keys[i - 1];
                            decimal pK1 = (key - k1) / (k2 - k1);
                            return ShowResult(KeyFrequencyKind[k2], pK1) + ShowResult(KeyFrequencyKind[k1], 1 - pK1);
                        }
                        else {
                            return ShowResult(KeyFrequencyKind[k2], 1m);
                        }
                    }
                    else {
                        // With keys 10 and 20, key 12 stops at border 15 with k2 = 10 and k3 = 20,
                        // so pK3 = 0.2 and the text gives 10's values at 80 percent and 20's at 20
                        // percent.
                        if (i < Keys.Count - 1) {
                            decimal k3 = Keys[i + 1];
                            decimal pK3 = (key - k2) / (k3 - k2);
                            return ShowResult(KeyFrequencyKind[k2], 1 - pK3) + ShowResult(KeyFrequencyKind[k3], pK3);
                        }
                        else {
                            return ShowResult(KeyFrequencyKind[k2], 1m);
                        }
                    }
                }
            }
            // Reached when the key is at or past the last midpoint, for example 17 with keys 10
            // and 20, and reports only the highest key.
            return ShowResult(KeyFrequencyKind[Keys[Keys.Count - 1]], 1m);
        }

        /// <summary>
        /// Each value's share is its count over the map total, times weight, times 100; counts 3
        /// and 1 give 75 and 25 at weight 1, or 15 and 5 at weight 0.2.
        /// </summary>
        private String ShowResult(Dictionary<object, int> d, decimal weight) {
            int total = 0;
            foreach (KeyValuePair<object, int> kvp in d) {
                total += kvp.Value;
            }
            StringBuilder sb = new StringBuilder();
            decimal mo;
            foreach (KeyValuePair<object, int> kvp2 in d) {
                mo = ((decimal)kvp2.Value * weight / total)*100;
                sb.Append(kvp2.Key + " " + mo + "%; ");
            }
            // Only the trailing space is trimmed, so each result ends in ';' and two blended
            // results join with no space between them.
            return sb.ToString().TrimEnd(' ');
        }
    }
}
