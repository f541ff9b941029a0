// Runs two stand-in dbNet modules (see DbNetModule.cs) on 127.0.0.1: a wired one and a Wi-Fi one.
// Usage: DbNetModule [wiredPort] [wifiPort]   (defaults 5108, 5107 — the ports the program sends to)
using DalnoDex.Stubs;

int wiredPort = args.Length > 0 && int.TryParse(args[0], out var p) ? p : DbNetModule.WiredPort;
int wifiPort = args.Length > 1 && int.TryParse(args[1], out var q) ? q : DbNetModule.WifiPort;
using var wired = new DbNetModule(wiredPort, "00:1A:2B:3C:4D:01", "DBNET-WIRED", wifi: false);
using var wifi = new DbNetModule(wifiPort, "00:1A:2B:3C:4D:02", "DBNET-WIFI", wifi: true);
Console.WriteLine($"DbNetModule: 유선 {wired.Mac} 127.0.0.1:{wiredPort}, 무선 {wifi.Mac} 127.0.0.1:{wifiPort} — Ctrl+C로 종료");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
Console.WriteLine($"DbNetModule: RESET 유선 {wired.Resets}회, 무선 {wifi.Resets}회");
