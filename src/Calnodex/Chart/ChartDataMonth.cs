/*
 * Sums a value field per calendar month over a list of records, keyed by year * 12 + month. It
 * also tracks the range of years seen and the largest monthly total.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;

namespace Calnodex.Chart
{
    public class ChartDataMonth
    {
        public int MinYear;
        public int MaxYear;
        public decimal MaxValue;

        private void Add(DateTime d, decimal v)
        {
            // Months 1 to 12 keep keys distinct across years: Dec 2023 is 24288 and Jan 2024 is
            // 24289.
            int yymm = d.Year * 12 + d.Month;
            MinYear = Math.Min(MinYear, d.Year);
            MaxYear = Math.Max(MaxYear, d.Year);
            if (ma.ContainsKey(yymm))
            {
                ma[yymm] += v;
            } else
            {
                ma.Add(yymm, v);
            }
        }

        public void Load(Calnodex.Objs ld, string key, string value)
        {
            // Starting at the extremes lets the first date set both bounds; with no dated rows
            // they keep these values.
            MinYear = Int32.MaxValue;
            MaxYear = Int32.MinValue;
            ma.Clear();
            if (ld == null) return;
            int r = ld.Count;
            for (int i = 0; i < r; i++)
            {
                Obj o = ld[i];
                object oKey = o.GetValue(key);
                // Rows whose key field is not a DateTime are skipped, and rows in the same month
                // add up.
                if (oKey is DateTime)
                {
                    DateTime d = (DateTime) oKey;
                    object oValue = o.GetValue(value);
                    decimal v = F.CastDecimal(oValue);
                    Add(d, v);
                }
            }

            // Starting at 0 means the maximum is never negative, even if every total is.
            MaxValue = 0;
            foreach (KeyValuePair<int, decimal> x in ma)
            {
                MaxValue = Math.Max(MaxValue, x.Value);
            }
        }

        public decimal GetValue(int year, int month)
        {
            int yymm = year * 12 + month;
            if (ma.ContainsKey(yymm))
            {
                return ma[yymm];
            }
            // Months with no data read as 0.
            return 0;
        }

        // the key is year * 12 + month
        public Dictionary<int, decimal> ma = new Dictionary<int, decimal>();
    }
}
