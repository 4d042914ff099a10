// Stand-in for the unmanaged control server, a host program that is not here. It fills the
// server's native api with functions of its own, calls the loader's exports only through function
// pointers, as the native server does, and reads typed commands from standard input.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using VtpControl.ControlServerModuleLoader;

namespace ControlServer
{
    public static unsafe class ControlServer
    {
        /// <summary>
        /// An installed application, read from the apps file, and the processes started for it.
        /// </summary>
        private class Application
        {
            public String mId;
            public String mInstallationFolder;
            public String mExecPath;
            public String mAutostartCmdLine;
            public VAutostartMode mAutostartMode;
            public VInstallationPartition mPartition;
            public bool mExclusive;
            public bool mActive;
            public List<Process> mProcesses = new List<Process>();
        }

        private static readonly delegate* unmanaged<char*, char*, IVtpCsServerNativeApi*, byte> mLoadModule = &ModuleLoaderExports.LoadModule;
        private static readonly delegate* unmanaged<char*, char*, byte> mUnloadModule = &ModuleLoaderExports.UnloadModule;
        private static readonly delegate* unmanaged<byte> mUnloadAllModules = &ModuleLoaderExports.UnloadAllModules;

        /// <summary>
        /// Every line the server has logged, in order.
        /// </summary>
        public static readonly List<String> mLog = new List<String>();

        private static IVtpCsServerNativeApi mApi;
        private static List<Application> mApplications;
        private static bool mVn8800;
        private static IntPtr mFullConfig = Marshal.StringToHGlobalUni("");
        private static uint mFlags;

        /// <summary>
        /// Each loaded module gets its own copy of the api, so that its first argument tells the
        /// modules' callbacks apart.
        /// </summary>
        private static readonly Dictionary<String, IntPtr> mModuleApis = new Dictionary<String, IntPtr>();
        private static readonly Dictionary<IntPtr, IntPtr> mPortCallbacks = new Dictionary<IntPtr, IntPtr>();
        private static readonly Dictionary<IntPtr, IntPtr> mAdapterCallbacks = new Dictionary<IntPtr, IntPtr>();

        [ThreadStatic]
        private static String mClientId;

        /// <summary>
        /// Arguments: &lt;apps-file&gt; [--vn8800]. Runs the typed commands until quit or the end of
        /// input, then unloads all modules.
        /// </summary>
        public static int Main(String[] args)
        {
            Start(args[0], Array.IndexOf(args, "--vn8800") > 0);
            String line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                Console.WriteLine(Execute(line.Trim()));
            }
            Console.WriteLine(Execute("unloadall"));
            return 0;
        }

        /// <summary>
        /// Reads the installed applications, one a line:
        /// id;installationFolder;execPath;autostartCmdLine;autostartMode;partition;exclusive;active.
        /// </summary>
        public static void Start(String appsFile, bool vn8800)
        {
            mApplications = new List<Application>();
            foreach (String line in File.ReadAllLines(appsFile))
            {
                String[] fields = line.Split(';');
                if (fields.Length == 8)
                {
                    Application application = new Application();
                    application.mId = fields[0];
                    application.mInstallationFolder = fields[1];
                    application.mExecPath = fields[2];
                    application.mAutostartCmdLine = fields[3];
                    application.mAutostartMode = Enum.Parse<VAutostartMode>(fields[4]);
                    application.mPartition = Enum.Parse<VInstallationPartition>(fields[5]);
                    application.mExclusive = Boolean.Parse(fields[6]);
                    application.mActive = Boolean.Parse(fields[7]);
                    mApplications.Add(application);
                }
            }
            mVn8800 = vn8800;
            mApi.GetServerVersion = &GetServerVersion;
            mApi.GetListOfInstalledApplications = &GetListOfInstalledApplications;
            mApi.StartExecutable = &StartExecutable;
            mApi.StopAllExecutables = &StopAllExecutables;
            mApi.GetProcessInformationList = &GetProcessInformationList;
            mApi.LogErrorMessage = &LogErrorMessage;
            mApi.LogWarningMessage = &LogWarningMessage;
            mApi.LogInfoMessage = &LogInfoMessage;
            mApi.LogDebugMessage = &LogDebugMessage;
            mApi.SetThreadClientId = &SetThreadClientId;
            mApi.ActivateApplication = &ActivateApplication;
            mApi.DeactivateApplication = &DeactivateApplication;
            mApi.LoadRemoteCoreFullConfig = &LoadRemoteCoreFullConfig;
            mApi.SaveRemoteCoreFullConfig = &SaveRemoteCoreFullConfig;
            mApi.LoadRemoteCoreFlags = &LoadRemoteCoreFlags;
            mApi.SaveRemoteCoreFlags = &SaveRemoteCoreFlags;
            mApi.IsVn8800Device = &IsVn8800Device;
            mApi.SetGetPortForAppCallback = &SetGetPortForAppCallback;
            mApi.SetIsValidNetAdapterCallback = &SetIsValidNetAdapterCallback;
        }

