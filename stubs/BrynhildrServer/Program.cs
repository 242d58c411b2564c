// Stand-in for the remote-desktop server, a Windows program that can't be had here.
// dotnet run --project stubs/BrynhildrServer -- PORT PASSWORD [WIDTH HEIGHT]
using System;
using System.Threading;
using BrynhildrStub;

var server = new BrynhildrServer(int.Parse(args[0]), args[1],
	args.Length > 3 ? int.Parse(args[2]) : 800, args.Length > 3 ? int.Parse(args[3]) : 600);
Console.WriteLine($"stand-in server on 127.0.0.1:{server.Port}, screen {server.Width} x {server.Height}");
Thread.Sleep(Timeout.Infinite);
