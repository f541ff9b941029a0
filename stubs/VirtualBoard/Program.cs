// Runs the stand-in board (see VirtualBoard.cs) on 127.0.0.1. Usage: VirtualBoard [httpPort] [tcpPort]   (defaults 8080, 5000)
using DalnoDex.Stubs;

int httpPort = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 8080;
int tcpPort = args.Length > 1 && int.TryParse(args[1], out var t) ? t : 5000;
using var board = new VirtualBoard();
board.Start(httpPort, tcpPort);
Console.WriteLine($"VirtualBoard: DCV2 HTTP http://{board.HttpHost}/, TCP 127.0.0.1:{board.TcpPort} — Ctrl+C로 종료");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
