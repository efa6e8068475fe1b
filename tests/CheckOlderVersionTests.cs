using System;
using System.Diagnostics;
using System.IO;
using Mono.Data.Sqlite;
using Xunit;

namespace CheckOlderVersion.Tests
{
    // One class, so the tests run one at a time: DBAccess reads the config from the working directory.
    public class CheckOlderVersionTests : IDisposable
    {
        const string Version8 = "create table Tbl_Params(Name, Val); insert into Tbl_Params values ('DBVersion', '8.0.0.0')";
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own empty GUID-named
        /// folder.
        /// </summary>
        readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        string Database(string file, string sql)
        {
            string path = Path.Combine(_folder, file);
            using (SqliteConnection db = new SqliteConnection("Data Source=" + path))
            {
                db.Open();
                // The whole script goes through one call, and SQLite runs each statement separated
                // by a semicolon, so Version8 both creates and fills the table.
                new SqliteCommand(sql, db).ExecuteNonQuery();
            }
            return path;
        }

        // Runs a built program under Mono from the test folder.
        Process Start(string exe, string arguments)
        {
            // The arguments are appended straight after the path, so callers that pass any begin
            // them with a space, as in " 0 " + folder.
            ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + arguments);
            start.WorkingDirectory = _folder;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            return Process.Start(start);
        }

        // As the installer does: the program's exit code, with this config beside it.
        int Run(string config)
        {
            // With null no config file is written, and the folder stays without one.
            if (config != null)
                File.WriteAllText(Path.Combine(_folder, "configserver.xml"), config);
            Process program = Start("CheckOlderVersion.exe", "");
            program.WaitForExit();
            return program.ExitCode;
        }

        static string Access(string server, string path)
        {
            return "<Config><CurrentServer>" + server + "</CurrentServer><AccessSettings><DatabasePath>" + path + "</DatabasePath></AccessSettings></Config>";
        }

        static string SqlServer(string server, string authentication)
        {
            return "<Config><CurrentServer>SQLServer</CurrentServer><SQLServerSettings><ServerName>" + server + "</ServerName><Database>cal</Database>"
                + "<Authentication>" + authentication + "</Authentication><Login>sa</Login><Password>pw</Password></SQLServerSettings></Config>";
        }

        // The SQL Server stand-in on a free port, serving cal.db of the test folder; gives its ServerName.
        string StartSqlServer(out Process server)
        {
            Database("cal.db", Version8);
            server = Start("SqlServer.exe", " 0 " + _folder);
            return server.StandardOutput.ReadLine().Substring("listening on ".Length).Replace(':', ',');
        }

        [Theory] // an unknown CurrentServer keeps Access
        [InlineData("Access")]
        [InlineData("Oracle")]
        public void AccessDatabaseGivesItsVersion(string currentServer)
        {
            // 18 is the exit code expected for a file whose DBVersion row reads 8.0.0.0.
            Assert.Equal(18, Run(Access(currentServer, Database("db.mdb", Version8))));
        }

        [Fact]
        public void OldConfigIsOpenedAsTheConnectionString()
        {
            Assert.Equal(18, Run("<Config>Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + Database("db.mdb", Version8) + "</Config>"));
        }

        [Theory]
        [InlineData("create table Tbl_Appointment(ColorLabel)", 2)]
        [InlineData("create table Tbl_Appointment(Color)", 1)]
        [InlineData("create table Tbl_Params(Name, Val); insert into Tbl_Params values ('Other', '8.0.0.0')", 3)]
        [InlineData("create table Tbl_Params(Name, Val); insert into Tbl_Params values ('DBVersion', '9.0.0.0')", 3)]
        public void OlderDatabasesGiveTheirCodes(string sql, int code)
        {
            Assert.Equal(code, Run(Access("Access", Database("db.mdb", sql))));
        }

        [Fact]
        public void NothingToOpenGivesZero()
        {
            Assert.Equal(0, Run(null));
            // A config naming a file that does not exist also gives 0 rather than some other code.
            Assert.Equal(0, Run(Access("Access", Path.Combine(_folder, "missing.mdb"))));
        }

        [Fact]
        public void SqlServerDatabaseGivesItsVersion()
        {
            Process server;
            string serverName = StartSqlServer(out server);
            try
            {
                Assert.Equal(18, Run(SqlServer(serverName, "SQLServer")));
            }
            finally
            {
                server.Kill();
            }
        }

        [Theory] // the strings LoadConnString builds for SQL Server; Windows sign-in and any other value make no connection here
        [InlineData("SQLServer", "workstation id={0};password=pw;packet size=4096;user id=sa;data source={0};persist security info=False;initial catalog=cal")]
        [InlineData("Windows", "workstation id={0};packet size=4096;integrated security=SSPI;data source={0};persist security info=False;initial catalog=cal")]
        [InlineData("Kerberos", "")]
        public void SqlServerConnectionStrings(string authentication, string expected)
        {
            Process server;
            string serverName = StartSqlServer(out server);
            try
            {
                File.WriteAllText(Path.Combine(_folder, "configserver.xml"), SqlServer(serverName, authentication));
                // DBAccess runs in this process, not in a child started in the folder, so the
                // process's current directory must be the folder for it to find the config.
                Directory.SetCurrentDirectory(_folder);
                DBAccess db = new DBAccess();
                Assert.Equal(String.Format(expected, serverName), db.ConString);
                // Connection is expected to be non-null exactly when the authentication is
                // SQLServer.
                Assert.Equal(authentication == "SQLServer", db.Connection != null);
            }
            finally
            {
                server.Kill();
            }
        }
    }
}
