/*
 * Builds a proxy assembly from a template on first use and forwards calls to it. The static
 * constructor compiles a proxy DLL from a text template when the DLL is missing or older than the
 * template, then loads it and caches one proxy instance plus four reflected methods in static
 * fields. The public instance methods invoke those cached methods, so every instance of this class
 * shares the same proxy object.
 */
using System;

namespace Subassembly
{
    class Tip_Banda_Complexa_Acostament
    {
        private static object _subassemblyProxy = null;
        private static System.Reflection.MethodInfo _DrawMethod = null;
        private static System.Reflection.MethodInfo _GetLogicalNamesMethod = null;
        private static System.Reflection.MethodInfo _GetInputParametersMethod = null;
        private static System.Reflection.MethodInfo _GetOutputParametersMethod = null;

        

        /// <summary>
        /// Runs once, before the first instance is used, so the DLL check and load happen only once
        /// per process.
        /// </summary>
        static Tip_Banda_Complexa_Acostament()
        {
            //Get the folder path of this current executed assembly file
            string assemblyFolderPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            //The corresponding path to its compiled dll file.
            string dllFile = System.IO.Path.Combine(assemblyFolderPath, "bb0a3179e6124fecac693bd1421316b8" + "_Proxy.dll");

            //Get the folder path of the current application
            string applicationFolderPath = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            //The corresponding path to its source file
            string sourceFile = System.IO.Path.Combine(applicationFolderPath, "ProxyDllTemplate.tpl");

            //If the compiled dll does not exists, then it needs to be compiled later.
            bool needToCompile = false;
            // Missing DLL: it must be compiled, which needs the template to exist.
            if (!System.IO.File.Exists(dllFile))
            {
                needToCompile = true;
            }
            else if (System.IO.File.Exists(sourceFile))
            {
                // Staleness test: a DLL written before the template's last edit is rebuilt, so
                // template changes reach the next load.
                var compiledDllLastModified = System.IO.File.GetLastWriteTime(dllFile);
                var sourceFileLastModified = System.IO.File.GetLastWriteTime(sourceFile);
                if (compiledDllLastModified < sourceFileLastModified)
                    needToCompile = true;
            }
            //If we don't have the source file to be compiled, just have to use the compiled one.
            else 
            {
                // DLL present but no template: the existing DLL is loaded as it is, with no
                // staleness check.
                InitializeMethods(dllFile);
                return;
            }

            if (needToCompile)
            {
                string sourceCodes = System.IO.File.ReadAllText(sourceFile);
                // Fills the template placeholders so the generated proxy type matches the type
                // name looked up in InitializeMethods.
                sourceCodes = sourceCodes.Replace("%SubassemblyClassName_Proxy%", "Tip_Banda_Complexa_Acostament");
                sourceCodes = sourceCodes.Replace("%XamlFileName_Proxy%", "bb0a3179e6124fecac693bd1421316b8");
                sourceCodes = sourceCodes.Replace("%Version_Proxy%", "13.4.38.0");

                string[] assemblyReferenced = { "System.Windows.Forms.dll", "Microsoft.CSharp.dll", "System.dll" };
                // Removing the old DLL first means that if compilation then throws, no DLL is
                // left, and the next start will try to compile again.
                if (System.IO.File.Exists(dllFile)) System.IO.File.Delete(dllFile);
                CompileCodes(sourceCodes, assemblyReferenced, dllFile);
            }

            InitializeMethods(dllFile);
        }
        
        /// <summary>
        /// Any exception here is caught and ignored, so the fields set before the failure keep
        /// their values and the rest stay null.
        /// </summary>
        private static void InitializeMethods(string dllFile)
        {
            try
            {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.LoadFrom(dllFile);
                // Passing true makes a missing type throw, which the catch below absorbs.
                var proxyType = assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.Tip_Banda_Complexa_Acostament", true);
                _DrawMethod = proxyType.GetMethod("Draw");
                _GetLogicalNamesMethod = proxyType.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = proxyType.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = proxyType.GetMethod("GetOutputParameters");
                // The instance is created last, after every method lookup has succeeded.
                _subassemblyProxy = Activator.CreateInstance(proxyType);
            }
            catch(Exception)
            {
            }
        }

        private static void CompileCodes(string sourceCodes,string[] assembliesReferenced,string outputDLLPath)
        {
            // The third argument asks for debug information in the output.
            System.CodeDom.Compiler.CompilerParameters cp = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced,
                                                outputDLLPath, true);
            //Set this compiler dll as a lib. Not an executable.
            cp.GenerateExecutable = false;

            //Use the C# compiler.
            using(var csharpCodeProvider = new Microsoft.CSharp.CSharpCodeProvider())
            {
                System.CodeDom.Compiler.CompilerResults cr = csharpCodeProvider.CompileAssemblyFromSource(cp, sourceCodes);
                if (cr.Errors.HasErrors)
                {
                    // Each compiler error is turned into text and placed on its own line in the
                    // exception message.
                    throw new System.ApplicationException("Failed to compile assembly from source!"+Environment.NewLine+string.Join(Environment.NewLine, System.Linq.Enumerable.Cast<System.CodeDom.Compiler.CompilerError>(cr.Errors)));
                }
            }
        }

        #region API5 Entries

        /// <summary>
        /// Invokes the proxy method with no arguments and ignores any return value; the other three
        /// entries do the same.
        /// </summary>
        public void Draw()
        {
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
