using System;
using System.Collections.Generic;
using System.Threading;
using BrynhildrStub;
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

		[Fact]
		public void ControlSendsInputAndReportsScreenSize()
		{
			var sizes = new List<(int, int)>();
			this.manager.ConnectedSizechange += (cx, cy) => sizes.Add((cx, cy));
			var input = new ControlInput { MouseX = 12, MouseY = 34 };
			for (int i = 0; i < 3; ++i)
				this.manager.TickControl(input);

			Assert.Equal(new[] { (80, 60), (80, 60), (80, 60) }, sizes);
			var last = this.server.LastControl.Value;
			Assert.Equal((12, 34), (last.mouse_x, last.mouse_y));
			Assert.Equal(3 * 256UL, this.manager.GetSendDataCount());
		}

		[Fact]
		public void GraphicsStartsAfterFiveControlTicksWithZoomedFrames()
		{
			var dataSizes = new List<string>();
			this.manager.GraphicsMessenger.OutputStringMessage = s => {
				if (s.StartsWith("data_size"))
					dataSizes.Add(s);
			};
			var input = new ControlInput { VideoZoom = 0.5 };
			for (int i = 0; i < 5; ++i) {
				this.manager.TickControl(input);
				Assert.Null(this.manager.TickGraphics());
			}
			this.manager.TickControl(input);
			var frame = this.manager.TickGraphics();

			Assert.Equal((40, 30), (frame.Width, frame.Height));
			Assert.Equal(new[] { string.Format("data_size({0:#,#})", frame.Buffer.Length) }, dataSizes);
		}

		[Fact]
		public void SoundStartsAfterFiveFramesAndCountsHeaderAndPcm()
		{
			var rates = new List<string>();
			this.manager.SoundMessenger.OutputStringMessage = s => {
				if (s.StartsWith("samplerate"))
					rates.Add(s);
			};
			for (int i = 0; i < 6; ++i)
				this.manager.TickControl(new ControlInput());
			for (int i = 0; i < 6; ++i) {
				this.manager.TickSound();
				Assert.NotNull(this.manager.TickGraphics());
			}
			Assert.Empty(rates);
			var before = this.manager.GetReceiveDataCount();
			this.manager.TickSound();

			Assert.Equal(256UL + 17640UL, this.manager.GetReceiveDataCount() - before);
			Assert.Equal(new[] { "samplerate(44,100)" }, rates);
		}

		[Fact]
		public void CloseEndsTheControlConnection()
		{
			this.manager.TickControl(new ControlInput());
			Assert.Equal(0, Volatile.Read(ref this.server.ControlEndedCount));
			this.manager.Close();

			Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref this.server.ControlEndedCount) == 1, 5000));
		}
	}
}
