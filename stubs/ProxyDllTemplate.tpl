// Stand-in for the CAD host's proxy template: the wrapper fills in the class name, the xaml file name
// and the version, and each method of the compiled proxy prints one line that names its call.
using System;

namespace Autodesk.SubassemblyComposer.CivilRuntime
{
    public class %SubassemblyClassName_Proxy%
    {
        private static void Report(string callName)
        {
            Console.WriteLine("%SubassemblyClassName_Proxy%." + callName + " %XamlFileName_Proxy% %Version_Proxy%");
        }
        
        public void Draw()
        {
            Report("Draw");
        }
        
        public void GetLogicalNames()
        {
            Report("GetLogicalNames");
        }
        
        public void GetInputParameters()
        {
            Report("GetInputParameters");
        }
        
        public void GetOutputParameters()
        {
            Report("GetOutputParameters");
        }
    }
}
