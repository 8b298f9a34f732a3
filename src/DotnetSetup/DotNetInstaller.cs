/*
 * Deploys a .NET web application onto IIS from the command line. Main parses the options, writes
 * Web.config, Global.asax and, when needed, Logon.aspx into the target directory, copies a
 * bootstrap assembly into its bin folder and registers serviced-component assemblies with COM+.
 * With -sps it also patches an existing SPS web.config, adds an excluded path through stsadm and
 * generates web part files. It then resolves the IIS metabase paths, checks the ASP.NET web
 * service extension and the application pool, and builds the virtual directory with its script
 * maps and authentication. Static fields carry paths, runtime data and security settings between
 * these steps, so Main sets them before the methods that read them; fatal problems end the process
 * through java.lang.System.exit with codes such as 1, 4, 5 and 8, and a full run exits with 0.
 */
using System;
using System.IO;
using System.Xml;
using System.Reflection;
using java.lang.reflect;
using Microsoft.Win32;
using System.Diagnostics;
using System.Security;
using System.EnterpriseServices;
using System.Collections;
using java.lang;
using System.DirectoryServices;
using System.Collections.Specialized;
using com.ms.vjsharp.lang;
using com.quavanex.catjsystem.catjsyenv;

namespace com.quavanex.catjadministration.catjaddotnetsetup
{
    /// <summary>
    /// Static and instance methods share the static fields; Main creates one instance and drives
    /// the file, SPS and IIS steps through it in a fixed order.
    /// </summary>
    public class DotNetInstaller
    {
        /// <summary>
        /// Value of RuntimeEnvironment.GetSystemVersion, set in Main after setWebSitePath;
        /// enable32On64 tests it for the "v1" prefix.
        /// </summary>
        static private String _runtimeVersion;
        /// <summary>
        /// "ASP.NET " followed by the runtime version; verifyASPNETAllowedOnIIS6 compares it with
        /// the fifth field of each WebSvcExtRestrictionList entry.
        /// </summary>
        static private String _aspnetExtension;
        /// <summary>
        /// Full path of aspnet_isapi.dll in the running runtime's directory; every script map entry
        /// written by configureIIS and configureISAPIFilterIIS points at it.
        /// </summary>
        static private String _isapiPath;
        /// <summary>
        /// Metabase path of the web service node: the -webSite path with its last segment cut off.
        /// It stays null when that path contains no '/'.
        /// </summary>
        static private String _w3svc = null;
        /// <summary>
        /// Metabase path of the target site, taken from -webSite or from the default in Main.
        /// </summary>
        static private String _webSite;
        /// <summary>
        /// The site path plus "/ROOT"; the virtual directory is created as a child of this node.
        /// </summary>
        static private String _webSiteRoot;
        /// <summary>
        /// Parsed -security options, created and validated in Main before createWebConfig,
        /// createLogonAspx and configureIIS read it.
        /// </summary>
        static private IISSecurity _security;

        /// <summary>
        /// Full display name of the SPS bootstrap assembly. modifySPSWebConfig fills it, its
        /// httpHandler entry uses it, and generateDWPFiles passes it on; it stays null when that
        /// assembly file is absent.
        /// </summary>
        private String _bootstrapFullName;

        private static void setWebSitePath(string iPath)
        {
            _webSite = iPath;
            _webSiteRoot = new StringBuffer().append(_webSite).append("/ROOT").ToString();

            // lastIndexOf finds the final separator, so only the site number segment is dropped
            // for the service path.
            int pos = StringImpl.lastIndexOf(iPath, '/');
            if (pos != -1)
                _w3svc = StringImpl.substring(iPath, 0, pos);

            // An exception from any of the three lookups prints the bad option and ends the run
            // with exit code 4; the boolean results themselves are not examined here.
            try
            {
                DirectoryEntry.Exists(_w3svc);
                DirectoryEntry.Exists(_webSite);
                DirectoryEntry.Exists(_webSiteRoot);
            }
            catch (System.Exception)
            {
                java.lang.System.err.println(new StringBuffer().append("Invalid option -webSite ").append(iPath).ToString());
                java.lang.System.exit(4);
            }
        }

