/*
 * Runs the built setup tool end to end through Tool.Run and checks its exit code, its console
 * output and the files it leaves in the target directory. Deploy fixes the target, install path,
 * root URI /web and resource URI /web/file/, and each test appends only the options it varies. The
 * install paths come from Tool.InstallPath, filled with chosen assemblies and servlet descriptors.
 * Usage errors and a missing bootstrap are expected to end with code 1, and runs that deploy their
 * files with code 4.
 */
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace CATJadDOTNETSetup.Tests
{
    public class DeployTests
    {
        static (int Code, string Out) Deploy(string site, string installPath, params string[] more)
        {
            return Tool.Run(new[] { "-targetDir", site, "-installPath", installPath, "-rootURI", "/web", "-resourceURI", "/web/file/" }.Concat(more).ToArray());
        }

        [Fact]
        public void UsageErrorsPrintTheHelp()
        {
            string root = Tool.NewDir();
            string inst = Tool.InstallPath(root, "inst", new[] { "CATJsyASPBootstrap" });
            // Five bad command lines: no arguments, an unknown option, no -resourceURI, ldap
            // security with two of the seven values LdapTests passes after it, and kerberos
            // security. Each must print the help and exit 1.
            foreach (var run in new[] {
                Tool.Run(),
                Tool.Run("-targetDir", root, "-unknown", "x"),
                Tool.Run("-targetDir", root, "-installPath", inst, "-rootURI", "/web"),
                Deploy(root, inst, "-security", "ldap", "127.0.0.1:389", "ou=users,dc=example,dc=com"),
                Deploy(root, inst, "-security", "kerberos") })
            {
                Assert.Equal(1, run.Code);
                Assert.Contains("CATJadDOTNETSetup -targetDir myDir -installPath myPath", run.Out);
            }
            // None of them may get as far as writing Web.config.
            Assert.False(File.Exists(Path.Combine(root, "Web.config")));
        }

        [Fact]
        public void NoneSecurityDeploysTheTargetDirectoryThenStopsAtTheWebSite()
        {
            string root = Tool.NewDir(), site = Path.Combine(root, "site");
            Directory.CreateDirectory(site);
            string empty = Tool.InstallPath(root, "empty", new string[0]);
            string first = Tool.InstallPath(root, "first", new[] { "CATJsyASPBootstrap" }, "Public Authenticated=\"false\"");
            string second = Tool.InstallPath(root, "second", new[] { "CATJsyASPBootstrap" });

            // an install path without code\clr is passed over; the database URL holds XML's special characters
            var run = Deploy(site, root + ";" + empty + ";" + first + ";" + second, "-security", "none", "-db", "jdbc:db?a=<1>&b='2'", "drv", "usr", "pwd");

            // The run does its file work and then ends with code 4 at the web-site step, reporting
            // that IIS path as an invalid option.
            Assert.Equal(4, run.Code);
            Assert.Contains("Invalid option -webSite IIS://localhost/W3SVC/1", run.Out);
            // Install paths are searched in the given order, and root and empty hold no bootstrap.
            // So the copy from first, a separately emitted DLL, must be the one deployed rather
            // than second's.
            Assert.Equal(File.ReadAllBytes(first + "\\code\\clr\\CATJsyASPBootstrap.dll"), File.ReadAllBytes(site + "\\bin\\CATJsyASPBootstrap.dll"));
            Assert.True(Directory.Exists(site + "\\logs"));
            XmlDocument config = new XmlDocument();
            config.Load(Path.Combine(site, "Web.config"));
            Assert.Equal("None", config.SelectSingleNode("configuration/system.web/authentication/@mode").Value);
            // With none security, even first's unauthenticated Public servlet gets no location
            // element.
            Assert.Null(config.SelectSingleNode("configuration/location"));
            // The four -db values must come back verbatim, so the URL's <, >, & and quotes have to
            // survive XML escaping.
            string[] db = { "jdbc:db?a=<1>&b='2'", "drv", "usr", "pwd" };
            for (int i = 0; i < 4; i++)
                Assert.Equal(db[i], config.SelectSingleNode("configuration/appSettings/add[@key='Persistency" + i + "']/@value").Value);
            Assert.Contains("Session_OnEnd", File.ReadAllText(Path.Combine(site, "Global.asax")));
            Assert.False(File.Exists(Path.Combine(site, "Logon.aspx")));
        }

        [Fact]
        public void WindowsSecurityOpensOnlyTheUnauthenticatedServlets()
        {
            string root = Tool.NewDir();
            string inst = Tool.InstallPath(root, "inst", new[] { "CATJsyASPBootstrap" },
                "Public Authenticated=\"false\"", "Private Authenticated=\"true\"", "Plain Name=\"plain\"");

            var run = Deploy(root, inst, "-security", "windows");

            Assert.Equal(4, run.Code);
            XmlDocument config = new XmlDocument();
            config.Load(Path.Combine(root, "Web.config"));
            Assert.Equal("Windows", config.SelectSingleNode("configuration/system.web/authentication/@mode").Value);
            // the servlet's name as the code cuts it from the descriptor's path, after its last '\'
            string descriptor = Path.Combine(Path.Combine(Path.Combine(inst, "resources"), "servlet"), "Public.XMLServlet");
            // On a system that joins paths with '/', the descriptor path holds no '\'. LastIndexOf
            // then gives -1, so the whole path, /tmp/.../servlet/Public.XMLServlet, turns into the
            // expected /tmp/.../servlet/Public.catservlet.
            string servlet = descriptor.Substring(descriptor.LastIndexOf('\\') + 1).Replace(".XMLServlet", ".catservlet");
            XmlNode location = config.SelectSingleNode("configuration/location");
            // Only Public, marked Authenticated="false", is opened to all users; Private, marked
            // true, and Plain, with no such attribute, get no location.
            Assert.Equal(servlet, location.Attributes["path"].Value);
            Assert.Equal("*", location.SelectSingleNode("system.web/authorization/allow/@users").Value);
            Assert.Single(config.SelectNodes("configuration/location").Cast<XmlNode>());
        }

        [Fact]
        public void MissingBootstrapAborts()
        {
            string root = Tool.NewDir();
            var run = Deploy(root, Tool.InstallPath(root, "inst", new string[0]), "-security", "none");
            Assert.Equal(1, run.Code);
            Assert.Contains("file CATJsyASPBootstrap.dll not found in installPath concatenation", run.Out);
        }

        [Fact]
        public void OnlyServicedComponentAssembliesAreRegistered()
        {
            string root = Tool.NewDir();
            string inst = Tool.InstallPath(root, "inst", new[] { "CATJsyASPBootstrap", "Serviced", "Plain" });

            var run = Deploy(root, inst, "-security", "none");

            string clr = Path.Combine(inst, "code\\clr");
            // Only Serviced.dll derives from ServicedComponent, so only it is registered. Its
            // registration is expected to fail, and neither Plain.dll nor the bootstrap is named.
            Assert.Contains("Registering assembly " + Path.Combine(clr, "Serviced.dll"), run.Out);
            Assert.Contains("Assembly " + Path.Combine(clr, "Serviced.dll") + " registration failed", run.Out);
            Assert.DoesNotContain("Plain.dll", run.Out);
            Assert.DoesNotContain("CATJsyASPBootstrap.dll", run.Out);
            // A failed registration does not stop the run from ending with code 4.
            Assert.Equal(4, run.Code);
        }
    }
}
