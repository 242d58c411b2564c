/*
 * Checks library parts without a live server: GetBitString formatting, Messenger dispatch by
 * argument type, the manager's traffic counters and the marshaled layout of COM_DATA.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CsBrynhildrLib.Commons;
using CsBrynhildrLib.Net;
using CsBrynhildrLib.Utils;
using Xunit;

namespace CsBrynhildrLib.Tests
{
	public class LibraryTests
	{
		[Fact]
		public void BitStringKeepsLow32BitsOfNegativeIntAndSeparatesGroups()
		{
			// For -1 with 36 digits, only the low 32 bits are set, so the top four are 0; digits
			// group in fours from the right, so 21 in 6 digits gives "01-0101".
			Assert.Equal("0000-1111-1111-1111-1111-1111-1111-1111-1111", StringUtils.GetBitString(-1, 36));
			Assert.Equal("01-0101", StringUtils.GetBitString(21, 6));
		}

		[Fact]
		public void MessengerHandsEachKindToItsOwnHandler()
		{
			var got = new List<string>();
			var messenger = new Messenger();
			// With no handler set, a message is dropped without throwing.
			messenger.Message("no handler");
			messenger.Message(new Exception("no handler"));
			messenger.OutputStringMessage = s => got.Add("string " + s);
			messenger.OutputObjectMessage = o => got.Add("object " + o);
			messenger.OutputExceptionMessage = e => got.Add("exception " + e.Message);
			messenger.Message("a");
			// The cast picks the object overload, so 42 reaches OutputObjectMessage.
			messenger.Message((object)42);
			messenger.Message(new Exception("b"));
			Assert.Equal(new[] { "string a", "object 42", "exception b" }, got);
		}

		[Fact]
		public void TrafficCountersAddAndReset()
		{
			// No tick is made, so nothing connects and the counters only hold what the test sets.
			var manager = new BrynhildrConnectManager("127.0.0.1", "1", "pass");
			// Set adds to the count: 256 + 10 = 266.
			manager.SetSendDataCount(256);
			manager.SetSendDataCount(10);
			manager.SetReceiveDataCount(7);
			Assert.Equal(266UL, manager.GetSendDataCount());
			Assert.Equal(7UL, manager.GetReceiveDataCount());
			// Each reset clears only its own counter.
			manager.ResetSendDataCount();
			Assert.Equal(0UL, manager.GetSendDataCount());
			Assert.Equal(7UL, manager.GetReceiveDataCount());
			manager.ResetReceiveDataCount();
			Assert.Equal(0UL, manager.GetReceiveDataCount());
		}

		[Fact]
		public void ComDataHasTheWireLayout()
		{
			var type = typeof(BrynhildrDefine.COM_DATA);
			Assert.Equal(256, Marshal.SizeOf(type));
			var offsets = new Dictionary<string, int> {
				{ "data_size", 8 }, { "check_digit_enc", 16 }, { "check_digit", 32 }, { "ver", 36 },
				{ "server_cx", 52 }, { "mouse_x", 68 }, { "sound_capture", 92 }, { "zoom", 216 }, { "mode", 228 },
			};
			foreach (var offset in offsets)
				Assert.Equal((offset.Key, offset.Value), (offset.Key, Marshal.OffsetOf(type, offset.Key).ToInt32()));
		}
	}
}
