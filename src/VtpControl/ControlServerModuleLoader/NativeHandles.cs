using System;

namespace VtpControl.ControlServerModuleLoader
{
    public partial class NativeProcessInfoHandle
    {
        /// <summary>
        /// Copies the 300-byte record into a block of its own, so the caller's record may be freed
        /// independently.
        /// </summary>
        public unsafe NativeProcessInfoHandle(VAppProcessInformation* @ref)
        {
            mNative = (VAppProcessInformation*)NativeRuntime.@new(300u);
            Buffer.MemoryCopy(@ref, mNative, 300, 300);
        }

        /// <summary>
        /// Owns a zeroed record, to be filled by the server.
        /// </summary>
        public unsafe NativeProcessInfoHandle()
        {
            mNative = (VAppProcessInformation*)NativeRuntime.@new(300u);
            new Span<byte>(mNative, 300).Clear();
        }
    }

    public partial class NativeApplicationInfoHandle
    {
        /// <summary>
        /// Owns a zeroed record, whose strings are empty and inline.
        /// </summary>
        public unsafe NativeApplicationInfoHandle()
        {
            mNative = (VtpApplicationInfo*)NativeRuntime.@new(252u);
            new Span<byte>(mNative, 252).Clear();
        }
    }
}
