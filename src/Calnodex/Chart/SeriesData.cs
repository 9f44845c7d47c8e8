/*
 * Holds one chart series as parallel lists: Value, Point labels and Item stay index-aligned
 * through the Add overloads and through the sort and reverse methods, which return new series.
 * Calculate scales the values into DrawValue lengths for a given size, against either this series'
 * maximum or a shared one. FormatValue turns the values into label text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calnodex.Chart
{
    public class SeriesData
    {

        public string Name = "";

        public List<decimal> Value = new List<decimal>();
        public List<string> Point = new List<string>();
        public List<object> Item = new List<object>();
        /// <summary>
        /// Filled only by Calculate; Clear leaves it as it was and the copying methods do not carry
        /// it over.
        /// </summary>
        public List<float> DrawValue = new List<float>();

        /// <summary>
        /// Set by Calculate and GetMaxValue, and left at decimal.MinValue when Value is empty.
        /// </summary>
        public decimal MaxValue = 0;
        public void Add(string key, decimal value)
        {
            this.Value.Add(value);
            this.Point.Add(key);
            this.Item.Add(null);
        }

        public void Add(string key, decimal value , object item)
        {
            this.Value.Add(value);
            this.Point.Add(key);
            this.Item.Add(item);
        }

        /// <summary>
        /// DrawValue is not cleared here, so Calculate must run again after the series is refilled.
        /// </summary>
        public void Clear()
        {
            this.Value.Clear();
            this.Point.Clear();
            this.Item.Clear();
        }
        /// <summary>
        /// Scales so the largest value maps to size: values 5 and 10 with size 100 give a factor of
        /// 10 and draw values 50 and 100. A zero maximum yields all-zero draw values and skips the
        /// division.
        /// </summary>
        public void Calculate(float size)
        {
            MaxValue = decimal.MinValue;
            foreach (decimal d in Value)
            {
                MaxValue = Math.Max(d, MaxValue);
            }
            if (MaxValue == 0)
            {
                this.DrawValue.Clear();
                foreach (decimal d in this.Value)
                {
                    F.ToFloat(d);
                    DrawValue.Add(0);
                }
            }
            else
            {
                float happend = F.ToFloat((decimal)size / MaxValue);
                this.DrawValue.Clear();
                foreach (decimal d in this.Value)
                {
                    float value = F.ToFloat(d);
                    this.DrawValue.Add(value * happend);
                }
            }

        }
        /// <summary>
        /// Uses a maximum supplied by the caller so several series share one scale; a zero maximum
        /// returns early and leaves DrawValue unchanged.
        /// </summary>
        public void Calculate(float size, decimal maxValue)
        {
            if (maxValue == 0)
            {
                return;
            }
            float happend = F.ToFloat((decimal)size / maxValue);
            this.DrawValue.Clear();
            foreach (decimal d in this.Value)
            {
                float value = (float)d;
                this.DrawValue.Add(value * happend);
            }
        }

        public decimal GetMaxValue()
        {
            MaxValue = decimal.MinValue;
            foreach (decimal d in Value)
            {
                MaxValue = Math.Max(d, MaxValue);
            }
            return MaxValue;
        }

        /// <summary>
        /// Sorts a list of indices by descending value, then copies the three aligned lists through
        /// it into a new series. List.Sort is unstable, so equal values may come out in any order.
        /// </summary>
        public SeriesData SortValue()
        {
            List<int> keys = new List<int>();
            for (int i = 0; i < this.Value.Count; i++)
            {
                keys.Add(i);
            }
            keys.Sort((int a, int b) =>
            {
                decimal ca = Value[a];
                decimal cb = Value[b];
                if (ca == cb)
                {
                    return 0;
                }
                if (cb > ca)
                {
                    return 1;
                }
                return -1;
            });
            SeriesData nw = new SeriesData();
            nw.Name = this.Name;
            for (int i = 0; i < this.Value.Count; i++)
            {
                int r = keys[i];
                nw.Value.Add(this.Value[r]);
                nw.Point.Add(this.Point[r]);
                nw.Item.Add(this.Item[r]);
            }
            return nw;
        }
        /// <summary>
        /// Ascending by label with string.CompareTo, which compares by culture.
        /// </summary>
        public SeriesData SortPoint()
        {
            List<int> keys = new List<int>();
            for (int i = 0; i < this.Value.Count; i++)
            {
                keys.Add(i);
            }
            keys.Sort((int a, int b) =>
            {
                return Point[a].CompareTo(Point[b]);
            });
            SeriesData nw = new SeriesData();
            nw.Name = this.Name;
            for (int i = 0; i < this.Value.Count; i++)
            {
                int r = keys[i];
                nw.Value.Add(this.Value[r]);
                nw.Point.Add(this.Point[r]);
                nw.Item.Add(this.Item[r]);
            }
            return nw;
        }
        public SeriesData Revert()
        {
            SeriesData nw = new SeriesData();
            nw.Name = this.Name;
            for (int i = 0; i < this.Value.Count; i++)
            {
                int r = this.Value.Count - 1 - i;
                nw.Value.Add(this.Value[r]);
                nw.Point.Add(this.Point[r]);
                nw.Item.Add(this.Item[r]);
            }
            return nw;
        }
        /// <summary>
        /// With "short", each value goes through F.ToKMBNumber; any other text is used as a
        /// composite format string such as "{0:N2}", under the current culture.
        /// </summary>
        public string[] FormatValue(string format)
        {
            List<string> vlist = new List<string>();
            if (format == "short")
            {
                foreach (decimal d in Value)
                {
                    vlist.Add(F.ToKMBNumber(d));
                }
                return vlist.ToArray();
            }
            foreach (decimal d in Value)
            {
                vlist.Add(string.Format(format, d));
            }
            return vlist.ToArray();
        }
    }
}
