// Stand-in for the welding system (the device): console program.
// Usage: dotnet run --project stubs/WeldingSystem -- <system description json> [port]   (127.0.0.1, port 4321 by default)
using System;
using System.Threading;
using WeldingSystem;

if (args.Length < 1)
{
    Console.Error.WriteLine("Usage: WeldingSystem <system description json> [port]");
    return 2;
}
int port = args.Length > 1 ? int.Parse(args[1]) : 4321;
using var server = new WeldingSystemServer(args[0], port).Start();
Console.WriteLine($"Welding system stand-in: {server.ModuleCount} module(s) from {args[0]} on 127.0.0.1:{server.Port}. Ctrl+C stops it.");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
stop.Wait();
return 0;
