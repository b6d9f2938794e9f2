// Stand-in for the host's proxy template: each entry prints its class, key, version and name.
namespace Autodesk.SubassemblyComposer.CivilRuntime
{
    public class %SubassemblyClassName_Proxy%
    {
        static void Write(string entry)
        {
            System.Console.WriteLine("%SubassemblyClassName_Proxy% %XamlFileName_Proxy% %Version_Proxy% " + entry);
        }

        public void GetInputParameters() { Write("GetInputParameters"); }

        public void GetOutputParameters() { Write("GetOutputParameters"); }

        public void GetLogicalNames() { Write("GetLogicalNames"); }

        public void Draw() { Write("Draw"); }
    }
}
