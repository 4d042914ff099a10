// Stand-in for the native records of the control server and the C++ standard library, which are
// not here. Only their sizes and layouts matter; the loader reads them at fixed offsets.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// The server's application record, 252 bytes: ApplicationId (narrow string) at 0,
/// InstallationFolder (wide) at 48, Partition int at 96, AutostartMode int at 116, Exclusive byte
/// at 120, Active byte at 121, AutostartCmdLine (wide) at 124 and ExecPath (wide) at 152.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 252)]
[NativeCppClass]
public struct VtpApplicationInfo
{
}

/// <summary>
/// The server's process record, 300 bytes: the running flag byte at 0, the process id int at 264.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 300)]
[NativeCppClass]
public struct VAppProcessInformation
{
}

namespace std
{
    /// <summary>
    /// A narrow string, 24 bytes: a 16-byte union at 0 holding either the text inline with its
    /// terminator or a pointer to heap text, the size at 16 and the capacity at 20. The text is on
    /// the heap when the capacity is 16 or more.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    [NativeCppClass]
    public struct NarrowString
    {
    }

    /// <summary>
    /// A wide string with the layout of NarrowString; the text is on the heap when the capacity is 8
    /// characters or more.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    [NativeCppClass]
    public struct WideString
    {
    }

    /// <summary>
    /// A vector of application records: first, last and end of capacity.
    /// </summary>
    public unsafe struct VtpApplicationInfoVector
    {
        public VtpApplicationInfo* First;
        public VtpApplicationInfo* Last;
        public VtpApplicationInfo* End;
    }

    /// <summary>
    /// A vector of process records: first, last and end of capacity.
    /// </summary>
    public unsafe struct VAppProcessInformationVector
    {
        public VAppProcessInformation* First;
        public VAppProcessInformation* Last;
        public VAppProcessInformation* End;
    }
}
