using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace CsBrynhildrLib.Net
{
	/// <summary>
	/// Brynhildr Protocol Define.
	/// </summary>
	public static class BrynhildrDefine
	{
		/// <summary>
		/// Size = 256 fixes the header length on the wire. SendData, ReciveComData and headerSize
		/// all use the marshaled size, so fields must keep their order and types to stay at the
		/// listed offsets.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Size = 256)] // size of struct
		public unsafe struct COM_DATA
		{
            public sbyte data_type;					// 0		押したキー1押したマウス2コントロールフラグ3
			public sbyte thread;					// 1		接続スレッド			1	同期1非同期2
			/// <summary>
			/// Reserved fillers hold later fields at their protocol offsets; resizing one shifts
			/// everything after it.
			/// </summary>
			private fixed sbyte filler_1[1];		// 2                            1   reserved
			public sbyte sound_type;				// 3		PCM1ADPCM2ADPCM44
			public Int32 encryption;				// 4		暗号化フラグ			4
			public Int32 data_size;					// 8		データサイズ			4
			private fixed sbyte filler_2[4];		// 12                           4   reserved
			/// <summary>
			/// Holds the encoded password: exactly 16 bytes, matching the 16 chars InitPassword
			/// always produces.
			/// </summary>
			public fixed sbyte check_digit_enc[16];	// 16		文字列暗号化			16	エンコードテキスト
			public Int32 check_digit;				// 32							4	文字列暗号計算結果
			public fixed sbyte ver[4];				// 36		アルゴリズムバージョン	4	0002以上はCheckDigit_encを使う
			public Int32 samplerate;				// 40		サンプリングレート			Server→Client
			public Int32 image_cx;					// 44		画像幅					4	Server→Client
			public Int32 image_cy;					// 48		画像高さ				4	Server→Client
			public Int32 server_cx;					// 52		サーバ解像度X			4	Server→Client
			public Int32 server_cy;					// 56		サーバ解像度Y			4	Server→Client
			public Int32 control;					// 60		コントロールフラグ
			public Int32 mouse_move;				// 64		マウス移動フラグ
			public Int32 mouse_x;					// 68		マウスX					4	〃
			public Int32 mouse_y;					// 72		マウスY					4	〃
			public sbyte mouse_left;				// 76		マウス左ボタン			1	〃
			public sbyte mouse_right;				// 77		マウス右ボタン			1	〃
			private fixed sbyte filler_3[1];		// 78							1   reserved
			public sbyte mouse_wheel;				// 79		マウスホイール			1	〃
			public sbyte keycode;					// 80		キー押下				1	〃
			public sbyte keycode_flg;				// 81		ビットフラグ			1	0:extend,1:alt,2:shift,3:ctrl
			private fixed sbyte filler_4[2];		// 82                           2   reserved
			public sbyte monitor_no;				// 84		制御スクリーン番号
			public sbyte monitor_count;				// 85						1	接続スクリーン数
			private fixed sbyte filler_5[3];		// 86                           3   reserved
			public Int32 sound_capture;				// 88		0:通常1:録音			4	〃
			private fixed sbyte filler_6[40];		// 92                           40  reserved
			public Int32 keydown;					// 132		キーダウンフラグ		4	〃
			public Int32 video_quality;				// 136		映像圧縮率				4	1:高圧縮4:中圧縮7:低圧縮
			private fixed sbyte	filler_7[40];		// 140                          40  reserved
			public Int32 client_scroll_x;			// 180		クライアント表示位置X	4	ズーム解除時のエミュレート表示位置
			public Int32 client_scroll_y;			// 184		クライアント表示位置Y	4	ズーム解除時のエミュレート表示位置
			private fixed sbyte	filler_8[24];		// 188                          24  reserved
			public double zoom;						// 212		ズーム					8	0.75/1.0/1.5/2.0/3.0/5.0/10.0
			private fixed sbyte filler_9[4];		// 220                          4   reserved
			public Int32 mode;						// 224		接続するカテゴリ		4	1:制御2:プレビュー3:サウンド
			public Int32 sound_quality;				// 228							4	音声圧縮 1:非圧縮2:LOW 7:MIDDLE 10:HIGH
			private fixed sbyte	filler_10[20];		// 232                          20  reserved


			/// <summary>
			/// Create new COM_DATA.
			/// </summary>
			public static unsafe COM_DATA CreateNewObject()
			{
				// Reads a zeroed 256-byte buffer as the struct, so every field, reserved bytes
				// included, starts at zero. Callers then set only what they need.
				var sz = Marshal.SizeOf(typeof(COM_DATA));
				var bytes = new Byte[sz];
				fixed (Byte* p = bytes)
				{
					return *(COM_DATA*)p;
				}
			}
		}
	}
}
