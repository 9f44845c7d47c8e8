/*
 * Keeps a per-path deadline set TimeAdd milliseconds after the most recent Add. Check becomes true
 * once that deadline has passed. ListFile keeps first-added order for All. Delete drops the path
 * from both.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calnodex
{
    public static class FileTimeout
    {
        private static Dictionary<string, DateTime> TimeCheck = new Dictionary<string, DateTime>();
        private static List<string> ListFile = new List<string>();
        public static int TimeAdd = 10000;

        public static void Add(string path)
        {
            try
            {

                // Re-adding a known path only pushes its deadline later, and its place in ListFile
                // is unchanged.
                if (TimeCheck.ContainsKey(path))
                {
                    TimeCheck[path] = DateTime.Now.AddMilliseconds(TimeAdd);
                }
                else
                {
                    TimeCheck.Add(path, DateTime.Now.AddMilliseconds(TimeAdd));
                    ListFile.Add(path);
                }
            }
            catch { }
        }

        public static bool Check(string path)
        {
            // Paths never added, or already deleted, always report false.
            if (TimeCheck.ContainsKey(path) && TimeCheck[path] < DateTime.Now) return true;
            return false;
        }

        public static void Delete(string path)
        {
            if (TimeCheck.ContainsKey(path))
            {
                TimeCheck.Remove(path);
                ListFile.Remove(path);
            }
        }

        public static string[] All()
        {
            return ListFile.ToArray();
        }
    }
}