        /// <summary>
        /// Runs one typed command and gives back its result: load &lt;assembly-path&gt; &lt;type&gt;,
        /// unload &lt;assembly-path&gt; &lt;type&gt;, unloadall, port &lt;app&gt; or adapter &lt;text&gt;.
        /// </summary>
        public static String Execute(String command)
        {
            String[] words = command.Split(' ', 2);
            String argument = words.Length > 1 ? words[1] : "";
            int split = argument.LastIndexOf(' ');
            String path = split < 0 ? argument : argument.Substring(0, split);
            String type = argument.Substring(split + 1);
            switch (words[0])
            {
                case "load":
                    return Load(path, type) ? "loaded" : "load failed";
                case "unload":
                    fixed (char* assemblyName = path, typeName = type)
                    {
                        mUnloadModule(assemblyName, typeName);
                    }
                    lock (mLog)
                    {
                        IntPtr api;
                        if (mModuleApis.Remove(path + " " + type, out api))
                        {
                            mPortCallbacks.Remove(api);
                            mAdapterCallbacks.Remove(api);
                        }
                    }
                    return "unloaded";
                case "unloadall":
                    mUnloadAllModules();
                    lock (mLog)
                    {
                        mModuleApis.Clear();
                        mPortCallbacks.Clear();
                        mAdapterCallbacks.Clear();
                    }
                    return "unloaded all";
                case "port":
                    fixed (byte* app = System.Text.Encoding.UTF8.GetBytes(argument + "\0"))
                    {
                        foreach (IntPtr callback in Callbacks(mPortCallbacks))
                        {
                            ushort port = ((delegate* unmanaged<byte*, ushort>)callback)(app);
                            if (port != 0)
                            {
                                return port.ToString();
                            }
                        }
                    }
                    return "0";
                case "adapter":
                    fixed (byte* text = System.Text.Encoding.UTF8.GetBytes(argument + "\0"))
                    {
                        foreach (IntPtr callback in Callbacks(mAdapterCallbacks))
                        {
                            if (((delegate* unmanaged<byte*, byte>)callback)(text) != 0)
                            {
                                return "true";
                            }
                        }
                    }
                    return "false";
                default:
                    return "unknown command: " + command;
            }
        }

