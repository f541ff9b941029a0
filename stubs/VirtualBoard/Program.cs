// Runs the stand-in board (see VirtualBoard.cs) on 127.0.0.1. Usage: VirtualBoard [httpPort]   (default 8080)
using DalnoDex.Stubs;

int httpPort = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 8080;
using var board = new VirtualBoard();
board.Start(httpPort);
Console.WriteLine($"VirtualBoard: DCV2 HTTP http://{board.HttpHost}/ — Ctrl+C로 종료");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
