/*
 * Shared helpers for the transport tests on loopback: a fixed DLE-framed request and reply, a
 * free-port finder and a bounded exact read. It also provides a socat-run pseudo-terminal pair and
 * a theory attribute that skips serial cases when socat is not on PATH.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace DibdProtocol.Tests.Transport;

/// <summary>Helpers for the link tests: everything stays on 127.0.0.1.</summary>
internal static class Loopback
{
    /// <summary>
    /// Both frames carry the same ten ASCII digits and differ only in the command byte, 0x01
    /// against 0x81, so a test can tell the request from the reply.
    /// </summary>
    public static readonly byte[] Request = DibdProtocol.Codec.DleFramer.Frame(0, 0x01, "0123456789"u8);
    public static readonly byte[] Reply = DibdProtocol.Codec.DleFramer.Frame(0, 0x81, "0123456789"u8);
    public static readonly TimeSpan ReplyWait = TimeSpan.FromSeconds(3);

    /// <summary>A TCP port on 127.0.0.1 that was free a moment ago.</summary>
    public static int FreeTcpPort()
    {
        // Port 0 lets the OS choose. The listener is released on dispose, so another process could
        // take the port before the test uses it.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    public static async Task<byte[]> ReadExactlyAsync(Stream stream, int count)
    {
        var buffer = new byte[count];
        // Waiting at most five seconds makes a silent peer fail the test instead of hanging it.
        await stream.ReadExactlyAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        return buffer;
    }
}

/// <summary>A socat pseudo-terminal pair: the transport opens <see cref="HostPath"/>, the test's board <see cref="BoardPath"/>.</summary>
internal sealed class SocatPair : IDisposable
{
    private readonly Process _socat;
    private readonly string _dir;

    /// <summary>
    /// socat is looked for in each PATH directory split on ':'. On Windows the pair always counts
    /// as missing.
    /// </summary>
    public static bool Missing => OperatingSystem.IsWindows()
        || !(Environment.GetEnvironmentVariable("PATH") ?? "").Split(':').Any(d => File.Exists(Path.Combine(d, "socat")));

    public string HostPath => Path.Combine(_dir, "host");
    public string BoardPath => Path.Combine(_dir, "board");

    private SocatPair()
    {
        _dir = Directory.CreateTempSubdirectory("dibd-pty-").FullName;
        // Two raw, non-echoing ptys are linked as "host" and "board" in the temp directory, and
        // bytes written to one come out of the other.
        _socat = Process.Start(new ProcessStartInfo("socat",
            $"pty,raw,echo=0,link={HostPath} pty,raw,echo=0,link={BoardPath}") { RedirectStandardError = true })!;
    }

    public static async Task<SocatPair> StartAsync()
    {
        var pair = new SocatPair();
        // Waits up to 250 × 20 ms, about 5 s, for both links to appear. It returns even if they
        // never do, leaving the later open to fail.
        for (int i = 0; i < 250 && !(File.Exists(pair.HostPath) && File.Exists(pair.BoardPath)); i++)
            await Task.Delay(20);
        return pair;
    }

    public void Dispose()
    {
        // Kills socat only if it is still running, then waits up to 2 s before deleting the
        // directory that holds the links.
        if (!_socat.HasExited) _socat.Kill();
        _socat.WaitForExit(2000);
        _socat.Dispose();
        Directory.Delete(_dir, true);
    }
}

public sealed class SocatTheoryAttribute : TheoryAttribute
{
    public SocatTheoryAttribute()
    {
        // Setting Skip reports every case of the theory as skipped instead of failed.
        if (SocatPair.Missing) Skip = "socat not found: serial pty tests skipped (apt-get install -y socat)";
    }
}
