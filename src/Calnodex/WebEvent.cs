/*
 * Keeps a message log for one session that clients poll by position. Each Fire appends text and
 * bumps Track, so Track equals the log length and a log index doubles as a track number; Get
 * returns the entries a client has not yet seen. Flash, one-time and status messages are never
 * removed but blanked to empty strings, which keeps positions stable, and Get skips blanks.
 * FireAll and FireApp route content to other sessions found through Session's pools.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Calnodex;
using Calnodex.F0;

namespace Calnodex {
    public class WebEvent {
        /// <summary>
        /// Number of entries fired since the last Clear; it equals ChangeLog.Count.
        /// </summary>
        public int Track = 0;
        public Boolean IsGuest = false;
        public Boolean IsLocal = false;
        public Action MyAction = null;
        public string Key = "";
        public Obj Data = new Obj("Event");
        List<string> ChangeLog = new List<string>();
        public DateTime Last = DateTime.Now;
        public string UserName = "";
        public string Name = "";
        public Dictionary<string, Action> ShareAction = new Dictionary<string, Action>();
        public Dictionary<string, Obj> Config = new Dictionary<string, Obj>();
        public List<String> JoinSession = new List<String>();
        public List<String> Roles = new List<String>();
        public Dictionary<String, String> AppSessions = new Dictionary<String, string>();
        /// <summary>
        /// Maps a status key to the log index of its latest entry, so FireStatus can blank the
        /// earlier one.
        /// </summary>
        Dictionary<string, int> StatusFlag = new Dictionary<string, int>();
        /// <summary>
        /// Dead1 and Dead2 are parallel lists holding each flash message's log index and the moment
        /// it expires.
        /// </summary>
        List<int> Dead1 = new List<int>();
        /// <summary>
        /// Log indexes of one-time messages, which are blanked at the end of the next Get that gets
        /// past the early return.
        /// </summary>
        List<int> One = new List<int>();
        List<DateTime> Dead2 = new List<DateTime>();

        /// <summary>
        /// The caller passes the Track it last saw; the reply starts with 'Name:Track' and a
        /// separator, then lists every non-blank entry from that index on. A caller at 3 with Track
        /// now 5 receives entries 3 and 4, and an equal track returns empty text at once.
        /// </summary>
        public string Get (int track) {
            if (track == Track) {
                return "";
            }
            StringBuilder sb = new StringBuilder();
            if (Name == "chat") {
                Console.WriteLine("check");
            }
            sb.Append(Name + ":" + Track + NetData.EventPack);
            // Expired flash messages are blanked before the copy so they are not sent.
            CheckDeadMessage();
            if (track < Track) {
                // A negative track is treated as 0 and resends the whole surviving log; a track
                // above Track sends only the header.
                for (int i = track < 0 ? 0 : track; i < ChangeLog.Count; i++) {
                    string s = ChangeLog[i];
                    if (s.Length > 0) {
                        sb.Append(s + NetData.EventPack);
                    }
                }
            }
            // One-time entries are blanked only after this reply has copied them, so this reply
            // still carries them but no later Get does.
            CheckOneMessage();
            return sb.ToString();
        }

        public string Info () {
            return Name + ":" + Track;
        }

        /// <summary>
        /// Replaces any earlier session for this app key and announces the link with a 'listen'
        /// message in this log.
        /// </summary>
        public void AddApp (string key, string session) {
            if (AppSessions.ContainsKey(key)) {
                AppSessions.Remove(key);
            }
            AppSessions.Add(key, session);
            Obj n = new Obj("listen");
            n.SetValue("name", key);
            n.SetValue("session", session);
            this.Fire(n.ID + ":" + F.ToJSON(n));
        }

        /// <summary>
        /// One line per app with the linked session's name, key and Track, or CLOSE when that
        /// session is no longer in the pool.
        /// </summary>
        public string AppInfo () {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> kvp in AppSessions) {
                Obj n = new Obj(kvp.Key);
                n.SetValue("app", kvp.Key);
                if (Session.SessionPool.ContainsKey(kvp.Value)) {
                    WebEvent we = Session.SessionPool[kvp.Value];
                    n.SetValue("name", we.Name);
                    n.SetValue("session", kvp.Value);
                    n.SetValue("track", we.Track);
                    sb.Append(n.ID + ":" + F.ToJSON(n));
                }
                else {
                    sb.Append("CLOSE");
                }
                sb.Append("\r\n");
            }
            return sb.ToString();
        }


        public String GetObj () {
            return F.ToObjString(this.Data);
        }

        public void Fire (string content) {
            try {
                this.ChangeLog.Add(content);
                this.Track++;
                this.Last = DateTime.Now;
            }
            catch { };
        }

        public void FireMessage (string key, string name, object value) {
            Obj o = new Obj(key);
            o.SetValue(name, value);
            Fire(key + ":" + F.ToJSON(o));
        }

        public void FireFlashMessage (string key, string name, object value, int timespan) {
            FireMessage(key, name, value);
            // The expiry time and the new entry's index are added as a pair; CheckDeadMessage
            // blanks the entry once that time has passed.
            Dead2.Add(DateTime.Now.AddMilliseconds(timespan));
            Dead1.Add(ChangeLog.Count - 1);
        }

        public void FireOneTimeMessage (string key, string name, object value) {
            FireMessage(key, name, value);
            One.Add(ChangeLog.Count - 1);
        }

        void CheckDeadMessage () {
            if (Dead2.Count > 0) {
                // Walks backwards so that RemoveAt does not shift entries still to be checked.
                for (int i = Dead2.Count - 1; i >= 0; i--) {
                    if (Dead2[i] <= DateTime.Now) {
                        int cc = Dead1[i];
                        if (ChangeLog.Count > cc) {
                            ChangeLog[cc] = "";
                        }
                        Dead2.RemoveAt(i);
                        Dead1.RemoveAt(i);
                    }
                }
            }
        }

        void CheckOneMessage () {
            if (One.Count > 0) {
                for (int i = One.Count - 1; i >= 0; i--) {
                    int index = One[i];
                    if (ChangeLog.Count > index) {
                        ChangeLog[index] = "";
                    }
                    One.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Only the latest message per key stays visible: the earlier entry is blanked, the new one
        /// is fired, and its index is recorded.
        /// </summary>
        public void FireStatus (string key, string name, object value) {
            if (StatusFlag.ContainsKey(key)) {
                int oi = StatusFlag[key];
                if (oi >= 0 && oi < ChangeLog.Count) {
                    ChangeLog[oi] = "";
                }
                FireMessage(key, name, value);
                StatusFlag[key] = ChangeLog.Count - 1;
            }
            else {
                FireMessage(key, name, value);
                StatusFlag.Add(key, ChangeLog.Count - 1);
            }
        }

        public void FireStatus (string key, string content) {
            if (StatusFlag.ContainsKey(key)) {
                int oi = StatusFlag[key];
                if (oi >= 0 && oi < ChangeLog.Count) {
                    ChangeLog[oi] = "";
                }
                Fire(content);
                StatusFlag[key] = ChangeLog.Count - 1;
            }
            else {
                Fire(content);
                StatusFlag.Add(key, ChangeLog.Count - 1);
            }
        }

        public void FireAll (String content) {
            // UserName may hold several ';'-separated names; each name mapped to a live session
            // gets its own copy of the content.
            string[] ss = this.UserName.Split(new Char[] { ';' });
            foreach (string s in ss) {
                if (s.Length > 0 && Session.UserNameToSession.ContainsKey(s)) {
                    string sessionkey = Session.UserNameToSession[s];
                    if (Session.SessionPool.ContainsKey(sessionkey)) {
                        Session.SessionPool[sessionkey].Fire(content);
                    }
                }
            }
        }

        /// <summary>
        /// Delivers only if this session has the app linked and the linked session is still in the
        /// pool.
        /// </summary>
        public void FireApp (string appkey, string content) {
            if (this.AppSessions.ContainsKey(appkey)) {
                String sessionkey = this.AppSessions[appkey];
                if (Session.SessionPool.ContainsKey(sessionkey)) {
                    Session.SessionPool[sessionkey].Fire(content);
                }
            }
        }


        /// <summary>
        /// Resets the log and all index bookkeeping together, since stored indexes would point at
        /// the wrong entries once the log restarts at Track 0.
        /// </summary>
        public void Clear () {
            this.ChangeLog.Clear();
            this.StatusFlag.Clear();
            this.Dead1.Clear();
            this.Dead2.Clear();
            this.One.Clear();
            this.Track = 0;
        }
    }
}
