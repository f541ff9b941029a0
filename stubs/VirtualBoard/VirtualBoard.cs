// Stand-in for the real LED controller board, which this machine lacks. It listens on 127.0.0.1 only and
// answers from memory what the board answers; nothing here talks to a real device or any other address.
using System.Net;
using System.Net.Sockets;
using NorbeVik.Core;
using NorbeVik.Core.Models;

namespace DalnoDex.Stubs;

/// <summary>
/// The stand-in board. <see cref="Start"/> opens its HTTP side (the DCV2 content store, <see cref="Dcv2"/>)
/// on <c>http://127.0.0.1:{HttpPort}/</c> and its host link (<see cref="HostLink"/>, HEX and ASCII commands) on
/// TCP <c>127.0.0.1:{TcpPort}</c>; port 0 picks a free one. Display messages land in <see cref="Controller"/>, every other
/// value written in <see cref="State"/>. <see cref="StartMqttAsync"/> adds the MQTT side (a broker on 127.0.0.1).
/// </summary>
public sealed class VirtualBoard : IDisposable
{
    private HttpListener? _http;
    private Task? _httpLoop;

    public VirtualBoard(Dcv2Endpoints? dcv2 = null)
    {
        Dcv2 = dcv2 ?? new Dcv2Endpoints();
        Link = new HostLink(Controller, Dcv2.Holds);
    }

    /// <summary>The board's panel: sections set by the display messages it received.</summary>
    public VirtualControllerCore Controller { get; } = new();

    public HostLink Link { get; }

    public BoardState State => Link.State;

    public MqttLink? Mqtt { get; private set; }

    public int TcpPort => Link.Port;

    public ControllerState Snapshot() => Controller.Snapshot();

    /// <summary>The board's DCV2 content store and its HTTP endpoints.</summary>
    public Dcv2Endpoints Dcv2 { get; }

    public int HttpPort { get; private set; }

    /// <summary>The host string the program's DCV2 client takes (<c>ip:port</c>).</summary>
    public string HttpHost => $"127.0.0.1:{HttpPort}";

    public void Start(int httpPort = 0, int tcpPort = 0)
    {
        if (_http is not null) throw new InvalidOperationException("이미 실행 중입니다.");
        _http = OpenHttp(httpPort);
        _httpLoop = Task.Run(() => ServeHttpAsync(_http));
        Link.Start(tcpPort);
    }

    /// <summary>Answers on the MQTT topics of <paramref name="mac"/> through the broker at <paramref name="broker"/>:<paramref name="port"/>.</summary>
    public async Task StartMqttAsync(string broker, int port, string mac)
    {
        var mqtt = new MqttLink(Link);
        await mqtt.StartAsync(broker, port, mac).ConfigureAwait(false);
        Mqtt = mqtt;
    }

    public void Stop()
    {
        Mqtt?.Dispose();
        Mqtt = null;
        Link.Stop();
        var http = _http;
        _http = null;
        if (http is null) return;
        http.Close();
        try { _httpLoop?.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
        _httpLoop = null;
    }

    public void Dispose() => Stop();

    // HttpListener cannot bind port 0: take a free port from the system, then listen on it (retry if it was taken meanwhile).
    private HttpListener OpenHttp(int port)
    {
        for (int attempt = 0; ; attempt++)
        {
            int p = port != 0 ? port : FreeLoopbackPort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{p}/");
            try
            {
                listener.Start();
                HttpPort = p;
                return listener;
            }
            catch (HttpListenerException) when (port == 0 && attempt < 5)
            {
                listener.Close();
            }
        }
    }

    /// <summary>A loopback port nothing listens on (taken from the system, then freed).</summary>
    public static int FreeLoopbackPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeHttpAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => AnswerAsync(ctx));
        }
    }

    private async Task AnswerAsync(HttpListenerContext ctx)
    {
        try
        {
            if (!await Dcv2.HandleAsync(ctx).ConfigureAwait(false))
                ctx.Response.StatusCode = 404; // a path this board does not have: bare 404, like a board without DCV2
        }
        catch (Exception e) when (e is HttpListenerException or IOException or ObjectDisposedException)
        {
            // the client went away
        }
        finally
        {
            try { ctx.Response.Close(); } catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { }
        }
    }
}
