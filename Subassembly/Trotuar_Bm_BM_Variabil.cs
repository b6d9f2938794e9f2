using System;
using System.Reflection;
using System.IO;
using System.CodeDom.Compiler;
using System.Windows.Forms;
using Microsoft.CSharp;

namespace Subassembly
{
    class Trotuar_Bm_BM_Variabil
    {
        static Object _subassemblyProxy = null;

        static MethodInfo _DrawMethod = null;

        static MethodInfo _GetLogicalNamesMethod = null;

        static MethodInfo _GetInputParametersMethod = null;

        static MethodInfo _GetOutputParametersMethod = null;

        /// <summary>
        /// check if need regenerate the proxy dll, if so, generate the codes and recompile the dll
        /// </summary>
        static Trotuar_Bm_BM_Variabil()
        {
            //the proxy dll file name is the subassembly guid name + "_Proxy.dll"
            string outputAssemblyFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "938d38121974494792dbe16df58abf22" + "_Proxy.dll");

            //the template file in ACS installation folder
            string templateFilePath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "ProxyDllTemplate.tpl");

            // Regeneration happens when the proxy is missing, or when it exists and is older than
            // the template. If the proxy is missing, the template is read unconditionally, so a
            // missing template throws inside the static constructor.
            bool regenerateProxyDllFlag = false;
            if (!File.Exists(outputAssemblyFilePath))
            {
                regenerateProxyDllFlag = true;
            }
            else if (File.Exists(templateFilePath))
            {
                DateTime outputDllFileTime = File.GetLastWriteTime(outputAssemblyFilePath);
                DateTime templateFileTime = File.GetLastWriteTime(templateFilePath);

                //if the proxy dll is older than the template, regenerate the proxy dll
                if (outputDllFileTime < templateFileTime)
                {
                    regenerateProxyDllFlag = true;
                }
            }
            else
            {
                // When the proxy exists but the template is missing, the existing proxy is loaded
                // as it is.
            }

            if (regenerateProxyDllFlag)
            {
                //replace the codes needed to be hard coded
                String templateCodes = File.ReadAllText(templateFilePath);
                // These placeholders must match the template text exactly. A placeholder that is
                // not found is left in the source unchanged.
                String modifiedCodes = templateCodes.Replace("%SubassemblyClassName_Proxy%", "Trotuar_Bm_BM_Variabil");
                modifiedCodes = modifiedCodes.Replace("%XamlFileName_Proxy%", "938d38121974494792dbe16df58abf22");
                modifiedCodes = modifiedCodes.Replace("%Version_Proxy%", "13.4.38.0");

                //the referenced dlls of the exported proxy dll
                var dllReferencedFileNames = new string[] { 
                    "System.Windows.Forms.dll",
                    "Microsoft.CSharp.dll",
                    "System.dll"
                    };

                //if find the old proxy dll, delete it
                if (File.Exists(outputAssemblyFilePath))
                {
                    // The old proxy is deleted before compiling, so a compile failure leaves no
                    // proxy on disk and the next load tries to regenerate again.
                    File.Delete(outputAssemblyFilePath);
                }

                //compile the code
                CompileCodes(modifiedCodes, dllReferencedFileNames, outputAssemblyFilePath);
            }

            InitializeMethods(outputAssemblyFilePath);
        }

        private static void InitializeMethods(string dllFile)
        {
            // Any load, lookup or construction failure is swallowed, so failures surface later as
            // exceptions from Invoke on null fields.
            try
            {
                var assy = Assembly.LoadFrom(dllFile);
                // The type name must match the class name substituted into the template. Passing
                // true makes GetType throw when the type is absent, and the catch below swallows
                // that.
                Type type = assy.GetType("Autodesk.SubassemblyComposer.CivilRuntime." + "Trotuar_Bm_BM_Variabil", true);

                _DrawMethod = type.GetMethod("Draw");
                _GetLogicalNamesMethod = type.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = type.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = type.GetMethod("GetOutputParameters");

                _subassemblyProxy = Activator.CreateInstance(type);
            }
            catch (Exception)
            {
                /* Do nothing */
            }
        }

        /// <summary>
        /// Compile the code in memory
        /// </summary>
        /// <param name="sourceCodes"></param>
        /// <param name="assembliesReferenced"></param>
        /// <param name="outputDLLPath"></param>
        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument requests debug information. The assembly is written to
            // outputDLLPath, not kept in memory only.
            CompilerParameters compilerParameters = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            compilerParameters.GenerateExecutable = false;

            using (CSharpCodeProvider provider = new CSharpCodeProvider())
            {
                CompilerResults results = provider.CompileAssemblyFromSource(compilerParameters, sourceCodes);

                if (results.Errors.HasErrors)
                {
                    // This exception escapes the static constructor, so the CLR wraps it in
                    // TypeInitializationException and the type becomes unusable for the rest of
                    // the process.
                    throw new System.ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + String.Join(Environment.NewLine, System.Linq.Enumerable.Cast<CompilerError>(results.Errors)));
                }
            }
        }

        public void Draw()
        {
            // Invoke passes no arguments, so the proxy's Draw must take none.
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
