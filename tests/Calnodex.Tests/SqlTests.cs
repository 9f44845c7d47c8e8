using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using Calnodex;
using Xunit;

namespace Calnodex.Tests
{
    // The SQL Server stand-in (stubs/tds_server.py) on a free loopback port, serving a temp folder
    // in which the fixture makes two databases through the wire protocol.
    public class SqlServerFixture : IDisposable
    {
        public string Root;
        public string Server;
        public string Login;
        Process process;

        public SqlServerFixture()
        {
            Root = Path.Combine(Path.GetTempPath(), "sql-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Root, "data"));
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "tds_server.py")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/', '\\'));
            }
            ProcessStartInfo info = new ProcessStartInfo("python3", "\"" + Path.Combine(dir, "stubs", "tds_server.py") + "\" --port 0 --login sa:Secret1 --data \"" + Path.Combine(Root, "data") + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            process = Process.Start(info);
            string line = process.StandardOutput.ReadLine();
            Server = "127.0.0.1," + line.Split(' ')[1];
            Login = "Server=" + Server + ";User=sa;Password=Secret1;";
            Exec("master", "CREATE DATABASE shop; CREATE DATABASE hr");
            Exec("shop", "CREATE TABLE Customer (Id INTEGER PRIMARY KEY, Name NVARCHAR(50) NOT NULL, City NVARCHAR(30));"
                + "INSERT INTO Customer VALUES (1, 'Ann', 'Hanoi'), (2, 'Bob', 'Hue'), (3, 'Cy', NULL);"
                + "CREATE TABLE OrderLine (OrderNo INT, Line INT, Item NVARCHAR(20), CONSTRAINT PK_OrderLine PRIMARY KEY (OrderNo, Line));"
                + "INSERT INTO OrderLine VALUES (7, 1, 'pen'), (7, 2, 'ink'), (8, 1, 'pad');"
                + "CREATE VIEW HueCustomer AS SELECT * FROM Customer WHERE City = 'Hue'");
            Exec("hr", "CREATE TABLE Staff (Code NVARCHAR(5) PRIMARY KEY, Name NVARCHAR(50)); INSERT INTO Staff VALUES ('s1', 'Dan')");
        }

        void Exec(string database, string sql)
        {
            using (SqlConnection con = new SqlConnection(Login + "Database=" + database + ";"))
            {
                con.Open();
                new SqlCommand(sql, con).ExecuteNonQuery();
            }
        }

        public SqlClient Client(string database)
        {
            SqlClient c = new SqlClient();
            c.Connection = Login + "Database=" + database + ";";
            c.Database = database;
            return c;
        }

        public void Dispose()
        {
            SqlConnection.ClearAllPools();
            process.Kill();
            process.WaitForExit();
            Directory.Delete(Root, true);
        }
    }

    public class SqlTests : IClassFixture<SqlServerFixture>
    {
        SqlServerFixture db;

        public SqlTests(SqlServerFixture fixture)
        {
            db = fixture;
        }

        static List<string> Ids(Objs list)
        {
            List<string> ids = new List<string>();
            foreach (Obj o in list)
            {
                ids.Add(o.ID);
            }
            return ids;
        }

        // The setters write the keys the server reads; the Connection setter parses them back.
        [Fact]
        public void SettersBuildConnectionStringThatLogsIn()
        {
            SqlClient c = new SqlClient();
            c.Server = db.Server;
            c.User = "sa";
            c.Password = "Secret1";
            c.Database = "hr";
            c.Database = "shop";
            Assert.Equal("Server=" + db.Server + ";User=sa;Password=Secret1;Database=shop;", c.ToString());
            Assert.Equal(3, c.CountRow("Customer"));
            Assert.Equal("Count=1", c.Status);
            // A new connection string reaches the next query.
            c.Connection = db.Login + "Database=hr;";
            Assert.Equal(1, c.CountRow("Staff"));

            SqlClient back = new SqlClient();
            back.Connection = "Server=x;User=u;Password=p=q;Database=d;Trusted_Connection=Yes";
            Assert.Equal("x", back.Server);
            Assert.Equal("u", back.User);
            Assert.Equal("p=q", back.Password);
            Assert.Equal("d", back.Database);
            back.Database = "";
            Assert.Equal("Server=x;User=u;Password=p=q;Trusted_Connection=Yes;", back.ToString());
        }

        // Setup runs CF.Path\sqlserver.conf as a script on the client; without it, the default.
        [Fact]
        public void SetupReadsSqlserverConfOrFallsBack()
        {
            string old = CF.Path;
            string dir = Path.Combine(db.Root, "conf-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                CF.Path = dir;
                File.WriteAllText(Path.Combine(dir, "sqlserver.conf"), "Server=\"" + db.Server + "\"\nUser=\"sa\"\nPassword=\"Secret1\"\n");
                SqlClient c = new SqlClient();
                List<string> names = Ids(c.AllDatabase());
                Assert.Equal(new List<string> { "master", "hr", "shop" }, names);
                Assert.Equal("Count=3", c.Status);
                Assert.Equal("Server=" + db.Server + ";User=sa;Password=Secret1;", c.ToString());

                CF.Path = Path.Combine(dir, "none");
                SqlClient d = new SqlClient();
                Assert.Empty(d.AllDatabase());
                Assert.Equal("Server=.\\SQLExpress;Trusted_Connection=Yes;", d.ToString());
                Assert.DoesNotContain("Count=", d.Status);
            }
            finally
            {
                CF.Path = old;
            }
        }