        /// <summary>
        /// Loads a module with an api of its own, then waits up to five seconds for its Main to end,
        /// so that the commands after it see what Main set up.
        /// </summary>
        private static bool Load(String path, String type)
        {
            IVtpCsServerNativeApi* api = (IVtpCsServerNativeApi*)NativeRuntime.@new((uint)sizeof(IVtpCsServerNativeApi));
            *api = mApi;
            int logged;
            lock (mLog)
            {
                mModuleApis[path + " " + type] = (IntPtr)api;
                logged = mLog.Count;
            }
            bool loaded;
            fixed (char* assemblyName = path, typeName = type)
            {
                loaded = mLoadModule(assemblyName, typeName, api) != 0;
            }
            String returned = ": module function " + type + ".Main returned";
            String failed = ": Exception in module function " + type + ".Main:";
            SpinWait.SpinUntil(delegate
            {
                lock (mLog)
                {
                    return mLog.FindIndex(logged, line => line.EndsWith(returned) || line.EndsWith(failed)) >= 0;
                }
            }, loaded ? 5000 : 0);
            return loaded;
        }

        private static List<IntPtr> Callbacks(Dictionary<IntPtr, IntPtr> callbacks)
        {
            lock (mLog)
            {
                return new List<IntPtr>(callbacks.Values);
            }
        }

        private static Application Find(sbyte* appId)
        {
            String id = new String(appId);
            return mApplications.Find(application => application.mId == id);
        }

        private static void Write(String level, sbyte* component, char* text)
        {
            String line = level + (mClientId == null ? "" : " " + mClientId) + " " + new String(component) + ": " + new String(text);
            lock (mLog)
            {
                mLog.Add(line);
            }
            Console.WriteLine(line);
        }

        private static void Fill(VAppProcessInformation* information, Process process)
        {
            *(byte*)information = process.HasExited ? (byte)0 : (byte)1;
            *(int*)((byte*)information + 264) = process.Id;
        }

        [UnmanagedCallersOnly]
        private static void GetServerVersion(IVtpCsServerNativeApi* api, uint* major, uint* minor, uint* build, uint* patchlevel)
        {
            Version version = typeof(ControlServer).Assembly.GetName().Version;
            *major = (uint)version.Major;
            *minor = (uint)version.Minor;
            *build = (uint)version.Build;
            *patchlevel = (uint)version.Revision;
        }

        [UnmanagedCallersOnly]
        private static int GetListOfInstalledApplications(IVtpCsServerNativeApi* api, std.VtpApplicationInfoVector* list)
        {
            int count = mApplications.Count;
            list->First = (VtpApplicationInfo*)NativeRuntime.@new((uint)(count * sizeof(VtpApplicationInfo)));
            list->Last = list->First + count;
            list->End = list->Last;
            new Span<byte>(list->First, count * sizeof(VtpApplicationInfo)).Clear();
            for (int i = 0; i < count; i++)
            {
                Application application = mApplications[i];
                byte* info = (byte*)(list->First + i);
                NativeRuntime.WriteString(info, application.mId, false);
                NativeRuntime.WriteString(info + 48, application.mInstallationFolder, true);
                NativeRuntime.WriteString(info + 124, application.mAutostartCmdLine, true);
                NativeRuntime.WriteString(info + 152, application.mExecPath, true);
                *(int*)(info + 96) = (int)application.mPartition;
                *(int*)(info + 116) = (int)application.mAutostartMode;
                info[120] = application.mExclusive ? (byte)1 : (byte)0;
                info[121] = application.mActive ? (byte)1 : (byte)0;
            }
            return 0;
        }

        [UnmanagedCallersOnly]
        private static int StartExecutable(IVtpCsServerNativeApi* api, sbyte* appId, char* options, VAppProcessInformation* information)
        {
            Application application = Find(appId);
            if (application == null)
            {
                return 1;
            }
            try
            {
                Process process = Process.Start(application.mExecPath, new String(options));
                application.mProcesses.Add(process);
                Fill(information, process);
                return 0;
            }
            catch (Exception)
            {
                return 2;
            }
        }

        [UnmanagedCallersOnly]
        private static int StopAllExecutables(IVtpCsServerNativeApi* api, sbyte* appId)
        {
            Application application = Find(appId);
            if (application == null)
            {
                return 1;
            }
            foreach (Process process in application.mProcesses)
            {
                process.Kill();
                process.WaitForExit();
            }
            return 0;
        }

