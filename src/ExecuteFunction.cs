/*
 * Loads a library from disk and calls one function in it, either a managed method found through
 * reflection or a native export reached through a P/Invoke stub emitted at run time. The managed
 * path stores the library path in DllFile before loading, and the AssemblyResolve handler reads it
 * to find dependencies in that same folder. The native path builds a run-only dynamic assembly on
 * each call and can free the native module afterwards. Deriving from MarshalByRefObject lets
 * callers use an instance across application domains.
 */
#region Imports

using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

using AutoMate.Resources.Plugins.Advanced;

#endregion

namespace AutoMate.Plugins.Advanced.Execute {
    public class ExecuteFunction : MarshalByRefObject {
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr GetModuleHandle(string lpModuleName);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool FreeLibrary(IntPtr hModule);

        private string DllFile { get; set; }

        /// <summary>
        /// The method is looked up by name among public instance and static members, so an
        /// overloaded name makes GetMethod throw an ambiguity error. Exceptions raised inside the
        /// target arrive wrapped in TargetInvocationException.
        /// </summary>
        public object ExecuteManagedDLLFunction(string dllPath, string methodName, string typeName, object[] args) {
            object returnValue = null;

            try {
                // Set before loading, because the resolve handler builds dependency paths from
                // this value.
                DllFile = dllPath;
                // Assembly.LoadFile does not probe the library's folder for dependencies, so this
                // handler supplies them. It is removed first so that repeated calls keep only one.
                AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
                AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
                Assembly customDLL = Assembly.LoadFile(dllPath);
                Type objType = customDLL.GetType(typeName);
                if (objType != null) {
                    MethodInfo methodInstance = objType.GetMethod(methodName);
                    if (methodInstance != null) {
                        // Requires a public parameterless constructor, and an instance is created
                        // even when the method is static.
                        object objInstance = Activator.CreateInstance(objType);
                        returnValue = methodInstance.Invoke(objInstance, args);
                    }
                    else {
                        throw new Exception(string.Format(AutoMate.Resources.Plugins.Advanced.R.ErrorMethodNotFound_f, methodName));
                    }
                }
                else {
                    throw new Exception(string.Format(AutoMate.Resources.Plugins.Advanced.R.ErrorTypeNotFound_f, typeName));
                }
            }
            catch (Exception exc) {
                throw exc;
            }

            return returnValue;
        }

        /// <summary>
        /// types must list the native parameter types in the same order and count as arg; strings
        /// are marshalled as ANSI.
        /// </summary>
        public object ExecuteUnmanagedDLLFunction(string filename, string methodname, object[] arg, Type[] types, Type returnType, bool unloadDLL) {
            var assemblyName = new AssemblyName();
            MethodBuilder pInvokeMethod = null;
            ModuleBuilder dynamicModule = null;
            AssemblyBuilder assemblyBuilder = null;
            assemblyName.Name = "TempAssembly";

            // A new dynamic assembly is defined on every call and is kept only in memory.
            assemblyBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.Run);
            dynamicModule = assemblyBuilder.DefineDynamicModule("TempModule");
            pInvokeMethod = dynamicModule.DefinePInvokeMethod(methodname, filename,
                methodname,
                MethodAttributes.Static | MethodAttributes.Public
                | MethodAttributes.PinvokeImpl,
                CallingConventions.Standard,
                returnType,
                types,
                CallingConvention.Winapi, CharSet.Ansi);

            // PreserveSig hands the native return value back unchanged instead of turning failure
            // codes into exceptions.
            pInvokeMethod.SetImplementationFlags(MethodImplAttributes.PreserveSig);
            // Global methods become visible to GetMethod only after this call.
            dynamicModule.CreateGlobalFunctions();

            object result;
            if (dynamicModule.GetMethod(methodname) is MethodInfo methodInstance)
                result = methodInstance.Invoke(null, arg);
            else
                result = null;
            
            //Unload the dll so the external file is not locked when finished
            if (unloadDLL) {
                // Returns zero when no module with this name is loaded in the process, in which
                // case nothing is freed.
                IntPtr moduleHandle = GetModuleHandle(filename);
                if (moduleHandle != IntPtr.Zero) {
                    FreeLibrary(moduleHandle);
                }
            }
            return result;
        }

        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args) {
            if (args != null && !string.IsNullOrEmpty(args.Name)) {
                string folderPath = Path.GetDirectoryName(DllFile);

                string[] assemblyParts = args.Name.Split(',');
                string assemblyPath = string.Empty;
                if (assemblyParts != null && assemblyParts.Length > 0)
                    assemblyPath = $"{folderPath}{Path.DirectorySeparatorChar}{assemblyParts[0]}.dll";
                if (File.Exists(assemblyPath)) {
                    return Assembly.LoadFile(assemblyPath);
                }
            }
            // Returning null leaves the runtime to report the load failure itself.
            return null;
        }
    }
}
