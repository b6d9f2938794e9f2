// Stand-in for the host program, which is not rebuilt here: it loads Subassembly.dll from beside
// itself, creates each class named on the command line by its name and calls its four entries.
using System;
using System.IO;
using System.Reflection;

static class Host
{
    static void Main(string[] args)
    {
        Assembly subassemblies = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Subassembly.dll"));
        foreach (string name in args)
        {
            Type type = subassemblies.GetType("Subassembly." + name, true);
            object subassembly = Activator.CreateInstance(type, true);
            foreach (string entry in new[] { "GetInputParameters", "GetOutputParameters", "GetLogicalNames", "Draw" })
                type.GetMethod(entry).Invoke(subassembly, null);
        }
    }
}
