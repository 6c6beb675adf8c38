/*
 * Wraps a subassembly implementation that lives in a separately compiled proxy DLL and forwards
 * calls to it through reflection. The static constructor decides whether the proxy beside this
 * assembly must be rebuilt from a template stored next to the host executable, compiles it if so,
 * then loads it and caches one proxy instance plus four method handles. Every public instance
 * method goes through that static state, so all instances of this class drive the same proxy
 * object. The static constructor runs once, before any member is used.
 */
using System;
using System.Reflection;
using System.IO;
using Microsoft.CSharp;
using System.CodeDom.Compiler;

namespace Subassembly
{
    internal class CH_DE_Stellplatte_RN_mit_Schalenstein_V2020
    {
        /// <summary>
        /// Single proxy object shared by all instances; InitializeMethods creates it after the
        /// method handles are resolved.
        /// </summary>
        private static object _subassemblyProxy;
        /// <summary>
        /// Resolved by name from the proxy type; GetMethod gives null when no public method of that
        /// name exists.
        /// </summary>
        private static MethodInfo _DrawMethod;
        private static MethodInfo _GetLogicalNamesMethod;
        private static MethodInfo _GetInputParametersMethod;
        private static MethodInfo _GetOutputParametersMethod;
        
        static CH_DE_Stellplatte_RN_mit_Schalenstein_V2020()
        {
            _subassemblyProxy = null;
            _DrawMethod = null;
            _GetLogicalNamesMethod = null;
            _GetInputParametersMethod = null;
            _GetOutputParametersMethod = null;
            
            string currentDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string proxyFilePath = Path.Combine(currentDir, @"dd49323d904e4f1c88e748e2c38a9dc5_Proxy.dll");
            string executeSubassemblyDir = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            string templateFilePath = Path.Combine(executeSubassemblyDir, "ProxyDllTemplate.tpl");
            bool needCompileFile = false;
            
            // Rebuild when the proxy is absent, or when the template was written later than the
            // proxy. Example: proxy written at 10:00 and template at 11:00 sets the flag; a
            // missing template leaves an existing proxy in use.
            if (!File.Exists(proxyFilePath))
            {
                needCompileFile = true;
            }
            else
            {
                if (File.Exists(templateFilePath))
                {
                    DateTime proxyFileTime = File.GetLastWriteTime(proxyFilePath);
                    DateTime templateFileTime = File.GetLastWriteTime(templateFilePath);
                    if (proxyFileTime < templateFileTime)
                        needCompileFile = true;
                }
            }
            
            if (needCompileFile)
            {
                // When the proxy is missing this read happens even without a template, so an
                // absent template throws here and the type fails to initialize.
                string strAllText = System.IO.File.ReadAllText(templateFilePath);
                // Fills the placeholders so the generated class carries the type name that
                // InitializeMethods looks up.
                string renameCsText = strAllText.Replace("%SubassemblyClassName_Proxy%", "CH_DE_Stellplatte_RN_mit_Schalenstein_V2020");
                renameCsText = renameCsText.Replace("%XamlFileName_Proxy%", "dd49323d904e4f1c88e748e2c38a9dc5");
                renameCsText = renameCsText.Replace("%Version_Proxy%", "13.0.613.0");
                
                
                string[] dllArray = { "System.Windows.Forms.dll", "Microsoft.CSharp.dll", "System.dll" };
                
                // The old proxy is removed before the compiler writes the new file to the same
                // path.
                if (System.IO.File.Exists(proxyFilePath))
                    System.IO.File.Delete(proxyFilePath);
                    
                CompileCodes(renameCsText, dllArray, proxyFilePath);
            }
            
            // Runs whether or not a compile took place.
            InitializeMethods(proxyFilePath);
        }
        
        private static void InitializeMethods(string dllFile)
        {
            // Load and reflection failures escape the static constructor with their cause.
            try
            {
                var asmProxy = Assembly.LoadFrom(dllFile);
                // Passing true makes GetType throw when the name is not found instead of returning
                // null.
                Type subassemblyType = asmProxy.GetType(@"Autodesk.SubassemblyComposer.CivilRuntime.CH_DE_Stellplatte_RN_mit_Schalenstein_V2020", true);
                _DrawMethod = subassemblyType.GetMethod("Draw");
                _GetLogicalNamesMethod = subassemblyType.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = subassemblyType.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = subassemblyType.GetMethod("GetOutputParameters");
                _subassemblyProxy = Activator.CreateInstance(subassemblyType);
            }
            catch (Exception exception)
            {
                throw new ApplicationException("Failed to load proxy assembly!", exception);
            }
        }
        
        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument requests debug information, and the assembly is written to the
            // given path.
            CompilerParameters param = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            param.GenerateExecutable = false;
            
            using (CSharpCodeProvider objCS = new CSharpCodeProvider())
            {
                CompilerResults cr = objCS.CompileAssemblyFromSource(param, sourceCodes);
                // Any error aborts with the collected errors; warnings alone do not stop the
                // build.
                if (cr.Errors.HasErrors)
                {
                    throw new ApplicationException("Failed to compile assembly from source!" + cr.Errors.ToString());
                }
            }
        }
        
        public void Draw()
        {
            // Invoked with no arguments, so the proxy method must take none; any return value is
            // discarded, as in the three methods below.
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
