// STAND-IN licence server (see StandInLicenseServer.cs). Usage: dotnet run --project stubs/LicenseServer -- PORT
using System;
using System.Threading;
using AccessibleGameControls.Stubs;

int port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 8787;
using var server = new StandInLicenseServer(port);
Console.WriteLine($"Stand-in licence server on http://127.0.0.1:{port} (refuses every key). Ctrl+C stops it.");
using var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
