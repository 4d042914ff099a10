using System.Runtime.InteropServices;

/// <summary>
/// The module's own part of its native runtime.
/// </summary>
public static unsafe partial class NativeRuntime
{
    /// <summary>
    /// The module's narrow log component name, kept for the life of the process.
    /// </summary>
    public static readonly sbyte* LogSource = (sbyte*)Marshal.StringToHGlobalAnsi("ControlServerModuleLoader");
}
