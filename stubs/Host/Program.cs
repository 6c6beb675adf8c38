// Stand-in for the CAD host: loads a subassembly assembly, creates one instance of the named class and
// calls the named methods in order.
// Arguments: the path of the assembly, the full class name, then the names of the methods to call.
using System;
using System.Reflection;

namespace Host
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Assembly subassemblyAssembly = Assembly.LoadFrom(args[0]);
            Type subassemblyType = subassemblyAssembly.GetType(args[1], true);
            object subassembly = Activator.CreateInstance(subassemblyType);
            for (int index = 2; index < args.Length; index++)
            {
                subassemblyType.GetMethod(args[index]).Invoke(subassembly, null);
            }
        }
    }
}
