/*
 * Keeps an in-memory list of Message records, added either directly or by parsing text. Update
 * splits its input into lines, runs each "name:script" line through Cal.Run while F.Current points
 * to a new Obj, and then adds a message built from that object's From and Content values. GetFrom
 * renders messages from a given index onward, and the count from CheckLast can be passed back to
 * GetFrom later to get only the newer entries.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
namespace Calnodex
{
    public class MyQueue
    {
        public void AddMessage(String form, String content)
        {
            Message mm = new Message(form, content);
            this.Messages.Add(mm);
        }

        public String GetFrom(int index)
        {
            System.Text.StringBuilder me = new System.Text.StringBuilder();
            // An index at or past Count gives an empty string; a negative index makes the list
            // indexer throw.
            for (int x = index; x < this.Messages.Count; x++)
            {
                Message mm = this.Messages[x];
                me.Append(x + ":");
                me.Append(" From=" + F.ToValueString(mm.From));
                me.Append(" Content=" + F.ToValueString(mm.Content));
                me.Append(" Last=" + F.ToValueString(mm.Last));
                me.Append("\r\n");
            }
            return me.ToString();
        }

        public int CheckLast()
        {
            return this.Messages.Count;
        }

        public void Update(String mm)
        {
            System.Text.StringBuilder buf = new System.Text.StringBuilder();
            // The previous current object is saved here and restored once every line has been
            // handled.
            Object o1 = F.Current;
            // Text after the last line break stays in buf and is never evaluated.
            for (int x = 0; x < mm.Length; x++)
            {
                char ch = mm[x];
                switch (ch)
                {
                    case '\n':
                    // Either character ends a line, so in "\r\n" the second character finds an
                    // empty buffer, and the length check skips it.
                    case '\r':
                        if (buf.Length > 0)
                        {
                            String rr = buf.ToString();
                            int colon = rr.IndexOf(':');
                            // A line with no colon, or with the colon first, has no name and is
                            // dropped. Example: "m1:x" gives name "m1" and script "x".
                            if (colon > 0)
                            {
                                String name = rr.Substring(0, colon);
                                String value = rr.Substring(colon + 1);
                                Obj op = new Obj(name);
                                F.Current = op;
                                // The script runs against F.Current, so op must be installed
                                // first; its From and Content values are read back afterwards.
                                Cal.Run(value);
                                this.AddMessage(op.GetValue("From").ToString(), op.GetValue("Content").ToString());
                            }
                            buf = new StringBuilder();
                        }
                        break;
                    default:
                        buf.Append(ch);
                        break;

                }
            }
            F.Current = o1;
        }

        public List<Message> Messages = new List<Message>();
    }
}
