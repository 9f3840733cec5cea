using System.Runtime.InteropServices;

namespace SoftwareCommon.Utilities;

public static partial class ByteSerializer
{
    /// <summary>
    /// Copies the array's elements as raw bytes; the returned length is what the descriptor records.
    /// </summary>
    private static unsafe int SerializeUnmanagedArray<T>(object data, byte* destPtr) where T : unmanaged
    {
        var bytes = MemoryMarshal.AsBytes(((T[])data).AsSpan());
        bytes.CopyTo(new Span<byte>(destPtr, bytes.Length));
        return bytes.Length;
    }

    /// <summary>
    /// The element count follows from the descriptor's byte length.
    /// </summary>
    private static unsafe object DeserializeUnmanagedArray<T>(byte* srcPtr, SerializedDescriptorEntry descriptor)
        where T : unmanaged
    {
        var array = new T[descriptor.Length / sizeof(T)];
        new ReadOnlySpan<byte>(srcPtr, descriptor.Length).CopyTo(MemoryMarshal.AsBytes(array.AsSpan()));
        return array;
    }
}
