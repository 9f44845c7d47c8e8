/*
 * Hashes, stores and checks user passwords and creates users in the shared user store.
 * PasswordHash derives a repeatable hash from a salt and a password, SavePassword adds a random
 * salt for storage, and ComparePassword checks a candidate against a stored value. Users are keyed
 * by the part of the name before '@'.
 */
using System;
using Calnodex.F0;
using System.Security.Cryptography;

namespace Calnodex {
    public static class WP {
        /// <summary>
        /// Starting from the salt's checksum, the counter i rises until the triple MD5 hex string
        /// begins with PasswordV zeros; with 2, roughly one candidate in 256 qualifies, and the
        /// same inputs always reach the same result.
        /// </summary>
        public static string PasswordHash (string salt, string password, string mode) {
            int zero = PasswordV;
            string st = "".PadLeft(zero, '0');
            int i = F1.CheckSumMean(salt);
            string z = F.MD5(F.MD5(F.MD5(password) + i) + PasswordHashString);
            if (zero > 0) {
                while (!z.StartsWith(st)) {
                    i++;
                    z = F.MD5(F.MD5(F.MD5(password) + i) + PasswordHashString);
                }
            }
            // The 16-byte digest is re-encoded as Base64, which is 22 characters once the '='
            // padding is trimmed.
            return F.ToBase64(F.FromHex(z)).TrimEnd('=');
        }

        /// <summary>
        /// The stored text is a hash followed by its salt; each split point is tried, and the
        /// 22-character prefix produced by SavePassword is the one that matches.
        /// </summary>
        public static bool ComparePassword (string password, string text) {
            for (int i = 1; i < password.Length; i++) {
                string pt = password.Substring(i);
                string pa = password.Substring(0, i);
                string hash = F.ToBase64(F.FromHex(F.MD5(pt + text))).TrimEnd('=');
                if (pa == hash) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the trimmed Base64 of MD5(salt + password) followed by the salt itself.
        /// </summary>
        public static string SavePassword (string password) {
            string si = F.RandomText(F.Random(30) + 20);
            string hash = F.ToBase64(F.FromHex(F.MD5(si + password))).TrimEnd('=');
            return hash + si;
        }

        public static string PasswordHashString = "PASSWORD_HASH_PEPPER";
        public static int PasswordV = 2;

        /// <summary>
        /// 22 characters of hashed random number and time, with '/' and '+' mapped to '_', then the
        /// six-digit yyMMdd date.
        /// </summary>
        public static string BuildSessionKey () {
            string text = F.ToBase64(F.FromHex(F.MD5(F.Random().ToString() + F.Now().ToString()))).TrimEnd('=').Replace('/', '_').Replace('+', '_');
            return text + DateTime.Now.ToString("yyMMdd");
        }

        public static string RegisterUser (string username, string password) {
            username = username.Trim();
            if (FS.ContainsOne(username, "+-*/?^&%#:")) {
                return "ERROR:User " + username + " not allow special char";
            }
            string x = username;
            // Only an '@' after the first character cuts the name, and spaces in the kept part
            // become '_', so 'a b@c' gets the id 'a_b'.
            if (x.IndexOf('@') > 0) {
                x = x.Substring(0, x.IndexOf('@')).Replace(' ', '_');
            }

            Obj o = new Obj();
            string sessionkey = BuildSessionKey();
            if (!F.UserIO.IsExists()) {
                //File not exits
                F.UserIO.OpenCreate();
                F.UserIO.ReLoad();
            }
            Objs os = F.UserIO.Data;
            // A name clashes if any user has this id as its username value or as its key.
            if (!os.ContainValue("username", x) && !os.Key.ContainsKey(x)) {
                F.UserIO.OpenAndWrite();
                o.ID = x;
                o.SetValue("username", username);
                o.SetValue("session", sessionkey);
                o.SetValue("password", SavePassword(PasswordHash(username, password, "")));
                F.UserIO.Data.AddObj(o);
                F.UserIO.Data.UpdateKey();
                F.UserIO.Save(o);
                return "Register " + username + " successful";
            }
            else {
                return "ERROR:User " + username + " exits";
            }

        }

        public static string ChangePassword (string username, string oldpassword, string password) {
            string hashPassword = PasswordHash(username, oldpassword, "");

            Objs os = F.UserIO.Data;
            string x = username;
            if (x.IndexOf('@') > 0) {
                x = x.Substring(0, x.IndexOf('@')).Replace(' ', '_');
            }
            // Looks up by the same derived id as RegisterUser.
            if (!os.Key.ContainsKey(x)) {
                return "ERROR:User " + username + " not exits";
            }
            Obj o = os.Key[x];
            string passdb = (string)F.IfNull(o.GetValue("password"), "");
            if (!ComparePassword(passdb, hashPassword)) {
                return "ERROR:Old Password incorrect";
            }
            o.SetValue("password", SavePassword(PasswordHash(username, password, "")));
            F.UserIO.Save(o);
            return "Change password successful";
        }
    }
}
