/*
 * Starts an OpenLDAP server once for the test class and runs the tool with ldap security against
 * it, keeping settings in a SQLite file through Mono.Data.Sqlite. xUnit builds the Slapd fixture
 * before the first test and disposes it after the last, which kills the server. Sql reads the
 * CATSETTINGS table back as REPO/NAME to VALUE. A test can then compare all stored settings at
 * once, change rows, and see what a later run keeps.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace CATJadDOTNETSetup.Tests
{
    // OpenLDAP's slapd on 127.0.0.1, loaded with data/directory.ldif
    public class Slapd : IDisposable
    {
        public readonly int Port;
        readonly Process _slapd;

        public Slapd()
        {
            string dir = Tool.NewDir(), data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            string conf = Path.Combine(dir, "slapd.conf");
            // Every DIR in the template becomes this fixture's new directory, so the configuration
            // points at a fresh place.
            File.WriteAllText(conf, File.ReadAllText(Path.Combine(data, "slapd.conf")).Replace("DIR", dir));
            // The LDIF must be loaded before slapd starts.
            Process.Start("/usr/sbin/slapadd", "-f \"" + conf + "\" -l \"" + Path.Combine(data, "directory.ldif") + "\"").WaitForExit();
            // Binding port 0 lets the system pick a free port, which is read and then released for
            // slapd to listen on.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _slapd = Process.Start(new ProcessStartInfo("/usr/sbin/slapd", "-f \"" + conf + "\" -h ldap://127.0.0.1:" + Port + "/ -d 0") { UseShellExecute = false });
            // Up to 100 tries, with 100 ms after each failure, about 10 s in all. The first
            // connection returns, and after the last failure the constructor returns anyway.
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
                try { new TcpClient("127.0.0.1", Port).Close(); return; } catch (SocketException) { }
        }

        public void Dispose()
        {
            _slapd.Kill();
        }
    }

    public class LdapTests : IClassFixture<Slapd>
    {
        const string Users = "ou=users,dc=example,dc=com", Groups = "ou=groups,dc=example,dc=com", Admin = "cn=admin,dc=example,dc=com";
        const string UserFilter = "(&(uid=%v)(objectClass=inetOrgPerson))", GroupFilter = "(&(cn=%v)(objectClass=groupOfNames))";
        /// <summary>
        /// xUnit makes a new instance per test, so each test has its own target directory and
        /// settings.db but shares the one slapd.
        /// </summary>
        readonly string _server, _root = Tool.NewDir(), _db;

        public LdapTests(Slapd slapd)
        {
            _server = "127.0.0.1:" + slapd.Port;
            _db = Path.Combine(_root, "settings.db");
        }

        (int Code, string Out) Deploy(string password, string userFilter, string groupFilter)
        {
            // A new install path per call, since File.Copy in Tool.InstallPath would meet the
            // files of an earlier call.
            string inst = Tool.InstallPath(_root, "inst" + Guid.NewGuid().ToString("N"), new[] { "CATJsyASPBootstrap" });
            // After ldap come the server, user root DN, admin DN, password, user filter, group
            // root DN and group filter; -db gives only a URL and a provider name.
            return Tool.Run("-targetDir", _root, "-installPath", inst, "-rootURI", "/web", "-resourceURI", "/web/file/",
                "-db", "Data Source=" + _db, "Mono.Data.Sqlite",
                "-security", "ldap", _server, Users, Admin, password, userFilter, Groups, groupFilter);
        }

        static string Xor(string password)
        {
            // Each ASCII byte is XORed with 0x5F and Base64 encoded behind {xor}, so 's' (0x73)
            // becomes 0x2C. The store must still hold plain secret, and later calls pass the
            // password unencoded, so both forms are expected to work.
            return "{xor}" + Convert.ToBase64String(Encoding.ASCII.GetBytes(password).Select(b => (byte)(b ^ 0x5F)).ToArray());
        }

        /// <summary>
        /// A SELECT gives its three columns as REPO/NAME to VALUE, and Dictionary.Add throws on a
        /// repeated pair, so a setting stored twice fails the test. Other statements give their row
        /// count.
        /// </summary>
        object Sql(string sql)
        {
            DbProviderFactory factory = DbProviderFactories.GetFactory("Mono.Data.Sqlite");
            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = "Data Source=" + _db;
                connection.Open();
                DbCommand command = connection.CreateCommand();
                command.CommandText = sql;
                if (!sql.StartsWith("SELECT"))
                    return command.ExecuteNonQuery();
                Dictionary<string, string> settings = new Dictionary<string, string>();
                using (DbDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                        settings.Add(reader.GetString(0) + "/" + reader.GetString(1), reader.GetString(2));
                return settings;
            }
        }

        [Fact]
        public void VerifiedSettingsAreDeployedAndStored()
        {
            var run = Deploy(Xor("secret"), UserFilter, GroupFilter);

            Assert.Equal(4, run.Code);
            Assert.Contains("Host name and port " + _server, run.Out);
            Assert.Contains("2 user(s) retrieved", run.Out);
            Assert.Contains("1 group(s) retrieved", run.Out);
            Assert.Contains("*** LDAP settings verified ***", run.Out);
            Assert.Contains("*** Store LDAP settings into database ***", run.Out);
            string config = File.ReadAllText(Path.Combine(_root, "Web.config"));
            Assert.Contains("<authentication mode=\"Forms\" >", config);
            Assert.Contains("loginUrl=\"/web/Logon.aspx\"", config);
            Assert.Contains("ASPBootstrap.Logon", File.ReadAllText(Path.Combine(_root, "Logon.aspx")));
            // Besides what was passed, the run must store LDAP as the SSO driver in CATPOManager.
            // It must also store defaults such as uid as the login attribute and a 3600 cache
            // timeout.
            var expected = new Dictionary<string, string>
            {
                { "CATPOManager/SSO", "LDAP" }, { "PO_LDAP_SSO/Server", _server }, { "PO_LDAP_SSO/User", Admin },
                { "PO_LDAP_SSO/Password", "secret" }, { "PO_LDAP_SSO/RootDN", Users }, { "PO_LDAP_SSO/GroupRootDN", Groups },
                { "PO_LDAP_SSO/UserFilter", UserFilter }, { "PO_LDAP_SSO/GroupFilter", GroupFilter },
                { "PO_LDAP_SSO/UserLoginAttr", "uid" }, { "PO_LDAP_SSO/UserNameAttr", "cn" }, { "PO_LDAP_SSO/GroupNameAttr", "cn" },
                { "PO_LDAP_SSO/GroupMemberAttr", "member;uniqueMember" }, { "PO_LDAP_SSO/Attributes", "mail" }, { "PO_LDAP_SSO/CacheTimeout", "3600" },
            };
            Assert.Equal(expected, Sql("SELECT REPO, NAME, VALUE FROM CATSETTINGS"));

            // a second run replaces the values and keeps what others hold
            Sql("INSERT INTO CATSETTINGS VALUES ('CATPOManager', 'PDM', 'SQL')");
            Sql("INSERT INTO CATSETTINGS VALUES ('Other', 'Name', 'kept')");
            // The INSERTs above rely on the table the first run created. Those rows survive this
            // run because CATSetting.saveRepo deletes only the REPO/NAME pairs it writes.
            Assert.Equal(4, Deploy("secret", "(uid=%v)", "(cn=%v)").Code);
            expected["PO_LDAP_SSO/UserFilter"] = "(uid=%v)";
            expected["PO_LDAP_SSO/GroupFilter"] = "(cn=%v)";
            expected["CATPOManager/PDM"] = "SQL";
            expected["Other/Name"] = "kept";
            Assert.Equal(expected, Sql("SELECT REPO, NAME, VALUE FROM CATSETTINGS"));
        }

        [Fact]
        public void WrongAdminPasswordWritesNothing()
        {
            var run = Deploy(Xor("wrong"), UserFilter, GroupFilter);
            Assert.Equal(2, run.Code);
            Assert.Contains("Invalid LDAP configuration", run.Out);
            // The failed check must come before any file, folder or database is written.
            Assert.False(File.Exists(Path.Combine(_root, "Web.config")) || Directory.Exists(_root + "\\bin") || File.Exists(_db));
        }

        [Fact]
        public void UserFilterMustMatchGroupFilterMayNot()
        {
            var run = Deploy("secret", "(uid=nobody%v)", GroupFilter);
            Assert.Equal(2, run.Code);
            Assert.Contains("Error : no user can be retrieved through \"(uid=nobody%v)", run.Out);

            // A group search that finds nothing only warns, and the settings are still stored.
            run = Deploy("secret", UserFilter, "(cn=nogroup%v)");
            Assert.Contains("Warning : no group can be retrieved through \"(cn=nogroup%v)", run.Out);
            Assert.Contains("*** Store LDAP settings into database ***", run.Out);
            Assert.Equal(4, run.Code);
        }
    }
}
