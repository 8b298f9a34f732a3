using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace CATJadDOTNETSetup.Tests
{
    // Runs the built tool under mono as a user does, and lays out install paths the way the tool joins them
    // with '\' (under Linux, '\' is part of a file name: see DESIGN.md).
    static class Tool
    {
        public static string NewDir()
        {
            // A unique directory per call; nothing deletes it.
            string dir = Path.Combine(Path.GetTempPath(), "catjad-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static (int Code, string Out) Run(params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CATJadDOTNETSetup.exe");
            // Each argument is quoted so spaces, & and < reach the tool as one argument.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(info))
            {
                // stderr is read asynchronously while stdout is read, so neither pipe fills and
                // blocks the child; Out is stdout then stderr, not interleaved.
                var err = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output + err.Result);
            }
        }

        // An install path with its code\clr folder, the given assemblies in it, and servlet descriptors
        public static string InstallPath(string root, string name, string[] assemblies, params string[] servlets)
        {
            string path = Path.Combine(root, name);
            Directory.CreateDirectory(Path.Combine(path, "code\\clr"));
            foreach (string assembly in assemblies)
            {
                // The same bytes under two names: the flat file "name\code\clr\X.dll" in root, and
                // X.dll inside the folder named "code\clr".
                File.Copy(Emit(assembly), path + "\\code\\clr\\" + assembly + ".dll");
                File.Copy(path + "\\code\\clr\\" + assembly + ".dll", Path.Combine(Path.Combine(path, "code\\clr"), assembly + ".dll"));
            }
            // Real nested folders, as CATWPDeployment combines resources and servlet.
            Directory.CreateDirectory(Path.Combine(path, "resources/servlet"));
            foreach (string servlet in servlets)
                File.WriteAllText(Path.Combine(path, "resources/servlet/" + servlet.Split(' ')[0] + ".XMLServlet"), "<Servlet " + servlet.Substring(servlet.IndexOf(' ') + 1) + "/>");
            return path;
        }

        // A small assembly of that name; "Serviced" gets a ServicedComponent class
        static string Emit(string name)
        {
            string dir = NewDir();
            AssemblyBuilder assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(name), AssemblyBuilderAccess.Save, dir);
            ModuleBuilder module = assembly.DefineDynamicModule(name, name + ".dll");
            module.DefineType(name + ".Component", TypeAttributes.Public, name == "Serviced" ? typeof(System.EnterpriseServices.ServicedComponent) : typeof(object)).CreateType();
            assembly.Save(name + ".dll");
            return Path.Combine(dir, name + ".dll");
        }
    }
}
