// Example caller of CsBrynhildrLib: dotnet run --project examples/BrynhildrClient -- HOST PORT PASSWORD
using System;
using System.IO;
using CsBrynhildrLib.Net;

var manager = new BrynhildrConnectManager(args[0], args[1], args[2]);
// Each messenger's output is prefixed with the connection name, so lines from the three
// connections can be told apart.
foreach (var (name, messenger) in new[] {
	("control", manager.ControlMessenger), ("graphics", manager.GraphicsMessenger), ("sound", manager.SoundMessenger) })
{
	messenger.OutputStringMessage = s => Console.WriteLine(name + ": " + s);
	messenger.OutputObjectMessage = o => Console.WriteLine(name + ": " + o);
	messenger.OutputExceptionMessage = e => Console.WriteLine(name + ": " + e.Message);
}
int screenCx = 800, screenCy = 600;
// The size starts at 800 x 600 and follows each reported change, so the mouse sweep covers the
// screen the server reports.
manager.ConnectedSizechange += (cx, cy) => {
	Console.WriteLine("screen size {0} x {1}", cx, cy);
	screenCx = cx;
	screenCy = cy;
};

var input = new BrynhildrConnectManager.ControlInput { IsMouseMove = true, KeyCode = (sbyte)'A' };
BrynhildrConnectManager.BrynhildrGraphicsBuffer lastFrame = null;
const int Ticks = 40;
for (int i = 0; i < Ticks; ++i)
{
	// move the mouse across the screen, and press 'A' once.
	input.MouseX = screenCx * i / Ticks;
	// With 800 x 600 and 40 ticks, i = 20 gives (400, 300); the last tick, i = 39, gives (780,
	// 585).
	input.MouseY = screenCy * i / Ticks;
	// The key is down only at i = 20.
	input.IsKeyDown = (i == Ticks / 2);
	manager.TickControl(input);

	var frame = manager.TickGraphics();
	// A null frame is skipped, so lastFrame holds the latest non-null one.
	if (frame != null) {
		Console.WriteLine("frame {0} x {1}, {2} bytes", frame.Width, frame.Height, frame.Buffer.Length);
		lastFrame = frame;
	}
	manager.TickSound();
}
if (lastFrame != null) {
	// The buffer is written as it comes; from BrynhildrServer it is a binary PPM with its header.
	File.WriteAllBytes("last-frame.ppm", lastFrame.Buffer);
	Console.WriteLine("last frame written to last-frame.ppm");
}
Console.WriteLine("sent {0} bytes, received {1} bytes", manager.GetSendDataCount(), manager.GetReceiveDataCount());
manager.Close();
