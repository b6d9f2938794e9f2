namespace Subassembly
{
    using System;
    using System.Linq;
    using System.IO;
    using System.CodeDom;
    using System.CodeDom.Compiler;
    using Microsoft.CSharp;
    using System.Reflection;
    using System.Windows.Forms;

    internal class Tunel_Strada_2
    {
        private static Object _subassemblyProxy = null;

        private static MethodInfo _DrawMethod = null;

        private static MethodInfo _GetLogicalNamesMethod = null;

        private static MethodInfo _GetInputParametersMethod = null;

        private static MethodInfo _GetOutputParametersMethod = null;

        /// <summary>

		/// Initialize static variables

		/// </summary>

		static Tunel_Strada_2()

		{
			_subassemblyProxy = null;
			_DrawMethod = null;
			_GetLogicalNamesMethod = null;
			_GetInputParametersMethod = null;
			_GetOutputParametersMethod = null;
			

            //"<xml_filename>_Proxy.dll" is in the same folder as the current .dll file

            String assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            String outputDLLName = Path.Combine(assemblyDir, "3316b45d7efc41298f7385bd84b41af2_Proxy.dll");

            //Get the ProxyDllTemplate file path, every time when Civil3d starts/completes the initialization, it will do the file check

            String runTimeDir = Path.GetDirectoryName(Application.ExecutablePath);

            String proxyDllTplFilePath = Path.Combine(runTimeDir, "ProxyDllTemplate.tpl");

            bool needRecompile = false;

            //proxy.dll file exists

            if (File.Exists(outputDLLName))

            {
                //proxy tpl exists

                if (File.Exists(proxyDllTplFilePath))

                {
                    //A proxy dll older than the template is rebuilt

                    DateTime dllFileLastModifyTime = File.GetLastWriteTime(outputDLLName);

                    DateTime tplFileLastModifyTime = File.GetLastWriteTime(proxyDllTplFilePath);

                    // A DLL dated equal to or newer than the template is reused as is.
                    if (dllFileLastModifyTime < tplFileLastModifyTime)

                    {

                        needRecompile = true;

                    }
                }

                else

                {

                    // When the proxy DLL exists but the template is missing, the existing DLL is
                    // loaded as it is.

                }

            }

            //proxy.dll doesn't exist, compile + load

            else

            {

                needRecompile = true;

            }

            if (needRecompile)

            {

                String proxyDllTplFileString = File.ReadAllText(proxyDllTplFilePath);

                // The proxy class name, file key and version are written into the template text
                // before compiling.
                String sourceCodesReplaced = proxyDllTplFileString.Replace("%SubassemblyClassName_Proxy%", "Tunel_Strada_2");

                sourceCodesReplaced = sourceCodesReplaced.Replace("%XamlFileName_Proxy%", "3316b45d7efc41298f7385bd84b41af2");
                sourceCodesReplaced = sourceCodesReplaced.Replace("%Version_Proxy%", "13.4.38.0");

                String[] assembliesReferenced = new String[] { "System.Windows.Forms.dll", "Microsoft.CSharp.dll", "System.dll" };

                // The old DLL is removed before compiling, so if compilation fails no stale proxy
                // remains on disk.
                if (File.Exists(outputDLLName))

                {
                    File.Delete(outputDLLName);

                }

                CompileCodes(sourceCodesReplaced, assembliesReferenced, outputDLLName);

            }

            // Runs both after a rebuild and when the existing DLL is current. A compile failure
            // throws out of the static constructor before this point, which leaves the type
            // unusable for the rest of the process.
            InitializeMethods(outputDLLName);

        }

        private static void InitializeMethods(String dllFile)

        {
            // Any load, type lookup or instantiation failure is swallowed, so the fields set
            // before the failure keep their values and the rest stay null.
            try
            {

                Assembly proxyDLL = Assembly.LoadFrom(dllFile);
                // The true argument makes a missing type throw here, which the catch then swallows
                // instead of leaving proxyType null.
                Type proxyType = proxyDLL.GetType("Autodesk.SubassemblyComposer.CivilRuntime.Tunel_Strada_2", true);

                _DrawMethod = proxyType.GetMethod("Draw");
                _GetLogicalNamesMethod = proxyType.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = proxyType.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = proxyType.GetMethod("GetOutputParameters");

                // One shared instance serves every Tunel_Strada_2 object, because all members that
                // use it are static.
                _subassemblyProxy = Activator.CreateInstance(proxyType);

            }
            catch (Exception)
            {

            }
        }




        private static void CompileCodes(String sourceCodes, String[] assembliesReferenced, String outputDLLPath)

        {

            //These compiled dlls:"...._Proxy.dll" hosted by PresentationCore.dll and Autodesk.SubassemblyComposer.CivilRuntimeBridge.dll are temporary dlls,
            //They will be released when Civil3d session ends. To make sure these dlls are be able to released, need  explicitly mark them as "temporary".

            CompilerParameters param = new CompilerParameters(assembliesReferenced, outputDLLPath, true);

            param.GenerateExecutable = false;

            using (CSharpCodeProvider c = new CSharpCodeProvider())

            {

                CompilerResults res = c.CompileAssemblyFromSource(param, new String[] { sourceCodes });

                if (res.Errors.HasErrors)

                {

                    // Errors are only thrown when at least one is an error and not a warning.
                    throw new ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + String.Join(Environment.NewLine, res.Errors.Cast<CompilerError>()));

                }

            }

        }

        /// <summary>
        /// The four forwarders below pass no arguments and discard any return value of the proxy
        /// method.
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
    }
}
