/*
 * Wraps one Socket with fixed connection settings, a 16-character padded password, and a count of
 * successful exchanges that callers raise after each one. Connect, Disconnect, Close and
 * ResetSocket manage the socket's lifetime: Close drops it, ResetSocket builds a fresh one, and
 * Disconnect keeps it reusable. SendData stamps a password check into a copy of the COM_DATA
 * header and writes its raw 256-byte layout. ReciveComData reads that layout back, and Send and
 * Receive loop until a whole buffer has moved.
 */
using System;
using System.Linq;
using System.Net.Sockets;

namespace CsBrynhildrLib.Net
{
	public class BrynhildrSocketkContainer
	{
		public AddressFamily AddressFamily { get; private set; }
		public SocketType SocketType { get; private set; }
		public ProtocolType ProtocolType { get; private set; }

		public string Host { get; private set; }
		public string Port { get; private set; }
		public string Pass { get; private set; }

		public int ConnectedCount { get; private set; }

		/// <summary>
		/// Sixteen chars set by InitPassword; SendData encodes one char into each check_digit_enc
		/// slot.
		/// </summary>
		private char[] passwordChars;

		private Socket Socket { get; set; }
		/// <summary>
		/// False after Close, because Socket is then null.
		/// </summary>
		public bool Connected { get { return Socket != null && Socket.Connected; } }
		

		public BrynhildrSocketkContainer(
			AddressFamily addressFamily,
			SocketType socketType,
			ProtocolType protocolType
			)
		{
			this.AddressFamily = addressFamily;
			this.SocketType = socketType;
			this.ProtocolType = protocolType;
			this.ConnectedCount = 0;
			this.InitSocket();
			this.InitPassword(null, null, null);
		}

		public void InitPassword(
			string host,
			string port,
			string pass
			)
		{
			// Pads to 16 chars with '@' and truncates longer input: "abc" becomes abc followed by
			// 13 '@', and a 20-char password keeps its first 16.
			var chars = new Char[16];
			for (int i = 0; i < chars.Length; ++i)
				chars[i] = '@';
			if (String.IsNullOrEmpty(pass) == false)
			{
				var chars2 = pass.ToCharArray();
				Array.Copy(chars2, chars, Math.Min(chars2.Length, chars.Length));
			}
			this.Host = host;
			this.Port = port;
			this.Pass = pass;
			this.passwordChars = chars;
		}

