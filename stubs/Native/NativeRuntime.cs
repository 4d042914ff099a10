// Stand-in for the module's native part: the C++ runtime's allocation and the copy and destroy
// functions of the native records and strings, which are native code that is not here.
using System;
using System.Runtime.InteropServices;
using System.Text;

public static unsafe partial class NativeRuntime
{
    /// <summary>
    /// Offsets of the wide strings in a VtpApplicationInfo; the narrow ApplicationId is at 0.
    /// </summary>
    private static readonly int[] mWideStrings = new int[] { 48, 124, 152 };

    public static void* @new(uint size)
    {
        return (void*)Marshal.AllocHGlobal((int)size);
    }

    public static void delete(void* pointer, uint size)
    {
        Marshal.FreeHGlobal((IntPtr)pointer);
    }

    /// <summary>
    /// Copies the record into destination and gives each heap string a buffer of its own.
    /// </summary>
    public static VtpApplicationInfo* CopyApplicationInfo(VtpApplicationInfo* destination, VtpApplicationInfo* source)
    {
        Buffer.MemoryCopy(source, destination, sizeof(VtpApplicationInfo), sizeof(VtpApplicationInfo));
        CopyStrings(destination);
        return destination;
    }

    /// <summary>
    /// Frees the heap buffers of the record's strings.
    /// </summary>
    public static void DestroyApplicationInfo(VtpApplicationInfo* info)
    {
        delete(HeapText((byte*)info, 1), 0u);
        foreach (int offset in mWideStrings)
        {
            delete(HeapText((byte*)info + offset, 2), 0u);
        }
    }

    public static std.VtpApplicationInfoVector* CopyApplicationInfoVector(std.VtpApplicationInfoVector* destination, std.VtpApplicationInfoVector* source)
    {
        destination->First = (VtpApplicationInfo*)CopyElements(source->First, source->Last);
        destination->Last = destination->First + (source->Last - source->First);
        destination->End = destination->Last;
        for (VtpApplicationInfo* element = destination->First; element < destination->Last; element++)
        {
            CopyStrings(element);
        }
        return destination;
    }

    public static void DestroyApplicationInfoVector(std.VtpApplicationInfoVector* vector)
    {
        for (VtpApplicationInfo* element = vector->First; element < vector->Last; element++)
        {
            DestroyApplicationInfo(element);
        }
        delete(vector->First, 0u);
    }

    public static std.VAppProcessInformationVector* CopyProcessInformationVector(std.VAppProcessInformationVector* destination, std.VAppProcessInformationVector* source)
    {
        destination->First = (VAppProcessInformation*)CopyElements(source->First, source->Last);
        destination->Last = destination->First + (source->Last - source->First);
        destination->End = destination->Last;
        return destination;
    }

    public static void DestroyProcessInformationVector(std.VAppProcessInformationVector* vector)
    {
        delete(vector->First, 0u);
    }

    /// <summary>
    /// Frees a narrow copy made by msclr.interop.NativeBufferHandle.
    /// </summary>
    public static void CleanUpString(sbyte* text)
    {
        Marshal.FreeHGlobal((IntPtr)text);
    }

    /// <summary>
    /// An exception_ptr holds a GCHandle to the exception object; the copy takes a second handle to
    /// the same object.
    /// </summary>
    internal static void __ExceptionPtrCopy(std.exception_ptr* destination, std.exception_ptr* source)
    {
        IntPtr handle = *(IntPtr*)source;
        *(IntPtr*)destination = handle == IntPtr.Zero ? IntPtr.Zero : GCHandle.ToIntPtr(GCHandle.Alloc(GCHandle.FromIntPtr(handle).Target));
    }

    internal static void __ExceptionPtrDestroy(std.exception_ptr* target)
    {
        if (*(IntPtr*)target != IntPtr.Zero)
        {
            GCHandle.FromIntPtr(*(IntPtr*)target).Free();
            *(IntPtr*)target = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Writes value into a record's narrow or wide string, which must hold no heap text: inline when
    /// it fits with its terminator, else in a heap buffer from @new.
    /// </summary>
    public static void WriteString(void* text, String value, bool wide)
    {
        byte[] bytes = wide ? Encoding.Unicode.GetBytes(value) : Encoding.UTF8.GetBytes(value);
        int charSize = wide ? 2 : 1;
        uint size = (uint)(bytes.Length / charSize);
        uint capacity = Math.Max(size, 16u / (uint)charSize - 1u);
        byte* chars = (byte*)text;
        if (capacity >= 16u / (uint)charSize)
        {
            chars = (byte*)@new((capacity + 1u) * (uint)charSize);
            *(byte**)text = chars;
        }
        Marshal.Copy(bytes, 0, (IntPtr)chars, bytes.Length);
        new Span<byte>(chars + bytes.Length, charSize).Clear();
        *(uint*)((byte*)text + 16) = size;
        *(uint*)((byte*)text + 20) = capacity;
    }

    /// <summary>
    /// The heap text of a string, or null when its text is inline.
    /// </summary>
    private static byte* HeapText(byte* text, int charSize)
    {
        return *(uint*)(text + 20) >= 16u / (uint)charSize ? *(byte**)text : null;
    }

    private static void CopyStrings(VtpApplicationInfo* info)
    {
        CopyHeapText((byte*)info, 1);
        foreach (int offset in mWideStrings)
        {
            CopyHeapText((byte*)info + offset, 2);
        }
    }

    /// <summary>
    /// Replaces the pointer of a heap string by a new buffer of its capacity holding the same text.
    /// </summary>
    private static void CopyHeapText(byte* text, int charSize)
    {
        byte* source = HeapText(text, charSize);
        if (source != null)
        {
            uint bytes = (*(uint*)(text + 20) + 1u) * (uint)charSize;
            *(byte**)text = (byte*)@new(bytes);
            Buffer.MemoryCopy(source, *(byte**)text, bytes, (*(uint*)(text + 16) + 1u) * (uint)charSize);
        }
    }

    /// <summary>
    /// A new buffer holding the bytes from first to last, or null for an empty vector.
    /// </summary>
    private static void* CopyElements(void* first, void* last)
    {
        if (first == null)
        {
            return null;
        }
        long bytes = (byte*)last - (byte*)first;
        void* copy = @new((uint)bytes);
        Buffer.MemoryCopy(first, copy, bytes, bytes);
        return copy;
    }
}
