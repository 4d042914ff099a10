using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace VtpControl.ControlServerModuleLoader
{
    /// <summary>
    /// This delegate is called when a request for a port of a given application
    /// needs to be resolved.
    /// </summary>
    ///
    /// \param app Name of the application.
    /// \return The port of the app or 0 (zero) if the requested app cannot be
    ///         resolved.
    public delegate UInt16 GetPortForAppDelegate(String app);

    /// <summary>
    /// \brief Owns a native vap process information.
    /// </summary>
    public partial class NativeProcessInfoHandle : IDisposable
    {
        /// <summary>
        /// Points to native memory owned by this handle; it is null once released, and every
        /// accessor reads through it without a null check.
        /// </summary>
        private unsafe VAppProcessInformation* mNative;

        /// <summary>
        /// Frees the block as 300 bytes, the same element size the process info list steps by, then
        /// clears the pointer so a second call does nothing.
        /// </summary>
        private unsafe void ReleaseNative()
        {
            VAppProcessInformation* native = mNative;
            if (native != null)
            {
                NativeRuntime.delete(native, (uint)sizeof(VAppProcessInformation));
                mNative = null;
            }
        }

        public unsafe VAppProcessInformation* Native()
        {
            return mNative;
        }

        /// <summary>
        /// The disposing flag is ignored, so the native block is freed on either path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            ReleaseNative();
        }

        /// <summary>
        /// Suppressing finalization after an explicit dispose keeps the native block from being
        /// released twice.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// \brief A managed vap process information class.
    /// </summary>
    public class VAppProcessInformationManaged : NativeProcessInfoHandle
    {
        /// <summary>
        /// Hands the native pointer to the base; the bytes are read at fixed offsets, so this type
        /// must match the native layout exactly.
        /// </summary>
        public unsafe VAppProcessInformationManaged(VAppProcessInformation* @ref) : base(@ref)
        {
        }

        public VAppProcessInformationManaged()
        {
        }

        /// <summary>
        /// \brief Returns the process id.
        ///
        /// The process id is an operating system id of the process.
        ///
        /// \returns The process id.
        public unsafe uint ProcessId
        {
            get
            {
                // Reads a 32-bit unsigned int at byte offset 264 of the 300-byte native record.
                return *(uint*)((byte*)Native() + 264);
            }
        }

        /// <summary>
        /// \brief Returns the running status.
        ///
        /// If the process is running the returned value is true, otherwise
        /// the returned value is false.
        ///
        /// \returns The running status.
        public unsafe bool IsRunning
        {
            get
            {
                // The running flag is the first byte of the record; any nonzero value counts as
                // true.
                return *(byte*)Native() != 0;
            }
        }
    }

    /// <summary>
    /// \brief Owns a copy of a native vtp application information.
    /// </summary>
    public partial class NativeApplicationInfoHandle : IDisposable
    {
        /// <summary>
        /// Points to a private 252-byte copy made in the constructor, so the caller's record may be
        /// freed independently.
        /// </summary>
        private unsafe VtpApplicationInfo* mNative;

        public unsafe NativeApplicationInfoHandle(VtpApplicationInfo* @ref)
        {
            // Allocates 252 bytes, the element size used by the application info list, before
            // copying into it.
            VtpApplicationInfo* memory = (VtpApplicationInfo*)NativeRuntime.@new((uint)sizeof(VtpApplicationInfo));
            bool constructed = false;
            VtpApplicationInfo* copy;
            // The constructed flag works like a C++ new-expression: if the copy throws, the
            // finally block frees the raw memory and nothing leaks.
            try
            {
                // When allocation returns null no copy is made and the handle stays null.
                copy = memory != null ? NativeRuntime.CopyApplicationInfo(memory, @ref) : null;
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    NativeRuntime.delete(memory, (uint)sizeof(VtpApplicationInfo));
                }
            }
            mNative = copy;
        }

        /// <summary>
        /// Runs the native destructor before freeing the memory, in that order, because the record
        /// holds strings that own buffers of their own.
        /// </summary>
        private unsafe void ReleaseNative()
        {
            VtpApplicationInfo* native = mNative;
            if (native != null)
            {
                NativeRuntime.DestroyApplicationInfo(native);
                NativeRuntime.delete(native, (uint)sizeof(VtpApplicationInfo));
                mNative = null;
            }
        }

        public unsafe VtpApplicationInfo* Native()
        {
            return mNative;
        }

        protected virtual void Dispose(bool disposing)
        {
            ReleaseNative();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// \brief A managed vtp application information.
    /// </summary>
    public class VtpApplicationInfoManaged : NativeApplicationInfoHandle
    {
        public unsafe VtpApplicationInfoManaged(VtpApplicationInfo* @ref) : base(@ref)
        {
        }

        public VtpApplicationInfoManaged()
        {
        }

        /// <summary>
        /// \brief Returns the application id.
        ///
        /// The application id is the name defined as 'friendly' by the VTP product
        /// team.
        ///
        /// \returns The application id;
        public unsafe String ApplicationId
        {
            get
            {
                // The application id is a narrow string at offset 0 of the record.
                std.NarrowString* text = (std.NarrowString*)Native();
                sbyte* chars = (sbyte*)text;
                // The capacity word at offset 20 decides where the text lives: at 16 or more the
                // first pointer-sized field points to a heap buffer, otherwise the characters sit
                // inline in the first 16 bytes.
                if (*(uint*)((byte*)text + 20) >= 16u)
                {
                    chars = *(sbyte**)text;
                }
                return new String(chars);
            }
        }

        /// <summary>
        /// \brief Returns the command line to start the application in the autostart case.
        ///
        /// \return The autostart command line.
        public unsafe String AutostartCmdLine
        {
            get
            {
                // Wide string at offset 124; the same layout applies, but the inline limit is 8
                // characters because each char takes 2 bytes.
                std.WideString* text = (std.WideString*)((byte*)Native() + 124);
                char* chars = (char*)text;
                // A capacity of 8 or more means the text is on the heap; below that it is stored
                // inline.
                if (*(uint*)((byte*)text + 20) >= 8u)
                {
                    chars = *(char**)text;
                }
                return new String(chars);
            }
        }

        /// <summary>
        /// \brief Returns the path to the executable.
        ///
        /// This function returns the path to the executable of the application.
        /// <return>The path to the executable.</return>
        public unsafe String ExecPath
        {
            get
            {
                // Wide string at offset 152, read with the same inline-or-heap rule.
                std.WideString* text = (std.WideString*)((byte*)Native() + 152);
                char* chars = (char*)text;
                if (*(uint*)((byte*)text + 20) >= 8u)
                {
                    chars = *(char**)text;
                }
                return new String(chars);
            }
        }

        /// <summary>
        /// \brief Returns the path to the installation folder.
        ///
        /// \returns The path to the installation folder.
        public unsafe String InstallationFolder
        {
            get
            {
                // Wide string at offset 48, read with the same inline-or-heap rule.
                std.WideString* text = (std.WideString*)((byte*)Native() + 48);
                char* chars = (char*)text;
                if (*(uint*)((byte*)text + 20) >= 8u)
                {
                    chars = *(char**)text;
                }
                return new String(chars);
            }
        }

        /// <summary>
        /// \brief Returns the autostart mode of the application.
        ///
        /// \returns The autostart mode.
        public unsafe Enum AutoStartMode
        {
            get
            {
                // A 32-bit int at offset 116, cast to VAutostartMode and boxed as Enum.
                return (VAutostartMode)(*(int*)((byte*)Native() + 116));
            }
        }

        /// <summary>
        /// \brief Returns the current partitioning.
        ///
        /// \returns The partitioning.
        public unsafe Enum Partition
        {
            get
            {
                // A 32-bit int at offset 96, cast to VInstallationPartition.
                return (VInstallationPartition)(*(int*)((byte*)Native() + 96));
            }
        }

        /// <summary>
        /// \brief Returns the exclusive status.
        ///
        /// An application set to exclusive determines that the the control server should
        /// not stop the task.
        ///
        /// \returns The exclusive status.
        public unsafe bool Exclusive
        {
            get
            {
                // Exclusive and Active are adjacent single bytes at offsets 120 and 121.
                return *((byte*)Native() + 120) != 0;
            }
        }

        /// <summary>
        /// \brief Returns the active status.
        ///
        /// An application marked as active is part of the VTP configuration.
        public unsafe bool Active
        {
            get
            {
                return *((byte*)Native() + 121) != 0;
            }
        }
    }

    /// <summary>
    /// \brief A managed vtp application information list.
    /// </summary>
    public class VtpApplicationInfoListManaged : System.IDisposable
    {
        /// <summary>
        /// A native vector made of three pointers, first, last and end of capacity.
        /// </summary>
        private unsafe std.VtpApplicationInfoVector* mWrapped;

        public unsafe VtpApplicationInfoListManaged(std.VtpApplicationInfoVector* @ref)
        {
            // The copy is guarded the same way as the single record: the raw vector is freed if
            // CopyApplicationInfoVector throws.
            std.VtpApplicationInfoVector* memory = (std.VtpApplicationInfoVector*)NativeRuntime.@new((uint)sizeof(std.VtpApplicationInfoVector));
            bool constructed = false;
            std.VtpApplicationInfoVector* copy;
            try
            {
                copy = memory != null ? NativeRuntime.CopyApplicationInfoVector(memory, @ref) : null;
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    NativeRuntime.delete(memory, (uint)sizeof(std.VtpApplicationInfoVector));
                }
            }
            mWrapped = copy;
        }

        public unsafe VtpApplicationInfoListManaged()
        {
            // The empty list zeroes all three pointers, so ToArray yields a zero-length array.
            std.VtpApplicationInfoVector* vector = (std.VtpApplicationInfoVector*)NativeRuntime.@new((uint)sizeof(std.VtpApplicationInfoVector));
            if (vector != null)
            {
                *(byte**)vector = null;
                *(byte**)((byte*)vector + sizeof(byte*)) = null;
                *(byte**)((byte*)vector + 2 * sizeof(byte*)) = null;
            }
            mWrapped = vector;
        }

        private unsafe void ReleaseNative()
        {
            std.VtpApplicationInfoVector* vector = mWrapped;
            if (vector != null)
            {
                // Destroys the elements and releases the buffer before freeing the vector itself.
                NativeRuntime.DestroyApplicationInfoVector(vector);
                NativeRuntime.delete(vector, (uint)sizeof(std.VtpApplicationInfoVector));
                mWrapped = null;
            }
        }

        /// <summary>
        /// \brief Returns the members of the list as array.
        ///
        /// \returns Array of application information.
        public unsafe VtpApplicationInfoManaged[] ToArray()
        {
            std.VtpApplicationInfoVector* vector = mWrapped;
            // The element count is (last - first) / 252; for example 756 bytes between the
            // pointers gives 3 entries.
            VtpApplicationInfoManaged[] res = new VtpApplicationInfoManaged[(*(byte**)((byte*)vector + sizeof(byte*)) - *(byte**)vector) / sizeof(VtpApplicationInfo)];
            for (int i = 0; i < res.Length; i++)
            {
                // Each element's address is first + i * 252. Every wrapper copies its element, so
                // the returned array stays valid after this list is disposed.
                VtpApplicationInfo* pointer = (VtpApplicationInfo*)(*(byte**)vector + i * sizeof(VtpApplicationInfo));
                res[i] = new VtpApplicationInfoManaged(pointer);
            }
            return res;
        }

        /// <summary>
        /// Unlike the single-record handles, native memory here is released only when disposing is
        /// true.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                ReleaseNative();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// \brief A managed vtp application process information list.
    /// </summary>
    public class VtpApplicationProcessInfoListManaged : System.IDisposable
    {
        /// <summary>
        /// The same three-pointer vector layout, with 300-byte elements.
        /// </summary>
        private unsafe std.VAppProcessInformationVector* mWrapped;

        public unsafe VtpApplicationProcessInfoListManaged(std.VAppProcessInformationVector* @ref)
        {
            std.VAppProcessInformationVector* memory = (std.VAppProcessInformationVector*)NativeRuntime.@new((uint)sizeof(std.VAppProcessInformationVector));
            bool constructed = false;
            std.VAppProcessInformationVector* copy;
            try
            {
                copy = memory != null ? NativeRuntime.CopyProcessInformationVector(memory, @ref) : null;
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    NativeRuntime.delete(memory, (uint)sizeof(std.VAppProcessInformationVector));
                }
            }
            mWrapped = copy;
        }

        public unsafe VtpApplicationProcessInfoListManaged()
        {
            std.VAppProcessInformationVector* vector = (std.VAppProcessInformationVector*)NativeRuntime.@new((uint)sizeof(std.VAppProcessInformationVector));
            if (vector != null)
            {
                *(byte**)vector = null;
                *(byte**)((byte*)vector + sizeof(byte*)) = null;
                *(byte**)((byte*)vector + 2 * sizeof(byte*)) = null;
            }
            mWrapped = vector;
        }

        private unsafe void ReleaseNative()
        {
            std.VAppProcessInformationVector* vector = mWrapped;
            if (vector != null)
            {
                NativeRuntime.DestroyProcessInformationVector(vector);
                NativeRuntime.delete(vector, (uint)sizeof(std.VAppProcessInformationVector));
                mWrapped = null;
            }
        }

        /// <summary>
        /// \brief Returns the members of the list as array.
        ///
        /// \returns Array of VApp process information.
        public unsafe VAppProcessInformationManaged[] ToArray()
        {
            std.VAppProcessInformationVector* vector = mWrapped;
            // The element count is (last - first) / 300; for example 600 bytes between the
            // pointers gives 2 entries.
            VAppProcessInformationManaged[] res = new VAppProcessInformationManaged[(*(byte**)((byte*)vector + sizeof(byte*)) - *(byte**)vector) / sizeof(VAppProcessInformation)];
            for (int i = 0; i < res.Length; i++)
            {
                // The element address is first + i * 300. Every wrapper copies its element, so
                // the returned array stays valid after this list is disposed.
                VAppProcessInformation* pointer = (VAppProcessInformation*)(*(byte**)vector + i * sizeof(VAppProcessInformation));
                res[i] = new VAppProcessInformationManaged(pointer);
            }
            return res;
        }

        protected virtual void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                ReleaseNative();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// \brief A bridging api class.
    ///
    /// This class is the link to the 'other side' and handles all calls
    /// made to the control server's api functions.
    /// </summary>
    internal partial class VtpCsServerApiBridge : IVtpCsServerApi
    {
        private unsafe IVtpCsServerNativeApi* mNativeApi;
        private GetPortForAppDelegate _GetPortForAppDelegate;
        private IsValidNetAdapterDelegate _IsValidNetAdapterDelegate;

        public unsafe VtpCsServerApiBridge(IVtpCsServerNativeApi* nativeApi)
        {
            this.mNativeApi = nativeApi;
        }

        /// <summary>
        /// raise_ methods call the stored delegate directly, so they throw NullReferenceException
        /// while no handler is assigned.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName()]
        public virtual UInt16 raise_GetPortForApp(String app)
        {
            return this._GetPortForAppDelegate.Invoke(app);
        }

        [System.Runtime.CompilerServices.SpecialName()]
        public virtual Boolean raise_IsValidNetAdapter(String adapterGuid)
        {
            return this._IsValidNetAdapterDelegate.Invoke(adapterGuid);
        }
    }

    /// <summary>
    /// \brief This class is the entry point from the unmanaged control server.
    ///
    /// This class assembles and starts the managed code part of the VTP control server.
    /// </summary>
    internal class ModuleLoader
    {
        /// <summary>
        /// Modules in load order; lookups in this list match on both the assembly name and the type
        /// name.
        /// </summary>
        private LinkedList<ModuleInfo> mModules;

        /// <summary>
        /// Declare this delegate globally, so it is not subject to garbage collection.
        /// If declared as a local variable, it is subject to garbage collection, which
        /// would mean that the CLR still thinks it is in use, but the underlying native
        /// object has been deleted.
        /// The delegate must be referenced by a global, otherwise the JIT optimizer may
        /// delete the reference immediately in Release-mode compiles. The CLR will not
        /// collect the delegate in this case, but it would have no way to collect the
        /// delegate, because the JIThas deleted the reference before the garbage collection
        /// phase. The effect is also an access violation, when the delegate is finally
        /// collected.  
        /// </summary>
        private ResolveEventHandler mResolveEventHandler;

        /// <summary>
        /// Folders of loaded modules, searched by LoadFromSameFolder. The most recently loaded
        /// module's folder is searched first, and entries are never removed.
        /// </summary>
        private LinkedList<String> mResolvePath;

        private static ModuleLoader mInstance = null;

        /// <summary>
        /// \brief Constructor,
        /// </summary>
        public ModuleLoader()
        {
            this.mModules = new LinkedList<ModuleInfo>();
            this.mResolvePath = new LinkedList<String>();
            // The handler is attached once per instance and never detached; Instance keeps a
            // single loader per process.
            this.mResolveEventHandler = new ResolveEventHandler(LoadFromSameFolder);
            AppDomain.CurrentDomain.AssemblyResolve += this.mResolveEventHandler;
        }

        /// <summary>
        /// Lazy creation without a lock, so the first call must not race with another thread.
        /// </summary>
        public static ModuleLoader Instance()
        {
            if (mInstance == null)
            {
                mInstance = new ModuleLoader();
            }
            return mInstance;
        }

        /// <summary>
        /// \brief Loads a specific assembly and tries to locate the class within.
        ///
        /// If the load fails the name and return types are checked for the later check. Afterwards we try
        /// to obtain the given type. From the given type's type information we obtain the methods using
        /// the reflection interface of the CLR. These methods are bound to an object being either created
        /// from a suitable constructor of the given type or set to null.
        ///
        /// <param name="assemblyName">This parameter holds the name of an assembly.</param>
        /// <param name="typeName">This parameter holds the name of a type within the given assembly.</param>
        /// <param name="api">This parameter holds an object of an API bridging class for the servers
        /// native interface. This object is passed to the called module if the suitable constructor is found.</param>
        ///
        /// <returns>True on success, otherwise false.</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe Boolean LoadModule(String assemblyName, String typeName, IVtpCsServerApi api)
        {
            // Any exception, including one thrown by the module's constructor, is caught below and
            // reported through api when there is one.
            try
            {
                if (api != null)
                {
                    api.LogInfoMessage(new String(NativeRuntime.LogSource), "loading module {0}, type {1}", new Object[] { assemblyName, typeName });
                }
                // The folder is added before LoadFrom so that dependencies resolved while loading
                // can be found next to the module.
                mResolvePath.AddFirst(Path.GetDirectoryName(assemblyName));
                Assembly assembly = Assembly.LoadFrom(assemblyName);
                if (assembly == null)
                {
                    api.LogErrorMessage(new String(NativeRuntime.LogSource), "loading module {0} failed", new Object[] { assemblyName });
                    return false;
                }
                Type type = assembly.GetType(typeName);
                if (type == null)
                {
                    api.LogErrorMessage(new String(NativeRuntime.LogSource), "getting type {0} failed", new Object[] { typeName });
                    return false;
                }
                // Public and non-public, static and instance members are all searched, so Main and
                // Shutdown may be private. If an overload exists, GetMethod throws
                // AmbiguousMatchException, which the catch below handles.
                BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                MethodInfo startMethod = type.GetMethod("Main", bindingFlags);
                if (startMethod == null)
                {
                    api.LogErrorMessage(new String(NativeRuntime.LogSource), "getting method 'Main' failed", new Object[0]);
                    return false;
                }
                Object module = null;
                // An instance is created only for a non-static Main. A constructor taking
                // IVtpCsServerApi is preferred over the parameterless one.
                if (!startMethod.IsStatic)
                {
                    ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(IVtpCsServerApi) }, null);
                    if (ctor != null)
                    {
                        module = ctor.Invoke(new Object[] { api });
                    }
                    else
                    {
                        ConstructorInfo defaultCtor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public, null, new Type[0], null);
                        if (defaultCtor != null)
                        {
                            module = defaultCtor.Invoke(null);
                        }
                        else
                        {
                            api.LogErrorMessage(new String(NativeRuntime.LogSource), "no suitable constructor for ${0} found", new Object[] { type });
                            return false;
                        }
                    }
                }
                // Shutdown is optional; without it, unloading only drops the record.
                MethodInfo stopMethod = type.GetMethod("Shutdown", bindingFlags);
                if (stopMethod == null && api != null)
                {
                    api.LogWarningMessage(new String(NativeRuntime.LogSource), "getting method 'Stop' failed", new Object[0]);
                }
                // The module is recorded before its thread starts, so an unload can find it while
                // Main is still running.
                Thread startThread = new Thread(new ParameterizedThreadStart(InvokeModuleFunction));
                ModuleInfo internalInfo = new ModuleInfo();
                internalInfo.mApi = api;
                internalInfo.mAssemblyName = assemblyName;
                internalInfo.mTypeName = typeName;
                internalInfo.mStartMethodInfo = startMethod;
                internalInfo.mStopMethodInfo = stopMethod;
                internalInfo.mModule = module;
                mModules.AddLast(internalInfo);
                // The thread is a foreground thread and is not tracked, so a Main that never
                // returns keeps the process alive.
                startThread.Start(internalInfo);
            }
            catch (Exception e)
            {
                if (api != null)
                {
                    api.LogErrorMessage(new String(NativeRuntime.LogSource), "{0}", new Object[] { e });
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// \brief Unload module function.
        ///
        /// \param assemblyName Name of assembly.
        /// \param typeName Name of type.
        ///
        /// \returns True on success.
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe Boolean UnloadModule(String assemblyName, String typeName)
        {
            ModuleInfo moduleToRemove = null;
            // The loop runs to the end, so with duplicate entries the last match is the one
            // unloaded.
            foreach (ModuleInfo current in mModules)
            {
                if (current.mAssemblyName == assemblyName && current.mTypeName == typeName)
                {
                    moduleToRemove = current;
                }
            }
            if (moduleToRemove != null)
            {
                if (moduleToRemove.mApi != null)
                {
                    moduleToRemove.mApi.LogInfoMessage(new String(NativeRuntime.LogSource), "unloading {0} from {1}", new Object[] { moduleToRemove.mTypeName, moduleToRemove.mAssemblyName });
                }
                if (moduleToRemove.mStopMethodInfo != null)
                {
                    try
                    {
                        MethodInfo stopMethod = moduleToRemove.mStopMethodInfo;
                        // Shutdown runs on the caller's thread while the start thread may still be
                        // inside Main. Its exceptions are logged and do not stop removal.
                        stopMethod.Invoke(moduleToRemove.mModule, null);
                        if (moduleToRemove.mApi != null)
                        {
                            moduleToRemove.mApi.LogInfoMessage(new String(NativeRuntime.LogSource), "module function {0}.{1} returned", new Object[] { stopMethod.DeclaringType, stopMethod.Name });
                        }
                    }
                    catch (Exception e)
                    {
                        if (moduleToRemove.mApi != null)
                        {
                            moduleToRemove.mApi.LogErrorMessage(new String(NativeRuntime.LogSource), "Exception in module function {0}.{1}:", new Object[] { moduleToRemove.mStopMethodInfo.DeclaringType, moduleToRemove.mStopMethodInfo.Name });
                            moduleToRemove.mApi.LogErrorMessage(new String(NativeRuntime.LogSource), "{0}:", new Object[] { e });
                        }
                    }
                }
                mModules.Remove(moduleToRemove);
            }
            // The result is true even when no module matched.
            return true;
        }

        /// <summary>
        /// \brief Unload all modules.
        ///
        /// \returns True on success.
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe Boolean UnloadAllModules()
        {
            // Each module's Shutdown failure is logged, and the loop continues to the rest.
            foreach (ModuleInfo info in mModules)
            {
                if (info.mApi != null)
                {
                    info.mApi.LogInfoMessage(new String(NativeRuntime.LogSource), "unloading {0} from {1}", new Object[] { info.mTypeName, info.mAssemblyName });
                }
                if (info.mStopMethodInfo != null)
                {
                    try
                    {
                        MethodInfo stopMethod = info.mStopMethodInfo;
                        stopMethod.Invoke(info.mModule, null);
                        if (info.mApi != null)
                        {
                            info.mApi.LogInfoMessage(new String(NativeRuntime.LogSource), "module function {0}.{1} returned", new Object[] { stopMethod.DeclaringType, stopMethod.Name });
                        }
                    }
                    catch (Exception e)
                    {
                        if (info.mApi != null)
                        {
                            info.mApi.LogErrorMessage(new String(NativeRuntime.LogSource), "Exception in module function {0}.{1}:", new Object[] { info.mStopMethodInfo.DeclaringType, info.mStopMethodInfo.Name });
                            info.mApi.LogErrorMessage(new String(NativeRuntime.LogSource), "{0}:", new Object[] { e });
                        }
                    }
                }
            }
            // The list is cleared only after every Shutdown has been attempted.
            mModules.Clear();
            return true;
        }

        /// <summary>
        /// \brief This function is executed in a seperate thread to run the start method
        /// of a loaded module.
        /// 
        /// \param data This parameter holds the thread related information of the ModuleInfo.
        private unsafe void InvokeModuleFunction(Object data)
        {
            // These are declared outside the try so the catch can still log which method failed.
            ModuleInfo startInfo = null;
            MethodInfo startMethodInfo = null;
            try
            {
                startInfo = (ModuleInfo)data;
                startMethodInfo = startInfo.mStartMethodInfo;
                Object module = startInfo.mModule;
                if (startInfo.mApi != null)
                {
                    startInfo.mApi.LogInfoMessage(new String(NativeRuntime.LogSource), "starting module function {0}.{1}", new Object[] { startMethodInfo.DeclaringType, startMethodInfo.Name });
                }
                // A static Main is invoked with a null target; any exception it throws arrives
                // wrapped in TargetInvocationException.
                startMethodInfo.Invoke(module, null);
                if (startInfo.mApi != null)
                {
                    startInfo.mApi.LogInfoMessage(new String(NativeRuntime.LogSource), "module function {0}.{1} returned", new Object[] { startMethodInfo.DeclaringType, startMethodInfo.Name });
                }
            }
            catch (Exception e)
            {
                if (startInfo != null && startInfo.mApi != null)
                {
                    if (startMethodInfo != null)
                    {
                        startInfo.mApi.LogErrorMessage(new String(NativeRuntime.LogSource), "Exception in module function {0}.{1}:", new Object[] { startMethodInfo.DeclaringType, startMethodInfo.Name });
                    }
                    startInfo.mApi.LogErrorMessage(new String(NativeRuntime.LogSource), "{0}:", new Object[] { e });
                }
            }
        }

        ///
        /// Resolves assemlies that are located in the folders of the loaded modules.
        ///
        /// This is important because the dll is being loaded by a unmanaged interface and
        /// the main folders won't be in the path.
        ///
        /// If no assembly is found our caller will be called to continue the resolving
        /// process.
        ///
        /// \param sender Calling assembly
        /// \param args Parameters passed from the calling assembly
        /// \returns Loaded assembly or null
        private Assembly LoadFromSameFolder(Object sender, ResolveEventArgs args)
        {
            // Only files named <simple name>.dll in the registered folders are probed; version and
            // culture in the request are ignored.
            foreach (String directory in mResolvePath)
            {
                AssemblyName assemblyName = new AssemblyName(args.Name);
                String pathToAssemblyDll = Path.Combine(directory, assemblyName.Name + ".dll");
                if (File.Exists(pathToAssemblyDll))
                {
                    return Assembly.LoadFrom(pathToAssemblyDll);
                }
            }
            // Returning null lets other resolvers, or the default failure, take over.
            return null;
        }

        private class ModuleInfo
        {
            public String mAssemblyName;
            public String mTypeName;
            public MethodInfo mStartMethodInfo;
            public MethodInfo mStopMethodInfo;
            public Object mModule;
            public IVtpCsServerApi mApi;

            public ModuleInfo()
            {
                mStartMethodInfo = null;
                mStopMethodInfo = null;
                mModule = null;
                mApi = null;
            }
        }
    }
}
