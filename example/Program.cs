using System;
using System.Reflection;
using SSWorkBench;

// Stands in for the macro host: each line of standard input is "Method argument", and the
// public static int CInvoke.Method(string) of that name is called with the argument.
string line;
while ((line = Console.ReadLine()) != null) {
    int p = line.IndexOf(' ');
    string name = p == -1 ? line : line.Substring(0, p);
    string arg = p == -1 ? "" : line.Substring(p + 1);
    MethodInfo m = typeof(CInvoke).GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
    if (m == null || m.ReturnType != typeof(int)) {
        Console.WriteLine("no command " + name);
        continue;
    }
    int code = (int)m.Invoke(null, new object[] { arg });
    string value = name == "GetProperty" || name == "Invoke" ? " " + CInvoke.WorkInstance?.Result : "";
    Console.WriteLine(code + " " + (TResult)code + value);
}
