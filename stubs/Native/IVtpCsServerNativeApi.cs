// Stand-in for the control server's native api declaration, which is not here: a table of
// unmanaged functions that the server fills, each taking the table as its first argument. App ids
// and log components are narrow, options, log text and the full config wide; a bool is a byte.
using System;

public unsafe struct IVtpCsServerNativeApi
{
    public delegate* unmanaged<IVtpCsServerNativeApi*, uint*, uint*, uint*, uint*, void> GetServerVersion;
    public delegate* unmanaged<IVtpCsServerNativeApi*, std.VtpApplicationInfoVector*, int> GetListOfInstalledApplications;
    public delegate* unmanaged<IVtpCsServerNativeApi*, sbyte*, char*, VAppProcessInformation*, int> StartExecutable;
    public delegate* unmanaged<IVtpCsServerNativeApi*, sbyte*, int> StopAllExecutables;
    public delegate* unmanaged<IVtpCsServerNativeApi*, sbyte*, std.VAppProcessInformationVector*, int> GetProcessInformationList;
    public delegate* unmanaged<IVtpCsServerNativeApi*, sbyte*, char*, void> LogErrorMessage;
    public delegate* unmanaged<IVtpCsServerNativeApi*, sbyte*, char*, void> LogWarningMessage;
    public delegate* unmanaged<IVtpCsServerNativeApi*, sbyte*, char*, void> LogInfoMessage;
    public delegate* unmanaged<IVtpCsServerNativeApi*, sbyte*, char*, void> LogDebugMessage;
    public delegate* unmanaged<IVtpCsServerNativeApi*, Guid, int> SetThreadClientId;
    public delegate* unmanaged<IVtpCsServerNativeApi*, sbyte*, int> ActivateApplication;
    public delegate* unmanaged<IVtpCsServerNativeApi*, sbyte*, int> DeactivateApplication;

    /// <summary>
    /// Gives back a pointer to the text, which the server keeps owning.
    /// </summary>
    public delegate* unmanaged<IVtpCsServerNativeApi*, char**, int> LoadRemoteCoreFullConfig;
    public delegate* unmanaged<IVtpCsServerNativeApi*, char*, int> SaveRemoteCoreFullConfig;
    public delegate* unmanaged<IVtpCsServerNativeApi*, uint*, int> LoadRemoteCoreFlags;
    public delegate* unmanaged<IVtpCsServerNativeApi*, uint, int> SaveRemoteCoreFlags;
    public delegate* unmanaged<IVtpCsServerNativeApi*, byte> IsVn8800Device;

    /// <summary>
    /// Hand the server a function pointer to a GetPortForAppDelegate or an IsValidNetAdapterDelegate.
    /// </summary>
    public delegate* unmanaged<IVtpCsServerNativeApi*, IntPtr, void> SetGetPortForAppCallback;
    public delegate* unmanaged<IVtpCsServerNativeApi*, IntPtr, void> SetIsValidNetAdapterCallback;
}
