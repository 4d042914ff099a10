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
            mNative = (VAppProcessInformation*)NativeRuntime.@new((uint)sizeof(VAppProcessInformation));
            Buffer.MemoryCopy(@ref, mNative, sizeof(VAppProcessInformation), sizeof(VAppProcessInformation));
        }

        /// <summary>
        /// Owns a zeroed record, to be filled by the server.
        /// </summary>
        public unsafe NativeProcessInfoHandle()
        {
            mNative = (VAppProcessInformation*)NativeRuntime.@new((uint)sizeof(VAppProcessInformation));
            new Span<byte>(mNative, sizeof(VAppProcessInformation)).Clear();
        }
    }

    public partial class NativeApplicationInfoHandle
    {
        /// <summary>
        /// Owns a zeroed record, whose strings are empty and inline.
        /// </summary>
        public unsafe NativeApplicationInfoHandle()
        {
            mNative = (VtpApplicationInfo*)NativeRuntime.@new((uint)sizeof(VtpApplicationInfo));
            new Span<byte>(mNative, sizeof(VtpApplicationInfo)).Clear();
        }
    }
}