        [UnmanagedCallersOnly]
        private static int GetProcessInformationList(IVtpCsServerNativeApi* api, sbyte* appId, std.VAppProcessInformationVector* list)
        {
            Application application = Find(appId);
            if (application == null)
            {
                return 1;
            }
            int count = application.mProcesses.Count;
            list->First = (VAppProcessInformation*)NativeRuntime.@new((uint)(count * sizeof(VAppProcessInformation)));
            list->Last = list->First + count;
            list->End = list->Last;
            for (int i = 0; i < count; i++)
            {
                Fill(list->First + i, application.mProcesses[i]);
            }
            return 0;
        }

        [UnmanagedCallersOnly]
        private static void LogErrorMessage(IVtpCsServerNativeApi* api, sbyte* component, char* text)
        {
            Write("ERROR", component, text);
        }

        [UnmanagedCallersOnly]
        private static void LogWarningMessage(IVtpCsServerNativeApi* api, sbyte* component, char* text)
        {
            Write("WARNING", component, text);
        }

        [UnmanagedCallersOnly]
        private static void LogInfoMessage(IVtpCsServerNativeApi* api, sbyte* component, char* text)
        {
            Write("INFO", component, text);
        }

        [UnmanagedCallersOnly]
        private static void LogDebugMessage(IVtpCsServerNativeApi* api, sbyte* component, char* text)
        {
            Write("DEBUG", component, text);
        }

        [UnmanagedCallersOnly]
        private static int SetThreadClientId(IVtpCsServerNativeApi* api, Guid clientId)
        {
            mClientId = clientId.ToString();
            return 0;
        }

        [UnmanagedCallersOnly]
        private static int ActivateApplication(IVtpCsServerNativeApi* api, sbyte* appId)
        {
            return SetActive(appId, true);
        }

        [UnmanagedCallersOnly]
        private static int DeactivateApplication(IVtpCsServerNativeApi* api, sbyte* appId)
        {
            return SetActive(appId, false);
        }

        private static int SetActive(sbyte* appId, bool active)
        {
            Application application = Find(appId);
            if (application == null)
            {
                return 1;
            }
            application.mActive = active;
            return 0;
        }

        [UnmanagedCallersOnly]
        private static int LoadRemoteCoreFullConfig(IVtpCsServerNativeApi* api, char** fullConfig)
        {
            *fullConfig = (char*)mFullConfig;
            return 0;
        }

        [UnmanagedCallersOnly]
        private static int SaveRemoteCoreFullConfig(IVtpCsServerNativeApi* api, char* fullConfig)
        {
            Marshal.FreeHGlobal(mFullConfig);
            mFullConfig = Marshal.StringToHGlobalUni(new String(fullConfig));
            return 0;
        }

        [UnmanagedCallersOnly]
        private static int LoadRemoteCoreFlags(IVtpCsServerNativeApi* api, uint* flags)
        {
            *flags = mFlags;
            return 0;
        }

        [UnmanagedCallersOnly]
        private static int SaveRemoteCoreFlags(IVtpCsServerNativeApi* api, uint flags)
        {
            mFlags = flags;
            return 0;
        }

        [UnmanagedCallersOnly]
        private static byte IsVn8800Device(IVtpCsServerNativeApi* api)
        {
            return mVn8800 ? (byte)1 : (byte)0;
        }

        [UnmanagedCallersOnly]
        private static void SetGetPortForAppCallback(IVtpCsServerNativeApi* api, IntPtr callback)
        {
            lock (mLog)
            {
                mPortCallbacks[(IntPtr)api] = callback;
            }
        }

        [UnmanagedCallersOnly]
        private static void SetIsValidNetAdapterCallback(IVtpCsServerNativeApi* api, IntPtr callback)
        {
            lock (mLog)
            {
                mAdapterCallbacks[(IntPtr)api] = callback;
            }
        }
    }
}
