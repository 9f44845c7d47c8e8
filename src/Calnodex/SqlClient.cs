/*
 * Wraps one SQL Server connection string and turns query results into lists of Obj rows for a
 * browsing tree. The Server, Database, User and Password setters rewrite the shared _Connection
 * string through UpdateConnection and build a fresh SqlConnection. The Connection setter goes the
 * other way and parses the string back into those fields. Every reader calls Setup first, which
 * loads a config file or falls back to a default only while no connection exists yet. It then
 * reads rows into Objs and records either a row count or the exception message in Status.
 * AutoData, SqlDB and SqlTable build a lazy database, table and row tree on top of these readers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace Calnodex
{
    public class SqlClient
    {
        /// <summary>
        /// These run through Run with a 1000-row cap, and INFORMATION_SCHEMA describes whichever
        /// database the session currently uses.
        /// </summary>
        private string _ALLTable = @"SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='BASE TABLE'";
        private string _ALLView = @"SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='VIEW'";
        /// <summary>
        /// The empty quoted literal is the slot that AllPK replaces with the quoted table name;
        /// only constraints whose names begin with PK are matched.
        /// </summary>
        private string _AllPK = @"SELECT COLUMN_NAME as Name FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE Where CONSTRAINT_NAME like 'PK%' AND TABLE_NAME=''";
        /// <summary>
        /// sys.sysdatabases lists every database on the server, so this works without a Database in
        /// the connection string.
        /// </summary>
        private string _ALLDatabase = @"SELECT * FROM sys.sysdatabases";
        /// <summary>
        /// Holds "Opening", "Count=..." or the last exception message; the reader methods catch
        /// every exception and report it only here.
        /// </summary>
        private string _Status;
        public string Connection { 
            get {
                return _Connection;
            }
            // The backing fields are refreshed from the new string, and con is rebuilt from it.
            set {
                _Connection = value;
                PaserConnection(value);
                con = new SqlConnection(_Connection);
            }
        }
        private string _Connection = "";

        public string User
        {
            get
            {
                return _User;
            }
            set
            {
                _User = value;
                // An empty value leaves the connection string and con untouched, so this setter
                // cannot remove the User key.
                if (_User.Length > 0)
                {
                    UpdateConnection("User", value);
                    con = new SqlConnection(_Connection);
                }
            }
        }
        private string _User = "";
        /// <summary>
        /// Replaced by every property setter that changes the string; while it is null, Setup
        /// builds it from the config file or the default.
        /// </summary>
        private SqlConnection con;
        /// <summary>
        /// Root of the tree returned by AutoData, assigned only there and only while still null.
        /// </summary>
        private Obj data;

        public string Password
        {
            get
            {
                return _Password;
            }
            set
            {
                _Password = value;
                if (_Password.Length > 0)
                {
                    UpdateConnection("Password", value);
                    con = new SqlConnection(_Connection);
                }
            }
        }
        private string _Password = "";

        public string Status { get {
                return _Status;
            } }

        public string Database {
            get { return _Database; }
            set {
                _Database = value;
                // Unlike the other setters, an empty value is passed on, so UpdateConnection drops
                // the Database key entirely.
                UpdateConnection("Database", value);
                con = new SqlConnection(_Connection);
            }
        }
        private string _Database = "";

        public string Server {
            get { return _Server; }
            set {
                _Server = value;
                if (_Server.Length > 0)
                {
                    UpdateConnection("Server", value);
                    con = new SqlConnection(_Connection);
                }
            }
        }
        private string _Server = "";
        /// <summary>
        /// Rebuilds _Connection by dropping every segment containing name followed by '=' and then
        /// appending name=value when value is non-empty. Example: "Server=a;Database=b;" with
        /// ("Database","c") becomes "Server=a;Database=c;". The test is a case-sensitive substring
        /// match, so a lower-case "database=b" segment would stay beside the new key.
        /// </summary>
        private void UpdateConnection(string name, string value)
        {
            string[] keys = _Connection.Split(';');
            StringBuilder cn = new StringBuilder();
            foreach (string key in keys)
            {
                if (key.Length > 0)
                {
                    if (key.IndexOf(name + "=") == -1)
                    {
                        cn.Append(key + ";");
                    }
                }
            }
            if(value.Length>0)
            cn.Append(name + "=" + value + ";");
            _Connection = cn.ToString();
        }

        /// <summary>
        /// Splits the current _Connection on ';' and copies the database, password, user and server
        /// values into the backing fields without running their setters. Key names are trimmed and
        /// lower-cased, so "Server = x" is recognised, but values keep any spaces. Other keys such
        /// as Trusted_Connection are skipped.
        /// </summary>
        private void PaserConnection(string connnection)
        {
            string[] keys = _Connection.Split(';');
            int index;
            string member;
            string value;
            foreach (string key in keys)
            {
                if (key.Length > 0)
                {
                    index = key.IndexOf('=');
                    // Requiring index > 0 skips segments with no '=' or a leading one; the value
                    // is everything after the first '=', so a password that contains '=' stays
                    // whole.
                    if (index > 0)
                    {
                        member = key.Substring(0, index).Trim().ToLower();
                        value = key.Substring(index + 1);
                        switch (member)
                        {
                            case "database":
                                _Database = value;
                            break;
                            case "password":
                            _Password = value;
                            break;
                            case "user":
            _User = value;
                                break;
                            case "server":
            _Server = value;
                                break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Runs before every query but does work only while con is null. The config file and the
        /// default therefore apply once, and only if no property setter has built a connection
        /// first.
        /// </summary>
        private void Setup()
        {
            if (con == null)
            {
                ObjIO file = Cache.GetFile("sqlserver.conf");
                if (file.IsExists())
                {
                    F.LoadConfig(this, file.Text());
                }
                if (_Connection.Length == 0)
                {
                    // Fallback: the local SQLExpress named instance with Windows authentication.
                    _Connection = "Server=.\\SQLExpress;Trusted_Connection=Yes;";
                }
                con = new SqlConnection(_Connection);
            }
        }
        /// <summary>
        /// RunKey names each row by its name column, so every database Obj's ID is the database
        /// name.
        /// </summary>
        public Objs AllDatabase() {
            Objs list = RunKey(_ALLDatabase, "name");
            F.Notify(_Status);
            return list;
        }
        /// <summary>
        /// Throws before contacting the server when no database is set; returns at most the Run cap
        /// of rows.
        /// </summary>
        public Objs AllTable() {
            if (this._Database == "")
            {
                throw new Exception("Not Database"); 
            }
            Objs list = new Objs();
            Run(list, _ALLTable, 1000);
            F.Notify(_Status);
            return list;
        }
        public Objs AllView()
        {
            if (this._Database == "")
            {
                throw new Exception("Not Database");
            }
            Objs list = new Objs();
            Run(list, _ALLView, 1000);
            F.Notify(_Status);
            return list;
        }
        /// <summary>
        /// Column metadata from ColumnInfo, covering every schema that holds a table with this
        /// name.
        /// </summary>
        public Objs AllColumn(string table)
        {
            if (this._Database == "")
            {
                throw new Exception("Not Database");
            }
            Objs list = new Objs();
            Run(list, ColumnInfo(table), 1000);
            F.Notify(_Status);
            return list;
        }
        /// <summary>
        /// Builds a root "SQL" node once, with one SqlDB child per database that shares this
        /// client; each database's tables load only when its LoadChilds is called.
        /// </summary>
        public Obj AutoData() {
            if (data == null)
            {
                data = new Obj("SQL");
                Objs list = AllDatabase();
                data.Childs = new Objs();
                SqlDB db;
                foreach (Obj o in list)
                {
                    db = new SqlDB();
                    db.ID = o.GetValue("Name").ToString();
                    db.Field = o.Field;
                    db.SQL = this;
                    db.Parent = data;
                    data.Childs.AddObj(db);
                }
            }
            return data;
        }
        public Objs AllRow(string table)
        {
            if (this._Database == "")
            {
                throw new Exception("Not Database");
            }
            // Brackets quote the name and any ']' is doubled, so a]b becomes [a]]b]; unlike
            // AllTable, no row cap applies.
            Objs list = Query("SELECT * FROM [" + (table ?? "").Replace("]", "]]") + "]");
            F.Notify(_Status);
            return list;
        }
        public int CountRow(string table)
        {
            if (this._Database == "")
            {
                throw new Exception("Not Database");
            }
            Objs list = Query("SELECT count(*) as Count FROM [" + (table ?? "").Replace("]", "]]") + "]");
            F.Notify(_Status);
            // Query returns an empty list when the command fails, so -1 marks an error while 0 is
            // a real empty table; count(*) arrives as an int, which is why the unboxing cast
            // holds.
            if (list.Count == 1)
            {
                return (int)list[0].GetValue("Count");
            }
            else
            {
                return -1;
            }
        }
        public Objs AllRow(string table,string contains)
        {
            if (this._Database == "")
            {
                throw new Exception("Not Database");
            }
            // Filtering happens on the client: every row is read and only rows whose joined text
            // contains the argument are kept.
            Objs list = Run("SELECT * FROM [" + (table ?? "").Replace("]", "]]") + "]",contains);
            F.Notify(_Status);
            return list;
        }
        /// <summary>
        /// The query returns Name, Type, Max length, Precision, Scale, CanNull and Primary as 0 or
        /// 1, and Identity from COLUMNPROPERTY. The OUTER APPLY keeps columns without a primary key
        /// constraint, giving them a null constraint name and so Primary 0. The table name is
        /// embedded as a literal with single quotes doubled, so O'Hara becomes 'O''Hara'.
        /// </summary>
        private string ColumnInfo(string table)
        {
            return @"Select C.COLUMN_NAME as Name, C.DATA_TYPE as Type, C.CHARACTER_MAXIMUM_LENGTH as Max
, CONVERT(INT,C.NUMERIC_PRECISION) as Precision , C.NUMERIC_SCALE as Scale
, Case When C.IS_NULLABLE = 'NO' Then 0 Else 1 End As 'CanNull'
, Case When Z.CONSTRAINT_NAME Is Null Then 0 Else 1 End As 'Primary'
, COLUMNPROPERTY(OBJECT_ID(C.TABLE_NAME),C.COLUMN_NAME,'isidentity') As 'Identity'
From INFORMATION_SCHEMA.COLUMNS As C
Outer Apply (
                Select CCU.CONSTRAINT_NAME
                From INFORMATION_SCHEMA.TABLE_CONSTRAINTS As TC
                    Join INFORMATION_SCHEMA.CONSTRAINT_COLUMN_USAGE As CCU
                        On CCU.CONSTRAINT_NAME = TC.CONSTRAINT_NAME
                Where TC.TABLE_SCHEMA = C.TABLE_SCHEMA
                    And TC.TABLE_NAME = C.TABLE_NAME
                    And TC.CONSTRAINT_TYPE = 'PRIMARY KEY'
                    And CCU.COLUMN_NAME = C.COLUMN_NAME
                ) As Z
Where C.TABLE_NAME = '" + (table ?? "").Replace("'", "''") + "'";
        }
        /// <summary>
        /// Clears and fills the caller's list in place and also returns it. Rows are named
        /// item00000, item00001 and so on. After a failure the list holds whatever was read so far
        /// and Status holds the message.
        /// </summary>
        public Objs Run(Objs list, string command, int limit)
        {
            try
            {
                Setup();
                con.Open();
                _Status = "Opening";
                SqlCommand cm = BuildSqlCommand(command);
                cm.Connection = con;
                SqlDataReader reader = cm.ExecuteReader();
                List<string> names = new List<string>();
                List<string> types = new List<string>();
                int i;
                for (i = 0; i < reader.FieldCount; i++)
                {
                    names.Add(reader.GetName(i));
                    types.Add(reader.GetDataTypeName(i).ToLower());
                }
                list.Clear();
                int count = 0;
                while (reader.Read())
                {
                    // PadLeft keeps names in text order up to 99999 rows: row 7 becomes item00007.
                    Obj o = new Obj("item" + count.ToString().PadLeft(5, '0'));
                    for (int j = 0; j < names.Count; j++)
                    {
                        object value = GetDataValue(reader.GetValue(j));
                        // NULL columns are left out of the row's fields rather than stored.
                        if (value != DBNull.Value)
                        {
                            o.Field.SetValue(names[j], value);
                        }
                    }
                    list.Add(o);
                    count++;
                    // The check comes after the add, so with limit 1000 the 1001st row is added
                    // before the reader closes.
                    if (count > limit)
                    {
                        reader.Close();
                        break;
                    }
                }
                _Status = "Count=" + count;
                con.Close();
            }
            catch (Exception ex)
            {
                _Status = ex.Message;
                con.Close();
            }
            return list;
        }
        /// <summary>
        /// Reads every row into a new list with no cap and names the rows "1", "2" and so on by
        /// one-based position.
        /// </summary>
        public Objs Query(string command)
        {
            Objs list = new Objs();
            try
            {
                Setup();
                con.Open();
                _Status = "Opening";
                SqlCommand cm = BuildSqlCommand(command);
                cm.Connection = con;
                SqlDataReader reader = cm.ExecuteReader();
                List<string> names =new List<string>();
                List<string> types = new List<string>();
                int i;
                for (i = 0; i < reader.FieldCount; i++)
                {
                    names.Add(reader.GetName(i));
                    types.Add(reader.GetDataTypeName(i).ToLower());
                }
                list.Clear();
                int count = 0;
                while (reader.Read())
                {
                    Obj o = new Obj(((count + 1).ToString()));
                    for (i=0; i <names.Count; i++)
                    {
                        object value = GetDataValue(reader.GetValue(i));
                        if (value != DBNull.Value)
                        {
                            o.Field.SetValue(names[i], value);
                        }
                    }
                    list.Add(o);
                    count++;
                }
                _Status = "Count=" + count;
                con.Close();
            }
            catch (Exception ex)
            {
                _Status = ex.Message;
                con.Close();
            }
            return list;
        }

      

        /// <summary>
        /// Rows are named by the count of kept rows, so matches are numbered item00000, item00001
        /// without gaps even when rows in between are rejected.
        /// </summary>
        public Objs Run(string command, string contains)
        {
            Objs list = new Objs();
            try
            {
                Setup();
                con.Open();
                string all = "";
                int count = 0;
                _Status = "Opening";
                SqlCommand cm = BuildSqlCommand(command);
                cm.Connection = con;
                SqlDataReader reader = cm.ExecuteReader();
                List<string> names = new List<string>();
                List<string> types = new List<string>();
                int i;
                for (i = 0; i < reader.FieldCount; i++)
                {
                    names.Add(reader.GetName(i));
                    types.Add(reader.GetDataTypeName(i).ToLower());
                }
                list.Clear();
                int total = 0;
                while (reader.Read())
                {
                    Obj o = new Obj("item" + count.ToString().PadLeft(5, '0'));
                    all = "";
                    for (int j = 0; j < names.Count; j++)
                    {
                        object value = GetDataValue(reader.GetValue(j));
                        // Values are joined without a separator, so a match can span columns: "ab"
                        // followed by "cd" contains "bc". DBNull adds nothing to the text.
                        all += value;
                        if (value != DBNull.Value)
                        {
                            o.Field.SetValue(names[j], value);
                        }
                    }
                    // IndexOf(string) compares case-sensitively and by the current culture.
                    if (all.IndexOf(contains) >= 0)
                    {
                        list.Add(o);
                        count++;
                    }
                    total++;
                }
                // Reports kept rows over rows read, for example Count=3/40.
                _Status = "Count=" + count + "/" + total;
                con.Close();
            }
            catch (Exception ex)
            {
                _Status = ex.Message;
                con.Close();
            }
            return list;
        }
        /// <summary>
        /// One row per primary key column, with the column name under Name, read through Query with
        /// no cap.
        /// </summary>
        public Objs AllPK(string table)
        {
            return Query(_AllPK.Replace("''", "'" + (table ?? "").Replace("'", "''") + "'"));
        }
        /// <summary>
        /// Names each row by joining the values of the columns listed in keysA. The list is
        /// comma-separated and matched with exact case, and values are joined in the result's
        /// column order rather than keysA order. With "Id,Code," a row with Id 5 and Code A becomes
        /// "5A", and the trailing empty entry matches no column. If no column matches, every row
        /// gets an empty name.
        /// </summary>
        public Objs RunKey(string command, string keysA)
        {
            Objs list = new Objs();
            try
            {
                Setup();
                con.Open();
                _Status = "Opening";
                SqlCommand cm = BuildSqlCommand(command);
                cm.Connection = con;
                SqlDataReader reader = cm.ExecuteReader();
                List<string> names = new List<string>();
                List<string> types = new List<string>();
                List<int> keys = new List<int>();
                List<string> keysName = new List<string>();
                keysName.AddRange(keysA.Split(','));
                int i;
                string na;
                for (i = 0; i < reader.FieldCount; i++)
                {
                    na = reader.GetName(i);
                    names.Add(na);
                    if (keysName.Contains(na))
                    {
                        keys.Add(i);
                    }
                    types.Add(reader.GetDataTypeName(i).ToLower());
                }
                list.Clear();
                int count = 0;
                while (reader.Read())
                {
                    string key = "";
                    for (i = 0; i < keys.Count; i++)
                    {
                        object value = GetDataValue(reader.GetValue(keys[i]));
                        // DBNull converts to an empty string, so a NULL key part adds nothing to
                        // the name.
                        key += value.ToString();
                    }
                    Obj o = new Obj(key);
                    for (int j = 0; j < names.Count; j++)
                    {
                        object value = GetDataValue(reader.GetValue(j));
                        if (value != DBNull.Value)
                        {
                            o.Field.SetValue(names[j], value);
                        }
                    }
                    list.Add(o);
                    count++;
                }
                _Status = "Count=" + count;
                con.Close();
            }
            catch (Exception ex)
            {
                _Status = ex.Message;
                con.Close();
            }
            return list;
        }
        private SqlCommand BuildSqlCommand(string command)
        {
            Objs macths = F.MatchRegex(command, "@[a-zA-Z0-9]+");
            SqlCommand cm = new SqlCommand(command);
            string value;
            SqlParameter para;
            foreach (Obj o in macths)
            {
                value = (string)o.GetValue("Content");
                if (value.Length > 0)
                {
                    para = new SqlParameter(value, GetDataValue(F.Local.GetValue(value.Substring(1))));
                    cm.Parameters.Add(para);
                }
            }
            return cm;
        }
        /// <summary>
        /// Widens smallint values to int; every other value, DBNull included, passes through
        /// unchanged.
        /// </summary>
        private object GetDataValue(object value)
        {
            if (value is Int16)
            {
                return Convert.ToInt32(value);
            }
            return value;
        }

        /// <summary>
        /// Returns the full connection string, including any password it holds.
        /// </summary>
        public override string ToString()
        {
            return this._Connection;
        }
    }
}
