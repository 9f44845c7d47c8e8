/*
 * Groups figures by key for a chart, keeping per key the total, count, largest and smallest value,
 * with Keys in first-seen order. Load rebuilds it from a list. The CalA methods then scale each
 * key's total into A against a given height, and the Sort methods reorder Keys.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using Calnodex.Chart;
using Calnodex;

namespace Calnodex.Chart
{
    public class ChartData
    {
        public Dictionary<string, float> Values = new Dictionary<string, float>();
        public Dictionary<string, float> Maxs = new Dictionary<string, float>();
        public Dictionary<string, float> Mins = new Dictionary<string, float>();
        public Dictionary<string, float> Counts = new Dictionary<string, float>();
        public List<string> Keys = new List<string>();
        /// <summary>
        /// Max and Min start at opposite extremes so the first comparison replaces them; Clear
        /// resets them but MaxMin does not.
        /// </summary>
        public float Max = float.MinValue;
        public float Min = float.MaxValue;
        public float MaxTotal = float.MinValue;

        public Dictionary<string, float> A = new Dictionary<string, float>();

        public void Load(ListDic data, string key,string value)
        {
            Clear();
            for (int i = 0, k = data.Keys.Count; i < k; i++)
            {
                Obj li = (Obj)data.GetAt(i);
                string key1 = F.ToValueString(li.GetValue(key));
                object value1 = li.GetValue(value);
                Add(key1, value1);
            }
        }
        /// <summary>
        /// A new key starts with total, max and min equal to the value and a count of 1. Adding 3
        /// then 7 under "x" gives total 10, count 2, max 7 and min 3.
        /// </summary>
        public void Add(string key, object value)
        {
            float value1 = F.ToFloat(value);
            if (Values.ContainsKey(key))
            {
                Values[key] += value1;
                Counts[key] += 1;
                if (value1 > Maxs[key])
                {
                    Maxs[key] = value1;
                }
                if (value1 < Mins[key])
                {
                    Mins[key] = value1;
                }
            }
            else
            {
                Values.Add(key, value1);
                Maxs.Add(key, value1);
                Mins.Add(key, value1);
                Counts.Add(key, 1);
                Keys.Add(key);
            }
        }
        public void Clear()
        {
            Values.Clear();
            Keys.Clear();
            Maxs.Clear();
            Mins.Clear();
            Counts.Clear();
            Max = float.MinValue;
            Min = float.MaxValue;
        }
        public void MaxMin()
        {
            foreach (KeyValuePair<string, float> item in Maxs)
            {
                Max = Math.Max(item.Value, Max);
            }
            foreach (KeyValuePair<string, float> item in Mins)
            {
                Min = Math.Min(item.Value, Min);
            }
        }
        public void MaxT()
        {
            MaxTotal = float.MinValue;
            foreach (KeyValuePair<string, float> item in Values)
            {
                MaxTotal = Math.Max(item.Value, MaxTotal);
            }
        }

        /// <summary>
        /// The factor is height over the largest total: with height 200, totals 50 and 100 become
        /// 100 and 200. A largest total of zero gives an infinite or NaN factor.
        /// </summary>
        public void CalA(float height)
        {
            MaxT();
            float C = height / MaxTotal;
            A.Clear();
            for (int i = 0; i < Keys.Count; i++)
            {
                string val = Keys[i];
                A.Add(val, Values[val] * C);
            }
        }
        public void CalA10(float height)
        {
            MaxT();
            // Dividing by m10 leaves headroom: with height 200, a largest total of 120 divides by
            // 1000, so 120 becomes 24.
            float C = height / m10(MaxTotal);
            A.Clear();
            for (int i = 0; i < Keys.Count; i++)
            {
                string val = Keys[i];
                A.Add(val, Values[val] * C);
            }
        }
        public void CalAB(float height)
        {
            MaxMin();
            float C = height / m10(Max);
            float B = m10(Min);
            A.Clear();
            for (int i = 0; i < Keys.Count; i++)
            {
                string val = Keys[i];
                A.Add(val, Values[val] * C);
            }
        }

        /// <summary>
        /// Returns the smallest power of ten not below n, starting at 1: 1 for n up to 1, 100 for
        /// 100, and 1000 for 101.
        /// </summary>
        private float m10(float n)
        {
            float m = 1;
            for (; m < n; m *= 10)
            {
            }
            return m;
        }

        public void SortName()
        {
            Keys.Sort();
        }
        public void SortValue()
        {
            // Sorts by descending total. The difference is cut to an int, so totals closer than 1
            // compare equal.
            Keys.Sort((a, b) => (int)(Values[b] - Values[a]));
        }
    }
}
