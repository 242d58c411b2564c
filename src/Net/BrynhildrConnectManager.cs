/*
 * Drives three TCP connections (control, graphics and sound), each exchanging fixed-size COM_DATA
 * headers, with graphics and sound headers followed by a payload. A caller repeatedly calls
 * TickControl, TickGraphics and TickSound; each tick connects its socket if needed, then performs
 * one exchange. Graphics runs only after the control socket has completed more than five
 * round-trips, and sound only after graphics has, so the channels come up in order. Control
 * replies supply the server resolution, which is stored and sent back as the requested image size
 * on the next control request. Failures disconnect the failing channel and those that depend on
 * it, keeping sockets reusable so the next tick reconnects, and header and payload byte counts are
 * accumulated under a lock.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using CsBrynhildrLib.Commons;
using System.Runtime.InteropServices;

namespace CsBrynhildrLib.Net
{
	/// <summary>
	/// Brynhildr Protocol Driver.
	/// </summary>
	public class BrynhildrConnectManager
	{
		/// <summary>
		/// Per-tick input that TickControl copies into the control request. The constructor selects
		/// monitor 1, zoom 1.0, video quality 5, sound settings of 1, and control enabled with no
		/// mouse movement at position -1,-1; key fields keep their zero defaults.
		/// </summary>
		public class ControlInput
		{
			public int MonitorNo { get; set; }

			public double VideoZoom { get; set; }
			public int VideoQuarity { get; set; }

			public sbyte SoundType { get; set; }
			public int SoundCapture { get; set; }
			public int SoundQuarity { get; set; }

			public bool IsControl { get; set; }
			public bool IsMouseMove { get; set; }
			public int MouseX { get; set; }
			public int MouseY { get; set; }
			public sbyte MouseLeft { get; set; }
			public sbyte MouseRight { get; set; }
			public sbyte MouseWheel { get; set; }

			public bool IsKeyDown { get; set; }
			public sbyte KeyCode { get; set; }
			public sbyte KeyFlg { get; set; }

			public ControlInput()
			{
				this.MonitorNo = 1;

				this.VideoZoom = 1.0;
				this.VideoQuarity = 5;

				this.SoundType = 1;
				this.SoundCapture = 1;
				this.SoundQuarity = 1;


				this.IsControl = true;
				this.IsMouseMove = false;
				this.MouseX = -1;
				this.MouseY = -1;
				this.MouseLeft = 0;
				this.MouseRight = 0;
				this.MouseWheel = 0;
			}
		}

		/// <summary>
		/// Result of one graphics exchange. Width and Height come from the header's image_cx and
		/// image_cy, and Buffer holds the data_size payload bytes exactly as received, undecoded.
		/// </summary>
		public class BrynhildrGraphicsBuffer
		{
			public int Width { get; set; }
			public int Height { get; set; }
			public Byte[] Buffer { get; set; }
		}

		/// <summary>
		/// One container per channel, all created in the constructor with the same host, port and
		/// password.
		/// </summary>
		private BrynhildrSocketkContainer socketControl;
		private BrynhildrSocketkContainer socketGraphics;
		private BrynhildrSocketkContainer socketSound;
        /// <summary>
        /// Raised after each accepted control reply, with the server width and height from that
        /// reply.
        /// </summary>
        public event Action<int, int> ConnectedSizechange;
		
		public string Host { get; private set; }
		public string Port { get; private set; }
		public string Password { get; private set; }
		public Messenger ControlMessenger { get; private set; }
		public Messenger GraphicsMessenger { get; private set; }
		public Messenger SoundMessenger { get; private set; }

		/// <summary>
		/// Running traffic totals in bytes, read and changed only under lock(this) by the methods
		/// below.
		/// </summary>
		private ulong dataSendCount { get; set; }
		private ulong dataReceiveCount { get; set; }


		public BrynhildrConnectManager(string host, string port, string password)
        {
            const AddressFamily af = AddressFamily.InterNetwork;
            const SocketType st = SocketType.Stream;
            // Protocol value IP (0) lets the system pick the default protocol for a stream socket,
            // which is TCP.
            const ProtocolType pt = ProtocolType.IP;
            
			// sockets
			this.socketControl = new BrynhildrSocketkContainer(af, st, pt);
			this.socketGraphics = new BrynhildrSocketkContainer(af, st, pt);
			this.socketSound = new BrynhildrSocketkContainer(af, st, pt);
			this.socketControl.InitPassword(host, port, password);
			this.socketGraphics.InitPassword(host, port, password);
			this.socketSound.InitPassword(host, port, password);
			this.Host = host;
			this.Port = port;
			this.Password = password;

			// message info
			this.ControlMessenger = new Messenger();
			this.GraphicsMessenger = new Messenger();
			this.SoundMessenger = new Messenger();
		}


		/// <summary>
		/// reset send cound.
		/// </summary>
		public void ResetSendDataCount()
		{
			lock (this) {
				dataSendCount = 0;
			}
		}
		/// <summary>
		/// get send cound.
		/// </summary>
		public ulong GetSendDataCount()
		{
			lock (this) {
				return dataSendCount;
			}
		}
		/// <summary>
		/// set send cound.
		/// </summary>
		public void SetSendDataCount(ulong v)
		{
			lock (this) {
				// Adds v to the running total; callers pass either headerSize or a payload length.
				dataSendCount = Math.Min(dataSendCount + v, UInt64.MaxValue);
			}
		}

		/// <summary>
		/// reset receive cound.
		/// </summary>
		public void ResetReceiveDataCount()
		{
			lock (this) {
				dataReceiveCount = 0;
			}
		}
		/// <summary>
		/// get receive cound.
		/// </summary>
		public ulong GetReceiveDataCount()
		{
			lock (this) {
				return dataReceiveCount;
			}
		}
		/// <summary>
		/// set receive cound.
		/// </summary>
		public void SetReceiveDataCount(ulong v)
		{
			lock (this) {
				dataReceiveCount = Math.Min(dataReceiveCount + v, UInt64.MaxValue);
			}
		}


        /// <summary>
		/// close connect.
		/// </summary>
		private static void Close(ref BrynhildrSocketkContainer socket)
		{
			// The finally block nulls the caller's field even if closing throws.
			try {
				if (socket != null)
					socket.Close();
			}
			finally {
				socket = null;
			}
		}
		/// <summary>
		/// close connect.
		/// </summary>
		public void Close()
		{
			// Closes sound, then graphics, then control: the reverse of the order in which the
			// ticks bring the channels up.
			Close(ref this.socketSound);
			Close(ref this.socketGraphics);
			Close(ref this.socketControl);
		}


        /// <summary>
        /// reset socket
        /// </summary>
		private void ResetSocket(BrynhildrSocketkContainer socket)
		{
            // Locks the container itself, the same lock DisconnectSocket takes, so a reset and a
            // disconnect on one channel cannot interleave.
            lock (socket)
            {
                socket.ResetSocket();
            }
		}

		/// <summary>
		/// Dissconnect socket
		/// </summary>
		private void DisconnectSocket(BrynhildrSocketkContainer socket)
		{
			// reuseSocket true keeps the Socket object usable, so the next tick's Connect can
			// reconnect without a reset; Disconnect also zeroes ConnectedCount, which closes the
			// gate for dependent channels.
			lock (socket) {
				if (socket.Connected)
					socket.Disconnect(reuseSocket: true);
			}
		}

	
		/// <summary>
		/// Bytes in one COM_DATA header (the struct is declared with Size = 256); each header sent
		/// or received is counted with this value.
		/// </summary>
		private readonly ulong headerSize
			= (ulong)Marshal.SizeOf(typeof(BrynhildrDefine.COM_DATA));



		/// <summary>
		/// Performs one control round-trip: connect if needed, send a request built from
		/// controlInput, read one reply header, then store and announce the server size it reports.
		/// </summary>
		public void TickControl(ControlInput controlInput)
        {
			var socket = this.socketControl;
			this.ControlMessenger.Message("[BrynhildrConnectManager.TickControl()] start. ------------------");
            if (!socket.Connected)
			{
				try {
					socket.Connect();
					ControlMessenger.Message("connect.");
                }
				catch(Exception e) {
					ControlMessenger.Message("appear exception!");
					ControlMessenger.Message(e);
					// A failed control connect resets all three sockets, because graphics and
					// sound are gated on control.
					ResetSocket(this.socketControl);
					ResetSocket(this.socketGraphics);
					ResetSocket(this.socketSound);
					ControlMessenger.Message("reset socket.");
				}
			}
			
			if (socket.Connected)
			{
				// Starts from an all-zero struct, so any field not set below is sent as 0.
				var com_data = BrynhildrDefine.COM_DATA.CreateNewObject();
				{
					// for unsafe code. only "0000"(Fix size 4 byte).
					var bytes = System.Text.Encoding.ASCII.GetBytes("0000");
					var copy_sz = 4;
					unsafe
					{
						// ver is a fixed buffer, so its address is used directly as the copy
						// target for the four ASCII bytes.
						Marshal.Copy(bytes, 0, (IntPtr)(com_data.ver), copy_sz);
					}
				}
                
				com_data.data_type = 0x01;
				com_data.thread = 0x01;
				com_data.mode = 0x05;                    // common
				com_data.monitor_no = (sbyte)controlInput.MonitorNo; // caller's screen
				com_data.control = 0x01;
				com_data.zoom = controlInput.VideoZoom;
				// Echoes the size from the previous control reply; both values are 0 on the very
				// first request.
				com_data.image_cx = captureCx;
				com_data.image_cy = captureCy;
				com_data.client_scroll_x = 0;
				com_data.client_scroll_y = 0;
				com_data.video_quality = controlInput.VideoQuarity;

				// control
				if (controlInput.IsControl)
				{
					// control ends up 1 only for mouse movement, while mouse_move is 1 whenever
					// IsControl is set; for example, IsControl true with IsMouseMove false sends
					// control 0 and mouse_move 1.
					if (controlInput.IsMouseMove)
						com_data.control = 1;
					else
						com_data.control = 0;
					
					com_data.mouse_x = controlInput.MouseX;
					com_data.mouse_y = controlInput.MouseY;
					com_data.mouse_left = controlInput.MouseLeft;
					com_data.mouse_right = controlInput.MouseRight;
					com_data.mouse_wheel = controlInput.MouseWheel;
					com_data.mouse_move = 1;
				}
				else
					com_data.mouse_move = 0;
				
				if (controlInput.IsKeyDown)
				{
					com_data.keycode = controlInput.KeyCode;
					com_data.keycode_flg = controlInput.KeyFlg;
					com_data.keydown = 1;
				}
				else {
					com_data.keycode = 0;
					com_data.keycode_flg = 0;
					com_data.keydown = 0;
				}

				// sound
				com_data.sound_type = controlInput.SoundType;
				com_data.sound_capture = controlInput.SoundCapture;
				com_data.sound_quality = controlInput.SoundQuarity;

				
				// send data
				socket.SendData(com_data);
				SetSendDataCount(headerSize);
                
				// recive data
				BrynhildrDefine.COM_DATA? reciveData = socket.ReciveComData();
				// Counted before the reply is checked, so a short or failed read still adds
				// headerSize to the receive total.
				this.SetReceiveDataCount(this.headerSize);
				// Fewer than headerSize bytes before the peer closed means no reply; all three
				// channels are disconnected but stay reusable, so the next TickControl reconnects.
				if (reciveData.HasValue == false)
                {
                    DisconnectSocket(this.socketControl);
					DisconnectSocket(this.socketGraphics);
					DisconnectSocket(this.socketSound);
					return;
				}
				var reciveData_ = reciveData.Value;
				// A reply whose mode is 0 ends the session the same way as a missing reply.
				if (reciveData_.mode == 0)
                {
					DisconnectSocket(this.socketControl);
					DisconnectSocket(this.socketGraphics);
					DisconnectSocket(this.socketSound);
					return;
				}

                // store app
				this.captureCx = reciveData_.server_cx;
				this.captureCy = reciveData_.server_cy;
				if (this.ConnectedSizechange != null)
					this.ConnectedSizechange(this.captureCx, this.captureCy);
                // Each accepted round-trip raises ConnectedCount, which TickGraphics needs above
                // 5; after a fresh connect, that takes six successful ticks.
                socket.AddConnectedCount();
			}
		}

		/// <summary>
		/// Server size from the latest control reply, sent back as image_cx and image_cy; both are
		/// 0 until the first reply.
		/// </summary>
		private int captureCx;
		private int captureCy;

		/// <summary>
		/// Reads one graphics header and its payload. Returns null while control has not passed
		/// more than five round-trips, when nothing is connected, or when any read fails.
		/// </summary>
		public BrynhildrGraphicsBuffer TickGraphics()
		{
			bool canProcess = true;
			canProcess &= this.socketControl.Connected;
			canProcess &= (this.socketControl.ConnectedCount > 5);
			var socket = this.socketGraphics;
			if (canProcess == false)
				return null;
			
			this.GraphicsMessenger.Message("[BrynhildrConnectManager.TickGraphics()] start. ------------------");
			if (!socket.Connected)
			{
				try {
					socket.Connect();
					this.GraphicsMessenger.Message("connect.");
                }
				catch(Exception e) {
					this.GraphicsMessenger.Message("appear exception!");
					this.GraphicsMessenger.Message(e);
					// Only the graphics socket is reset here, unlike in TickControl.
					ResetSocket(socket);
					this.GraphicsMessenger.Message("reset socket.");
				}
			}

			if (socket.Connected)
			{
				BrynhildrDefine.COM_DATA? reciveData = socket.ReciveComData();
				// A failed header read disconnects graphics and sound but leaves control
				// connected.
				if (reciveData.HasValue == false) {
					DisconnectSocket(this.socketGraphics);
					DisconnectSocket(this.socketSound);
					return null;
				}
				this.SetReceiveDataCount(this.headerSize);
				var reciveData_ = reciveData.Value;
				var imageCx = reciveData_.image_cx;
				var imageCy = reciveData_.image_cy;
				var serverCx = reciveData_.server_cx;
				var serverCy = reciveData_.server_cy;
				var data_size = reciveData_.data_size;
				// The #,# format groups thousands (1920 prints as 1,920) and prints an empty
				// string for 0.
				this.GraphicsMessenger.Message(string.Format("image_cx({0:#,#})", imageCx));
				this.GraphicsMessenger.Message(string.Format("image_cy({0:#,#})", imageCy));
				this.GraphicsMessenger.Message(string.Format("server_cx({0:#,#})", serverCx));
				this.GraphicsMessenger.Message(string.Format("server_cy({0:#,#})", serverCy));
				this.GraphicsMessenger.Message(string.Format("data_size({0:#,#})", data_size));
				if (data_size < 0) {
					DisconnectSocket(this.socketGraphics);
					DisconnectSocket(this.socketSound);
					return null;
				}
				// A data_size of 0 gives an empty buffer; Receive then returns 0, which passes the
				// check below, so a zero-length result is returned.
				Byte[] buffer = new Byte[data_size];
				// Receive stops early only when the peer closes, so a short count means the stream
				// ended partway through the payload.
				if (socket.Receive(buffer) < data_size) {
					DisconnectSocket(this.socketGraphics);
					DisconnectSocket(this.socketSound);
					return null;
				}
				socket.AddConnectedCount();

				// update traffic count.
				this.SetReceiveDataCount((ulong)data_size);

				var result = new BrynhildrGraphicsBuffer();
				// Dimensions are taken from image_cx and image_cy, not from server_cx and
				// server_cy.
				result.Width = imageCx;
				result.Height = imageCy;
				result.Buffer = buffer;
				return result;
            }

			return null;
		}

		/// <summary>
		/// Reads one sound header and its payload, gated on the graphics socket having more than
		/// five round-trips. The payload is counted as traffic and then dropped, and this method
		/// does not raise the sound socket's ConnectedCount.
		/// </summary>
		public void TickSound()
        {
			bool can = true;
			can &= this.socketGraphics.Connected;
			can &= this.socketGraphics.ConnectedCount > 5;
			var socket = this.socketSound;
			if (can == false)
				return;
			
			this.SoundMessenger.Message("[BrynhildrConnectManager.TickSound()] start. ------------------");
			if (!socket.Connected)
			{
				try {
					socket.Connect();
					this.SoundMessenger.Message("connect.");
                }
				catch(Exception e) {
					this.SoundMessenger.Message("appear exception!");
					this.SoundMessenger.Message(e);
					ResetSocket(socket);
					this.SoundMessenger.Message("reset socket.");
				}
				
			}

			if (socket.Connected)
			{
				BrynhildrDefine.COM_DATA? receiveData = socket.ReciveComData();
                // Only the sound socket is disconnected on failure; control and graphics are left
                // as they are.
                if (receiveData.HasValue == false) {
                    DisconnectSocket(this.socketSound);
                    return;
                }
					
				this.SetReceiveDataCount(this.headerSize);

				var receiveData_ = receiveData.Value;
				// Widened to long for the buffer length and the log line.
				long soundSize = receiveData_.data_size;
				this.SoundMessenger.Message(string.Format("samplerate({0:#,#})", receiveData_.samplerate));
				this.SoundMessenger.Message(string.Format("sound_size({0:#,#}L ({1:#,#}))", soundSize, receiveData_.data_size));
				if (receiveData_.data_size < 0) {
					DisconnectSocket(this.socketSound);
					return;
				}
				Byte[] buffer = new Byte[soundSize];
				// Draining the payload keeps the stream aligned on the next header; the bytes
				// themselves are not used.
				socket.Receive(buffer);

				// update traffic count.
				this.SetReceiveDataCount((ulong)soundSize);
			}
		}
	}
}
