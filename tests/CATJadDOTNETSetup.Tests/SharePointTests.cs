/*
 * Runs the tool with -sps against a folder holding a small SharePoint web.config and checks what
 * it merges in: the SharePoint bootstrap DLL, the database settings, a SafeControl, the
 * *.catservlet handler and one .dwp web part per servlet descriptor. Each test gets a new
 * instance, so it gets a fresh folder, config and install path with both bootstraps and two
 * descriptors. One test points the registry's Web Server Extensions location at a linked
 * stsadm.exe and runs twice, to prove a second run adds no duplicates and calls stsadm again. The
 * others cover the -trace and -odt flags and an abort that must leave the config untouched.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using Xunit;

namespace CATJadDOTNETSetup.Tests
{
    public class SharePointTests
    {
        const string WebServerKey = @"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\6.0";
        /// <summary>
        /// An existing setting, the stock SafeControl and an empty httpHandlers, so the tests see
        /// the tool keep old entries and add its own. The abort test compares the file with this
        /// exact text.
        /// </summary>
        const string MinimalConfig = "<configuration><appSettings><add key=\"Old\" value=\"1\" /></appSettings>"
            + "<SharePoint><SafeControls><SafeControl Assembly=\"Microsoft.SharePoint\" Namespace=\"Microsoft.SharePoint\" TypeName=\"*\" Safe=\"True\" /></SafeControls></SharePoint>"
            + "<system.web><httpHandlers /></system.web></configuration>";
        readonly string _root = Tool.NewDir(), _sps, _inst;

        public SharePointTests()
        {
            _sps = Path.Combine(_root, "sps");
            Directory.CreateDirectory(_sps);
            File.WriteAllText(Path.Combine(_sps, "web.config"), MinimalConfig);
            // XmlDocument.Load reads spsDir\web.config as spsDir/web.config under Mono, Save writes the name as it is: one file
            Link(Path.Combine(_sps, "web.config"), _sps + "\\web.config");
            // Private has no Authenticated attribute, yet both descriptors get a web part.
            _inst = Tool.InstallPath(_root, "inst", new[] { "CATJsyASPBootstrap", "CATJdgSPSBootstrap" }, "Public Authenticated=\"false\"", "Private Name=\"p\"");
        }

        static void Link(string target, string name)
        {
            // Creates a symbolic link and waits for it, so the link exists before the tool runs.
            Process.Start("ln", "-s \"" + target + "\" \"" + name + "\"").WaitForExit();
        }

        (int Code, string Out) Deploy(string installPath, params string[] flags)
        {
            // The & in the database URL has to be escaped in web.config and come back as given.
            return Tool.Run(new[] { "-targetDir", _root, "-installPath", installPath, "-rootURI", "/web", "-resourceURI", "/web/file/",
                "-security", "none", "-db", "url?a=1&b=2", "drv", "usr", "pwd", "-sps", _sps }.Concat(flags).ToArray());
        }

        XmlDocument Config()
        {
            XmlDocument config = new XmlDocument();
            config.Load(Path.Combine(_sps, "web.config"));
            return config;
        }

        string Setting(string key)
        {
            // Null when no add element has that key.
            return Config().SelectSingleNode("configuration/appSettings/add[@key='" + key + "']/@value")?.Value;
        }

        [Fact]
        public void SharePointGetsTheBootstrapItsSettingsAndWebParts()
        {
            string stsadm = Tool.NewDir();
            Directory.CreateDirectory(Path.Combine(stsadm, "bin"));
            // Links the stsadm.exe kept five folders up from the test binaries into this folder's
            // bin.
            Link(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/stsadm/bin/stsadm.exe")), Path.Combine(stsadm, "bin/stsadm.exe"));
            // The location value names that folder with a trailing '/', and bin/stsadm.exe sits
            // under it.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(WebServerKey))
                key.SetValue("location", stsadm + "/");
            try
            {
                // Two runs, so that the single SafeControl, the single handler and the seven
                // settings below prove the second run adds no duplicates.
                Assert.Equal(4, Deploy(_inst).Code);
                Assert.Equal(4, Deploy(_inst).Code);
            }
            finally
            {
                // Removed even when a run fails, so the other tests run without the key.
                Registry.LocalMachine.DeleteSubKeyTree(WebServerKey);
            }

            string bootstrap = _sps + "\\bin\\CATJdgSPSBootstrap.dll";
            Assert.Equal(File.ReadAllBytes(_inst + "\\code\\clr\\CATJdgSPSBootstrap.dll"), File.ReadAllBytes(bootstrap));
            string[] db = { "url?a=1&b=2", "drv", "usr", "pwd" };
            for (int i = 0; i < 4; i++)
                Assert.Equal(db[i], Setting("Persistency" + i));
            Assert.Equal("1", Setting("Old"));
            // Seven: Old, Persistency0 to 3, Environment and CATInstallPath.
            Assert.Equal(7, Config().SelectNodes("configuration/appSettings/add").Count);
            Assert.Equal("default", Setting("Environment"));
            Assert.Equal(_inst, Setting("CATInstallPath"));
            // Without -trace, no stdout file is set.
            Assert.Null(Setting("CATStdoutFile"));
            string fullName = AssemblyName.GetAssemblyName(bootstrap).FullName;
            // The SafeControl and the handler name the deployed DLL's full assembly name, read
            // from the copy in bin.
            Assert.Single(Config().SelectNodes("configuration/SharePoint/SafeControls/SafeControl[@Assembly='" + fullName + "' and @Namespace='SPSBootstrap']").Cast<XmlNode>());
            XmlNode handler = Config().SelectNodes("configuration/system.web/httpHandlers/add[@path='*.catservlet']").Cast<XmlNode>().Single();
            Assert.Equal("SPSBootstrap.SPSHandler, " + fullName, handler.Attributes["type"].Value);

            string catalog = Path.Combine(_sps, "wpcatalog");
            // Sorted, since GetFiles gives no set order.
            Assert.Equal(new[] { "Private.dwp", "Public.dwp" }, Directory.GetFiles(catalog).Select(Path.GetFileName).OrderBy(n => n));
            XmlDocument part = new XmlDocument();
            part.Load(Path.Combine(catalog, "Public.dwp"));
            XmlNamespaceManager ns = new XmlNamespaceManager(part.NameTable);
            ns.AddNamespace("wp", "http://schemas.microsoft.com/WebPart/v2");
            Assert.Equal("Public", part.SelectSingleNode("wp:WebPart/wp:Title", ns).InnerText);
            Assert.Equal(fullName, part.SelectSingleNode("wp:WebPart/wp:Assembly", ns).InnerText);
            Assert.Equal("SPSBootstrap.SPSWebPart", part.SelectSingleNode("wp:WebPart/wp:TypeName", ns).InnerText);
            // The Servlet element lives in the SPSBootstrap namespace, not wp, so it is read as
            // the last child.
            Assert.Equal("Public.catservlet", part.DocumentElement.LastChild.InnerText);

            string calls = Path.Combine(stsadm, "bin/stsadm.log");
            // Polls up to 100 times at 100 ms for the log to hold both calls, one per run.
            for (int i = 0; i < 100 && !(File.Exists(calls) && File.ReadAllLines(calls).Length == 2); i++)
                Thread.Sleep(100);
            Assert.Equal(new[] { "-o addpath -url /web -type exclusion", "-o addpath -url /web -type exclusion" }, File.ReadAllLines(calls));
        }

        [Fact]
        public void TraceAndOdtFlagsChangeTheSettings()
        {
            Assert.Equal(4, Deploy(_inst, "-trace").Code);
            // -trace puts the three output files under the SharePoint folder's Traces, joined with
            // '\' as the tool writes it.
            Assert.Equal(Path.Combine(_sps + "\\Traces", "SystemOut.txt"), Setting("CATStdoutFile"));
            Assert.Equal(Path.Combine(_sps + "\\Traces", "SystemErr.txt"), Setting("CATStderrFile"));
            Assert.Equal(Path.Combine(_sps + "\\Traces", "WebpartOut.txt"), Setting("CATStdWebpartFile"));

            Assert.Equal(4, Deploy(_inst, "-odt").Code);
            // With -odt, Persistency0 is gone and 1 to 3 hold fixed PersistencyNTest values
            // instead of the -db arguments.
            Assert.Null(Setting("Persistency0"));
            for (int i = 1; i < 4; i++)
                Assert.Equal("Persistency" + i + "Test", Setting("Persistency" + i));
        }

        [Fact]
        public void MissingSharePointBootstrapAbortsBeforeTheConfig()
        {
            var run = Deploy(Tool.InstallPath(_root, "other", new[] { "CATJsyASPBootstrap" }));
            Assert.Equal(1, run.Code);
            Assert.Contains("file CATJdgSPSBootstrap.dll not found in installPath concatenation", run.Out);
            // The config text is unchanged, so the bootstrap check must come before any write to
            // it.
            Assert.Equal(MinimalConfig, File.ReadAllText(Path.Combine(_sps, "web.config")));
        }
    }
}
