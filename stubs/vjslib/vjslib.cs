// Stand-in for Microsoft's Visual J# runtime (vjslib), which no registry serves:
// only the members that CATJadDOTNETSetup calls, with the Java semantics it relies on.
using System.Reflection;
using System.Text;

namespace com.ms.vjsharp.lang
{
    public static class StringImpl
    {
        public static int length(string s) { return s.Length; }
        public static bool startsWith(string s, string prefix) { return s.StartsWith(prefix, System.StringComparison.Ordinal); }
        public static string substring(string s, int begin) { return s.Substring(begin); }
        public static string substring(string s, int begin, int end) { return s.Substring(begin, end - begin); }
        public static int indexOf(string s, string str) { return s.IndexOf(str, System.StringComparison.Ordinal); }
        public static int lastIndexOf(string s, int ch) { return s.LastIndexOf((char)ch); }
        public static bool equals(string s, object o) { return s.Equals(o); }
        public static bool equalsIgnoreCase(string s, string other) { return other != null && string.Equals(s, other, System.StringComparison.OrdinalIgnoreCase); }
        // Java's new String(byte[]): the platform's default charset
        public static string createString(sbyte[] bytes) { return Encoding.Default.GetString((byte[])(System.Array)bytes); }
    }
}

namespace java.io
{
    public class PrintStream
    {
        private readonly System.IO.TextWriter _writer;
        public PrintStream(System.IO.TextWriter writer) { _writer = writer; }
        public void print(string s) { _writer.Write(s ?? "null"); }
        public void println() { _writer.WriteLine(); }
        public void println(string s) { _writer.WriteLine(s ?? "null"); }
        public void println(object o) { _writer.WriteLine(o == null ? "null" : o.ToString()); }
    }
}

namespace java.lang
{
    public class StringBuffer
    {
        private readonly StringBuilder _buffer = new StringBuilder();
        public StringBuffer append(string s) { _buffer.Append(s ?? "null"); return this; }
        public StringBuffer append(object o) { _buffer.Append(o == null ? "null" : o.ToString()); return this; }
        public override string ToString() { return _buffer.ToString(); }
    }

    public static class System
    {
        public static readonly java.io.PrintStream @out = new java.io.PrintStream(global::System.Console.Out);
        public static readonly java.io.PrintStream err = new java.io.PrintStream(global::System.Console.Error);

        public static void exit(int status)
        {
            global::System.Console.Out.Flush();
            global::System.Console.Error.Flush();
            global::System.Environment.Exit(status);
        }

        /// <summary>
        /// Keys other than os.version give null here, unlike Java, where user.dir, line.separator
        /// and others are always set.
        /// </summary>
        public static string getProperty(string key)
        {
            global::System.Version v = global::System.Environment.OSVersion.Version;
            return key == "os.version" ? v.Major + "." + v.Minor : null;
        }
    }

    public static class Float
    {
        /// <summary>
        /// Unlike Java's parseFloat, this rejects a trailing f or d and throws FormatException, not
        /// NumberFormatException.
        /// </summary>
        public static float parseFloat(string s) { return float.Parse(s.Trim(), global::System.Globalization.CultureInfo.InvariantCulture); }
    }

    /// <summary>
    /// This Integer overrides no toString, so printing or appending one gives its type name, not
    /// the decimal text Java's Integer gives.
    /// </summary>
    public class Integer
    {
        private readonly int _value;
        public Integer(int value) { _value = value; }
    }

    public class Class
    {
        private readonly global::System.Type _type;
        private Class(global::System.Type type) { _type = type; }
        public static Class FromType(global::System.Type type) { return new Class(type); }

        // Looks in the program's loaded assemblies
        public static Class forName(string name)
        {
            foreach (Assembly assembly in global::System.AppDomain.CurrentDomain.GetAssemblies())
                if (assembly.GetType(name) != null)
                    return new Class(assembly.GetType(name));
            // Java's forName throws ClassNotFoundException instead.
            throw new global::System.TypeLoadException(name);
        }

        public java.lang.reflect.Method getMethod(string name, Class[] parameterTypes)
        {
            global::System.Type[] types = new global::System.Type[parameterTypes.Length];
            for (int i = 0; i < types.Length; i++)
                types[i] = parameterTypes[i]._type;
            MethodInfo method = _type.GetMethod(name, types);
            // Java throws NoSuchMethodException instead.
            if (method == null)
                throw new global::System.MissingMethodException(_type.FullName, name);
            return new java.lang.reflect.Method(method);
        }
    }
}

namespace java.lang.reflect
{
    public class Method
    {
        private readonly MethodInfo _method;
        internal Method(MethodInfo method) { _method = method; }
        public object invoke(object obj, object[] args) { return _method.Invoke(obj, args); }
    }
}
