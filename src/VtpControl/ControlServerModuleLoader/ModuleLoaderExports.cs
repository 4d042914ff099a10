using System;
using System.Runtime.InteropServices;

namespace VtpControl.ControlServerModuleLoader
{
    /// <summary>
    /// \brief The functions the unmanaged control server calls; bools cross as one byte.
    /// </summary>
    public static unsafe class ModuleLoaderExports
    {
        /// <summary>
        /// Loads a module and hands it a bridge over the server's native api.
        /// </summary>
        [UnmanagedCallersOnly]
        public static byte LoadModule(char* assemblyName, char* typeName, IVtpCsServerNativeApi* nativeApi)
        {
            return ModuleLoader.Instance().LoadModule(new String(assemblyName), new String(typeName), new VtpCsServerApiBridge(nativeApi)) ? (byte)1 : (byte)0;
        }

        [UnmanagedCallersOnly]
        public static byte UnloadModule(char* assemblyName, char* typeName)
        {
            return ModuleLoader.Instance().UnloadModule(new String(assemblyName), new String(typeName)) ? (byte)1 : (byte)0;
        }

        [UnmanagedCallersOnly]
        public static byte UnloadAllModules()
        {
            return ModuleLoader.Instance().UnloadAllModules() ? (byte)1 : (byte)0;
        }
    }
}
