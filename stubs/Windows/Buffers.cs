// Stand-in for the Windows Runtime buffer over a byte array (AsBuffer).
using Windows.Storage.Streams;

namespace System.Runtime.InteropServices.WindowsRuntime;

internal sealed class WindowsRuntimeBuffer(byte[] data) : IBuffer
{
    public readonly byte[] Data = data;
}

internal static class WindowsRuntimeBufferExtensions
{
    public static IBuffer AsBuffer(this byte[] a) => new WindowsRuntimeBuffer(a);
}
