/*
 * The base of a message pool that clients read by track number (MessagesAppend): for each track
 * the time it was added (Lasts) and who sent it (Sources), the pool's Mode and the Code that
 * Reset must be given. A plain pool keeps each message on its own: Get(track) gives that one
 * message, GetTrack the number of tracks, the next one a client will ask for.
 */
using System;
using System.Collections.Generic;

namespace Calnodex.Net
{
    public class Messages
    {
        public List<DateTime> Lasts = new List<DateTime>();
        public List<string> Sources = new List<string>();
        public string Mode = "";
        /// <summary>
        /// The code Reset must be given to empty the pool.
        /// </summary>
        public string Code = "";
        private List<string> Items = new List<string>();

        public virtual void Add(string source, string content)
        {
            Lasts.Add(DateTime.Now);
            Sources.Add(source);
            Items.Add(content);
        }

        /// <summary>
        /// Empties the pool when code matches Code and gives "OK", else "Error".
        /// </summary>
        public virtual string Reset(string code)
        {
            if (Code != code)
            {
                return "Error";
            }
            Items.Clear();
            Lasts.Clear();
            Sources.Clear();
            return "OK";
        }

        public virtual string Get(int track)
        {
            if (track >= 0 && track < Items.Count)
            {
                return Items[track];
            }
            return "";
        }

        public virtual int GetTrack()
        {
            return Items.Count;
        }
    }
}