		/// <summary>
        /// Create new socket object.
		/// </summary>
		private void InitSocket()
        {
			this.Socket = new Socket(
				this.AddressFamily,
				this.SocketType,
				this.ProtocolType
				);
			// Ten-second send and receive timeouts; a blocking Send or Receive that runs past them
			// throws a SocketException.
			this.Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 10000);
            this.Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 10000);
		}
		
        /// <summary>
		/// Reset socket object.
		/// </summary>
		public void ResetSocket()
        {
			// A fresh socket is needed after Close or after a timed-out Connect, because a closed
			// Socket cannot be reused.
			this.Close();
			this.InitSocket();
		}
		
		/// <summary>
		/// Start connection.
		/// </summary>
		public void Connect()
        {
            // Zeroed first so that dependent channels stay gated until new exchanges succeed.
            ConnectedCount = 0;
			IAsyncResult conAr = Socket.BeginConnect(Host, int.Parse(Port), null, null);
            // Waits at most 10 seconds. On timeout the socket is closed and a SocketException with
            // the timed-out code 10060 is thrown, so the caller must reset before retrying.
            if (!conAr.AsyncWaitHandle.WaitOne(10000))
            {
                Socket.Close();
                throw new SocketException(10060);
            }
			Socket.EndConnect(conAr); // throws when the host refused or was unreachable.
		}

		/// <summary>
        /// Closing connection.
		/// </summary>
        /// <param name="reuseSocket">whether reuse socket object. must set true it.</param>
		public void Disconnect(bool reuseSocket)
        {
			this.Socket.Disconnect(reuseSocket);
            this.ConnectedCount = 0;
		}
        
        /// <summary>
		/// Close connection this object.
		/// </summary>
		public void Close()
        {
			if (this.Socket != null) {
				// Shutdown errors are ignored so that Close still closes and nulls the socket.
				try {
					if (this.Socket.Connected == true)
						this.Socket.Shutdown(SocketShutdown.Both);
				}
				catch {
				}
				this.Socket.Close();
			}
			this.Socket = null;
			this.ConnectedCount = 0;
		}


		public int Send(Byte[] buffer)
        {
			// Sends in chunks of at most 1 MiB and loops because Socket.Send may send fewer bytes
			// than asked; for example, 2.5 MiB takes at least three calls.
			const int BufSize = 1024*1024;
			var sum_length = 0;
			while (sum_length < buffer.Length)
			{
				int sendlength = Math.Min(buffer.Length - sum_length, BufSize);
				int length = this.Socket.Send(buffer, sum_length, sendlength, SocketFlags.None);
				sum_length += length;
			}
			return sum_length;
		}

		public int Receive(Byte[] buffer)
        {
			const int BufSize = 1024*1024;
			var sum_length = 0;
			while (sum_length < buffer.Length)
			{
				var receiveLength = Math.Min(buffer.Length - sum_length, BufSize);
				var length = this.Socket.Receive(buffer, sum_length, receiveLength, SocketFlags.None);
				// A return of 0 means the peer closed; the bytes read so far are returned so
				// callers can compare the count to the buffer length.
				if (length <= 0)
					break;
				sum_length += length;
			}
			return sum_length;
		}
		
		
		
		public void AddConnectedCount()
        {
			// Capped at 1000 so the count stays bounded; the gates in the manager only compare it
			// against 5.
			if (this.ConnectedCount < 1000)
				this.ConnectedCount += 1;
		}
		
		public unsafe void SendData(
			Net.BrynhildrDefine.COM_DATA com_data
			)
        {
            // hash is data_type plus the low 16 bits of data_size. A control request (data_type 1,
            // data_size 0) gives hash 1, so check_digit becomes ~1 = -2.
            int sendDatasize = com_data.data_type + (com_data.data_size & 0xFFFF);
			int hash = sendDatasize;
            
			// encode password
			com_data.encryption = 0;
			com_data.check_digit = ~hash;
			for (int i = 0; i < this.passwordChars.Length; ++i)
			{
				// Each slot holds the complemented char plus i times ~check_digit (that is, i
				// times hash), truncated to 8 bits. With hash 1, a '@' (0x40) in slot 2 gives
				// 0xFFBF + 2 = 0xFFC1, stored as 0xC1.
				char s = (char)(~this.passwordChars[i]);
				s += (char)(i * ~com_data.check_digit);
				com_data.check_digit_enc[i] = (sbyte)s;
			}

			// com_data is a by-value copy, so the check fields written above do not reach the
			// caller's struct; the pointer write copies its exact memory layout into the byte
			// array.
			var sz = System.Runtime.InteropServices.Marshal.SizeOf(typeof(BrynhildrDefine.COM_DATA));
			var sendData = new Byte[sz];
			fixed (Byte* p = sendData)
			{
				*(BrynhildrDefine.COM_DATA*)p = com_data; // for unsafe code.
			}

			Send(sendData);
		}

		public unsafe BrynhildrDefine.COM_DATA? ReciveComData()
		{
			var sz = System.Runtime.InteropServices.Marshal.SizeOf(typeof(BrynhildrDefine.COM_DATA));
			var reciveData = new Byte[sz];
			// Returns null when fewer than the header size in bytes arrive before the peer closes.
			if (Receive(reciveData) < sz)
				return null;
			fixed (Byte* p = reciveData)
			{
				// Reinterprets the bytes in the struct's memory layout, with no byte-order
				// conversion.
				return *(BrynhildrDefine.COM_DATA*)p; // for unsafe code.
			}
		}
	}
}
