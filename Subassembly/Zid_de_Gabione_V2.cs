/*
 * Builds, loads and forwards calls to a proxy assembly generated from a text template. The static
 * constructor decides whether the proxy DLL next to this assembly must be regenerated, fills the
 * template's placeholders, compiles the result with the C# CodeDOM provider, then loads the DLL by
 * reflection and caches one instance and four method handles. The public instance methods only
 * invoke those cached handles with no arguments. Every instance therefore shares one proxy object,
 * and loading must finish before any call.
 */
using System;
using System.Reflection;
using System.IO;

namespace Subassembly
{
    class Zid_de_Gabione_V2
    {
        /// <summary>
        /// Shared by all instances; it is created once in InitializeMethods and is the target of
        /// every forwarded call.
        /// </summary>
        static object _subassemblyProxy = null;
        /// <summary>
        /// Method handles are looked up by name on the proxy type, and GetMethod returns null when
        /// no public method of that name exists.
        /// </summary>
        static MethodInfo _DrawMethod = null;
        static MethodInfo _GetLogicalNamesMethod = null;
        static MethodInfo _GetInputParametersMethod = null;
        static MethodInfo _GetOutputParametersMethod = null;

        /// <summary>
        /// Runs once, before the type is first used, so regeneration and loading happen at most
        /// once per application domain.
        /// </summary>
        static Zid_de_Gabione_V2()
        {
            string xamlSADir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string dllFile = Path.Combine(xamlSADir, "1d3ed628433d4a6ea014ba84451de2d9_Proxy.dll");
            string workingDir = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            // The template is looked up in the host executable's directory, not in the directory
            // that holds this assembly.
            string templateFile = Path.Combine(workingDir, "ProxyDllTemplate.tpl");
            bool needCreateProxySA = false;
            
            if (!File.Exists(dllFile))
            {
                needCreateProxySA = true;
            }
            else
            {
                if(File.Exists(templateFile))
                {
                    DateTime dllWriteTime = File.GetLastWriteTime(dllFile);
                    DateTime templateWriteTime = File.GetLastWriteTime(templateFile);
                    
                    // The DLL is regenerated only when the template was written after it; for
                    // example, a DLL written at 10:00 and a template at 11:00 gives true, while
                    // equal times give false.
                    needCreateProxySA = (dllWriteTime < templateWriteTime);
                }
                else
                {
                    // With a DLL present but no template, the existing DLL is loaded as it is.
                }
            }
            
            if (needCreateProxySA)
            {
                string SATemplateContent = File.ReadAllText(templateFile);
                // Each placeholder in the template text is replaced everywhere it appears, turning
                // the template into source for this specific proxy.
                string SACodes = SATemplateContent.Replace("%SubassemblyClassName_Proxy%", "Zid_de_Gabione_V2");
                
                SACodes = SACodes.Replace("%XamlFileName_Proxy%", "1d3ed628433d4a6ea014ba84451de2d9");
                SACodes = SACodes.Replace("%Version_Proxy%", "13.4.38.0");
                
                string[] referenceAssemblies = 
                { 
                    "System.Windows.Forms.dll", 
                    "Microsoft.CSharp.dll",
                    "System.dll"
                    
                };
                
                // The old DLL is removed first so the compiler writes a fresh file at the same
                // path.
                if (File.Exists(dllFile)) { File.Delete(dllFile); }
                CompileCodes(SACodes, referenceAssemblies, dllFile);
            }
            InitializeMethods(dllFile);
        }
        
        static void InitializeMethods(string dllFile)
        {
            try
            {
                Assembly subassemblyProxyDll = Assembly.LoadFrom(dllFile);
                // Passing true makes GetType throw if the named type is absent instead of
                // returning null.
                Type subassemblyType = subassemblyProxyDll.GetType("Autodesk.SubassemblyComposer.CivilRuntime.Zid_de_Gabione_V2", true);

                _DrawMethod = subassemblyType.GetMethod("Draw");
                _GetLogicalNamesMethod = subassemblyType.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = subassemblyType.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = subassemblyType.GetMethod("GetOutputParameters");

                _subassemblyProxy = Activator.CreateInstance(subassemblyType);
            }
            catch (Exception)
            {
            }
        }

        static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument requests debug information, and setting GenerateExecutable to
            // false makes the output a library rather than a program.
            System.CodeDom.Compiler.CompilerParameters objCompilerParameters = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);
            objCompilerParameters.GenerateExecutable = false;
            
            using (Microsoft.CSharp.CSharpCodeProvider objCodeProvider = new Microsoft.CSharp.CSharpCodeProvider())
            {
                System.CodeDom.Compiler.CompilerResults cr = objCodeProvider.CompileAssemblyFromSource(objCompilerParameters, sourceCodes);
                
                if(cr.Errors.HasErrors)
                {
                    // The message lists every compiler error so the build failure can be
                    // diagnosed.
                    throw new System.ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, System.Linq.Enumerable.Cast<System.CodeDom.Compiler.CompilerError>(cr.Errors)));
                }
            }
        }
        
        public void Draw()
        {
            // The parameter array is null, so the proxy's Draw must take no arguments; any value
            // it returns is discarded.
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetLogicalNames()
        {
            // Forwards to the proxy the same way Draw does, with no arguments and the result
            // ignored.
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
