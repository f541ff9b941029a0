using System.Net;
using System.Net.Sockets;
using DalnoDex.Desktop.Services;
using DibdProtocol.Protocol;
using Microsoft.Extensions.DependencyInjection;

namespace DalnoDex.Desktop.Tests.Services;

/// <summary>
/// Job 7: dbNet V2 read / write of one field to a unicast address, against a module made here on 127.0.0.1:5108
/// (the port the service sends to). The broadcast discover is not run.
/// </summary>
public sealed class DbNetV2Tests
{
    /// <summary>A V2 module: keeps its fields, answers READ/WRITE on 127.0.0.1 only.</summary>
    private sealed class Module : IDisposable
    {
        private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 5108));
        public readonly Dictionary<byte, byte[]> Fields = new();

        public async Task ServeAsync(int requests, Func<byte, byte>? status = null)
        {
            for (int i = 0; i < requests; i++)
            {
                var rx = await _udp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
                Assert.True(DibdNetV2Framer.TryDeframe(rx.Buffer, out var cmd, out var seq, out var p));
                byte st = status?.Invoke(p[0]) ?? 0;
                byte[] reply = cmd switch
                {
                    DibdNetV2Command.READ_REQ => DibdNetV2Framer.Frame(DibdNetV2Command.READ_RESP, seq, [st, p[0], .. Fields.GetValueOrDefault(p[0], [])]),
                    DibdNetV2Command.WRITE_REQ => Write(seq, p, st),
                    _ => throw new InvalidOperationException($"unexpected {cmd}"),
                };
                await _udp.SendAsync(reply, rx.RemoteEndPoint);
            }
        }

        private byte[] Write(byte seq, byte[] p, byte st)
        {
            if (st == 0) Fields[p[0]] = p[1..];                         // [fid, value…]
            return DibdNetV2Framer.Frame(DibdNetV2Command.WRITE_RESP, seq, [st]);
        }

        public void Dispose() => _udp.Dispose();
    }

    [Fact]
    public async Task FieldWrittenToAUnicastModuleReadsBack()
    {
        using var sp = AppServices.Build();
        var v2 = sp.GetRequiredService<DbNetV2Service>();
        using var module = new Module();
        var serve = module.ServeAsync(2);

        Assert.True(await v2.WriteFieldAsync("127.0.0.1", DibdNetV2FieldId.TcpPort, [0x89, 0x13]));
        var (ok, value) = await v2.ReadFieldAsync("127.0.0.1", DibdNetV2FieldId.TcpPort);
        await serve;

        Assert.True(ok);
        Assert.Equal(new byte[] { 0x89, 0x13 }, value);
    }

    [Fact]
    public async Task RefusedWriteOrReadReportsFailure()
    {
        using var sp = AppServices.Build();
        var v2 = sp.GetRequiredService<DbNetV2Service>();
        using var module = new Module();
        var serve = module.ServeAsync(2, _ => 0x02);

        Assert.False(await v2.WriteFieldAsync("127.0.0.1", DibdNetV2FieldId.TcpPort, [1, 2]));
        Assert.False((await v2.ReadFieldAsync("127.0.0.1", DibdNetV2FieldId.TcpPort)).Ok);
        await serve;
        Assert.Empty(module.Fields);
    }

    // 쓰기 is offered (the window's one FID list, the command's CanExecute) only for the fields the write command converts.
    [Fact]
    public void WriteIsOfferedOnlyForFieldsItConverts()
    {
        using var host = new BoardHost();
        var vm = host.Get<DalnoDex.Desktop.ViewModels.DbNetV2ViewModel>();
        vm.IsV2Mode = true;
        vm.TargetIp = "127.0.0.1";
        vm.FieldValue = "1";

        var offered = vm.AllFids.Where(f => { vm.SelectedFidItem = f; return vm.WriteFieldCommand.CanExecute(null); }).Select(f => f.Fid).ToList();

        Assert.Contains(DibdNetV2FieldId.Fid_IP, offered);
        Assert.DoesNotContain(DibdNetV2FieldId.TcpPort, offered);          // a module field: no conversion
        Assert.DoesNotContain(DibdNetV2FieldId.Fid_BoardID, offered);      // read-only
        Assert.All(offered, fid => Assert.NotNull(DalnoDex.Desktop.ViewModels.DbNetV2ViewModel.ConvertValueToBytes(fid, "1")));
    }

    [Theory]
    [InlineData("255.255.255.255")]
    [InlineData("127.0.0.255")]
    [InlineData("0.0.0.0")]
    [InlineData("")]
    public async Task BroadcastOrBlankTargetIsRefusedBeforeSending(string target)
    {
        using var sp = AppServices.Build();
        await Assert.ThrowsAsync<ArgumentException>(() => sp.GetRequiredService<DbNetV2Service>().ReadFieldAsync(target, DibdNetV2FieldId.TcpPort));
    }
}
