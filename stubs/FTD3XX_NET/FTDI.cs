// Stand-in for FTDI's FTD3XX_NET wrapper and the camera behind it, so that the program builds,
// starts and runs without the device. It holds only what UsbDriver calls. With the camera
// attached, FTDI's FTD3XX_NET.dll is referenced in its place.
using System;
using System.Collections.Generic;
using System.Threading;

namespace FTD3XX_NET
{
	public class FTDI
	{
		public enum FT_STATUS
		{
			FT_OK
		}

		public const int LINES = 360;
		public const int LINE_BYTES = 3840;
		const int HEADER_BYTES = 12;
		const int FRAME_PAUSE_MS = 20;

		/// <summary>
		/// Every command written to the camera, 4 bytes each, in order.
		/// </summary>
		public static List<byte[]> Commands = new List<byte[]>();

		/// <summary>
		/// The payload of each transfer line the camera sends; a caller may fill it. It starts as a
		/// plain ramp.
		/// </summary>
		public static byte[][] Lines = new byte[LINES][];

		int _line;

		static FTDI()
		{
			for (int i = 0; i < LINES; i++)
			{
				Lines[i] = new byte[LINE_BYTES];
				for (int x = 0; x < LINE_BYTES; x++)
					Lines[i][x] = (byte)(x / 15);
			}
		}

		public FT_STATUS OpenByIndex(uint index)
		{
			return FT_STATUS.FT_OK;
		}

		public FT_STATUS WritePipe(byte pipe, byte[] buffer, uint length, ref uint written)
		{
			byte[] command = new byte[length];
			Array.Copy(buffer, command, length);
			Commands.Add(command);
			written = length;
			return FT_STATUS.FT_OK;
		}

		/// <summary>
		/// Hands out the next line: a 12-byte header with the line index in bytes 4 and 5, then its
		/// payload, cut to the buffer and to the length asked for. Like a camera in live view, it
		/// pauses between frames.
		/// </summary>
		public FT_STATUS ReadPipe(byte pipe, byte[] buffer, uint length, ref uint received)
		{
			if (_line == 0)
				Thread.Sleep(FRAME_PAUSE_MS);
			int count = Math.Min((int)length, buffer.Length);
			byte[] header = new byte[HEADER_BYTES];
			header[4] = (byte)(_line & 0xff);
			header[5] = (byte)(_line >> 8);
			Array.Copy(header, buffer, Math.Min(HEADER_BYTES, count));
			if (count > HEADER_BYTES)
				Array.Copy(Lines[_line], 0, buffer, HEADER_BYTES, Math.Min(LINE_BYTES, count - HEADER_BYTES));
			received = (uint)Math.Min(count, HEADER_BYTES + LINE_BYTES);
			_line = (_line + 1) % LINES;
			return FT_STATUS.FT_OK;
		}

		public FT_STATUS ReadPipeAsync(byte pipe, byte[] buffer, uint length, ref uint received, ref NativeOverlapped overlapped)
		{
			return ReadPipe(pipe, buffer, length, ref received);
		}

		public FT_STATUS WaitAsync(ref NativeOverlapped overlapped, ref uint received, bool wait)
		{
			return FT_STATUS.FT_OK;
		}

		public FT_STATUS FlushPipe(byte pipe)
		{
			return FT_STATUS.FT_OK;
		}

		public FT_STATUS SetStreamPipe(byte pipe, uint size)
		{
			return FT_STATUS.FT_OK;
		}

		public FT_STATUS ClearStreamPipe(byte pipe)
		{
			return FT_STATUS.FT_OK;
		}
	}
}
