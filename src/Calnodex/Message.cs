/*
 * Carries message text with optional From and To; the constructors given content set Last to the
 * current time, and the empty one leaves it unset.
 */
using System;



namespace Calnodex
{
    public class Message
    {
        public string Content;
        public DateTime Last;
        public string From;
        public string To;

        public Message() { }

        public Message(string content)
        {
            Content = content;
            Last = DateTime.Now;
        }

        public Message(string from, string content)
        {
            Content = content;
            From = from;
            Last = DateTime.Now;
        }

    }
}
