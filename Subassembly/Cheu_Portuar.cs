/*
 * Builds a proxy library from a text template when needed, loads it by reflection and forwards
 * four parameterless calls to one shared instance of its class. The static constructor runs once,
 * before the first use of the class. It compiles if required, then loads the library. Every
 * instance method invokes a stored MethodInfo on that single proxy object.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
#region Generated Code
namespace Subassembly
{
	internal class Cheu_Portuar
	{
		static Cheu_Portuar()
		{
			// The library sits beside this assembly, but the template is looked up beside the
			// running executable, so the two folders can differ.
			_subassemblyProxy = null; _DrawMethod = null; _GetLogicalNamesMethod = null; _GetInputParametersMethod = null; _GetOutputParametersMethod = null; string assemblyLocation = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);string dllFile = System.IO.Path.Combine(assemblyLocation, "6653f4ef81044cb3b0158b23300252b4_Proxy.dll"); string toolAssemblyLocation = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath); bool compileNeeded = false;
			string template = System.IO.Path.Combine(toolAssemblyLocation, "ProxyDllTemplate.tpl");
			// Rebuild when the library is missing or older than the template. If the library
			// exists but the template does not, the existing library is loaded as it is.
			if (!System.IO.File.Exists(dllFile))
				compileNeeded = true;
			else if (System.IO.File.Exists(template))
			{
				DateTime currentDllFileTime = System.IO.File.GetLastWriteTime(dllFile);
				DateTime templateFileTime = System.IO.File.GetLastWriteTime(template);
				if (currentDllFileTime < templateFileTime)
					compileNeeded = true;			
			}
			if (compileNeeded)
			{
				string templateContent = System.IO.File.ReadAllText(template);
				string proxyCodes = templateContent.Replace("%SubassemblyClassName_Proxy%", "Cheu_Portuar");
				// Placeholder tokens in the template are swapped for the class name, file stem and
				// version string before compiling.
				proxyCodes = proxyCodes.Replace("%XamlFileName_Proxy%", "6653f4ef81044cb3b0158b23300252b4");proxyCodes = proxyCodes.Replace("%Version_Proxy%", "13.4.38.0");
				string[] referenced_assemblies = new string[] {"System.Windows.Forms.dll","Microsoft.CSharp.dll","System.dll"};
				// The old library is deleted so a failed compile cannot leave the outdated file to
				// be loaded.
				if (System.IO.File.Exists(dllFile))
					System.IO.File.Delete(dllFile);
				// A compile failure throws here, escaping the static constructor, so every later
				// use of the class gets a TypeInitializationException.
				CompileCodes(proxyCodes, referenced_assemblies ,dllFile);
			}
			InitializeMethods(dllFile);
		}
		
		private static object _subassemblyProxy;
		private static MethodInfo _DrawMethod;
		private static MethodInfo _GetLogicalNamesMethod;
		private static MethodInfo _GetInputParametersMethod;
		private static MethodInfo _GetOutputParametersMethod;
		
		/// <summary>
		/// Any failure is swallowed, leaving the fields null, so the forwarding methods then throw
		/// NullReferenceException.
		/// </summary>
		private static void InitializeMethods(string dllFile)
		{
			try
			{
				Assembly assembly = Assembly.LoadFrom(dllFile);
				// Passing true makes a missing type throw, which the catch below absorbs.
				Type type = assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.Cheu_Portuar", true);
				_DrawMethod = type.GetMethod("Draw");
				_GetLogicalNamesMethod = type.GetMethod("GetLogicalNames");
				_GetInputParametersMethod = type.GetMethod("GetInputParameters");
				_GetOutputParametersMethod = type.GetMethod("GetOutputParameters");
				_subassemblyProxy = Activator.CreateInstance(type);
			}
			catch(Exception) {}
		}
		
		private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
		{
			// The third argument asks for debug information; output is a library, not an
			// executable.
			System.CodeDom.Compiler.CompilerParameters compilerParams = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);
			compilerParams.GenerateExecutable = false;
			using (Microsoft.CSharp.CSharpCodeProvider cSharpCodeProvider = new Microsoft.CSharp.CSharpCodeProvider())
			{
				System.CodeDom.Compiler.CompilerResults compilerResults = cSharpCodeProvider.CompileAssemblyFromSource(compilerParams, sourceCodes);
				// The message lists each compiler error on its own line.
				if (compilerResults.Errors.HasErrors)
					throw new ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, System.Linq.Enumerable.Cast<System.CodeDom.Compiler.CompilerError>(compilerResults.Errors)));
			}
		}
		
		/// <summary>
		/// Invokes with no arguments and discards any return value; all instances share one proxy.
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
#endregion
