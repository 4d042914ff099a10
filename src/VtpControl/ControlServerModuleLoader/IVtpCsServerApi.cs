namespace VtpControl.ControlServerModuleLoader
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Interface to talk to a Control Server instance loaded into a Control Server module loader.
    /// </summary>
    public interface IVtpCsServerApi
    {
        /// <summary>
        /// Raised by the server to obtain a port for an application; the handler signature is
        /// defined by GetPortForAppDelegate.
        /// </summary>
        event GetPortForAppDelegate GetPortForApp;

        /// <summary>
        /// Raised by the server to ask whether a network adapter, passed as a string, may be used;
        /// the handler's answer is marshaled as a one-byte bool.
        /// </summary>
        event IsValidNetAdapterDelegate IsValidNetAdapter;

        /// <summary>
        /// Get Server Version.
        /// </summary>
        /// <param name="major">Version information, major.</param>
        /// <param name="minor">Version information, minor.</param>
        /// <param name="build">Version information, build.</param>
        /// <param name="patchlevel">Version information, patch-level.</param>
        void GetServerVersion(out uint major, out uint minor, out uint build, out uint patchlevel);

        /// <summary>
        /// Fills appList with the installed applications and returns an int status, in the same
        /// style as the other int-returning members.
        /// </summary>
        int GetListOfInstalledApplications(out VtpApplicationInfoManaged[] appList);

        /// <summary>
        /// After the application has been started, this method returns the process
        /// id under which the application is running, as well as the bootserver port,
        /// on which the booted operation system is expected to connect to get its boot image.
        /// </summary>
        /// <param name="appId">
        /// Application ID.
        /// </param>
        /// <param name="processInformation">
        /// Application start return struct containing process ID and port information.
        /// </param>
        /// <returns>
        /// Zero on success, otherwise on failure.
        /// </returns>
        int StartExecutable(string appId, string programOptions, out VAppProcessInformationManaged processInformation);

        /// <summary>
        /// Stops every process started for the given application id; the int result is the status
        /// of the request.
        /// </summary>
        int StopAllExecutables(string appid);

        /// <summary>
        /// Fills appList with process information for the given application id, using the same
        /// structure that StartExecutable returns for one process.
        /// </summary>
        int GetProcessInformationList(string appid, out VAppProcessInformationManaged[] appList);

        /// <summary>
        /// Log out an error message.
        /// </summary>
        /// <param name="component">
        /// Component name of the message being logged.
        /// </param>
        /// <param name="msg">
        /// format string for errror message.
        /// </param>
        /// <param name="parameters">
        /// Optional format parameters for error message.
        /// </param>
        void LogErrorMessage(string component, string msg, params object[] parameters);

        /// <summary>
        /// Log out a warning message.
        /// </summary>
        /// <param name="component">
        /// Component name of the message being logged.
        /// </param>
        /// <param name="msg">
        /// format string for warning message.
        /// </param>
        /// <param name="parameters">
        /// Optional format parameters for warning message.
        /// </param>
        void LogWarningMessage(string component, string msg, params object[] parameters);

        /// <summary>
        /// Log out an informational message.
        /// </summary>
        /// <param name="component">
        /// Component name of the message being logged.
        /// </param>
        /// <param name="msg">
        /// format string for informational message.
        /// </param>
        /// <param name="parameters">
        /// Optional format parameters for informational message.
        /// </param>
        void LogInfoMessage(string component, string msg, params object[] parameters);

        /// <summary>
        /// Log out a debug message.
        /// </summary>
        /// <param name="component">
        /// Component name of the message being logged.
        /// </param>
        /// <param name="msg">
        /// format string for debug message.
        /// </param>
        /// <param name="parameters">
        /// Optional format parameters for debug message.
        /// </param>
        void LogDebugMessage(string component, string msg, params object[] parameters);

        /// <summary>
        /// Set a client ID on the calling thread (for logging)
        /// </summary>
        /// <param name="clientId">The client ID</param>
        /// <returns>Zero on success, non-zero on error.</returns>
        int SetThreadClientId(Guid clientId);

        /// <summary>
        /// Activate application.
        /// </summary>
        /// <param name="appId">
        /// Application id.
        /// </param>
        /// <returns>
        /// Zero on success, otherwise on failure.
        /// </returns>
        int ActivateApplication(string appId);

        /// <summary>
        /// Deactivate application.
        /// </summary>
        /// <param name="appId">
        /// Application id.
        /// </param>
        /// <returns>
        /// Zero on success, otherwise on failure.
        /// </returns>
        int DeactivateApplication(string appId);

        /// <summary>
        /// Load remote core full configuration.
        /// </summary>
        /// <param name="fullConfig">
        /// String containing remote core full configuration.
        /// </param>
        /// <returns>
        /// Zero on success, otherwise on failure.
        /// </returns>
        int LoadRemoteCoreFullConfig(ref string fullConfig);

        /// <summary>
        /// Save remote core full configuration.
        /// </summary>
        /// <param name="fullConfig">
        /// String containing remote core full configuration to save.
        /// </param>
        /// <returns>
        /// Zero on success, otherwise on failure.
        /// </returns>
        int SaveRemoteCoreFullConfig(string fullConfig);

        /// <summary>
        /// Load remote core flags
        /// </summary>
        int LoadRemoteCoreFlags(ref uint flags);

        /// <summary>
        /// Save remote core flags
        /// </summary>
        int SaveRemoteCoreFlags(uint flags);

        /// <summary>
        /// Test if this device is a Vn8800 appliance.
        /// </summary>
        /// <returns>True of this is a Vn8800 appliance.</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        bool IsVn8800Device();
    }

    /// <summary>
    /// The U1 return marshaling makes the bool cross the native boundary as a single byte, matching
    /// the attribute on IsVn8800Device; without it the default four-byte Win32 BOOL would be used.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public delegate bool IsValidNetAdapterDelegate(string avalue);

    /// <summary>
    /// Unspecified is pinned to zero so a default-initialized value means no partition was chosen;
    /// the remaining members follow in declaration order, so reordering them changes their numeric
    /// values.
    /// </summary>
    public enum VInstallationPartition
    {
        /// <summary>
        /// Default value, meaning no partition was chosen.
        /// </summary>
        Unspecified = 0,

        SystemPartitionProtected,

        SystemPartitionUnprotected,

        DataPartitionUnprotected
    }

    /// <summary>
    /// Members take implicit values starting at zero, so AutostartNone is the default value;
    /// inserting or reordering members changes the numbers of the ones after them.
    /// </summary>
    public enum VAutostartMode
    {
        /// <summary>
        /// Application is not started automatically.
        /// </summary>
        AutostartNone,

        /// <summary>
        /// Application is started automatically a single time.
        /// </summary>
        AutostartRunOnce,

        /// <summary>
        /// Application is started automatically and kept running.
        /// </summary>
        AutostartKeepAlive
    }
}
