/*
 * Talks to the first FT3XX device through the FTDI D3XX library: the constructor opens device 0,
 * and if that fails the command, read and streaming methods return at once with false, 0 or
 * nothing. Commands go out as 4-byte writes on pipe 2. Line data comes in on pipe 0x82 as
 * transfers of width × bytes per pixel plus a 12-byte header, and EnableStreaming uses the same
 * sizes that Read requests.
 */
using FTD3XX_NET;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace fps1000
{
	public class UsbDriver
	{
		Stopwatch _sw;
		FTDI _ftd = new FTDI();
		bool _initialised = false;
		bool _isStreaming;

		List<int> addresses = new List<int>();
		int[] _buffer = new int[10000];
		object _lock = new object();
		// Kept for the whole read, so that WaitUsbReceived waits for the read that ReadAsync began.
		NativeOverlapped _overlapped;

		public UsbDriver()
		{
			_sw = new Stopwatch();

			FTDI.FT_STATUS status = _ftd.OpenByIndex(0);
			if (status == FTDI.FT_STATUS.FT_OK)
			{
				_initialised = true;
			}				
		}

		public List<int> Addresses { get { return addresses; } }

		/// <summary>
		/// Sends the command byte and the low 24 bits of the parameter, little-endian: 0x2D0500
		/// goes out as 0x00, 0x05, 0x2D. Returns true only when all 4 bytes were written.
		/// </summary>
		public bool SendCommand(byte command, int parameter)
		{
			if (!_initialised)
				return false;

			uint written = 0;

			byte p0 = (byte)(parameter & 0xff);
			byte p1 = (byte)((parameter >> 8) & 0xff);
			byte p2 = (byte)((parameter >> 16) & 0xff);
			byte[] cmdBuffer = { command, p0, p1, p2 };

			FTDI.FT_STATUS status = _ftd.WritePipe(2, cmdBuffer, 4, ref written);

			return status == FTDI.FT_STATUS.FT_OK && written == 4;
		}

		public int[] ReadBuffer { get { return _buffer; } }

		public int Read(byte[] buffer, int width, int bytesPerPixel)
		{
			if (!_initialised)
				return 0;

			uint received = 0;			
			// A failed read flushes the pipe before returning 0.
			FTDI.FT_STATUS status = _ftd.ReadPipe(0x82, buffer, (uint)(width * bytesPerPixel) + 12, ref received);
			if (status != FTDI.FT_STATUS.FT_OK)
			{
				_ftd.FlushPipe(0x82);
				return 0;
			}

			// The line index is the low 12 bits of header bytes 4–5.
			int line = (buffer[4] + (buffer[5] << 8)) & 0xfff;
			int frame = (buffer[6] + (buffer[7] << 8)) & 0xfff0;
			int frame2 = (buffer[8] + (buffer[9] << 8)) & 0xfff;
			int frame3 = (buffer[10] + (buffer[11] << 8)) & 0xfff;

			int counter = (frame >> 4) + (frame2 << 8) + (frame3 << 20);
			Frame = counter / 720;

			return line;
		}

		public int Frame { get; private set; }

		public void EnableStreaming(bool enable, int width, int bytesPerPixel)
		{
			if (!_initialised)
				return;
			// Repeating the current state does nothing, so the stream pipe is reconfigured only on
			// a change.
			if (enable == _isStreaming)
				return;

			_isStreaming = enable;

			if (enable)
				_ftd.SetStreamPipe(0x82, (uint)(width * bytesPerPixel) + 12);
			else
				_ftd.ClearStreamPipe(0x82);
		}

		public int ReadAsync(byte[] buffer, int width, int bytesPerPixel)
		{
			if (!_initialised)
				return 0;

			uint received = 0;
			_ftd.ReadPipeAsync(0x82, buffer, (uint)(width * bytesPerPixel) + 12, ref received, ref _overlapped);
			// The header holds the line index only once the transfer has arrived.
			WaitUsbReceived();

			int line = (buffer[4] + (buffer[5] << 8)) & 0xfff;

			return line;
		}

		public void WaitUsbReceived()
		{
			uint read = 0;
			_ftd.WaitAsync(ref _overlapped, ref read, true);
		}
	}
}
