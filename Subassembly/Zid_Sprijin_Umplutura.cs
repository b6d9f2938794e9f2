/*
 * Keeps a proxy DLL beside this assembly and forwards calls to it through reflection. The static
 * constructor rebuilds the DLL from a template in the host executable's folder when the DLL is
 * missing or older than the template. It fills the template's placeholders with this class name, a
 * file key and a version string, compiles the result, then binds four methods and one shared proxy
 * instance. Every instance of this class forwards to that one static proxy, so all of them depend
 * on the static constructor having succeeded.
 */
namespace Subassembly
{
    internal class Zid_Sprijin_Umplutura
    {
        private static System.Object _subassemblyProxy;
        
        private static System.Reflection.MethodInfo _DrawMethod;
        
        private static System.Reflection.MethodInfo _GetLogicalNamesMethod;
        
        private static System.Reflection.MethodInfo _GetInputParametersMethod;
        
        private static System.Reflection.MethodInfo _GetOutputParametersMethod;
        
        static Zid_Sprijin_Umplutura()
        {
            _subassemblyProxy = null;
            _DrawMethod = null;
            _GetLogicalNamesMethod = null;
            _GetInputParametersMethod = null;
            _GetOutputParametersMethod = null;
            string assemblyFolder = System.IO.Path.GetDirectoryName(typeof(Zid_Sprijin_Umplutura).Assembly.Location);
            // The proxy DLL is looked up only in the folder of this assembly, not in the working
            // directory.
            string dllFile = System.IO.Path.Combine(assemblyFolder, "758aa97846bb4a419b025a10f70eabb1_Proxy.dll");
            string proxyTemplateFolder = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            string proxyTemplateFile = System.IO.Path.Combine(proxyTemplateFolder, "ProxyDllTemplate.tpl");
            bool regenerate = false;
            if (((System.IO.File.Exists(dllFile) == false)))
            {
                regenerate = true;
            }
            else
            {
                if ((System.IO.File.Exists(proxyTemplateFile) == true))
                {
                    // Regeneration happens only when the template is strictly newer than the DLL,
                    // so equal timestamps keep the existing DLL.
                    if ((System.IO.File.GetLastWriteTime(dllFile) < System.IO.File.GetLastWriteTime(proxyTemplateFile)))
                    {
                        regenerate = true;
                    }
                }
                else
                {
                    // With a proxy DLL present and no template, the existing DLL is loaded as it is.
                }
            }
            if ((regenerate == true))
            {
                // When the DLL is missing, this read runs even if the template is absent; the
                // exception then escapes the static constructor and the type cannot be
                // initialized.
                string sourceCodeTemplate = System.IO.File.ReadAllText(proxyTemplateFile);
                string sourceCodes = sourceCodeTemplate.Replace("%SubassemblyClassName_Proxy%", "Zid_Sprijin_Umplutura");
                sourceCodes = sourceCodes.Replace("%XamlFileName_Proxy%", "758aa97846bb4a419b025a10f70eabb1");
                sourceCodes = sourceCodes.Replace("%Version_Proxy%", "13.4.38.0");
                string[] assembliesReferenced = new string[] {
                        "System.Windows.Forms.dll",
                        "Microsoft.CSharp.dll",
                        "System.dll"};
                // The old DLL is removed before compiling, so a failed compile leaves no DLL and
                // the next start tries to regenerate it.
                if (((System.IO.File.Exists(dllFile) == true)))
                {
                    System.IO.File.Delete(dllFile);
                }
                CompileCodes(sourceCodes, assembliesReferenced, dllFile);
            }
            InitializeMethods(dllFile);
        }
        
        private static void InitializeMethods(string dllFile)
        {
            try
            {
                // Any exception in this block is swallowed, so any field not yet assigned stays
                // null and later forwarding calls fail when they use it.
                System.Reflection.Assembly dll = System.Reflection.Assembly.LoadFrom(dllFile);
                // Passing true makes GetType throw when the type is absent, and the catch below
                // absorbs that.
                System.Type type = dll.GetType("Autodesk.SubassemblyComposer.CivilRuntime.Zid_Sprijin_Umplutura", true);
                _DrawMethod = type.GetMethod("Draw");
                _GetLogicalNamesMethod = type.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = type.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = type.GetMethod("GetOutputParameters");
                // The instance is created last, so it is non-null only after the type and all four
                // method lookups ran without throwing.
                _subassemblyProxy = System.Activator.CreateInstance(type);
            }
            catch (System.Exception)
            {
            }
        }
        
        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument requests debug information, and setting GenerateExecutable to
            // false makes the output a class library.
            System.CodeDom.Compiler.CompilerParameters parameters = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);
            parameters.GenerateExecutable = false;
            using (Microsoft.CSharp.CSharpCodeProvider codeProvider = new Microsoft.CSharp.CSharpCodeProvider())
            {
                System.CodeDom.Compiler.CompilerResults results = codeProvider.CompileAssemblyFromSource(parameters, sourceCodes);
                if ((results.Errors.HasErrors == true))
                {
                    // The message joins every entry of the error collection, warnings included,
                    // each on its own line.
                    throw new System.ApplicationException(("Failed to compile assembly from source!"
                                    + System.Environment.NewLine
                                    + System.String.Join(System.Environment.NewLine, System.Linq.Enumerable.Cast<System.CodeDom.Compiler.CompilerError>(results.Errors))));
                }
            }
        }
        
        public void Draw()
        {
// Invoke passes no arguments and drops the return value, so this works only with a parameterless
// proxy method.
_DrawMethod.Invoke(_subassemblyProxy, null);
        }
        
        public void GetLogicalNames()
        {
_GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }
        
        public void GetOutputParameters()
        {
_GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
        }
        
        public void GetInputParameters()
        {
_GetInputParametersMethod.Invoke(_subassemblyProxy, null);
        }
    }
}
