namespace Subassembly{
    using System;
    using System.Reflection;
    using System.CodeDom.Compiler;
    
    using Microsoft.CSharp;

    internal class Baraj{ 
        //object of the dynamically generated proxy class for this subassembly
        static private object _subassemblyProxy = null;
        //MethodInfo of the subassembly proxy class's 'Draw' method, which is called 
        //to draw the subassembly. Static to cache the method information the first
        //time the subassembly is inserted into drawing
        static private MethodInfo _DrawMethod = null;
       
        //MethodInfo of the subassembly proxy class's 'GetLogicalNames' method, which is called 
        //when doing corridor modeling. Static to cache the method information the first
        //time the subassembly is inserted into drawing
        static private MethodInfo _GetLogicalNamesMethod = null;

        //MethodInfo of the subassembly proxy class's 'GetInputParameters' method. Static 
        //to cache the method information the first time the subassembly is inserted into drawing
        static private MethodInfo _GetInputParametersMethod = null;
       
        //MethodInfo of the subassembly proxy class's 'GetOutputParameters' method. Static 
        //to cache the method information the first time the subassembly is inserted into drawing
        static private MethodInfo _GetOutputParametersMethod = null;

        /// <summary>
        /// Runs once per AppDomain, before Baraj is first used. An exception that escapes here
        /// makes every later use of the type fail with TypeInitializationException.
        /// </summary>
        static Baraj()
        {
            string codeDirectory = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // The proxy DLL sits beside this assembly, but the template is looked up beside the
            // host executable, so the two can live in different folders.
            string proxyDLLFile = System.IO.Path.Combine(codeDirectory, "f8d59bbf99554c49a1a49c2d4ce37f37_Proxy.dll");

            //Judge whether there are newer updates for the subassembly. 
            string proxyTemplateFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), "ProxyDllTemplate.tpl");
            bool needRecompileProxyFile = false;
            // A missing proxy forces a rebuild whether or not a template exists. ReadAllText below
            // needs the template file to be present.
            if (!System.IO.File.Exists(proxyDLLFile))
            {
                //recompile from template source files.
                needRecompileProxyFile = true;
            }
            else if (System.IO.File.Exists(proxyTemplateFile))
            {
                System.DateTime proxyDLLFileDT = System.IO.File.GetLastWriteTime(proxyDLLFile);
                System.DateTime proxyTemplateFileDT = System.IO.File.GetLastWriteTime(proxyTemplateFile);
                // Rebuild only when the template was written strictly later than the proxy. Equal
                // timestamps keep the existing proxy.
                if (proxyDLLFileDT < proxyTemplateFileDT)
                //recompile from newer template source files.
                {
                    needRecompileProxyFile = true;
                }
            }
            else
            {
                //No template files available, and use existing proxy file.
            }
                
            // Reaching this point with true means the proxy is missing or the template is newer
            // than it.
            if (needRecompileProxyFile)
            {
                //generate proxy source code.
                string proxyCodes = System.IO.File.ReadAllText(proxyTemplateFile);
                // Each placeholder must match the template text exactly. One that does not match
                // is left unchanged in the generated source.
                proxyCodes = proxyCodes.Replace("%SubassemblyClassName_Proxy%", "Baraj");
                proxyCodes = proxyCodes.Replace("%XamlFileName_Proxy%", "f8d59bbf99554c49a1a49c2d4ce37f37");
                proxyCodes = proxyCodes.Replace("%Version_Proxy%", "13.4.38.0");
                
                //assemblies referenced by current subassembly.
                string[] allAssemblies = { "System.Windows.Forms.dll", "Microsoft.CSharp.dll", "System.dll" };
                //Delete so that we don't ever end up loading it accidentally.
                if (System.IO.File.Exists(proxyDLLFile))
                    System.IO.File.Delete(proxyDLLFile);
                //compile the source code to get the output assembly.
                CompileCodes(proxyCodes, allAssemblies, proxyDLLFile);
            }
            //initialize method info and create subassembly proxy object.
            InitializeMethods(proxyDLLFile);

        }

        /// <summary>
        /// Initialize methods info and create subassembly proxy object
        /// </summary>
        static void InitializeMethods(string dllFile)
        {
            // Any failure to load, find or construct the proxy ends here, so the static
            // constructor still completes and the public methods see whatever fields were set
            // before the failure.
            try
            {
                //Load subassembly proxy class from compiled assembly.
                Assembly assembly = Assembly.LoadFrom(dllFile);
                // Passing true makes GetType throw if the type is absent. The catch below then
                // leaves the cached MethodInfo fields and the proxy object null.
                System.Type subassemblyProxyType = assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.Baraj", true);

                //get MethodInfo of the dynamic generated proxy class's 'Draw' method
                _DrawMethod = subassemblyProxyType.GetMethod("Draw");

                //get MethodInfo of the dynamic generated proxy class's 'GetLogicalNames' method
                _GetLogicalNamesMethod = subassemblyProxyType.GetMethod("GetLogicalNames");

                //get MethodInfo of the dynamic generated proxy class's 'GetInputParameters' method
                _GetInputParametersMethod = subassemblyProxyType.GetMethod("GetInputParameters");

                //get MethodInfo of the dynamic generated proxy class's 'GetOutputParameters' method
                _GetOutputParametersMethod = subassemblyProxyType.GetMethod("GetOutputParameters");

                //create subassembly proxy object.
                _subassemblyProxy = System.Activator.CreateInstance(subassemblyProxyType);
            }
            catch (System.Exception )
            {
            }
        }

        /// <summary>
        /// Compile input source codes to specified output DLL.
        /// </summary>
        static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            //compile the proxy class to specified output assembly.
            CompilerParameters compilerParams = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            // Build a class library rather than an executable so it can be loaded with
            // Assembly.LoadFrom.
            compilerParams.GenerateExecutable = false;
            using (CSharpCodeProvider compiler = new CSharpCodeProvider())
            {
                // The source is compiled straight to outputDLLPath. The third CompilerParameters
                // argument (true) requests debug information.
                CompilerResults compilerResults = compiler.CompileAssemblyFromSource(compilerParams, sourceCodes);
                // Warnings alone never stop the build; only errors throw.
                if (compilerResults.Errors.HasErrors)
                {
                    // The message lists every compiler error, one to a line.
                    throw new ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, System.Linq.Enumerable.Cast<CompilerError>(compilerResults.Errors)));
                }
            }
        }

        /// <summary>
        /// Call the subassembly proxy object's 'Draw' method to draw this subassembly
        /// </summary>
        public void Draw()
        {
            //invoke the 'Draw' method of the subassembly proxy object.
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }

        /// <summary>
        /// Call the subassembly proxy object's 'GetLogicalNames' method to get the logical names
        /// </summary>
        public void GetLogicalNames()
        {
            //invoke the 'GetLogicalNames' method of the subassembly proxy object.
            _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }

        /// <summary>
        /// Call the subassembly proxy object's 'GetOutputParameters' method to get the output parameters
        /// </summary>
        public void GetOutputParameters()
        {
            //invoke the 'GetOutputParameters' method of the subassembly proxy object.
            _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        /// <summary>
        /// Call the subassembly proxy object's 'GetInputParameters' method to get the input parameters
        /// </summary>
        public void GetInputParameters()
        {
            //invoke the 'GetInputParameters' method of the subassembly proxy object.
            _GetInputParametersMethod.Invoke(_subassemblyProxy, null);

        }

    } 
}
