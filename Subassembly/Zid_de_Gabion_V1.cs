/*
 * Builds, caches and loads a proxy library beside this assembly, then forwards four calls to an
 * object made from it by reflection. The static constructor runs once before first use. It
 * recompiles the library from a text template beside the host executable when the library is
 * missing or older than the template, and then loads it. Placeholders in the template are filled
 * with this class name, a file key and a version string before compiling. Every instance of this
 * class shares the same static proxy object and method handles.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Linq;

using System.Reflection;
using System.IO;
using System.Windows.Forms;

using Microsoft.CSharp;

namespace Subassembly
{
    internal class Zid_de_Gabion_V1
    {
        #region Proxy
        /// <summary>
        /// Created once by InitializeMethods and shared by all instances; every forwarding method
        /// calls into this object.
        /// </summary>
        static object _subassemblyProxy = null;

        static MethodInfo _DrawMethod = null;
        static MethodInfo _GetLogicalNamesMethod = null;
        static MethodInfo _GetInputParametersMethod = null;
        static MethodInfo _GetOutputParametersMethod = null;
        /// <summary>
        /// Runs before the first instance is made or any static member is used, so the library
        /// exists and is loaded before Draw and the others can run.
        /// </summary>
        static Zid_de_Gabion_V1()
        {
            string assemblyDllFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The compiled library sits in the same folder as this assembly, while the template
            // comes from the folder of the running executable.
            string assemblyDllPath = Path.Combine(assemblyDllFolder, "dd96717fbe4e4ebca5e8bcb58ed0d70e_Proxy.dll");

            string proxyTemplateFolder = Path.GetDirectoryName(Application.ExecutablePath);
            string proxyTemplatePath = Path.Combine(proxyTemplateFolder, "ProxyDllTemplate.tpl");

            bool needToRecompile = false;
            if (System.IO.File.Exists(assemblyDllPath) == false)
                needToRecompile = true;
            else
            {
                // When the library exists but the template does not, the existing library is
                // loaded as it is.
                if (System.IO.File.Exists(proxyTemplatePath) == true)
                {
                    DateTime dllFileLastWriteTime = System.IO.File.GetLastWriteTime(assemblyDllPath);
                    DateTime proxyTemplateFileLastWriteTime = System.IO.File.GetLastWriteTime(proxyTemplatePath);

                    // A template saved after the library was built means the cached library is
                    // stale; equal timestamps keep it.
                    if (dllFileLastWriteTime < proxyTemplateFileLastWriteTime)
                        needToRecompile = true;
                }
                else
                {
                    // Something wrong, the proxy template is not existed.
                }
            }

            if (needToRecompile == true)
            {
                // Generate compile code
                string compileCodeTemplates = System.IO.File.ReadAllText(proxyTemplatePath);
                // The placeholder tokens are replaced exactly as written; text that does not match
                // a token is left unchanged.
                string compileCode = compileCodeTemplates.Replace("%SubassemblyClassName_Proxy%", "Zid_de_Gabion_V1");
                compileCode = compileCode.Replace("%XamlFileName_Proxy%", "dd96717fbe4e4ebca5e8bcb58ed0d70e");
                compileCode = compileCode.Replace("%Version_Proxy%", "13.4.38.0");

                // Generate assemblies references
                string[] assembliesReferenced = new string[] { "System.Windows.Forms.dll", "Microsoft.CSharp.dll", "System.dll" };

                // The old library is removed first so the compiler writes a fresh file at the same
                // path.
                if (System.IO.File.Exists(assemblyDllPath) == true)
                    System.IO.File.Delete(assemblyDllPath);

                // Compile codes and save dll to disk.
                CompileCodes(compileCode, assembliesReferenced, assemblyDllPath);
            }

            InitializeMethods(assemblyDllPath);
        }

        #region Private static functions
        private static void InitializeMethods(string dllFile)
        {
            // Any failure while loading is caught here, so fields not yet assigned keep their null
            // values.
            try
            {
                Assembly proxyAssembly = Assembly.LoadFrom(dllFile);

                // Passing true makes GetType throw when the type is absent, which the catch below
                // then absorbs.
                Type proxyType = proxyAssembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.Zid_de_Gabion_V1", true);

                _DrawMethod = proxyType.GetMethod("Draw");
                _GetLogicalNamesMethod = proxyType.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = proxyType.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = proxyType.GetMethod("GetOutputParameters");

                // The parameterless constructor of the proxy type is used, after all four method
                // handles have been looked up.
                _subassemblyProxy = Activator.CreateInstance(proxyType);
            }
            catch (Exception)
            {
            }
        }
        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument asks for the compiled assembly to be kept in memory as well as
            // written to outputDLLPath.
            CompilerParameters compileParams = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            compileParams.GenerateExecutable = false;

            using (CSharpCodeProvider CS_CodeProvider = new CSharpCodeProvider())
            {
                // Compile the Code.
                CompilerResults crResults = CS_CodeProvider.CompileAssemblyFromSource(compileParams, sourceCodes);

                // Check if Error
                if (crResults.Errors.HasErrors == true)
                {
                    // Compile Error
                    throw new ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, crResults.Errors.Cast<CompilerError>()));
                }
            }
        }
        #endregion

        public void Draw()
        {
            // Each call invokes the proxy method on the shared instance with no arguments and
            // discards any return value.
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
        #endregion
    }
}
