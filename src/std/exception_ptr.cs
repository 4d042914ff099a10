/*
 * Wraps an 8-byte native exception pointer; the static helpers forward copying and destruction to
 * NativeRuntime on caller-supplied addresses.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace std
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct exception_ptr
    {
        public static unsafe void CopyExceptionPtr(exception_ptr* destination, exception_ptr* source)
        {
            NativeRuntime.__ExceptionPtrCopy(destination, source);
        }

        public static unsafe void DestroyExceptionPtr(exception_ptr* target)
        {
            NativeRuntime.__ExceptionPtrDestroy(target);
        }
    }
}
