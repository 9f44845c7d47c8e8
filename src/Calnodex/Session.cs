/*
 * Keeps logged-in users' sessions in memory and checks and stores their passwords in the user
 * store F.UserIO. Login, LoginGuest and Register each make a key with BuildSessionKey, wrap the
 * user in a WebEvent placed in SessionPool under that key, and map the user name to the key in
 * UserNameToSession. Login and LoginGuest also fire and drop an older session held by the same
 * name. Passwords pass through PasswordHash, are salted by SavePassword for storage and are
 * checked by ComparePassword. LoadSession rebuilds SessionPool from stored session fields, and
 * Check later restores the name map for those sessions.
 */
namespace Calnodex
{
	using System;
	using System.Text;
	using System.Management;
	using System.Data;
	using System.Data.SqlClient;
	using System.Collections.Generic;
	using System.Data.Odbc;

	//存放Session
	public static class Session
	{

		//Session池
        public static Dictionary<string, WebEvent> SessionPool = new Dictionary<string, WebEvent>();
        /// <summary>
        /// Maps a user name to its current session key, ignoring case, so "Bob" and "bob" share one
        /// entry, while SessionPool keys are compared exactly.
        /// </summary>
        public static Dictionary<string, string> UserNameToSession = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Counts failed password attempts per name; Login never removes entries, so once a name
        /// has failed, each later correct login issues a new key instead of reusing the stored one.
        /// </summary>
        public static Dictionary<string, int> LoginFalse = new Dictionary<string, int>();