        /// <summary>
        /// Reads the web service node's WebSvcExtRestrictionList. When the entry for
        /// _aspnetExtension is marked "0" in its first field, it prints the IIS Manager steps and
        /// exits with code 8. It needs _w3svc and _aspnetExtension to be set first. Any exception
        /// while reading the list is swallowed, so the install goes on.
        /// </summary>
        private static void verifyASPNETAllowedOnIIS6()
        {
            try
            {
                DirectoryEntry directoryEntry = new DirectoryEntry(_w3svc);
                System.DirectoryServices.PropertyValueCollection propertyValueCollection = directoryEntry.Properties["WebSvcExtRestrictionList"];
                // Each entry is a comma-separated string. Only entries with exactly five fields
                // whose last field equals the extension name are considered.
                foreach (string restriction in (System.Array)propertyValueCollection.Value)
                {
                    string[] fields = restriction.Split(new char[1] { ',' });
                    if ((fields.Length == 5) && StringImpl.equals(fields[4], _aspnetExtension))
                    {
                        // A first field of "0" is what the printed message reports as prohibited.
                        // Any other value ends the search at the first matching entry through the
                        // break below.
                        if (StringImpl.equals(fields[0], "0"))
                        {
                            java.lang.System.err.print("ERROR number: 1300 -> ");
                            java.lang.System.err.println(new StringBuffer().append("Web Service Extensions \"").append(_aspnetExtension).append("\" prohibited").ToString());
                            java.lang.System.err.println("To enable it through IIS Manager:");
                            java.lang.System.err.println(" 1.\tClick the local computer tree item.");
                            java.lang.System.err.println(" 2.\tClick the Web Service Extensions tree item.");
                            java.lang.System.err.println(new StringBuffer().append(" 3.\tIn the right pane, click \"").append(_aspnetExtension).append("\" extension from the list and then click Allow.").ToString());
                            java.lang.System.exit(8);
                        }
                        break;
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Turns on Enable32bitAppOnWin64 for the application pools node. This only happens when
        /// the runtime version starts with "v1" and PROCESSOR_ARCHITEW6432 is "AMD64", the variable
        /// Windows sets for a 32-bit process running on 64-bit x64 Windows.
        /// </summary>
        private void enable32On64()
        {
            if (StringImpl.startsWith(_runtimeVersion, "v1") && StringImpl.equals("AMD64", Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")))
            {
                try
                {
                    if (DirectoryEntry.Exists(new StringBuffer().append(_w3svc).append("/AppPools").ToString()))
                    {
                        DirectoryEntry directoryEntry = new DirectoryEntry(new StringBuffer().append(_w3svc).append("/AppPools").ToString());
                        System.DirectoryServices.PropertyValueCollection propertyValueCollection = directoryEntry.Properties["Enable32bitAppOnWin64"];
                        // enable becomes true when the collection is null or holds false. A value
                        // that is not a bool leaves the setting untouched.
                        bool enable = false;
                        if (propertyValueCollection == null)
                            enable = true;
                        else if (propertyValueCollection.Value is bool)
                        {
                            if (!((bool)propertyValueCollection.Value))
                                enable = true;
                        }
                        if (enable)
                        {
                            // CommitChanges writes the change to the metabase; the message is
                            // printed only after that call returns.
                            directoryEntry.Properties["Enable32bitAppOnWin64"].Value = true;
                            directoryEntry.CommitChanges();
                            java.lang.System.@out.println("set W3SVC/AppPools/Enable32bitAppOnWin64");
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // Failures are printed but not fatal, so configureIIS still runs afterwards.
                    java.lang.System.err.println(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Runs in SPS mode after configureIIS. It adds the .catservlet script map on the site
        /// ROOT, so requests with that extension go to aspnet_isapi.dll across the whole site and
        /// not only inside the new virtual directory.
        /// </summary>
        private void configureISAPIFilterIIS(string iTargetDir)
        {
            java.lang.System.@out.println("Configuring IIS to add mapping for the catservlet extension");

            DirectoryEntry root = null;

            // Without a ROOT node there is nothing to map, so it returns after a message rather
            // than exiting.
            if (DirectoryEntry.Exists(_webSiteRoot))
                root = new DirectoryEntry(_webSiteRoot);
            else
            {
                java.lang.System.@out.println(new StringBuffer().append("IIS server root directory couldn't be located under path ").append(_webSiteRoot).ToString());
                return;
            }

            try
            {
                // Contains compares whole entries, so a map identical to one from an earlier run
                // is not added twice. An entry for the same extension with other verbs or another
                // dll path would still be added.
                if (!(root.Properties["ScriptMaps"].Contains(new StringBuffer().append(".catservlet,").append(_isapiPath).append(",1,GET,HEAD,POST").ToString())))
                    root.Properties["ScriptMaps"].Add(new StringBuffer().append(".catservlet,").append(_isapiPath).append(",1,GET,HEAD,POST").ToString());
            }
            catch (System.Exception ex)
            {
                java.lang.System.err.println("Couldn't add 'catservlet' mapping on web application");
                java.lang.System.err.println(ex.Message);
                java.lang.System.err.println(ex.StackTrace);
                return;
            }
            // The commit is reached only when the add succeeded, because the catch returns first.
            root.CommitChanges();
            return;
        }

        /// <summary>
        /// Returns true when a child of the local machine's AppPools node has exactly the given
        /// name, compared case-sensitively. A missing node or any exception yields false. The
        /// lookup uses localhost whatever -webSite says.
        /// </summary>
        private static bool verifyApplicationPool(string iApplicationPool)
        {
            bool result = false;
            try
            {
                string PoolsPath = "IIS://LocalHost/W3SVC/AppPools";

                if (System.DirectoryServices.DirectoryEntry.Exists(PoolsPath))
                {
                    System.DirectoryServices.DirectoryEntry PoolsEntry = new System.DirectoryServices.DirectoryEntry(PoolsPath);
                    System.DirectoryServices.DirectoryEntries Pools = PoolsEntry.Children;
                    System.Collections.IEnumerator PoolsEnum = Pools.GetEnumerator();
                    // The enumeration stops at the first match.
                    while (PoolsEnum.MoveNext())
                    {
                        System.DirectoryServices.DirectoryEntry Pool = (System.DirectoryServices.DirectoryEntry)PoolsEnum.Current;
                        if (StringImpl.equals(Pool.Name, iApplicationPool))
                        {
                            result = true;
                            break;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                java.lang.System.@out.println(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Sets the named pool to identity type 3 with the given account name and password, then
        /// commits. Children.Find throws when no IIsApplicationPool of that name exists; that and
        /// any other failure is only printed. Main therefore calls it only after
        /// verifyApplicationPool succeeded.
        /// </summary>
        private static void setPoolIdentity(string appPoolName, string appPoolUserName, string appPoolUserPass)
        {
            DirectoryEntry appPool;
            DirectoryEntry appPools;

            try
            {
                appPools = new DirectoryEntry(new StringBuffer().append(_w3svc).append("/AppPools").ToString());
                appPool = appPools.Children.Find(appPoolName, "IIsApplicationPool");

                // The three InvokeSet calls only change the cached entry; nothing reaches the
                // metabase until CommitChanges.
                appPool.InvokeSet("AppPoolIdentityType", new object[] { new Integer(3) });
                appPool.InvokeSet("WAMUserName", new object[] { appPoolUserName });
                appPool.InvokeSet("WAMUserPass", new object[] { appPoolUserPass });
                appPool.CommitChanges();
            }
            catch (System.Exception ex)
            {
                java.lang.System.@out.println(ex.Message);
            }
        }


        /// <summary>
        /// Recreates the virtual directory named by rootURI under the site ROOT, mapped to the
        /// target directory and made into its own web application. The steps run in a fixed order.
        /// A failing step prints its reason and returns, and whatever was already committed stays
        /// in place. A missing site or ROOT node ends the run with exit code 4 after the metabase
        /// tree is dumped.
        /// </summary>
        private void configureIIS(string iTargetDir, string iVirtualDirName, string iApplicationPool)
        {
            string webSiteName = null;
            try
            {
                DirectoryEntry webSite = new DirectoryEntry(_webSite);
                // ServerComment is used only for the console message; any failure falls back to
                // "???".
                webSiteName = (string)webSite.Properties["ServerComment"].Value;
            }
            catch (System.Exception)
            {
                webSiteName = "???";
            }

            java.lang.System.@out.println(new StringBuffer().append("Configuring IIS on Web Site \"").append(webSiteName).append("\"").ToString());

            // The child entry name must be a single segment, so a leading slash is removed.
            // Example: "/webURI" becomes "webURI" and the path ".../ROOT/webURI".
            if (StringImpl.startsWith(iVirtualDirName, "/"))
                iVirtualDirName = StringImpl.substring(iVirtualDirName, 1);

            string virtualDirectory = new StringBuffer().append(_webSiteRoot).append("/").append(iVirtualDirName).ToString();
            bool virtualDirectoryExists = false;

            // An exception during the lookup counts as "does not exist", so creation is still
            // attempted.
            try
            {
                virtualDirectoryExists = DirectoryEntry.Exists(virtualDirectory);
            }
            catch (System.Exception)
            {
                virtualDirectoryExists = false;
            }

            java.lang.System.@out.println(new StringBuffer().append("Configure IIS for Virtual Directory ").append(iVirtualDirName).ToString());
            DirectoryEntry webSiteEntry = null;

            if (DirectoryEntry.Exists(_webSite))
                webSiteEntry = new DirectoryEntry(_webSite);
            else
            {
                java.lang.System.@out.println(new StringBuffer().append("IIS server couldn't be located under path ").append(_webSite).ToString());
                // The dump starts at the web service node so the existing site entries can be
                // seen.
                dumpEntry(new DirectoryEntry(_w3svc), 0);
                java.lang.System.exit(4);
            }

            DirectoryEntry webSiteRoot = null;

            if (DirectoryEntry.Exists(_webSiteRoot))
                webSiteRoot = new DirectoryEntry(_webSiteRoot);
            else
            {
                java.lang.System.@out.println(new StringBuffer().append("IIS server root directory couldn't be located under path ").append(_webSiteRoot).ToString());
                dumpEntry(webSiteEntry, 0);
                java.lang.System.exit(4);
            }

            // An existing directory is removed first, so each run builds the directory from
            // scratch and old properties do not linger.
            if (virtualDirectoryExists)
            {
                try
                {
                    // Remove is given an entry for the child's path. If it fails, the method
                    // returns before anything new is created.
                    webSiteRoot.Children.Remove(new DirectoryEntry(virtualDirectory));
                }
                catch (System.Exception ex)
                {
                    java.lang.System.err.println("Couldn't delete old virtual directory");
                    java.lang.System.err.println(ex.Message);
                    java.lang.System.err.println(ex.StackTrace);
                    return;
                }
            }


            DirectoryEntry virtualDirectoryEntry = null;
            try
            {
                // Children.Add creates an IIsWebVirtualDir entry that reaches the metabase with
                // the CommitChanges calls further down.
                virtualDirectoryEntry = webSiteRoot.Children.Add(iVirtualDirName, "IIsWebVirtualDir");
            }
            catch (System.Exception ex)
            {
                java.lang.System.err.println("Couldn't create virtual directory");
                java.lang.System.err.println(ex.Message);
                java.lang.System.err.println(ex.StackTrace);
                return;
            }

            try
            {
                // Insert(0, 1) stores 1 as the first value; the error text below calls this read
                // access.
                virtualDirectoryEntry.Properties["AccessFlags"].Insert(0, 1);
            }
            catch (System.Exception ex)
            {
                java.lang.System.err.println("Couldn't give read access to virtual directory");
                java.lang.System.err.println(ex.Message);
                java.lang.System.err.println(ex.StackTrace);
                return;
            }

            try
            {
                // The directory maps onto the target directory that holds the Web.config and bin
                // folder written earlier.
                virtualDirectoryEntry.Properties["Path"].Insert(0, iTargetDir);
            }
            catch (System.Exception ex)
            {
                java.lang.System.err.println("Couldn't map virtual directory on workspace directory");
                java.lang.System.err.println(ex.Message);
                java.lang.System.err.println(ex.StackTrace);
                return;
            }

            // The Java os.version property is parsed as a float, so "6.1" compares as 6.1. At 6 or
            // above, execute and script access are also set.
            if (Float.parseFloat(java.lang.System.getProperty("os.version")) >= 6)
            {
                virtualDirectoryEntry.Properties["AccessExecute"].Insert(0, 1);
                virtualDirectoryEntry.Properties["AccessScript"].Insert(0, 1);
            }

            try
            {
                // AppCreate with true turns the directory into an application. The application
                // must exist before script maps and a pool are set on it.
                virtualDirectoryEntry.Invoke("AppCreate", new object[] { true });
            }
            catch (System.Exception ex)
            {
                java.lang.System.err.println("Couldn't create web application");
                java.lang.System.err.println(ex.Message);
                java.lang.System.err.println(ex.StackTrace);
                return;
            }

            // The friendly name equals the directory name. The three commits that follow persist
            // the new application before the script maps are added.
            virtualDirectoryEntry.Properties["AppFriendlyName"].Insert(0, iVirtualDirName);
            virtualDirectoryEntry.CommitChanges();
            webSiteRoot.CommitChanges();
            webSiteEntry.CommitChanges();

            try
            {
                // Maps the .catservlet extension to aspnet_isapi.dll for GET, HEAD and POST.
                virtualDirectoryEntry.Properties["ScriptMaps"].Add(new StringBuffer().append(".catservlet,").append(_isapiPath).append(",1,GET,HEAD,POST").ToString());
            }
            catch (System.Exception ex)
            {
                java.lang.System.err.println("Couldn't add 'catservlet' mapping on web application");
                java.lang.System.err.println(ex.Message);
                java.lang.System.err.println(ex.StackTrace);
                return;
            }

            try
            {
                // The "*" entry sends every other request under the directory to ASP.NET as well,
                // where the module and handler named in Web.config take over.
                virtualDirectoryEntry.Properties["ScriptMaps"].Add(new StringBuffer().append("*,").append(_isapiPath).append(",1,GET,HEAD,POST").ToString());
            }
            catch (System.Exception ex)
            {
                java.lang.System.err.println("Couldn't add '*' mapping on web application");
                java.lang.System.err.println(ex.Message);
                java.lang.System.err.println(ex.StackTrace);
                return;
            }


            virtualDirectoryEntry.CommitChanges();
            webSiteRoot.CommitChanges();
            webSiteEntry.CommitChanges();

            // AuthFlags is 3 only when security is on and Windows-based; otherwise it is 1.
            // Example: secured and Windows-secured gives 3, while secured with Windows false, or
            // unsecured, gives 1.
            int authFlags = (!(_security.isSecured() && _security.isWindowsSecured())) ? 1 : 3;

            try
            {
                virtualDirectoryEntry.Properties["AuthFlags"].Value = authFlags;
            }
            catch (System.Exception ex)
            {
                java.lang.System.err.println("Couldn't set AuthFlags on web application");
                java.lang.System.err.println(ex.Message);
                java.lang.System.err.println(ex.StackTrace);
                return;
            }

            try
            {
                // Realm and DefaultLogonDomain are set on the cached entry like AuthFlags and
                // reach the metabase with the final CommitChanges.
                virtualDirectoryEntry.Properties["Realm"].Value = "Tellenix-Systems PLM V5 Login";
            }
            catch (System.Exception ex)
            {
                java.lang.System.err.println("Couldn't set Realm on web application");
                java.lang.System.err.println(ex.Message);
                java.lang.System.err.println(ex.StackTrace);
                return;
            }

            try
            {
                virtualDirectoryEntry.Properties["DefaultLogonDomain"].Value = "";
            }
            catch (System.Exception ex)
            {
                java.lang.System.err.println("Couldn't set DefaultLogonDomain on web application");
                java.lang.System.err.println(ex.Message);
                java.lang.System.err.println(ex.StackTrace);
                return;
            }

            // Application pool assigned ?
            if (iApplicationPool != null && !StringImpl.equals("DefaultAppPool", iApplicationPool))
            {
                // Null or DefaultAppPool leaves AppPoolId unset here. A failure only logs, and the
                // final commit still runs.
                try
                {
                    virtualDirectoryEntry.Properties["AppPoolId"].Value = iApplicationPool;
                }
                catch (System.Exception ex)
                {
                    java.lang.System.err.print(new StringBuffer().append("Couldn't set AppPoolId to ").append(iApplicationPool).append(" ").ToString());
                    java.lang.System.err.println(ex.Message);
                }
            }

            // This last commit persists AuthFlags, Realm, DefaultLogonDomain and AppPoolId.
            virtualDirectoryEntry.CommitChanges();
            return;
        }

        /// <summary>
        /// Parses and validates arguments, then does the file work, the COM+ registration and the
        /// optional SPS steps, and finally configures IIS.
        /// </summary>
        public static void Main(string[] args)
        {
            // Only webSite has a default. dbParams starts as four empty strings, so -db values
            // that are not given are written as empty settings.
            String targetDir = null;
            String installPath = null;
            String rootURI = null;
            String resourceURI = null;
            String applicationPool = null;
            String applicationPoolUserName = null;
            String applicationPoolUserPass = null;
            String webSite = "IIS://localhost/W3SVC/1";
            String spsDir = null;
            bool lODT = false;
            bool lTrace = false;
            String[] dbParams = new String[] { "", "", "", "" };
            StringCollection securityParams = new StringCollection();

            // "-trace" and "-odt" take no value. "-db" takes up to four following values and
            // "-security" takes all following values; each stops at the next argument starting
            // with "-". Example: "-db url drv -targetDir d" sets dbParams to url, drv, "", "" and
            // then reads -targetDir.
            for (int i = 0; i < args.Length; i++)
            {
                if (StringImpl.equals(args[i], "-trace"))
                    lTrace = true;
                else if (StringImpl.equals(args[i], "-odt"))
                    lODT = true;
                else if (StringImpl.equals(args[i], "-db"))
                {
                    for (int j = 0; j < dbParams.Length && i + 1 < args.Length && !StringImpl.startsWith(args[i + 1], "-"); j++)
                        dbParams[j] = args[++i];
                }
                else if (StringImpl.equals(args[i], "-security"))
                {
                    while (i + 1 < args.Length && !StringImpl.startsWith(args[i + 1], "-"))
                        securityParams.Add(args[++i]);
                }
                else if (i + 1 >= args.Length)
                {
                    // Any other option in last position lacks its value. This check comes before
                    // the name checks, so an unknown option in last position also ends up here.
                    displayHelp();
                    java.lang.System.exit(1);
                }
                else if (StringImpl.equals(args[i], "-targetDir"))
                    targetDir = args[++i];
                else if (StringImpl.equals(args[i], "-installPath"))
                    installPath = args[++i];
                else if (StringImpl.equals(args[i], "-rootURI"))
                    rootURI = args[++i];
                else if (StringImpl.equals(args[i], "-resourceURI"))
                    resourceURI = args[++i];
                else if (StringImpl.equals(args[i], "-applicationPool"))
                    applicationPool = args[++i];
                else if (StringImpl.equals(args[i], "-applicationPoolUserName"))
                    applicationPoolUserName = args[++i];
                else if (StringImpl.equals(args[i], "-applicationPoolUserPass"))
                    applicationPoolUserPass = args[++i];
                else if (StringImpl.equals(args[i], "-webSite"))
                    webSite = args[++i];
                else if (StringImpl.equals(args[i], "-sps"))
                    spsDir = args[++i];
                else
                {
                    // Unknown options show the help and exit with code 1.
                    displayHelp();
                    java.lang.System.exit(1);
                }
            }

            // These four options are the ones the help text shows without brackets, and they must
            // all be present.
            if (targetDir == null || installPath == null || rootURI == null || resourceURI == null)
            {
                displayHelp();
                java.lang.System.exit(1);
            }

            // validateParameters returning 1 shows the help and exits with 1. Any other non-zero
            // value becomes the exit code directly, and 0 continues.
            _security = new IISSecurity();
            int rc = _security.validateParameters(securityParams);
            if (rc == 1)
            {
                displayHelp();
                java.lang.System.exit(1);
            }
            if (rc != 0)
                java.lang.System.exit(rc);

            // installPath may list several directories separated by ';'. The searches below take
            // the first directory that has the wanted file.
            String[] pathList = installPath.Split(new char[] { ';' });
            DotNetInstaller installer = new DotNetInstaller();
            // bin and logs must exist before Web.config names files in them. Logon.aspx is written
            // only for secured setups that are not Windows-based, matching the Forms loginUrl in
            // Web.config.
            installer.initializeBinDirectory(targetDir, pathList);
            installer.initializeLogsDirectory(targetDir);
            installer.createWebConfig(rootURI, targetDir, installPath, dbParams);
            installer.createGlobalAsax(targetDir);
            if (_security.isSecured() && !_security.isWindowsSecured())
                installer.createLogonAspx(targetDir);
            installer.registerAssemblies(pathList);
            // The four dbParams values become the CATEnvironment handed to storeLdapConfiguration.
            _security.storeLdapConfiguration(new CATEnvironment(dbParams[0], dbParams[1], dbParams[2], dbParams[3]));

            // The four SPS steps run in order, and || stops at the first non-zero result, which
            // exits with 1. modifySPSWebConfig must precede generateDWPFiles because it sets
            // _bootstrapFullName.
            if (spsDir != null)
            {
                if (installer.initializeSPSBinDirectory(spsDir, pathList) != 0
                    || installer.modifySPSWebConfig(spsDir, dbParams, installPath, pathList, lODT, lTrace) != 0
                    || installer.excludeRootFromSPS(rootURI) != 0
                    || installer.generateDWPFiles(spsDir, installPath) != 0)
                    java.lang.System.exit(1);
            }

            // The IIS state is set here: the paths first, then the runtime version, extension name
            // and isapi path, which all the following IIS methods read.
            setWebSitePath(webSite);
            _runtimeVersion = System.Runtime.InteropServices.RuntimeEnvironment.GetSystemVersion();
            _aspnetExtension = new StringBuffer().append("ASP.NET ").append(_runtimeVersion).ToString();
            _isapiPath = Path.Combine(System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory(), "aspnet_isapi.dll");
            verifyASPNETAllowedOnIIS6();
            // A named pool must exist, otherwise the run exits with code 5. Its identity is
            // changed only when a user name is given, and the password may then still be null.
            if (applicationPool != null)
            {
                if (!verifyApplicationPool(applicationPool))
                {
                    java.lang.System.err.println(new StringBuffer().append("Application pool ").append(applicationPool).append(" not found").ToString());
                    java.lang.System.exit(5);
                }
                if (applicationPoolUserName != null)
                    setPoolIdentity(applicationPool, applicationPoolUserName, applicationPoolUserPass);
            }
            installer.enable32On64();
            installer.configureIIS(targetDir, rootURI, applicationPool);
            // The site-wide .catservlet map is added only for SPS installs.
            if (spsDir != null)
                installer.configureISAPIFilterIIS(targetDir);
            java.lang.System.exit(0);
        }

        private static void displayHelp()
        {
            java.lang.System.@out.println("Deploy application");
            java.lang.System.@out.println("CATJadDOTNETSetup -targetDir myDir -installPath myPath -rootURI myRootURI -resourceURI myResourceURI [-applicationPool myApplicationPool [-applicationPoolUserName name -applicationPoolUserPass password] ] [-db dbURL [driver user password]]");
            java.lang.System.@out.println("\t\t [-security {none|windows|ldap server:port baseDN admin password userFilter groupDN groupFilter}]");
            java.lang.System.@out.println();
            java.lang.System.@out.println("myDir: target directory (C:\\IIS CATIA\\V5Rxx)");
            java.lang.System.@out.println("myPath: installation path (C:\\Program Files\\Tellenix Systemes\\V5Rxx\\intel_a)");
            java.lang.System.@out.println("myRootURI: root uri to contact the application (/webURI)");
            java.lang.System.@out.println("myResourceURI: uri to server static resources (/webURI/file/)");
            java.lang.System.@out.println("myApplicationPool: ApplicationPool when deployed on IIS6 (default is DefaultAppPool)");
            java.lang.System.@out.println("server:port : LDAP server hostname and port (ldapsrvr:389)");
            java.lang.System.@out.println("baseDN : base distinguished name for users (cn=users,o=myCompany)");
            java.lang.System.@out.println("admin : administrative user (uid=Admin,cn=users,o=myCompany)");
            java.lang.System.@out.println("password : administrative user's password");
            java.lang.System.@out.println("userFilter : filter for retrieving users ( (&(uid=%v)(objectclass=ePerson)) )");
            java.lang.System.@out.println("groupDN : base distinguished name for groups (cn=groups,o=myCompany)");
            java.lang.System.@out.println("groupFilter : filter for retrieving groups ( (&(cn=%v)(|(objectclass=groupOfNames)(objectclass=groupOfUniqueNames))) )");
        }

        /// <summary>
        /// Prints the entry's name and NativeGuid, indented by "---" per level, then recurses into
        /// the children depth first. Example: level 2 prints "------ name guid".
        /// </summary>
        private void dumpEntry(DirectoryEntry iEntry, int iLevel)
        {
            StringBuffer stringBuffer = new StringBuffer();
            for (int i = 0; i < iLevel; i++)
                stringBuffer.append("---");

            stringBuffer.append(" ").append(iEntry.Name).append("  ").append(iEntry.NativeGuid);
            java.lang.System.@out.println(stringBuffer.ToString());
            DirectoryEntries directoryEntries = iEntry.Children;
            System.Collections.IEnumerator enEntry = directoryEntries.GetEnumerator();
            DirectoryEntry childEntry;
            while (enEntry.MoveNext())
            {
                childEntry = (DirectoryEntry)enEntry.Current;
                this.dumpEntry(childEntry, iLevel + 1);
            }
        }

        /// <summary>
        /// Creates targetDir\bin if missing and copies CATJsyASPBootstrap.dll there from the first
        /// install path that has it under code\clr, overwriting an older copy. A failure to create
        /// the folder, copy the file or find it exits with code 1.
        /// </summary>
        private void initializeBinDirectory(string iTargetDir, string[] iPathList)
        {
            java.lang.System.@out.println("Initialize bin directory");
            if (!Directory.Exists(new StringBuffer().append(iTargetDir).append("\\bin").ToString()))
            {
                try
                {
                    Directory.CreateDirectory(new StringBuffer().append(iTargetDir).append("\\bin").ToString());
                }
                catch (System.Exception ex)
                {
                    java.lang.System.@out.println(new StringBuffer().append("cannot create bin directory").append(ex.ToString()).ToString());
                    java.lang.System.@out.println("aborting");
                    java.lang.System.exit(1);
                }
            }
            bool copied = false;
            // The break after the first successful copy means later install paths never replace a
            // copy taken from an earlier one.
            for (int index = 0; index < iPathList.Length; ++index)
            {
                if (File.Exists(new StringBuffer().append(iPathList[index]).append("\\code\\clr\\CATJsyASPBootstrap.dll").ToString()))
                {
                    try
                    {
                        File.Copy(new StringBuffer().append(iPathList[index]).append("\\code\\clr\\CATJsyASPBootstrap.dll").ToString(), new StringBuffer().append(iTargetDir).append("\\bin\\CATJsyASPBootstrap.dll").ToString(), true);
                        copied = true;
                    }
                    catch (System.Exception ex)
                    {
                        java.lang.System.@out.println(new StringBuffer().append("cannot copy CATJsyASPBootstrap.dll ").append(ex.ToString()).ToString());
                        java.lang.System.@out.println("aborting");
                        java.lang.System.exit(1);
                        continue;
                    }
                    break;
                }
            }
            if (!copied)
            {
                java.lang.System.@out.println("file CATJsyASPBootstrap.dll not found in installPath concatenation");
                java.lang.System.@out.println("aborting");
                java.lang.System.exit(1);
            }
        }

        /// <summary>
        /// Creates targetDir\logs, where Web.config points CATStdoutFile and CATStderrFile. A
        /// creation failure exits with code 1.
        /// </summary>
        private void initializeLogsDirectory(string iTargetDir)
        {
            java.lang.System.@out.println("Initialize logs directory");
            if (!Directory.Exists(new StringBuffer().append(iTargetDir).append("\\logs").ToString()))
            {
                try
                {
                    Directory.CreateDirectory(new StringBuffer().append(iTargetDir).append("\\logs").ToString());
                }
                catch (System.Exception ex)
                {
                    java.lang.System.@out.println(new StringBuffer().append("cannot create logs directory").append(ex.ToString()).ToString());
                    java.lang.System.@out.println("aborting");
                    java.lang.System.exit(1);
                }
            }
        }

        /// <summary>
        /// Writes targetDir\Web.config line by line. If the file cannot be opened, the error is
        /// printed, nothing is written and the install continues. Exactly one authentication block
        /// is written: mode None when unsecured, Windows mode denying anonymous users when
        /// Windows-secured, and Forms mode with a login page for other secured setups.
        /// </summary>
        private void createWebConfig(string iRootURI, string iTargetDir, string iInstallPath, string[] iDbParams)
        {
            java.lang.System.@out.println("Create Web.config file");

            StreamWriter writer = null;
            try
            {
                writer = new StreamWriter(Path.Combine(iTargetDir, "Web.config"));
            }
            catch (System.Exception ex)
            {
                java.lang.System.err.println(ex.Message);
                java.lang.System.err.println(ex.StackTrace);
            }
            if (writer != null)
            {
                writer.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
                writer.WriteLine("<configuration>");
                writer.WriteLine("");

                // Comments
                writer.WriteLine("   <system.web>");
                writer.WriteLine("");
                writer.WriteLine("      <!--  DYNAMIC DEBUG COMPILATION");
                writer.WriteLine("      Set compilation debug=\"true\" to enable ASPX debugging.  Otherwise, setting this value to");
                writer.WriteLine("      false will improve runtime performance of this application. ");
                writer.WriteLine("      Set compilation debug=\"true\" to insert debugging symbols (.pdb information)");
                writer.WriteLine("      into the compiled page. Because this creates a larger file that executes");
                writer.WriteLine("      more slowly, you should set this value to true only when debugging and to");
                writer.WriteLine("      false at all other times. For more information, refer to the documentation about");
                writer.WriteLine("      debugging ASP.NET files.");
                writer.WriteLine("      -->");
                writer.WriteLine("");

                // Dynamic Debug Compilation
                writer.WriteLine("      <compilation ");
                writer.WriteLine("      defaultLanguage=\"VJ#\"");
                writer.WriteLine("      debug=\"false\"");
                writer.WriteLine("      />");
                writer.WriteLine("");

                // Comments
                writer.WriteLine("      <!--  CUSTOM ERROR MESSAGES");
                writer.WriteLine("      Set customError mode values to control the display of user-friendly ");
                writer.WriteLine("      error messages to users instead of error details (including a stack trace):");
                writer.WriteLine("");
                writer.WriteLine("      \"On\" Always display custom (friendly) messages  ");
                writer.WriteLine("      \"Off\" Always display detailed ASP.NET error information.");
                writer.WriteLine("      \"RemoteOnly\" Display custom (friendly) messages only to users not running ");
                writer.WriteLine("      on the local Web server. This setting is recommended for security purposes, so ");
                writer.WriteLine("      that you do not display application detail information to remote clients.");
                writer.WriteLine("      -->");

                // Custom Error Messages
                writer.WriteLine("      <customErrors ");
                writer.WriteLine("      mode=\"RemoteOnly\" ");
                writer.WriteLine("      /> ");
                writer.WriteLine("");

                // Comments
                writer.WriteLine("      <!--  AUTHENTICATION ");
                writer.WriteLine("      This section sets the authentication policies of the application. Possible modes are \"Windows\", \"Forms\", ");
                writer.WriteLine("      \"Passport\" and \"None\"");
                writer.WriteLine("      -->");

                // Authentication
                if (!_security.isSecured())
                    writer.WriteLine("      <authentication mode=\"None\" /> ");

                // isSecured and isWindowsSecured together select the Windows block, and only when
                // both are true.
                if (_security.isSecured() && _security.isWindowsSecured())
                {
                    writer.WriteLine("      <authentication mode=\"Windows\" /> ");
                    writer.WriteLine("      <authorization>");
                    writer.WriteLine("\t\t\t<deny users=\"?\"/>");
                    writer.WriteLine("      </authorization>");
                }

                if (_security.isSecured() && !_security.isWindowsSecured())
                {
                    writer.WriteLine("      <authentication mode=\"Forms\" >");
                    // The login URL is rootURI plus "/Logon.aspx". Example: "/webURI" gives
                    // "/webURI/Logon.aspx", the page createLogonAspx writes.
                    writer.WriteLine(new StringBuffer().append("\t\t\t<forms name=\"LtpaToken2\" loginUrl=\"").append(iRootURI).append("/Logon.aspx\"/>").ToString());
                    writer.WriteLine("      </authentication>");
                    writer.WriteLine("      <authorization>");
                    writer.WriteLine("\t\t\t<deny users=\"?\"/>");
                    writer.WriteLine("      </authorization>");
                }


                writer.WriteLine("");

                // Comments
                writer.WriteLine("      <!--  APPLICATION-LEVEL TRACE LOGGING");
                writer.WriteLine("      Application-level tracing enables trace log output for every page within an application. ");
                writer.WriteLine("      Set trace enabled=\"true\" to enable application trace logging.  If pageOutput=\"true\", the");
                writer.WriteLine("      trace information will be displayed at the bottom of each page.  Otherwise, you can view the ");
                writer.WriteLine("      application trace log by browsing the \"trace.axd\" page from your web application");
                writer.WriteLine("      root. ");
                writer.WriteLine("      -->");
                // Trace
                writer.WriteLine("      <trace");
                writer.WriteLine("      enabled=\"false\"");
                writer.WriteLine("      requestLimit=\"10\"");
                writer.WriteLine("      pageOutput=\"false\"");
                writer.WriteLine("      traceMode=\"SortByTime\"");
                writer.WriteLine("      localOnly=\"true\"");
                writer.WriteLine("      />");
                writer.WriteLine("");

                // Comments
                writer.WriteLine("      <!--  SESSION STATE SETTINGS");
                writer.WriteLine("      By default ASP.NET uses cookies to identify which requests belong to a particular session. ");
                writer.WriteLine("      If cookies are not available, a session can be tracked by adding a session identifier to the URL. ");
                writer.WriteLine("      To disable cookies, set sessionState cookieless=\"true\".");
                writer.WriteLine("      -->");
                // Session State
                writer.WriteLine("      <sessionState ");
                writer.WriteLine("      mode=\"InProc\"");
                writer.WriteLine("      stateConnectionString=\"tcpip=127.0.0.1:42424\"");
                writer.WriteLine("      sqlConnectionString=\"data source=127.0.0.1;user id=sa;password=\"");
                writer.WriteLine("      cookieless=\"false\" ");
                writer.WriteLine("      timeout=\"20\" ");
                writer.WriteLine("      />");
                writer.WriteLine("");

                // Comments
                writer.WriteLine("      <!--  GLOBALIZATION");
                writer.WriteLine("      This section sets the globalization settings of the application. ");
                writer.WriteLine("      -->");
                // Globalization
                writer.WriteLine("      <globalization ");
                writer.WriteLine("      requestEncoding=\"utf-8\" ");
                writer.WriteLine("      responseEncoding=\"utf-8\" ");
                writer.WriteLine("      />");
                writer.WriteLine("");


                // The module and handler types live in CATJsyASPBootstrap, the assembly
                // initializeBinDirectory copied into bin; the handler receives every *.catservlet
                // request.
                writer.WriteLine("      <httpModules>");
                writer.WriteLine("\t\t\t<add type=\"ASPBootstrap.IISModule, CATJsyASPBootstrap\" name=\"Redirect\" />");
                writer.WriteLine("      </httpModules>");

                writer.WriteLine("      <httpHandlers>");
                writer.WriteLine("         <add verb=\"*\" path=\"*.catservlet\" type=\"ASPBootstrap.IISHandler, CATJsyASPBootstrap\" />");
                writer.WriteLine("      </httpHandlers>");
                writer.WriteLine("");

                writer.WriteLine("   </system.web>");
                writer.WriteLine("");


                // For secured installs, the location elements that open servlets to anonymous
                // users must sit inside configuration but outside system.web, so they are written
                // between the two sections.
                if (_security.isSecured())
                    this.createUnsecuredServletsXml(iInstallPath, writer);

                // Application settings
                writer.WriteLine("   <appSettings>");
                // SecurityElement.Escape replaces quotes, ampersands and angle brackets, so
                // database settings containing them cannot break the attribute.
                writer.WriteLine(new StringBuffer().append("     <add key=\"Persistency0\" value=\"").append(System.Security.SecurityElement.Escape(iDbParams[0])).append("\" />").ToString());
                writer.WriteLine(new StringBuffer().append("     <add key=\"Persistency1\" value=\"").append(System.Security.SecurityElement.Escape(iDbParams[1])).append("\" />").ToString());
                writer.WriteLine(new StringBuffer().append("     <add key=\"Persistency2\" value=\"").append(System.Security.SecurityElement.Escape(iDbParams[2])).append("\" />").ToString());
                writer.WriteLine(new StringBuffer().append("     <add key=\"Persistency3\" value=\"").append(System.Security.SecurityElement.Escape(iDbParams[3])).append("\" />").ToString());
                writer.WriteLine("     <add key=\"Environment\" value=\"default\" />");
                // Path.Combine yields targetDir\logs\SystemOut.txt, inside the folder
                // initializeLogsDirectory created.
                writer.WriteLine(new StringBuffer().append("     <add key=\"CATStdoutFile\" value=\"").append(System.Security.SecurityElement.Escape(Path.Combine(iTargetDir, "logs\\SystemOut.txt"))).append("\" />").ToString());
                writer.WriteLine(new StringBuffer().append("     <add key=\"CATStderrFile\" value=\"").append(System.Security.SecurityElement.Escape(Path.Combine(iTargetDir, "logs\\SystemErr.txt"))).append("\" />").ToString());
                writer.WriteLine(new StringBuffer().append("     <add key=\"CATInstallPath\" value=\"").append(System.Security.SecurityElement.Escape(iInstallPath)).append("\" />").ToString());
                writer.WriteLine("   </appSettings>");
                writer.WriteLine("");

                writer.WriteLine("</configuration>");
                // The text is written out fully by Flush and Close; before that the file on disk
                // may be incomplete.
                writer.Flush();
                writer.Close();
            }
        }

        /// <summary>
        /// Writes Global.asax with a Session_OnEnd handler. The handler reads the object stored
        /// under "CATJSystem.CATSession" and, when it exists, calls its parameterless endOfSession
        /// method by reflection, including non-public and inherited methods. An open failure is
        /// printed and the file is skipped.
        /// </summary>
        private void createGlobalAsax(string iTargetDir)
        {
            java.lang.System.@out.println("Create Global.asax file");

            StreamWriter writer = null;
            try
            {
                writer = new StreamWriter(Path.Combine(iTargetDir, "Global.asax"));
            }
            catch (System.Exception ex)
            {
                java.lang.System.err.println(ex.Message);
                java.lang.System.err.println(ex.StackTrace);
            }
            if (writer != null)
            {
                writer.WriteLine("<%@ Application %>");
                writer.WriteLine("<%@ Import Namespace=\"System.Reflection\" %>");

                writer.WriteLine("<Script language=\"C#\" runat=\"server\">");
                writer.WriteLine("     void Session_OnEnd() {");
                writer.WriteLine("        Object session = Session[\"CATJSystem.CATSession\"];");
                writer.WriteLine("        if ( session != null ) {");
                writer.WriteLine("            MethodInfo method = session.GetType().GetMethod(\"endOfSession\", BindingFlags.Instance|BindingFlags.FlattenHierarchy|BindingFlags.Public|BindingFlags.NonPublic, null, new Type[]{},null);");
                writer.WriteLine("            if ( method != null )");
                writer.WriteLine("                method.Invoke(session, null);");
                writer.WriteLine("        }");
                writer.WriteLine("     }");
                writer.WriteLine("</script>");

                writer.Flush();
                writer.Close();
            }
        }

        /// <summary>
        /// Writes a minimal Logon.aspx that inherits ASPBootstrap.Logon and contains one server
        /// form. Main calls this only for secured, non-Windows setups.
        /// </summary>
        private void createLogonAspx(string iTargetDir)
        {
            java.lang.System.@out.println("Create Logon.aspx file");

            StreamWriter writer = null;
            try
            {
                writer = new StreamWriter(Path.Combine(iTargetDir, "Logon.aspx"));
            }
            catch (System.Exception ex)
            {
                java.lang.System.err.println(ex.Message);
                java.lang.System.err.println(ex.StackTrace);
            }
            if (writer != null)
            {
                writer.WriteLine("<%@ Page Language=\"c#\" AutoEventWireup=\"false\" Inherits=\"ASPBootstrap.Logon\" %>");
                writer.WriteLine("<form id=\"Login\" method=\"post\" runat=\"server\" />");

                writer.Flush();
                writer.Close();
            }
        }

        /// <summary>
        /// Scans each install path's code\clr folder for DLLs. Every assembly containing at least
        /// one concrete ServicedComponent subclass is registered with COM+ under the application
        /// "PPR Components", which is created if needed. Code access security is switched off
        /// during the scan and switched back on afterwards if it was on. Load, type and
        /// registration failures are logged, and the scan continues.
        /// </summary>
        private void registerAssemblies(string[] iPathList)
        {
            bool isSecurityEnabled = System.Security.SecurityManager.SecurityEnabled;

            if (isSecurityEnabled)
                System.Security.SecurityManager.SecurityEnabled = false;

            RegistrationHelper reg = new RegistrationHelper();

            Type ServicedComponentType = typeof(System.EnterpriseServices.ServicedComponent);

            // The table is keyed by file name only, so a DLL of the same name in a later install
            // path is skipped and the first path wins.
            System.Collections.Hashtable assemblies = new System.Collections.Hashtable();
            for (int iPath = 0; iPath < iPathList.Length; iPath++)
            {
                string clrDirectory = Path.Combine(iPathList[iPath], "code\\clr");
                if (!Directory.Exists(clrDirectory))
                    continue;
                string[] assemblyList = Directory.GetFiles(clrDirectory, "*.dll");
                for (int i = 0; i < assemblyList.Length; i++)
                {
                    int index = StringImpl.lastIndexOf(assemblyList[i], '\\');
                    string assemblyName = StringImpl.substring(assemblyList[i], index + 1);
                    if (assemblies[assemblyName] == null)
                    {
                        assemblies[assemblyName] = assemblyName;
                        Assembly assembly = null;
                        try
                        {
                            assembly = Assembly.LoadFrom(assemblyList[i]);
                        }
                        catch (System.Exception)
                        {
                            java.lang.System.err.println(new StringBuffer().append("INFO: Failed to load assembly: ").append(assemblyList[i]).ToString());
                            continue;
                        }

                        Type[] types = null;

                        // ReflectionTypeLoadException still carries the types that did load, with
                        // null for the rest, so a partly loadable assembly is still checked.
                        try
                        {
                            types = assembly.GetTypes();
                        }
                        catch (ReflectionTypeLoadException ex)
                        {
                            types = ex.Types;
                        }

                        if (types != null)
                        {
                            for (int j = 0; j < types.Length; j++)
                            {
                                // Abstract classes are not registered as components. One
                                // qualifying type is enough, and the break below makes
                                // InstallAssembly run at most once per assembly.
                                if (types[j] != null && types[j].IsSubclassOf(ServicedComponentType) && !types[j].IsAbstract)
                                {
                                    java.lang.System.@out.println(new StringBuffer().append("Registering assembly ").append(assemblyList[i]).ToString());
                                    string applicationName = "PPR Components";
                                    string typeLibrary = null;
                                    try
                                    {
                                        // The application name and a null type library are passed
                                        // by ref, and InstallAssembly may update both.
                                        reg.InstallAssembly(assemblyList[i], ref applicationName, ref typeLibrary, InstallationFlags.FindOrCreateTargetApplication);
                                        java.lang.System.@out.println(new StringBuffer().append("Assembly ").append(assemblyList[i]).append(" correctly registered").ToString());
                                    }
                                    catch (RegistrationException ex)
                                    {
                                        // When the RegistrationException has an inner exception,
                                        // that message is printed as the reason.
                                        java.lang.System.err.println(new StringBuffer().append("ERROR : Assembly ").append(assemblyList[i]).append(" registration failed").ToString());
                                        if (ex.InnerException != null)
                                            java.lang.System.err.println(new StringBuffer().append("Reason: ").append(ex.InnerException.Message).ToString());
                                    }
                                    catch (System.Exception ex)
                                    {
                                        java.lang.System.err.println(new StringBuffer().append("Assembly ").append(assemblyList[i]).append(" registration failed").ToString());
                                        java.lang.System.err.println(ex.Message);
                                        java.lang.System.err.println(ex.StackTrace);
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            if (isSecurityEnabled)
                System.Security.SecurityManager.SecurityEnabled = true;
        }

        /// Specific to SharePoint installations
        private int initializeSPSBinDirectory(string iIISPath, string[] iPathList)
        {
            // Same steps as initializeBinDirectory, applied to iIISPath and
            // CATJdgSPSBootstrap.dll, but it returns 1 instead of exiting so Main's || chain
            // decides. A return of 0 means the dll is in place.
            java.lang.System.@out.println("Initialize SPS bin directory");
            if (!Directory.Exists(new StringBuffer().append(iIISPath).append("\\bin").ToString()))
            {
                try
                {
                    Directory.CreateDirectory(new StringBuffer().append(iIISPath).append("\\bin").ToString());
                }
                catch (System.Exception ex)
                {
                    java.lang.System.@out.println(new StringBuffer().append("cannot create SPS bin directory").append(ex.ToString()).ToString());
                    java.lang.System.@out.println("aborting");
                    return (1);
                }
            }

            bool copied = false;
            // The first install path holding the dll wins; the break after the copy ends the
            // search.
            for (int index = 0; index < iPathList.Length; ++index)
            {
                if (File.Exists(new StringBuffer().append(iPathList[index]).append("\\code\\clr\\CATJdgSPSBootstrap.dll").ToString()))
                {
                    try
                    {
                        File.Copy(new StringBuffer().append(iPathList[index]).append("\\code\\clr\\CATJdgSPSBootstrap.dll").ToString(), new StringBuffer().append(iIISPath).append("\\bin\\CATJdgSPSBootstrap.dll").ToString(), true);
                        copied = true;
                    }
                    catch (System.Exception ex)
                    {
                        java.lang.System.@out.println(new StringBuffer().append("cannot copy CATJdgSPSBootstrap.dll").append(ex.ToString()).ToString());
                        java.lang.System.@out.println("aborting");
                        return (1);
                    }
                    break;
                }
            }
            if (!copied)
            {
                java.lang.System.@out.println("file CATJdgSPSBootstrap.dll not found in installPath concatenation");
                java.lang.System.@out.println("aborting");
                return (1);
            }
            return (0);
        }

        /// <summary>
        /// Updates the SPS web.config in three passes, appSettings, SafeControls and httpHandlers,
        /// and saves after each pass. An exception inside a pass prints a message and returns -1. A
        /// return of 0 means all passes finished.
        /// </summary>
        private int modifySPSWebConfig(string iIISPath, string[] iDbParams, string iInstallPath, string[] iPathList, bool lODT, bool lTrace)
        {
            java.lang.System.@out.println("Modify web.config file for SPS");

            string filepath = new StringBuffer().append(iIISPath).append("\\web.config").ToString();

            System.Xml.XmlDocument document = new XmlDocument();
            document.Load(filepath);

            // Modify appSettings to add persistency information
            try
            {
                XmlNode appSettings = document.SelectSingleNode("configuration/appSettings");
                String sAppSettings = "";
                // With no appSettings node, the string starts with the whole current content of
                // configuration plus an opening tag. That string later replaces the content of
                // configuration, so the new section ends up after the existing elements.
                if (appSettings == null)
                {
                    sAppSettings = new StringBuffer().append(sAppSettings).append(document.SelectSingleNode("configuration").InnerXml).ToString();
                    sAppSettings = new StringBuffer().append(sAppSettings).append("<appSettings>").ToString();
                }
                else
                {
                    // Keep the existing settings, less the ones composed below
                    foreach (XmlNode node in appSettings.SelectNodes("add[starts-with(@key,'Persistency') or @key='Environment' or starts-with(@key,'CATStd') or @key='CATInstallPath']"))
                        appSettings.RemoveChild(node);
                    // The managed keys are removed first, so reruns do not duplicate them;
                    // starts-with on 'CATStd' also removes CATStdWebpartFile. The remaining
                    // entries are kept as raw XML, and the new ones are appended after them.
                    sAppSettings = appSettings.InnerXml;
                }
                // Composition of all AppSettings nodes
                if (!lODT)
                {
                    // Normal mode writes the four escaped -db values, Environment and
                    // CATInstallPath. With -trace, three output files under iIISPath\Traces are
                    // added, for example iIISPath\Traces\SystemOut.txt.
                    sAppSettings = new StringBuffer().append(sAppSettings).append("<add key=\"Persistency0\" value=\"").append(System.Security.SecurityElement.Escape(iDbParams[0])).append("\" />\n").ToString();
                    sAppSettings = new StringBuffer().append(sAppSettings).append("<add key=\"Persistency1\" value=\"").append(System.Security.SecurityElement.Escape(iDbParams[1])).append("\" />\n").ToString();
                    sAppSettings = new StringBuffer().append(sAppSettings).append("<add key=\"Persistency2\" value=\"").append(System.Security.SecurityElement.Escape(iDbParams[2])).append("\" />\n").ToString();
                    sAppSettings = new StringBuffer().append(sAppSettings).append("<add key=\"Persistency3\" value=\"").append(System.Security.SecurityElement.Escape(iDbParams[3])).append("\" />\n").ToString();
                    sAppSettings = new StringBuffer().append(sAppSettings).append("<add key=\"Environment\" value=\"default\" />\n").ToString();
                    if (lTrace)
                    {
                        sAppSettings = new StringBuffer().append(sAppSettings).append("<add key=\"CATStdoutFile\" value=\"").append(System.Security.SecurityElement.Escape(Path.Combine(new StringBuffer().append(iIISPath).append("\\Traces").ToString(), "SystemOut.txt"))).append("\" />\n").ToString();
                        sAppSettings = new StringBuffer().append(sAppSettings).append("<add key=\"CATStderrFile\" value=\"").append(System.Security.SecurityElement.Escape(Path.Combine(new StringBuffer().append(iIISPath).append("\\Traces").ToString(), "SystemErr.txt"))).append("\" />\n").ToString();
                        sAppSettings = new StringBuffer().append(sAppSettings).append("<add key=\"CATStdWebpartFile\" value=\"").append(System.Security.SecurityElement.Escape(Path.Combine(new StringBuffer().append(iIISPath).append("\\Traces").ToString(), "WebpartOut.txt"))).append("\" />\n").ToString();
                    }
                    sAppSettings = new StringBuffer().append(sAppSettings).append("<add key=\"CATInstallPath\" value=\"").append(System.Security.SecurityElement.Escape(iInstallPath)).append("\" />\n").ToString();
                }
                else
                {
                    // -odt mode writes only fixed test values for Persistency1 to Persistency3 and
                    // Environment, with no Persistency0, trace files or install path.
                    sAppSettings = new StringBuffer().append(sAppSettings).append("<add key=\"Persistency1\" value=\"Persistency1Test\" />").ToString();
                    sAppSettings = new StringBuffer().append(sAppSettings).append("<add key=\"Persistency2\" value=\"Persistency2Test\" />").ToString();
                    sAppSettings = new StringBuffer().append(sAppSettings).append("<add key=\"Persistency3\" value=\"Persistency3Test\" />").ToString();
                    sAppSettings = new StringBuffer().append(sAppSettings).append("<add key=\"Environment\" value=\"default\" />").ToString();
                }
                // The closing tag is needed only when the section was opened in the string above;
                // normal mode also adds a newline.
                if (appSettings == null)
                {
                    if (!lODT)
                        sAppSettings = new StringBuffer().append(sAppSettings).append("</appSettings>\n").ToString();
                    else
                        sAppSettings = new StringBuffer().append(sAppSettings).append("</appSettings>").ToString();

                    appSettings = document.SelectSingleNode("configuration");
                }

                // Setting InnerXml re-parses the string, so malformed content throws and is
                // reported as the AppSettings failure.
                appSettings.InnerXml = sAppSettings;
                document.Save(filepath);
            }
            catch (System.Exception ex)
            {
                java.lang.System.@out.println("Cannot define AppSettings");
                java.lang.System.@out.println(new StringBuffer().append("e: ").append(ex).ToString());
                return (-1);
            }


            // Modify Safe Controls to add same information as IIS modules
            try
            {
                // The dll copied by initializeSPSBinDirectory is loaded only to read its full
                // assembly name, which both the SafeControl entry and the handler entry use. If
                // the file is missing, this pass is skipped.
                if (File.Exists(new StringBuffer().append(iIISPath).append("\\bin\\CATJdgSPSBootstrap.dll").ToString()))
                {

                    Assembly assembly = Assembly.LoadFrom(new StringBuffer().append(iIISPath).append("\\bin\\CATJdgSPSBootstrap.dll").ToString());
                    _bootstrapFullName = assembly.FullName;

                    // SelectSingleNode returns null when there is no SafeControls section. The
                    // ChildNodes access then throws, and this pass returns -1.
                    XmlNode safeControls = document.SelectSingleNode("configuration/SharePoint/SafeControls");

                    // Check if our assembly is already in
                    XmlNodeList safeControlList = safeControls.ChildNodes;
                    bool ok = false;
                    // Comments, whitespace and nodes without an Assembly attribute are skipped.
                    // Any Assembly value containing CATJdgSPSBootstrap counts as already present,
                    // whatever its version.
                    for (int i = 0; i < safeControlList.Count; i++)
                    {
                        // Process only nodes containing attributes
                        if (safeControlList.Item(i) is XmlComment)
                            continue;
                        if (safeControlList.Item(i) is XmlWhitespace)
                            continue;
                        if (safeControlList.Item(i).Attributes["Assembly"] == null)
                            continue;

                        if (StringImpl.indexOf(safeControlList.Item(i).Attributes["Assembly"].Value, "CATJdgSPSBootstrap") != -1)
                        {
                            ok = true;
                            break;
                        }
                    }

                    if (!ok)
                    {
                        // The appended SafeControl marks every type in the SPSBootstrap namespace
                        // of that assembly as safe.
                        String sSafeControls = new StringBuffer().append(safeControls.InnerXml).append("<SafeControl Assembly=\"").append(_bootstrapFullName).append("\" Namespace=\"SPSBootstrap\" TypeName=\"*\" Safe=\"True\"").append(" />").ToString();
                        safeControls.InnerXml = sSafeControls;
                        document.Save(filepath);
                    }
                }
            }
            catch (System.Exception ex)
            {
                java.lang.System.@out.println("Cannot define SafeControls");
                java.lang.System.@out.println(new StringBuffer().append("e: ").append(ex).ToString());
                return (-1);
            }


            // Modify httpHandlers to add same information as IIS modules
            try
            {
                // As with SafeControls, a missing httpHandlers section makes the next line throw
                // and this pass returns -1.
                XmlNode httpHandlersNode = document.SelectSingleNode("configuration/system.web/httpHandlers");

                // Check if our httpHandler is already in
                XmlNodeList httpHandlers = httpHandlersNode.ChildNodes;
                bool ok = false;
                for (int i = 0; i < httpHandlers.Count; i++)
                {
                    // Process only nodes containing attributes
                    if (httpHandlers.Item(i) is XmlComment)
                        continue;
                    if (httpHandlers.Item(i) is XmlWhitespace)
                        continue;
                    if (httpHandlers.Item(i).Attributes["path"] == null)
                        continue;

                    // The path is compared ignoring case, so any existing *.catservlet handler
                    // prevents adding, even one pointing at another type.
                    if (StringImpl.equalsIgnoreCase(httpHandlers.Item(i).Attributes["path"].Value, "*.catservlet"))
                    {
                        ok = true;
                        break;
                    }
                }

                if (!ok)
                {
                    // With validate="false", ASP.NET does not load the handler type until a
                    // matching request arrives.
                    String sHttpHandler = new StringBuffer().append(httpHandlersNode.InnerXml).append("<add verb=\"*\" path=\"*.catservlet\" validate=\"false\" type=\"SPSBootstrap.SPSHandler, ").append(_bootstrapFullName).append("\" />").ToString();
                    httpHandlersNode.InnerXml = sHttpHandler;
                    document.Save(filepath);
                }
            }
            catch (System.Exception ex)
            {
                java.lang.System.@out.println("Cannot define httphandlers");
                java.lang.System.@out.println(new StringBuffer().append("e: ").append(ex).ToString());
                return (-1);
            }

            return (0);
        }

        // Root path should not be indexed by SPS
        private int excludeRootFromSPS(string iExcludedURL)
        {
            // Registers rootURI as an excluded path by running stsadm.exe addpath with type
            // exclusion. When the registry key is absent, it returns 0 and does nothing.
            java.lang.System.@out.println("****** excludeRootFromSPS ********");
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\6.0");
            if (registryKey == null)
                return 0;

            // The location value is joined directly with "bin", so it must already end with a
            // backslash: "X\" gives "X\bin".
            string binDirectory = new StringBuffer().append(registryKey.GetValue("location")).append("bin").ToString();

            // Register admin commands
            if (binDirectory != null)
            {
                try
                {
                    java.lang.System.@out.println(new StringBuffer().append("Launching: ").append(binDirectory).append("\\stsadm.exe -o addpath -url ").append(iExcludedURL).append(" -type exclusion").ToString());
                    string [] args = new string [2];
                    args[0] = new StringBuffer().append(binDirectory).append("\\stsadm.exe").ToString();
                    // Quotes are stripped from the URL so it stays a single quoted argument.
                    // Example: /web"URI becomes /webURI.
                    args[1] = new StringBuffer().append("-o addpath -url \"").append(iExcludedURL == null ? null : iExcludedURL.Replace("\"", "")).append("\" -type exclusion").ToString();
                    // Process.Start returns once the process is launched, and stsadm's own result
                    // is not awaited, so 0 is returned whenever the launch succeeds.
                    System.Diagnostics.Process.Start(args[0], args[1]);
                }
                catch (System.Exception ex)
                {
                    java.lang.System.err.println("Cannot launch stsadm");
                    java.lang.System.err.println(new StringBuffer().append("e: ").append(ex).ToString());
                    return (-1);
                }
            }
            else
            {
                java.lang.System.err.println("Web Server not found in registry");
                return (-1);
            }

            return (0);
        }


        /// <summary>
        /// Creates iIISPath\wpcatalog if needed. It then calls the static generateDWPFiles(String,
        /// String, String) of CATWPDeployment through Java reflection, passing the catalog path,
        /// the install path and _bootstrapFullName. Any failure, including a class that cannot be
        /// found, is printed and returns -1.
        /// </summary>
        private int generateDWPFiles(string iIISPath, string iWorkPath)
        {
            java.lang.System.@out.println("*** generateDWPFiles ***");
            string lPath = Path.Combine(iIISPath, "wpcatalog");
            if (!Directory.Exists(lPath))
            {
                java.lang.System.@out.println(new StringBuffer().append("Create lPath: ").append(lPath).ToString());
                try
                {
                    Directory.CreateDirectory(lPath);
                }
                catch (System.Exception ex)
                {
                    java.lang.System.err.println(ex.Message);
                    java.lang.System.err.println(ex.StackTrace);
                    return (-1);
                }
            }

            Class c;

            try
            {
                c = Class.forName("com.quavanex.catjsystem.catjsyadmin.CATWPDeployment");
                Method m = c.getMethod("generateDWPFiles", new Class[] { Class.FromType(typeof(string)), Class.FromType(typeof(string)), Class.FromType(typeof(string)) });
                // invoke gets a null target because the method is static; an exception thrown
                // inside it arrives wrapped and ends up in the catch.
                m.invoke(null, new object[] { lPath, iWorkPath, _bootstrapFullName });
            }
            catch (System.Exception ex)
            {
                java.lang.System.err.println(ex.Message);
                java.lang.System.err.println(ex.StackTrace);
                return (-1);
            }

            return (0);
        }



        /// <summary>
        /// Collects *.XMLServlet files from each installPath\resources\servlet folder. For each
        /// file whose root element has Authenticated="false", in any case, it writes a location
        /// element letting all users reach "&lt;name&gt;.catservlet". Names are deduplicated before
        /// parsing, so the first install path holding a name decides, even when that copy fails to
        /// parse; parse failures are ignored.
        /// </summary>
        private void createUnsecuredServletsXml(string iInstallPath, StreamWriter iWriter)
        {
            StringCollection list = new StringCollection();
            ArrayList unsecureServlets = new ArrayList();
            String[] installPathList = iInstallPath.Split(new char[] { ';' });
            for (int iPath = 0; iPath < installPathList.Length; iPath++)
            {

                // Each array entry is replaced in place by its resources\servlet subfolder; the
                // array is local, so callers are unaffected.
                installPathList[iPath] = Path.Combine(installPathList[iPath], "resources");
                installPathList[iPath] = Path.Combine(installPathList[iPath], "servlet");

                if (!Directory.Exists(installPathList[iPath]))
                    continue;

                String[] resFile = Directory.GetFiles(installPathList[iPath], "*.XMLServlet");
                for (int i = 0; i < resFile.Length; i++)
                {
                    int index = StringImpl.lastIndexOf(resFile[i], '\\');
                    resFile[i] = StringImpl.substring(resFile[i], index + 1);
                    // A name seen in an earlier install path is skipped before its file is opened.
                    if (list.Contains(resFile[i]))
                        continue;
                    else
                        list.Add(resFile[i]);
                    try
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.Load(Path.Combine(installPathList[iPath], resFile[i]));

                        XmlAttribute authAttr = doc.DocumentElement.Attributes["Authenticated"];
                        if (authAttr != null && StringImpl.equalsIgnoreCase(authAttr.Value, "false"))
                            unsecureServlets.Add(resFile[i]);
                    }
                    catch (System.Exception)
                    {
                    }
                }
            }

            foreach (String servlet in unsecureServlets)
            {
                // Cutting at ".XMLServlet" leaves the bare servlet name. Example:
                // "Ping.XMLServlet" gives "Ping" and the location path "Ping.catservlet".
                int index = StringImpl.indexOf(servlet, ".XMLServlet");
                String cleanedServlet = StringImpl.substring(servlet, 0, index);

                // allow users="*" overrides the main deny of anonymous users for this one path
                // only.
                iWriter.WriteLine(new StringBuffer().append("   <location path=\"").append(cleanedServlet).append(".catservlet\">").ToString());
                iWriter.WriteLine("     <system.web>");
                iWriter.WriteLine("       <authorization>");
                iWriter.WriteLine("         <allow users=\"*\" />");
                iWriter.WriteLine("       </authorization>");
                iWriter.WriteLine("     </system.web>");
                iWriter.WriteLine("   </location>");
                iWriter.WriteLine("");
            }
        }
    }
}
