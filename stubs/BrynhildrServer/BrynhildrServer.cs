// Stand-in for the remote-desktop server, a Windows program that can't be had here.
// It listens on 127.0.0.1 and speaks the library's own 256-byte COM_DATA packets:
// a control connection (checks the password check digit, answers the screen size),
// a graphics stream (PPM frames with a mark at the last mouse position) and a sound stream (a PCM tone).
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using CsBrynhildrLib.Net;

namespace BrynhildrStub
{
	public class BrynhildrServer
	{
		private const int SampleRate = 44100;
		private static readonly int PacketSize = Marshal.SizeOf(typeof(BrynhildrDefine.COM_DATA));

		private readonly TcpListener listener;
		private readonly char[] passwordChars;
		private int graphicsLive;
		private BrynhildrDefine.COM_DATA? lastControl;

		public int Port { get; private set; }
		public int Width { get; private set; }
		public int Height { get; private set; }
		public int RefusedCount;
		public int ControlEndedCount;

		/// <summary>
		/// last control packet received, refused or not.
		/// </summary>
		public BrynhildrDefine.COM_DATA? LastControl { get { lock (this) { return lastControl; } } }

		public BrynhildrServer(int port, string password, int width, int height)
		{
			this.passwordChars = Enumerable.Range(0, 16)
				.Select(i => i < (password ?? "").Length ? password[i] : '@').ToArray();
			this.Width = width;
			this.Height = height;
			this.listener = new TcpListener(IPAddress.Loopback, port);
			this.listener.Start();
			this.Port = ((IPEndPoint)this.listener.LocalEndpoint).Port;
			new Thread(AcceptLoop) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			this.listener.Stop();
		}

		/// <summary>
		/// one thread a session: sessions block, and must not hold up the thread pool that the client uses.
		/// </summary>
		private void AcceptLoop()
		{
			while (true)
			{
				Socket client;
				try {
					client = this.listener.AcceptSocket();
				}
				catch (Exception) {
					return; // stopped.
				}
				new Thread(() => Session(client)) { IsBackground = true }.Start();
			}
		}

		/// <summary>
		/// only the control connection sends first; a silent one is graphics, or sound while graphics is live.
		/// </summary>
		private void Session(Socket client)
		{
			using (client)
			{
				try {
					client.SendTimeout = 10000;
					if (client.Poll(500000, SelectMode.SelectRead))
						Control(client);
					else if (Interlocked.CompareExchange(ref this.graphicsLive, 1, 0) == 0) {
						try {
							Graphics(client);
						}
						finally {
							this.graphicsLive = 0;
						}
					}
					else
						Sound(client);
				}
				catch (SocketException) {
					// the client went away.
				}
			}
		}

		private void Control(Socket client)
		{
			var packet = new Byte[PacketSize];
			try {
				while (Receive(client, packet))
				{
					var data = FromBytes(packet);
					var accepted = CheckPassword(data);
					lock (this) {
						this.lastControl = data;
					}
					Console.WriteLine(Describe(data, accepted));
					var reply = BrynhildrDefine.COM_DATA.CreateNewObject();
					if (accepted) {
						reply.mode = data.mode;
						reply.server_cx = this.Width;
						reply.server_cy = this.Height;
					}
					else
						Interlocked.Increment(ref this.RefusedCount);
					client.Send(ToBytes(reply));
				}
			}
			finally {
				Interlocked.Increment(ref this.ControlEndedCount);
			}
		}

		/// <summary>
		/// the check digit as BrynhildrSocketkContainer.SendData writes it.
		/// </summary>
		private unsafe bool CheckPassword(BrynhildrDefine.COM_DATA data)
		{
			int hash = data.data_type + (data.data_size & 0xFFFF);
			if (data.check_digit != ~hash)
				return false;
			for (int i = 0; i < this.passwordChars.Length; ++i)
			{
				char s = (char)(~this.passwordChars[i]);
				s += (char)(i * ~data.check_digit);
				if (data.check_digit_enc[i] != (sbyte)s)
					return false;
			}
			return true;
		}