		//检查账号
        public static bool CheckLogin(string username, string password)
        {
            username = username.Trim();
            // A missing user store is created and reloaded before Data is read; Login, Register
            // and both ResetPassword overloads open with the same step.
            if (!F.UserIO.IsExists())
            {
                F.UserIO.OpenCreate();
                F.UserIO.ReLoad();
            }
            Objs Datas = F.UserIO.Data;
            if (Datas.ContainValue("username", username))
            {
                Obj CUser = Datas.GetMatch("username", username);
                object pw = CUser.GetValue("password");
                // An empty or missing stored password accepts any password, as after
                // ResetPassword(username) has cleared it.
                if (pw == null || pw.Equals(""))
                {
                    return true;
                }
                else
                {
					// The user name is the salt for the hash, the same input Login and Register
					// use, so stored values match only for that exact name.
					string pwd = PasswordHash(username, password, "");
                    if (ComparePassword(pw.ToString(), pwd))
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            else
            {
                // Names not in the store fall back to the local account check, and nothing is
                // written here.
                if (F.IsLocalAccount(username, password))
                {
                    return true;
                }
            }
            return false;
        }
		//登录
        public static string Login(string source, string target, string username, string password)
        {
            username = username.Trim();

			bool IsLocal = false;
			
            Obj CUser = new Obj();
            // "ERROR" is the failure result, and every later branch tests ok against this exact
            // string.
            string ok = "ERROR";
            string[] roles = null;
			
			//IO划分
			{
				if (!F.UserIO.IsExists())
				{
					F.UserIO.OpenCreate();
					F.UserIO.ReLoad();
				}
			}
			
			#region 检查账号
            Objs Datas = F.UserIO.Data;
            if (Datas.ContainValue("username", username))
            {
                CUser = Datas.GetMatch("username", username);
                object pw = CUser.GetValue("password");
                // Source and target are recorded before the password is checked, so a failed
                // attempt also updates them.
                CUser.SetValue("source", source);
                CUser.SetValue("target", target);
                if (pw == null || pw.Equals(""))
                {
                    // With no stored password the given one becomes the password, hashed, salted
                    // and stored, and a new key is issued.
                    CUser.SetValue("password", SavePassword(PasswordHash(username, password, "")));
					ok = BuildSessionKey();
					CUser.SetValue("session", ok);
                }
                else
                {
					string pwd = PasswordHash(username, password, "");
                    if (ComparePassword(pw.ToString(), pwd))
                    {
						// A name with earlier failures gets a fresh key; otherwise the key already
						// stored in the record is reused, so the same key survives repeated
						// logins.
						if(LoginFalse.ContainsKey(username))
						{
							ok = BuildSessionKey();
							CUser.SetValue("session", ok);
						}
						else
						{
							ok = CUser.GetValue("session").ToString();
						}
                    }
                    else
                    {
                        ok = "ERROR";
						
						if(LoginFalse.ContainsKey(username))
							LoginFalse[username]++;
						else
							LoginFalse.Add(username, 1);
						Log(source, "Login false " + username);
                    }
                }
                // Roles are stored comma separated, so "admin,editor" yields two roles; blank
                // parts are skipped when roles are added below.
                object role = CUser.GetValue("role");
                if (role != null && role.ToString().Length > 0)
                {
                    roles = role.ToString().Split(',');
                }
            }else{
                //无账号，但是匹配本地账号
                if(F.IsLocalAccount(username, password))
                {
                    // A local account not yet in the store gets a new autosaved record whose ID is
                    // the name with spaces replaced, so "ann lee" becomes "ann_lee".
                    F.UserIO.OpenAndWrite();
                    F.UserIO.AutoSave=true;
                    CUser.ID=username.Replace(' ', '_');
					
                    CUser.SetValue("source", source);
					CUser.SetValue("target", target);
                    CUser.SetValue("username", username);
                    ok = BuildSessionKey();
                    CUser.SetValue("session", ok);
                    CUser.SetValue("password", SavePassword(PasswordHash(username, password, "")));
                    F.UserIO.Data.AddObj(CUser);
                    IsLocal=true;
                }
                else
                {
					ok = "ERROR";
					Log(source, "Login false " + username);
                }

            }
			#endregion

			#region 登录保存
			
			if (ok != "ERROR")
			{
                WebEvent user = new WebEvent();
                user.Data = CUser;
				user.UserName = username;
				user.Key = ok;
                
				// Removing any entry under the same key first keeps Add from throwing when a
				// reused stored key is already pooled, for example after LoadSession.
				if (SessionPool.ContainsKey(ok))
					SessionPool.Remove(ok);
					
                SessionPool.Add(ok, user);
                user.IsLocal = IsLocal;

                if (username.Length > 0)
				{
					//如果已登录，禁用之前的session
					if (UserNameToSession.ContainsKey(username))
					{
						// An older session for this name under a different key is fired with an
						// empty string and dropped, so each name keeps one live session.
						string pastkey = UserNameToSession[username];
						if (pastkey != ok && SessionPool.ContainsKey(pastkey))
						{
							SessionPool[pastkey].Fire("");
							SessionPool.Remove(pastkey);
						}
						UserNameToSession.Remove(username);
					}
					
						UserNameToSession.Add(username, ok);
						// Roles are rebuilt on every login: "local" when the local check matches,
						// plus each non-blank stored role, added as split and not trimmed.
						user.Roles.Clear();

                    if (F.IsLocalAccount(username, password))
                    {
                        if (!user.Roles.Contains("local"))
                            user.Roles.Add("local");
                    }
					if (roles != null)
					{
						foreach (string role in roles)
						{
							if (role.Trim().Length > 0)
							{
								if (!user.Roles.Contains(role))
									user.Roles.Add(role);
							}
						}
					}
				}
			}
			#endregion

            // Written for failed and successful attempts alike, after the "Login false" entry on
            // failure.
            Log(source, "Login " + username);
            return ok;
        }
		
  		//游客登录
        public static string LoginGuest(string source, string target, string username, string password)
        {
            username = username.Trim();
  
  			// A guest gets an empty record, nothing is written to the store and the password is
  			// not checked.
  			Obj CUser = new Obj();
			string ok = BuildSessionKey();
				
			if (ok != "ERROR")
			{
                WebEvent user = new WebEvent();
                user.Data = CUser;
				user.UserName = username;
				user.Key = ok;

				SessionPool.Add(ok, user);
                user.IsGuest = true;

				// An empty name skips the name map, so the guest session is reachable only by its
				// key.
				if (username.Length > 0)
				{
					if (UserNameToSession.ContainsKey(username))
					{
						string pastkey = UserNameToSession[username];
						if (pastkey != ok && SessionPool.ContainsKey(pastkey))
						{
							SessionPool[pastkey].Fire("");
							SessionPool.Remove(pastkey);
						}
						UserNameToSession.Remove(username);
					}
					UserNameToSession.Add(username, ok);
				}
			}
			
            Log(source, "Login " + username);
            return ok;
        }
		
		//注册
        public static string Register(string source, string target, string username, string password)
        {
            username = username.Trim();
            // Names holding any of these characters are rejected before the store is touched.
            if (FS.ContainsOne(username, "+-*/?^&%#"))
            {
                return "ERROR";
            }
            string key = username;
            // For names with '@' after the first character, the record key is the part before it
            // with spaces replaced, so "a b@c" gives "a_b"; otherwise the whole name is the key.
            if (key.IndexOf('@') > 0)
            {
                key = key.Substring(0, key.IndexOf('@')).Replace(' ', '_');
            }
			// Logged before the duplicate check, so rejected registrations are logged too.
			Log(source, "Register " + username);
            Obj CUser = new Obj();

            string ok = BuildSessionKey();
            if (!F.UserIO.IsExists())
            {
                F.UserIO.OpenCreate();
                F.UserIO.ReLoad();
            }
            Objs Datas = F.UserIO.Data;
            // The key must be unused both as a username value and as a record ID, while the stored
            // username stays the full name.
            if (!Datas.ContainValue("username", key) && !Datas.Key.ContainsKey(key))
            {
                F.UserIO.OpenAndWrite();
                F.UserIO.AutoSave=true;
                CUser.ID=key;
                if(source.Length>0)
                    CUser.SetValue("source", source);
                CUser.SetValue("username", username);
                CUser.SetValue("session", ok);
                CUser.SetValue("password", SavePassword(PasswordHash(username, password, "")));
                F.UserIO.Data.AddObj(CUser);
                // Updating the key index and saving makes the record findable by ID at once and
                // writes it out.
                F.UserIO.Data.UpdateKey();
                F.UserIO.Save();
            }
            else
            {
                ok = "ERROR";
            }
			
			if (ok != "ERROR")
			{
                WebEvent user = new WebEvent();
                user.Data = CUser;
				// The session and the name map use the shortened key, not the full name that Login
				// matches on.
				user.UserName = key;
				user.Key = ok;
				
                SessionPool.Add(ok, user);

				if (username.Length > 0)
				{
					if (UserNameToSession.ContainsKey(key))
					{
						// An existing mapping is replaced without firing the older session.
						UserNameToSession.Remove(key);
					}
					UserNameToSession.Add(key, ok);
				}
			}

            return ok;


        }

		//重置密码
        public static string ResetPassword(string username)
        {
            username = username.Trim();
            if (!F.UserIO.IsExists())
            {
                F.UserIO.OpenCreate();
                F.UserIO.ReLoad();
            }
            Objs Datas = F.UserIO.Data;
            if (Datas.ContainValue("username", username))
            {
                Obj CUser = Datas.GetMatch("username", username);
				// Clearing the password makes the next Login accept any password and store it.
				CUser.SetValue("password", null);
                return "OK";
            }
            return "ERROR";
        }
		//重置密码
        public static string ResetPassword(string username, string password)
        {
            username = username.Trim();
            if (!F.UserIO.IsExists())
            {
                F.UserIO.OpenCreate();
                F.UserIO.ReLoad();
            }
            Objs Datas = F.UserIO.Data;
            if (Datas.ContainValue("username", username))
            {
                Obj CUser = Datas.GetMatch("username", username);
                CUser.SetValue("password", SavePassword(PasswordHash(username, password, "")));
                return "OK";
            }
            return "ERROR";
        }

        /// <summary>
        /// The stored form is hash followed by salt, so each split point is tried: the prefix must
        /// equal the hash of the suffix plus the given text, and the hash length need not be known.
        /// </summary>
        private static bool ComparePassword(string password, string text)
        {
            for (int i = 1; i < password.Length; i++)
            {
                string key = password.Substring(i);
                string rel = password.Substring(0, i);
                string key2 = F.ToBase64(F.FromHex(F.MD5(key + text))).TrimEnd('=');
                if (rel == key2)
                {
                    return true;
                }
            }
            return false;
        }

        private static string SavePassword(string password)
        {
            // The salt is random text of length F.Random(30) plus 20, appended after the hash so
            // ComparePassword can split it off.
            string key = F.RandomText(F.Random(30) + 20);
            string key2 = F.ToBase64(F.FromHex(F.MD5(key + password))).TrimEnd('=');
            return key2 + key;
        }

		//Session载入
		public static void LoadSession()
		{
			ObjIO io = F.UserIO;
			
			// Sessions are restored only when the store exists.
			if (io.ST != "NotExists")
			{
				io.LoadData();

				Objs Datas = io.Data;
				
				for (int i = 0; i < Datas.Count; i++)
				{
					Obj CUser = Datas[i];
					object key = CUser.GetValue("session");
					object username = CUser.GetValue("username");
					
					// Each record with a session value gets a WebEvent carrying just its name and
					// key, with no data or roles; the name map is left empty until Check sees the
					// key.
					if (key != null)
					{
						string skey = key.ToString();
						string susername = username.ToString();
						
						WebEvent user = new WebEvent();
						

						user.UserName = susername;
						user.Key = skey;
						
						if(SessionPool.ContainsKey(skey))
							SessionPool.Remove(skey);
							
						SessionPool.Add(skey, user);
					}
				}
			}
		}

		//登出
        public static string Logout(string source, string target, string session)
        {
			// Removes the name mapping and the pooled session without firing it; the stored
			// session field remains, so the next Login may reuse that key.
			if(CheckSource(source))
			{
				if(SessionPool.ContainsKey(session))
				{
					WebEvent CSession = SessionPool[session];
					Log(source, "Logout " + CSession.UserName);
					UserNameToSession.Remove(CSession.UserName);
					SessionPool.Remove(session);
					return "OK";
				}
			}
			return "ERORR";
        }
		
		/// <summary>
		/// Number of leading '0' hex characters PasswordHash requires; 0 skips the search, and any
		/// change alters every hash, so stored passwords stop matching.
		/// </summary>
		public static int PasswordV = 2;

		/// <summary>
		/// Returns null when the name is unmapped or its key is no longer pooled.
		/// </summary>
		public static WebEvent GetWebEvent(string username)
		{
			if (UserNameToSession.ContainsKey(username))
			{
				string key = UserNameToSession[username];
				if (SessionPool.ContainsKey(key))
				{
					return SessionPool[key];
				}
			}
			return null;
		}

        /// <summary>
        /// A copy of the names, so the Fire...All loops keep working if the map changes while they
        /// run.
        /// </summary>
        public static List<string> AllUsername()
        {
            return new List<string>(UserNameToSession.Keys);
        }
		#region 生成密码HASH
		/// <summary>
		/// PASSWORD HASH
		/// GEN Password
		/// </summary>
		private static string PasswordHash(string salt, string password, string mode)
		{
			// Starting from a counter seeded by the salt's checksum, the triple hash is repeated
			// with the counter raised until the hex result begins with PasswordV zeros; with 2,
			// about one counter value in 256 qualifies.
			int v = PasswordV;
			string pre = "".PadLeft(v,'0');
			
			int i = F1.CheckSumMean(salt);
            String n = F.MD5(F.MD5(F.MD5(password) + i) + PasswordHashString);
			if (v > 0)
			{
				while (!n.StartsWith(pre))
				{
					i++;
                    n = F.MD5(F.MD5(F.MD5(password) + i) + PasswordHashString);
				}
			}
			
			return F.ToBase64(F.FromHex(n)).TrimEnd('=');
		}
        /// <summary>
        /// Mixed into every password hash, so changing it invalidates all stored passwords.
        /// </summary>
        public static string PasswordHashString = "ataT";
		#endregion
		
		#region 生成Session Key
		/// <summary>
		/// Gen Session
		/// </summary>
		public static string BuildSessionKey()
		{
			// Sixteen random bytes give 22 Base64 characters after the padding is trimmed, with
			// '/' and '+' turned into '_', followed by six yyMMdd digits, 28 characters in all.
			byte[] random = new byte[16];
			using (System.Security.Cryptography.RNGCryptoServiceProvider rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
			{
				rng.GetBytes(random);
			}
			string skey = Convert.ToBase64String(random).TrimEnd('=').Replace('/', '_').Replace('+', '_');
			
			return skey + System.DateTime.Now.ToString("yyMMdd");
		}
		#endregion
		
		#region 日志

        /// <summary>
        /// Grows in memory with one "source:time:action" line per entry.
        /// </summary>
        public static string LogContent = "";
		public static void Log(string source, string action)
		{	
            LogContent += source + ":" + System.DateTime.Now.ToString() + ":" + action + "\r\n";
		}
		#endregion
		
		#region 检查是否可用
		
		public static bool CheckSource(string source)
		{
			return true;
		}
        public static bool CheckCommnad(string sesion, string command)
        {
            return true;
        }
		#endregion
		
		
		
		//检查Session
		public static bool Check(string session)
		{
			// An unknown key fails; a known one has its name mapping restored if missing, which
			// broadcasts the online list, and its Last time set to now.
			if(SessionPool.ContainsKey(session)){
				WebEvent user = SessionPool[session];
				if (user.UserName.Length>0)
				{
					string username = user.UserName;

						//重建username
					if (username.Length > 0)
					{
						if (!UserNameToSession.ContainsKey(username))
						{
							UserNameToSession.Add(username, user.Key);
							FireAllOnline();
						}
					}
				}
				user.Last = System.DateTime.Now;
				return true;
			}else{
				return false;
			}
		}

        /// <summary>
        /// Gives one key for a pair regardless of order: ("b","a") and ("a","b") both give "a;b;",
        /// while equal names give the bare name; trimming comes after the equality test, so "a" and
        /// "a " give "a;a;".
        /// </summary>
        public static string UKey(string userA, string userB)
        {
            if (userA == userB)
            {
                return userA;
            }
            return Session.SortKey(new List<string>() { userA.Trim(), userB.Trim() });
        }

        public static string SortKey(List<string> list)
        {
            // Sorts the caller's list in place with the default culture-aware string comparison.
            list.Sort();
            string rel = "";
            for (int i = 0; i < list.Count; i++)
            {
                rel += list[i] + ";";
            }
            return rel;
        }
        /// <summary>
        /// Sends to each mapped name whose session is still pooled; names whose key is gone are
        /// skipped.
        /// </summary>
        public static void FireStatusAll(string key, string content)
        {
            List<string> size = Session.AllUsername();
            foreach (string uname in size)
            {
                WebEvent user = Session.GetWebEvent(uname);
                if (user != null)
                {
                    user.FireStatus(key, content);
                }
            }
        }
        public static void FireMessagesAll(string key, string name, object value)
        {
            List<string> size = Session.AllUsername();
            foreach (string uname in size)
            {
                WebEvent user = Session.GetWebEvent(uname);
                if (user != null)
                {
                    user.FireMessage(key, name, value);
                }
            }
        }
        public static void FireFlashMessagesAll(string key, string name, object value, int time)
        {
            List<string> size = Session.AllUsername();
            foreach (string uname in size)
            {
                WebEvent user = Session.GetWebEvent(uname);
                if (user != null)
                {
                    user.FireFlashMessage(key, name, value, time);
                }
            }
        }
        public static void FireAllOnline()
        {
            // Broadcasts the "online" status with a JSON array of all mapped names.
            Session.FireStatusAll("online", "online:"+F.ToJSONArray(Session.AllUsername().ToArray()));
        }
	}
    /// <summary>
    /// Parses "id^mode" text: "abc^3" gives Key "abc" and Mode 3; without '^', or with '^' first,
    /// the whole text is Key and Mode stays 0, and a non-numeric suffix also leaves Mode 0.
    /// </summary>
    public class ActionKey
    {
        public string Username = "";
        public string ID = "";
        public string Key = "";

        public int Mode;

        public ActionKey(string key)
        {
            string aid = key;
            int p = key.IndexOf('^');
            if (p > 0)
            {
                aid = key.Substring(0, p);
                int.TryParse(key.Substring(p + 1), out Mode);
            }
            Key = aid;
        }
    }

}
