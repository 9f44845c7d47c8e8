/*
 * A shared piece of state that several sessions follow, kept in WebEvent.ShareAction under its
 * key. Every call passes an event text on to the WebEvent of each listener (read back through
 * their long-poll), so a chat line added by one user reaches all the others:
 *   AddChange("chat:{...}")  records the change in Changes and fires it as given;
 *   Update(text)             replaces Content and fires "update:" + text;
 *   Notify("notify:{...}")   fires the text without keeping it.
 */
using System.Collections.Generic;

namespace Calnodex
{
    public class Action
    {
        public string Key = "";
        /// <summary>
        /// The latest text given to Update.
        /// </summary>
        public string Content = "";
        /// <summary>
        /// Every text given to AddChange, oldest first.
        /// </summary>
        public List<string> Changes = new List<string>();
        /// <summary>
        /// The sessions that receive this action's events.
        /// </summary>
        public List<WebEvent> Listeners = new List<WebEvent>();

        /// <summary>
        /// Joins we to the action shared under key: the one we or another pooled session already
        /// holds, else a new one, which we then holds in its ShareAction.
        /// </summary>
        public static void Join(WebEvent we, string key)
        {
            if (we.ShareAction.ContainsKey(key))
            {
                return;
            }
            Action a = null;
            foreach (WebEvent e in Session.SessionPool.Values)
            {
                if (a == null && e.ShareAction.ContainsKey(key))
                {
                    a = e.ShareAction[key];
                }
            }
            if (a == null)
            {
                a = new Action();
                a.Key = key;
            }
            lock (a.Listeners)
            {
                a.Listeners.Add(we);
            }
            we.ShareAction[key] = a;
        }

        public void AddChange(string content)
        {
            lock (Changes)
            {
                Changes.Add(content);
            }
            Fire(content);
        }

        public void Update(string content)
        {
            Content = content;
            Fire("update:" + content);
        }

        public void Notify(string content)
        {
            Fire(content);
        }

        private void Fire(string content)
        {
            WebEvent[] listeners;
            lock (Listeners)
            {
                listeners = Listeners.ToArray();
            }
            for (int i = 0; i < listeners.Length; i++)
            {
                listeners[i].Fire(content);
            }
        }
    }
}
