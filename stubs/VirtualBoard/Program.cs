// Runs the stand-in board (see VirtualBoard.cs) on 127.0.0.1.
// Usage: VirtualBoard [httpPort] [tcpPort] [--legacy] [--mqtt broker[:port] --mac MAC]   (defaults 8080, 5000; MQTT port 1883)
//   --legacy  reports an older firmware line (BoardState.LegacyFirmwareLine): category commands get F3, the program sends legacy ones
//   --mqtt    also answers over MQTT through a broker on this machine, on the topics of the board's MAC
using DalnoDex.Stubs;

string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
var ports = args.TakeWhile(a => !a.StartsWith("--", StringComparison.Ordinal)).ToArray();
int httpPort = ports.Length > 0 && int.TryParse(ports[0], out var p) ? p : 8080;
int tcpPort = ports.Length > 1 && int.TryParse(ports[1], out var t) ? t : 5000;
using var board = new VirtualBoard();
if (args.Contains("--legacy")) board.State.FirmwareInfoLine = BoardState.LegacyFirmwareLine;
board.Start(httpPort, tcpPort);
Console.WriteLine($"VirtualBoard: DCV2 HTTP http://{board.HttpHost}/, TCP 127.0.0.1:{board.TcpPort}, 펌웨어 \"{board.State.FirmwareInfoLine}\" — Ctrl+C로 종료");
if (Option("--mqtt") is { } mqtt)
{
    var hostPort = mqtt.Split(':');
    string mac = Option("--mac") ?? throw new ArgumentException("--mqtt에는 --mac MAC이 필요합니다.");
    await board.StartMqttAsync(hostPort[0], hostPort.Length > 1 ? int.Parse(hostPort[1]) : 1883, mac);
    Console.WriteLine($"VirtualBoard: MQTT {mqtt}, 토픽 dibd/<mac>/rx → dibd/<mac>/tx");
}

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
