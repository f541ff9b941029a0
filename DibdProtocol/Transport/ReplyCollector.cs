using System.Diagnostics;
using System.Runtime.InteropServices;
using DibdProtocol.Codec;

namespace DibdProtocol.Transport;

/// <summary>
/// Gathers the bytes a link receives and decides when a reply is whole:
/// on a complete DLE frame, on the ASCII terminator, or once the line has been idle for the idle gap.
/// One collector serves one open connection; a lost connection faults it.
/// </summary>
internal sealed class ReplyCollector
{
    /// <summary>Quiet time after the last byte that ends a reply with no frame or terminator (the program's serial code waits 150–200 ms; 100 ms is enough on a PC).</summary>
    public static readonly TimeSpan IdleGap = TimeSpan.FromMilliseconds(100);

    private readonly object _lock = new();
    private readonly List<byte> _buffer = new();
    private readonly SemaphoreSlim _signal = new(0);
    private Exception? _fault;

    public bool IsFaulted { get { lock (_lock) return _fault is not null; } }

    public void Append(ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty) return;
        lock (_lock) _buffer.AddRange(data);
        _signal.Release();
    }

    /// <summary>Marks the connection lost; a waiting reply ends with what arrived, or with this error.</summary>
    public void Fault(Exception error)
    {
        lock (_lock) _fault ??= error;
        _signal.Release();
    }

    /// <summary>Drops stale input before a request.</summary>
    public void Clear()
    {
        lock (_lock) _buffer.Clear();
    }

    /// <summary>
    /// Waits for one whole reply. At the time-out it returns what arrived, possibly nothing.
    /// Only <paramref name="ct"/> raises <see cref="OperationCanceledException"/>.
    /// </summary>
    public async Task<byte[]> CollectAsync(TimeSpan timeout, CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            bool hasData;
            lock (_lock)
            {
                hasData = _buffer.Count > 0;
                if (hasData && IsComplete(CollectionsMarshal.AsSpan(_buffer))) return Take();
                if (_fault is not null)
                {
                    if (hasData) return Take();
                    throw new IOException(_fault.Message, _fault);
                }
            }
            var left = timeout - clock.Elapsed;
            if (left <= TimeSpan.Zero)
            {
                lock (_lock) return Take();
            }
            var wait = hasData && IdleGap < left ? IdleGap : left;
            if (!await _signal.WaitAsync(wait, ct).ConfigureAwait(false) && hasData)
            {
                lock (_lock) return Take();
            }
        }
    }

    /// <summary>A whole DLE frame (<c>FE … FF FF</c>) or an ASCII packet <c>![ … !]</c>.</summary>
    public static bool IsComplete(ReadOnlySpan<byte> data)
    {
        if (DleFramer.IsFrameComplete(data, data.Length)) return true;
        int open = data.IndexOf("!["u8);
        return open >= 0 && data[(open + 2)..].IndexOf("!]"u8) >= 0;
    }

    private byte[] Take()
    {
        var reply = _buffer.ToArray();
        _buffer.Clear();
        return reply;
    }
}
