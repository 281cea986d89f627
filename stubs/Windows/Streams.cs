// Stand-in for the Windows Runtime's in-memory streams and buffers (Windows.Storage.Streams):
// the members that Img calls, over a MemoryStream.
using System.Runtime.InteropServices.WindowsRuntime;

namespace Windows.Storage.Streams;

internal interface IBuffer { }

internal enum InputStreamOptions { None }

internal interface IRandomAccessStream : IDisposable
{
    ulong Size { get; }
    void Seek(ulong position);
    Task<uint> WriteAsync(IBuffer buffer);
    Task<IBuffer> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options);
}

internal sealed class InMemoryRandomAccessStream : IRandomAccessStream
{
    internal readonly MemoryStream M = new();

    public ulong Size => (ulong)M.Length;
    public void Seek(ulong position) => M.Position = (long)position;

    public Task<uint> WriteAsync(IBuffer buffer)
    {
        var a = ((WindowsRuntimeBuffer)buffer).Data;
        M.Write(a, 0, a.Length);
        return Task.FromResult((uint)a.Length);
    }

    /// <summary>Reads up to <paramref name="count"/> bytes into the buffer's own array.</summary>
    public Task<IBuffer> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options)
    {
        var a = ((WindowsRuntimeBuffer)buffer).Data;
        var n = (int)Math.Min(count, (uint)a.Length);
        for (int got = 0, k; got < n && (k = M.Read(a, got, n - got)) > 0;) got += k;
        return Task.FromResult(buffer);
    }

    /// <summary>The bytes from the current position to the end.</summary>
    internal byte[] Rest() { var b = new byte[M.Length - M.Position]; M.Read(b, 0, b.Length); return b; }

    public void Dispose() => M.Dispose();
}