        // Tables, views, row counts and the client-side contains filter.
        [Fact]
        public void BrowseTablesViewsAndRows()
        {
            SqlClient c = db.Client("shop");
            Objs tables = c.AllTable();
            Assert.Equal(new List<string> { "Customer", "OrderLine" }, tables.ConvertAll(o => (string)o.GetValue("TABLE_NAME")));
            Assert.Equal("item00000", tables[0].ID);
            Objs views = c.AllView();
            Assert.Single(views);
            Assert.Equal("HueCustomer", views[0].GetValue("TABLE_NAME"));
            Assert.Equal(3, c.CountRow("OrderLine"));

            Objs rows = c.AllRow("Customer", "Hu");
            Assert.Single(rows);
            Assert.Equal("Bob", rows[0].GetValue("Name"));
            Assert.Equal("Count=1/3", c.Status);
            Objs all = c.AllRow("Customer");
            Assert.Equal(new List<string> { "1", "2", "3" }, Ids(all));
            Assert.Null(all[2].GetValue("City"));
        }

        // Column details through the OUTER APPLY query, and AllPK's PK% constraint match.
        [Fact]
        public void ColumnsAndPrimaryKeys()
        {
            SqlClient c = db.Client("shop");
            Objs cols = c.AllColumn("Customer");
            Assert.Equal(new List<string> { "Id", "Name", "City" }, cols.ConvertAll(o => (string)o.GetValue("Name")));
            Assert.Equal(1, cols[0].GetValue("Primary"));
            Assert.Equal(1, cols[0].GetValue("Identity"));
            Assert.Equal(10, cols[0].GetValue("Precision"));
            Assert.Equal("nvarchar", cols[1].GetValue("Type"));
            Assert.Equal(50, cols[1].GetValue("Max"));
            Assert.Equal(0, cols[1].GetValue("CanNull"));
            Assert.Equal(0, cols[1].GetValue("Primary"));
            Assert.Equal(1, cols[2].GetValue("CanNull"));

            Objs pk = c.AllPK("OrderLine");
            Assert.Equal(new List<string> { "OrderNo", "Line" }, pk.ConvertAll(o => (string)o.GetValue("Name")));
        }

        // AutoData's tree: databases, their base tables (not views), rows named by their keys.
        [Fact]
        public void AutoDataBuildsDatabaseTableRowTree()
        {
            SqlClient c = db.Client("shop");
            Obj root = c.AutoData();
            Assert.Same(root, c.AutoData());
            Assert.Equal(new List<string> { "master", "hr", "shop" }, Ids(root.Childs));
            SqlDB hr = (SqlDB)root.Childs[1];
            Assert.Equal(new List<string> { "Staff" }, Ids(hr.Childs));
            SqlDB shop = (SqlDB)root.Childs[2];
            Assert.Equal(new List<string> { "Customer", "OrderLine" }, Ids(shop.Childs));
            Assert.Same(c, ((SqlTable)shop.Childs[1]).SQL);

            Objs lines = shop.Childs[1].Childs;
            Assert.Equal(new List<string> { "71", "72", "81" }, Ids(lines));
            Assert.Equal("ink", lines.Key["72"].GetValue("Item"));
            Assert.Same(shop.Childs[1], lines[0].Parent);
        }

        // Each @name in a caller's query takes the script value of that name as a parameter.
        [Fact]
        public void QueryBindsScriptValuesAsParameters()
        {
            SqlClient c = db.Client("shop");
            Fi.RunAll("@city = \"Hue\"  @a = 1  @b = 3", new Obj("t"));
            Objs hue = c.Query("SELECT Name FROM Customer WHERE City = @city");
            Assert.Equal("Count=1", c.Status);
            Assert.Equal("Bob", hue[0].GetValue("Name"));
            Objs two = c.Query("SELECT Name FROM Customer WHERE Id IN (@a,@b) ORDER BY Id");
            Assert.Equal(new List<string> { "Ann", "Cy" }, two.ConvertAll(o => (string)o.GetValue("Name")));
            F.Local.Remove("city");
            F.Local.Remove("a");
            F.Local.Remove("b");
        }

        // Errors land in Status: a wrong password, an unknown database, an unknown table.
        [Fact]
        public void ErrorsGoToStatus()
        {
            SqlClient c = db.Client("shop");
            c.Password = "wrong";
            Assert.Empty(c.AllDatabase());
            Assert.StartsWith("Login failed for user 'sa'.", c.Status);

            // SqlConnection retries this login until its timeout runs out: keep that short.
            SqlClient d = new SqlClient();
            d.Connection = db.Login + "Connect Timeout=2;Database=nodb;";
            Assert.Empty(d.AllTable());
            Assert.StartsWith("Cannot open database \"nodb\" requested by the login.", d.Status);

            SqlClient e = db.Client("shop");
            Assert.Equal(-1, e.CountRow("Nope"));
            Assert.StartsWith("Invalid object name 'Nope'.", e.Status);
            Assert.Empty(e.AllRow("Nope", "x"));
            Assert.StartsWith("Invalid object name 'Nope'.", e.Status);
            Assert.Equal(3, e.CountRow("Customer"));
            Exception ex = Assert.Throws<Exception>(() => new SqlClient().AllTable());
            Assert.Equal("Not Database", ex.Message);
        }
    }
}
