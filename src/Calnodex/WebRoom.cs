/*
 * Models a chat room kept in memory: a list of unique user names with a comma-joined copy, a
 * current status string and a growing text log. Invites, chat messages and status changes are
 * echoed to the console.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calnodex
{
    public class WebRoom : Obj
    {
        private String _Status = "";
        public String Status
        {
            set
            {
                this._Status = value;
            }
            get
            {
                return this._Status;
            }
        }

        private String _UserList = "";
        public String UserList
        {
            set
            {
                this._UserList = value;
            }
            get
            {
                return this._UserList;
            }
        }

        public void Invite(String user)
        {
            Console.WriteLine("Invite " + user);
        }

        List<String> Users = new List<String>();
        public String Log = "";
        
        /// <summary>
        /// Duplicates are ignored, so after adding a and b the list reads a,b. Setting UserList
        /// directly changes only the string, and the next Add or Remove rebuilds it from Users.
        /// </summary>
        public void Add(String user)
        {
            if(!Users.Contains(user))
            {
                Users.Add(user);
                _UserList = String.Join(",", Users.ToArray());
            }
        }
        public void Remove(String user)
        {
            if (Users.Contains(user))
            {
                Users.Remove(user);
                _UserList = String.Join(",", Users.ToArray());
            }
        }
        public void Chat(String user, String content)
        {
            Console.WriteLine(user + ":" + content + "\r\n");
            // Each entry ends with CRLF, so the log reads one message per line.
            Log += user + ":" + content + "\r\n";
        }
        public void ChangeStatus(String user, String status)
        {
            Console.WriteLine(user + " change status:" + status + "\r\n");
            Status = status;
        }
    }
}