		private static unsafe string Describe(BrynhildrDefine.COM_DATA data, bool accepted)
		{
			var b = new StringBuilder(accepted ? "control:" : "control (refused):");
			b.AppendFormat(" mouse ({0}, {1}) left {2} right {3} wheel {4}",
				data.mouse_x, data.mouse_y, data.mouse_left, data.mouse_right, data.mouse_wheel);
			if (data.keydown != 0)
				b.AppendFormat(" key {0} flags {1}", data.keycode, data.keycode_flg);
			b.AppendFormat(" zoom {0} monitor {1} version \"", data.zoom, data.monitor_no);
			for (int i = 0; i < 4; ++i)
				b.Append(data.ver[i] >= 32 && data.ver[i] < 127 ? (char)data.ver[i] : '.');
			return b.Append('"').ToString();
		}

		private void Graphics(Socket client)
		{
			// the graphics client never sends: readable means it has gone.
			while (!client.Poll(0, SelectMode.SelectRead))
			{
				var control = this.LastControl ?? BrynhildrDefine.COM_DATA.CreateNewObject();
				var zoom = control.zoom > 0 ? control.zoom : 1.0;
				var header = BrynhildrDefine.COM_DATA.CreateNewObject();
				header.image_cx = (int)(this.Width * zoom);
				header.image_cy = (int)(this.Height * zoom);
				var image = Image(header.image_cx, header.image_cy, (int)(control.mouse_x * zoom), (int)(control.mouse_y * zoom));
				header.server_cx = this.Width;
				header.server_cy = this.Height;
				header.data_size = image.Length;
				client.Send(ToBytes(header));
				client.Send(image);
			}
		}

		/// <summary>
		/// binary PPM: a plain background with a small mark at (markX, markY).
		/// </summary>
		private static Byte[] Image(int cx, int cy, int markX, int markY)
		{
			var head = Encoding.ASCII.GetBytes(string.Format("P6\n{0} {1}\n255\n", cx, cy));
			var image = new Byte[head.Length + cx * cy * 3];
			head.CopyTo(image, 0);
			for (int i = head.Length; i < image.Length; ++i)
				image[i] = 64;
			for (int y = Math.Max(0, markY - 4); y < Math.Min(cy, markY + 4); ++y)
				for (int x = Math.Max(0, markX - 4); x < Math.Min(cx, markX + 4); ++x)
					image[head.Length + (y * cx + x) * 3] = 255;
			return image;
		}

		private void Sound(Socket client)
		{
			// 100 ms of a 440 Hz tone, 16-bit stereo.
			var pcm = new Byte[SampleRate / 10 * 4];
			for (int n = 0; n < SampleRate / 10; ++n)
			{
				var v = BitConverter.GetBytes((short)(8000 * Math.Sin(2 * Math.PI * 440 * n / SampleRate)));
				v.CopyTo(pcm, n * 4);
				v.CopyTo(pcm, n * 4 + 2);
			}
			var header = BrynhildrDefine.COM_DATA.CreateNewObject();
			header.samplerate = SampleRate;
			header.data_size = pcm.Length;
			var headerBytes = ToBytes(header);
			while (!client.Poll(0, SelectMode.SelectRead))
			{
				client.Send(headerBytes);
				client.Send(pcm);
			}
		}

		private static bool Receive(Socket client, Byte[] buffer)
		{
			for (int sum = 0, length; sum < buffer.Length; sum += length)
			{
				length = client.Receive(buffer, sum, buffer.Length - sum, SocketFlags.None);
				if (length <= 0)
					return false;
			}
			return true;
		}

		private static unsafe BrynhildrDefine.COM_DATA FromBytes(Byte[] bytes)
		{
			fixed (Byte* p = bytes)
			{
				return *(BrynhildrDefine.COM_DATA*)p;
			}
		}

		private static unsafe Byte[] ToBytes(BrynhildrDefine.COM_DATA data)
		{
			var bytes = new Byte[PacketSize];
			fixed (Byte* p = bytes)
			{
				*(BrynhildrDefine.COM_DATA*)p = data;
			}
			return bytes;
		}
	}
}
