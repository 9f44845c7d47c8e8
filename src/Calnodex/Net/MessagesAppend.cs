/*
 * Stores all appended contents in one growing text pool and records, for each content, the offset
 * where it begins, its time and its source, in parallel lists indexed by track number. Get returns
 * everything from a track's start to the end of the pool, so a reader holding an older track
 * receives all later contents joined together. Track 0 is a placeholder with offset 0, an empty
 * source and the time it was set; the constructor and Reset both create it.
 */
using System;
using System.Text;
using System.Collections.Generic;
namespace Calnodex.Net
{
    public class MessagesAppend : Messages
    {
        System.Text.StringBuilder Pool = new StringBuilder();
        System.Collections.Generic.List<int> Starts = new List<int>();

        public MessagesAppend()
        {
            Starts.Add(0);
            this.Lasts.Add(System.DateTime.Now);
            this.Sources.Add("");
            this.Mode = "append";
        }

        public override void Add(String source, String content)
        {
            // The offset is recorded before the append, so it marks where this content begins.
            // Example: after "ab" and then "cde", Starts is 0,0,2; Get(2) is "cde" and Get(1) is
            // "abcde".
            Starts.Add(Pool.Length);
            this.Lasts.Add(System.DateTime.Now);
            this.Sources.Add(source);
            Pool.Append(content);
        }

        public override String Reset(string code)
        {
            // Clearing requires the matching Code; with any other code nothing changes and "Error"
            // is returned.
            if (this.Code == code)
            {
                Pool = new StringBuilder();
                Starts.Clear();
                Starts.Add(0);
                Lasts.Clear();
                Sources.Clear();
                this.Lasts.Add(System.DateTime.Now);
                this.Sources.Add("");
                return "OK";
            }
            else
                return "Error";
        }

        public override String Get(int track)
        {
            try
            {
                // An empty pool or a track at or past Count gives an empty string; a negative
                // track makes the indexer throw, and the error is caught and logged.
                if ((Pool.Length > 0) && (track < Starts.Count))
                    return Pool.ToString().Substring((int)Starts[track]);
            }
            catch (Exception ee)
            {
                Console.WriteLine("Error:" + ee.Message);
            }
            return "";
        }

        public DateTime GetTime(int track)
        {
            if (track < Lasts.Count)
                return Lasts[track];
            else
                return System.DateTime.Now;
        }

        public String GetSource(int track)
        {
            if (track < Sources.Count)
                return Sources[track];
            else
                return "";
        }
        /// <summary>
        /// Count is the track number the next Add will use, so passing it to Get later returns only
        /// contents added after this call.
        /// </summary>
        public override int GetTrack()
        {
            return Starts.Count;
        }
    }
}
