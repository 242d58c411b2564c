/*
 * Tests BrynhildrConnectManager by calling its Tick methods against a BrynhildrServer on loopback.
 * xUnit builds a fresh server and manager for each test in the constructor and tears both down in
 * Dispose. Assertions read what the server recorded (LastControl, RefusedCount,
 * ControlEndedCount), the ConnectedSizechange event and the messenger output. One test replaces
 * the server with a hand-written TcpListener peer so it can send a frame that is cut short.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BrynhildrStub;
using CsBrynhildrLib.Commons;
using CsBrynhildrLib.Net;
using Xunit;
using ControlInput = CsBrynhildrLib.Net.BrynhildrConnectManager.ControlInput;

namespace CsBrynhildrLib.Tests
{
	/// <summary>
	/// BrynhildrConnectManager against the stand-in server (80 x 60 screen).
	/// </summary>
	public class ConnectManagerTests : IDisposable
	{
		/// <summary>
		/// Port 0 lets the OS pick a free port, and server.Port reads back the real one for the
		/// constructor below.
		/// </summary>
		private readonly BrynhildrServer server = new BrynhildrServer(0, "secret", 80, 60);
		private readonly BrynhildrConnectManager manager;

		public ConnectManagerTests()
		{
			this.manager = new BrynhildrConnectManager("127.0.0.1", this.server.Port.ToString(), "secret");
		}

		public void Dispose()
		{
			this.manager.Close();
			this.server.Stop();
		}

		/// <summary>
		/// the messages that start with prefix.
		/// </summary>
		private static List<string> Collect(Messenger messenger, string prefix)
		{
			var got = new List<string>();
			// Replacing OutputStringMessage drops any handler set earlier on that messenger, and
			// the returned list fills as messages arrive.
			messenger.OutputStringMessage = s => {
				if (s.StartsWith(prefix))
					got.Add(s);
			};
			return got;
		}

		[Fact]
		public unsafe void ControlSendsInputAndReportsScreenSize()
		{
			var sizes = new List<(int, int)>();
			this.manager.ConnectedSizechange += (cx, cy) => sizes.Add((cx, cy));
			var input = new ControlInput { MonitorNo = 2, MouseX = 12, MouseY = 34, IsKeyDown = true, KeyCode = 65 };
			for (int i = 0; i < 3; ++i)
				this.manager.TickControl(input);

			// One event per tick, each with 80 x 60, because the server copies its Width and
			// Height into every reply it accepts.
			Assert.Equal(new[] { (80, 60), (80, 60), (80, 60) }, sizes);
			var last = this.server.LastControl.Value;
			Assert.Equal((2, 12, 34, 1, 65), (last.monitor_no, last.mouse_x, last.mouse_y, last.keydown, last.keycode));
			Assert.Equal("0000", new string(new[] { (char)last.ver[0], (char)last.ver[1], (char)last.ver[2], (char)last.ver[3] }));
			Assert.Equal(0, last.samplerate);
			// Each tick sends one 256-byte COM_DATA packet, so three ticks come to 768 bytes.
			Assert.Equal(3 * 256UL, this.manager.GetSendDataCount());
		}

		[Fact]
		public void RefusedPasswordReturnsQuietlyAndRetries()
		{
			var refused = new BrynhildrConnectManager("127.0.0.1", this.server.Port.ToString(), "wrong");
			var sizeChanged = false;
			refused.ConnectedSizechange += (cx, cy) => sizeChanged = true;
			for (int i = 0; i < 3; ++i)
				refused.TickControl(new ControlInput());

			Assert.False(sizeChanged);
			// The server counts every packet that fails CheckPassword, and its replies then carry
			// no screen size, so no size event fires; Volatile.Read is used because a session
			// thread writes the count.
			Assert.Equal(3, Volatile.Read(ref this.server.RefusedCount));
		}

		[Fact]
		public void RefusedConnectionIsReportedNotConnected()
		{
			// With the listener stopped the connect fails, and the test expects the
			// SocketException on OutputExceptionMessage and no "connect." message.
			this.server.Stop();
			var connects = Collect(this.manager.ControlMessenger, "connect.");
			Exception error = null;
			this.manager.ControlMessenger.OutputExceptionMessage = e => error = e;
			this.manager.TickControl(new ControlInput());

			Assert.IsType<SocketException>(error);
			Assert.Empty(connects);
		}

		[Fact]
		public unsafe void GraphicsDropsAFrameCutShort()
		{
			// a peer that echoes six control ticks, then sends a 100-byte frame's header and 10 bytes.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var packet = new Byte[256];
			new Thread(() => {
				using (var control = listener.AcceptSocket())
					for (int i = 0; i < 6; ++i) {
						// Reads one full 256-byte packet and echoes it back, so each client packet
						// returns as its own reply.
						for (int sum = 0; sum < 256; sum += control.Receive(packet, sum, 256 - sum, SocketFlags.None)) { }
						control.Send(packet);
					}
				// The last echoed packet becomes the graphics header with data_size 100, but only
				// 10 bytes follow before the socket closes.
				fixed (Byte* p = packet)
					((BrynhildrDefine.COM_DATA*)p)->data_size = 100;
				using (var graphics = listener.AcceptSocket()) {
					graphics.Send(packet);
					graphics.Send(new Byte[10]);
				}
			}) { IsBackground = true }.Start();
			var peer = new BrynhildrConnectManager("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port.ToString(), "secret");
			for (int i = 0; i < 6; ++i)
				peer.TickControl(new ControlInput());

			// A frame that is cut short is expected to give null, not a partial buffer.
			Assert.Null(peer.TickGraphics());
			peer.Close();
			listener.Stop();
		}

		[Fact]
		public void GraphicsStartsAfterFiveControlTicksWithZoomedFrames()
		{
			var dataSizes = Collect(this.manager.GraphicsMessenger, "data_size");
			// The server scales its 80 x 60 screen by the zoom it received, so 0.5 gives 40 x 30.
			var input = new ControlInput { VideoZoom = 0.5 };
			// No frame is expected until the sixth control tick.
			for (int i = 0; i < 5; ++i) {
				this.manager.TickControl(input);
				Assert.Null(this.manager.TickGraphics());
			}
			this.manager.TickControl(input);
			var frame = this.manager.TickGraphics();

			Assert.Equal((40, 30), (frame.Width, frame.Height));
			// Exactly one data_size message, with thousands separators, equal to the PPM header
			// plus 40 * 30 * 3 = 3600 pixel bytes.
			Assert.Equal(new[] { string.Format("data_size({0:#,#})", frame.Buffer.Length) }, dataSizes);
		}

		[Fact]
		public void SoundStartsAfterFiveFramesAndCountsHeaderAndPcm()
		{
			var rates = Collect(this.manager.SoundMessenger, "samplerate");
			for (int i = 0; i < 6; ++i)
				this.manager.TickControl(new ControlInput());
			// TickSound runs before TickGraphics, so across these six frames sound is expected to
			// stay quiet; the seventh call below is the first to receive.
			for (int i = 0; i < 6; ++i) {
				this.manager.TickSound();
				Assert.NotNull(this.manager.TickGraphics());
			}
			Assert.Empty(rates);
			var before = this.manager.GetReceiveDataCount();
			this.manager.TickSound();

			// One 256-byte header plus 4410 samples * 4 bytes (16-bit stereo) = 17640 bytes of PCM
			// from the server's 100 ms tone.
			Assert.Equal(256UL + 17640UL, this.manager.GetReceiveDataCount() - before);
			Assert.Equal(new[] { "samplerate(44,100)" }, rates);
		}

		[Fact]
		public void CloseEndsTheControlConnection()
		{
			this.manager.TickControl(new ControlInput());
			Assert.Equal(0, Volatile.Read(ref this.server.ControlEndedCount));
			this.manager.Close();

			// The server counts a control session only when it ends, so this waits up to 5 s for
			// Close to end it.
			Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref this.server.ControlEndedCount) == 1, 5000));
		}
	}
}
