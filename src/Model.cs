/*
 * Runs a USB-attached camera: commands go out through UsbDriver, and two background threads
 * started by the constructor turn streamed lines into displayable frames. The receive thread
 * unpacks each transfer into one of two raw 16-bit save buffers. When a frame's last line arrives,
 * it waits for the render thread to finish the previous frame, passes over the frame number and
 * switches to the other buffer. The render thread turns the matching save buffer into a
 * 4-byte-per-pixel frame buffer and raises BufferAvailable; while saving, it also writes a DNG
 * file before letting the receive thread go on. The public On* methods send commands and set Mode,
 * which decides how frame numbers advance.
 */
using FTD3XX_NET;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace fps1000
{
	public class Model
	{
		Mode _mode;

		/// <summary>
		/// Raised on the render thread once per frame; startLine and height give the rows of
		/// displayBuffer that were filled, and filename is empty unless Mode is Save.
		/// </summary>
		public delegate void Fps1000Event(byte[] displayBuffer, int frame, int startLine, int height, SaveFormat saveFormat, string filename);

		byte COMMAND_STOP = 100;
		byte COMMAND_PLAY = 101;
		byte COMMAND_SAVE = 104;
		byte COMMAND_PAUSE = 106;
		byte COMMAND_RECORD = 102;
		byte COMMAND_ERASE = 200;
		byte COMMAND_MOVE_TO = 110;
		byte COMMAND_RESUME = 111;
		byte COMMAND_CUT_IN = 112;
		byte COMMAND_CUT_OUT = 114;
		byte COMMAND_FOCUS = 115;
		byte COMMAND_SET_RESOLUTION = 202;
		byte COMMAND_SET_PLAYBACK_DELAY = 220;
		byte COMMAND_SET_ISO = 255;

		/// <summary>
		/// Both values are sent as the parameter of the playback-delay command; OnSave(string) also
		/// sleeps for PLAYBACK_DELAY_SAVE milliseconds after stopping.
		/// </summary>
		int PLAYBACK_DELAY_PLAY = 4000;
		int PLAYBACK_DELAY_SAVE = 10;

		UsbDriver _usb = new UsbDriver();
		Dng _dng = new Dng();

		int _currentFrame = 0;
		/// <summary>
		/// Display buffers with 4 bytes per pixel, sized for the largest resolution so a resolution
		/// change never reallocates them; the render thread fills them in turn.
		/// </summary>
		static byte[] _frameBuffer1;
		static byte[] _frameBuffer2;
		
		/// <summary>
		/// Raw buffers holding one 12-bit sample per pixel in two little-endian bytes, filled
		/// alternately by the receive thread; the row stride depends on the decoder, MAX_WIDTH
		/// unbinned and _width binned.
		/// </summary>
		static byte[] _saveBuffer1;
		static byte[] _saveBuffer2;
		/// <summary>
		/// Sized to the current resolution and recreated whenever it changes, so a DNG gets exactly
		/// the visible rows.
		/// </summary>
		static byte[] _dngSaveBuffer;

		/// <summary>
		/// Both ids start at 0 and flip once per frame: the receive id after a frame is handed
		/// over, the render id after it is rendered. The render thread therefore always reads the
		/// pair the receive thread just finished.
		/// </summary>
		int _receiveBufferId;
		int _renderBufferId;
		/// <summary>
		/// Holds one USB transfer: the driver reads 12 header bytes plus 960 × 4 pixel bytes, 3852
		/// bytes in all, and this buffer holds 3872.
		/// </summary>
		static byte[] _lineBuffer;

		int _recordFrameNumber;
		int _playFrameNumber;
		bool _focus;
		int _lastAddress = 0;
		bool _running = true;

		string _savePath;

		int VIDEO_TRANSFER_LINE_WIDTH = 640;
		int _width = 1280;
		int _height = 720;
		int MAX_WIDTH = 1280;
		int MAX_HEIGHT = 720;
		int BYTES_PER_PIXEL = 4;
		int MAX_FRAMES = 120000;

		List<int> _addresses = new List<int>();
		int _xres = 1280;
		int _yres = 720;

		/// <summary>
		/// _receivedFrame wakes the render thread when a whole frame is decoded; _renderedFrame
		/// lets the receive thread hand over the next one only after rendering finished, so neither
		/// thread touches a buffer pair the other is still using.
		/// </summary>
		AutoResetEvent _receivedFrame = new AutoResetEvent(false);
		AutoResetEvent _renderedFrame = new AutoResetEvent(false);

		/// <summary>
		/// Set by the render thread before each Parallel.For so the per-row callbacks read the same
		/// pair; _saveFrame is written by the receive thread just before it signals _receivedFrame.
		/// </summary>
		byte[] _renderFrameBuffer;
		byte[] _renderSaveBuffer;
		int _saveFrame;

		// Startup

		public Model()
		{
			this.Mode = Mode.LiveView;
			MaxFrames = MAX_FRAMES;
			Monochrome = false;
			this.SaveFormat = fps1000.SaveFormat.DNG;

			// Starts with the whole frame range selected; these calls send commands, which relies
			// on _usb having been built by its field initializer first.
			OnCutIn(1);
			OnCutOut(MaxFrames);

			// A width of 960 at 4 bytes per pixel sets the stream pipe to the same 3852-byte
			// transfers that Read requests.
			_usb.EnableStreaming(true, VIDEO_TRANSFER_LINE_WIDTH * 3 / 2, BYTES_PER_PIXEL);
			_frameBuffer1 = new byte[4 * MAX_HEIGHT * MAX_WIDTH];
			_frameBuffer2 = new byte[4 * MAX_HEIGHT * MAX_WIDTH];
			_lineBuffer = new byte[BYTES_PER_PIXEL * VIDEO_TRANSFER_LINE_WIDTH * 3 / 2 + 32];

			_saveBuffer1 = new byte[2 * MAX_HEIGHT * MAX_WIDTH];
			_saveBuffer2 = new byte[2 * MAX_HEIGHT * MAX_WIDTH];
			CreateDNGSaveBuffer();

			// The camera starts in live view, so the slow playback delay is set here; a save
			// switches to the short delay.
			SendCommand(COMMAND_SET_PLAYBACK_DELAY, PLAYBACK_DELAY_PLAY);

			// Both threads are background threads, so they don't keep the process alive; Close
			// only clears _running, which each loop checks once per pass.
			_usbThread = new Thread(UsbReceiveThread);
			_usbThread.Priority = ThreadPriority.Highest;
			_usbThread.IsBackground = true;
			_usbThread.Start();

			_renderThread = new Thread(FrameBufferRenderThread);
			_renderThread.Priority = ThreadPriority.Highest;
			_renderThread.IsBackground = true;
			_renderThread.Start();			
		}

		public void Close()
		{
			_running = false;
		}

		void CreateDNGSaveBuffer()
		{
			_dngSaveBuffer = new byte[2 * _height * _width];
		}

		public int MaxFrames { get; private set; }
		public int CutIn { get; private set; }
		public int CutOut { get; private set; }
		public bool Monochrome { get; set; }
		public SaveFormat SaveFormat { get; set; }
		public bool SaveDNG { get; set; }

		/// <summary>
		/// Widths other than 1280 pair with a 360-row sensor area, as GetStartLine and the decoder
		/// choice show.
		/// </summary>
		public bool Binned { get { return _width < 1280; } }

		public Mode Mode
		{
			get
			{
				return _mode;
			}
			set
			{
				_mode = value;
				OnModelChanged();
			}
		}

		void OnModelChanged()
		{
			if (ModelChanged != null)
				ModelChanged(this, EventArgs.Empty);
		}

		public int Width
		{
			get
			{
				return _width;
			}
			set
			{
				// Changing width forces height to 720 at full width or 360 otherwise through the
				// Height setter, which itself sends the resolution, waits and clears; the same
				// steps then run again here. For example, going from 1280×720 to 640 sends 640×360
				// twice, while an unchanged height makes Height return early.
				if (_width == value)
					return;
				_width = value;

				if (_width == 1280)
					Height = 720;
				else
					Height = 360;

				SetResolution(_width, _height);
				Thread.Sleep(2000);
				// Clearing wipes rows left from the previous resolution, since later frames may
				// fill fewer rows of the same buffers.
				ClearFrameBuffer();

				CreateDNGSaveBuffer();
			}
		}

		public int Height
		{
			get
			{
				return _height;
			}
			set
			{
				if (_height == value)
					return;

				_height = value;
				SetResolution(_width, _height);
				Thread.Sleep(2000);
				ClearFrameBuffer();
				CreateDNGSaveBuffer();
			}
		}

		void ClearFrameBuffer()
		{
			Array.Clear(_saveBuffer1, 0, 2 * MAX_HEIGHT * MAX_WIDTH);
			Array.Clear(_saveBuffer2, 0, 2 * MAX_HEIGHT * MAX_WIDTH);
			Array.Clear(_frameBuffer1, 0, 4 * MAX_HEIGHT * MAX_WIDTH);
			Array.Clear(_frameBuffer2, 0, 4 * MAX_HEIGHT * MAX_WIDTH);
		}

		void SetResolution(int width, int height)
		{
			// Frame capacity scales with the pixel reduction using integer division: 640×360 gives
			// 120000 × 2 × 2 = 480000, and 1280×240 gives 120000 × 1 × 3 = 360000.
			MaxFrames = MAX_FRAMES * (1280 / width) * (720 / height);
			// Width sits in the low 12 bits and height above it; 1280×720 packs to 1280 + (720 <<
			// 12) = 0x2D0500, which fits the 24 bits UsbDriver.SendCommand transmits.
			SendCommand(COMMAND_SET_RESOLUTION, width + (height << 12));
			OnModelChanged();
		}

		/// <summary>
		/// Looked up from the current width and height; heights not listed fall back to 1000 at
		/// full width and 4000 otherwise, so 640×360 gives 4000.
		/// </summary>
		public int FrameRate
		{
			get
			{
				switch (_width)
				{
					case 1280:
						switch (_height)
						{
							case 60:
								return 8000;
							case 120:
								return 5000;
							case 180:
								return 4000;
							case 240:
								return 3000;
							case 360:
								return 2000;
							case 480:
								return 1500;
							default:
								return 1000;
						}
					default:
						switch (_height)
						{
							case 60:
								return 20000;
							case 120:
								return 10000;
							case 180:
								return 8000;
							default:
								return 4000;
						}
				}
			}
		}

		public int BytesPerPixel { get { return BYTES_PER_PIXEL; } }

		public void EnableStreaming(bool enable)
		{
			_usb.EnableStreaming(enable, VIDEO_TRANSFER_LINE_WIDTH * 3 / 2, BYTES_PER_PIXEL);
		}

		/// <summary>
		/// Returns the frame buffer of the other set. While the receive thread fills set 1, this is
		/// _frameBuffer1, the one rendered from set 0.
		/// </summary>
		public byte[] GetBuffer()
		{
			return _receiveBufferId == 0 ? _frameBuffer2 : _frameBuffer1;
		}

		void UsbReceiveThread()
		{
			while (_running)
			{
				byte[] saveBuffer = _receiveBufferId == 0 ? _saveBuffer1 : _saveBuffer2;
				// Blocks for one transfer and returns the line index from its header; each index
				// stands for two sensor rows, so a frame takes _height / 2 transfers.
				int line = _usb.Read(_lineBuffer, 1000, BYTES_PER_PIXEL);
				int offsetLine = GetStartLine() / 2;

				if (line < _height / 2)
				{					
					// Any exception from decoding is discarded so the thread keeps reading.
					try
					{			
						if (Binned)
							DecompressLine12BitBinned(offsetLine + line, _lineBuffer, saveBuffer);
						else
							DecompressLine12Bit(offsetLine + line, _lineBuffer, saveBuffer);
					}
					catch
					{
					}

					// The last index completes a frame, for example 359 at height 720.
					if (line == _height / 2 - 1)
					{
						IncrementFrameNumber();
						// The frame number comes from the model's own count, not from the camera's
						// header.
						var frame = CurrentFrame;
						// Blocks until the previous frame is rendered; the render thread sets this
						// once on start, so the first frame passes at once.
						_renderedFrame.WaitOne();

						_saveFrame = frame;
						_receivedFrame.Set();
						_receiveBufferId = 1 - _receiveBufferId;
					}
				}
			}
		}

		/// <summary>
		/// Centres the active rows in a 720-row area at full width or a 360-row area otherwise:
		/// 1280×240 starts at row 240, 640×180 at row 90.
		/// </summary>
		public int GetStartLine()
		{
			return _width == 1280 ? (720 - _height) / 2 : (360 - _height) / 2;
		}

		void FrameBufferRenderThread()
		{
			// Primes the handshake so the receive thread can hand over the first frame.
			_renderedFrame.Set();

			while (_running)
			{
				_receivedFrame.WaitOne();

				_renderFrameBuffer = _renderBufferId == 0 ? _frameBuffer1 : _frameBuffer2;
				_renderSaveBuffer = _renderBufferId == 0 ? _saveBuffer1 : _saveBuffer2;

				int offsetLine = GetStartLine();

				if (Monochrome)
				{
					// Each row writes only its own bytes of the frame buffer, so rows can run in
					// parallel.
					Parallel.For(offsetLine, offsetLine + _height, (i) => CreateMono(i));
				}
				else
				{
					// The first and last rows are skipped because debayering reads the rows above
					// and below.
					Parallel.For(offsetLine + 1, offsetLine + _height - 1, (i) => SimpleDebayer(i));
				}

				// Names files by the frame number padded to eight digits, so frame 42 becomes
				// 00000042 in the save folder.
				string filename = string.Format(@"{0}\{1}", _savePath, _saveFrame.ToString("00000000"));
				if (Mode != Mode.Save)
					filename = string.Empty;

				// Handlers run on this thread. displayBuffer stays untouched until the frame after
				// next, since the next frame renders into the other buffer.
				BufferAvailable(_renderFrameBuffer, _saveFrame, offsetLine, _height, this.SaveFormat, filename);
				_renderBufferId = 1 - _renderBufferId;

				if (Mode == Mode.Save && SaveDNG)
				{
					// Copies only the visible rows, starting at start row × 2 × width bytes and 2
					// × width × height bytes long; for 1280×720 that is 1843200 bytes from offset
					// 0.
					Buffer.BlockCopy(_renderSaveBuffer, offsetLine * 2 * _width, _dngSaveBuffer, 0, 2 * _width * _height);
					SaveToDNGFile(_dngSaveBuffer, _saveFrame);
				}

				// Signalling after the file write means a slow save holds up the receive thread.
				_renderedFrame.Set();
			}
		}

		/// <summary>
		/// Reads one little-endian 16-bit sample with a stride of _width pixels: at width 1280, row
		/// 2 column 3 sits at byte 2 × 2563 = 5126.
		/// </summary>
		int GetValue(byte[] buffer, int row, int col)
		{
			int address = 2 * (row * _width + col);
			return buffer[address] + (buffer[address + 1] << 8);
		}

		public event Fps1000Event BufferAvailable;

		/// <summary>
		/// Scales each 12-bit sample to 8 bits with a 4-bit shift (4095 becomes 255) and writes it
		/// to red, green and blue, leaving the fourth byte of each pixel as it was.
		/// </summary>
		void CreateMono(int y)
		{
			byte[] saveBuffer = _renderSaveBuffer;
			byte[] frameBuffer = _renderFrameBuffer;

			int row = y;
			int col = 1;
			int pix = 4 * (row * _width + col);

			for (int x = 0; x < _width - 1; x++)
			{
				byte v = (byte)(GetValue(saveBuffer, y, x) >> 4);
				frameBuffer[pix++] = v;
				frameBuffer[pix++] = v;
				frameBuffer[pix++] = v;
				pix++;
			}
		}

		void SimpleDebayer(int y)
		{
			SimpleDebayer(_renderSaveBuffer, _renderFrameBuffer, y);
		}

		/// <summary>
		/// Fills one row by interpolating the Bayer pattern, skipping the first and last columns
		/// because each pixel reads its left and right neighbours.
		/// </summary>
		void SimpleDebayer(byte[] saveBuffer, byte[] frameBuffer, int y)
		{
			int row = y;
			int col = 1;
			int pix = 4 * (row * _width + col);

			int maxCol = _width;
			int mc1 = maxCol - 1;

			byte vb;
			byte vg;
			byte vr;

			// On even rows, even columns hold blue and odd columns green; red comes from the four
			// diagonals at blue sites and from above and below at green sites. The running values
			// carry one site's right-hand samples over as the next site's left-hand ones, so only
			// new columns are read.
			if ((row & 1) == 0)
			{
				int lvalue = GetValue(saveBuffer, row, col);
				int lvalue2 = GetValue(saveBuffer, row, col - 1);
				int uvalue = GetValue(saveBuffer, row - 1, col);
				int dsvalue = GetValue(saveBuffer, row + 1, col);

				for (int x = 1; x < mc1; x++)
				{
					int bvalue = 0;
					int gvalue = 0;
					int rvalue1 = 0;

					// At x = 2, blue is sample (row, 2), green is the mean of columns 1 and 3, and
					// red is the mean of columns 1 and 3 in the rows above and below.
					if ((x & 1) == 0)
					{
						int rvalue = GetValue(saveBuffer, row, x + 1);
						int dnvalue = GetValue(saveBuffer, row + 1, x + 1);
						int upvalue = GetValue(saveBuffer, row - 1, x + 1);
						bvalue = GetValue(saveBuffer, row, x);
						gvalue = (lvalue + rvalue) / 2;
						rvalue1 = (uvalue + dsvalue + upvalue + dnvalue) / 4;
						lvalue = rvalue;
						dsvalue = dnvalue;
						uvalue = upvalue;
					}
					else
					{
						int rvalue2 = GetValue(saveBuffer, row, x + 1);
						int dovalue = GetValue(saveBuffer, row + 1, x);
						int topvalue = GetValue(saveBuffer, row - 1, x);
						gvalue = GetValue(saveBuffer, row, x);
						bvalue = (lvalue2 + rvalue2) / 2;
						rvalue1 = (topvalue + dovalue) / 2;
						lvalue2 = rvalue2;
					}

					vb = (byte)(bvalue >> 4);
					vg = (byte)(gvalue >> 4);
					vr = (byte)(rvalue1 >> 4);

					// Pixels are written in red, green, blue order, and the fourth byte is
					// skipped.
					frameBuffer[pix++] = vr;
					frameBuffer[pix++] = vg;
					frameBuffer[pix++] = vb;
					pix++;
				}
			}
			else
			{
				// On odd rows, even columns hold green, with red from left and right and blue from
				// above and below; odd columns hold red, with green from left and right and blue
				// from the four diagonals.
				int lvalue2 = GetValue(saveBuffer, row, col - 1);
				int glvalue = GetValue(saveBuffer, row, col);
				int upvalue2 = GetValue(saveBuffer, row - 1, col - 1);
				int dovalue2 = GetValue(saveBuffer, row + 1, col - 1);

				for (int x = 1; x < mc1; x++)
				{
					int bvalue = 0;
					int gvalue = 0;
					int rvalue1 = 0;

					if ((x & 1) == 0)
					{
						int grvalue = GetValue(saveBuffer, row, x + 1);
						int dnvalue = GetValue(saveBuffer, row + 1, x);
						int topvalue = GetValue(saveBuffer, row - 1, x);
						gvalue = GetValue(saveBuffer, row, x);
						rvalue1 = (glvalue + grvalue) / 2;
						bvalue = (topvalue + dnvalue) / 2;
						glvalue = grvalue;
					}
					else
					{
						int rvalue2 = GetValue(saveBuffer, row, x + 1);
						int dnvalue2 = GetValue(saveBuffer, row + 1, x + 1);
						int upvalue = GetValue(saveBuffer, row - 1, x + 1);
						gvalue = (lvalue2 + rvalue2) / 2;
						bvalue = (upvalue2 + upvalue + dovalue2 + dnvalue2) / 4;
						rvalue1 = GetValue(saveBuffer, row, x);
						lvalue2 = rvalue2;
						dovalue2 = dnvalue2;
						upvalue2 = upvalue;
					}


					vb = (byte)(bvalue >> 4);
					vg = (byte)(gvalue >> 4);
					vr = (byte)(rvalue1 >> 4);

					frameBuffer[pix++] = vr;
					frameBuffer[pix++] = vg;
					frameBuffer[pix++] = vb;
					pix++;
				}
			}
		}

		/// <summary>
		/// Makes one display pixel from each 2×2 block of raw samples in rows 2y and 2y + 1
		/// (MAX_WIDTH stride), writing a 640-pixel-wide image; blue and green come from the first
		/// row, red from the second.
		/// </summary>
		void ConvertLineBufferForDisplay(byte[] saveBuffer, byte[] frameBuffer, int y)
		{
			for (int x = 0; x < VIDEO_TRANSFER_LINE_WIDTH; x++)
			{
				int address1 = (4 * y) * MAX_WIDTH;
				int address2 = (4 * y + 2) * MAX_WIDTH;

				int bvalue = saveBuffer[address1 + 4 * x] + (saveBuffer[address1 + 4 * x + 1] << 8);
				int gvalue = saveBuffer[address1 + 4 * x + 2] + (saveBuffer[address1 + 4 * x + 3] << 8);
				int gvalue2 = saveBuffer[address2 + 4 * x] + (saveBuffer[address2 + 4 * x + 1] << 8);
				int rvalue = saveBuffer[address2 + 4 * x + 2] + (saveBuffer[address2 + 4 * x + 3] << 8);

				byte vb = (byte)(bvalue >> 4);
				byte vg = (byte)(gvalue >> 4);
				byte vr = (byte)(rvalue >> 4);

				int npix = 4 * y * VIDEO_TRANSFER_LINE_WIDTH + 4 * x;

				frameBuffer[npix++] = vr;
				frameBuffer[npix++] = vg;
				frameBuffer[npix++] = vb;
			}
		}

		/// <summary>
		/// Applies the same 2×2 reduction to every row pair of a frame, giving a half-size image
		/// with stride VIDEO_TRANSFER_LINE_WIDTH.
		/// </summary>
		void ConvertSaveBufferForDisplay(byte[] saveBuffer, byte[] frameBuffer)
		{
			for (int y = 0; y < _height / 2 - 1; y++)
			{
				for (int x = 0; x < VIDEO_TRANSFER_LINE_WIDTH; x++)
				{
					int address1 = (4 * y) * MAX_WIDTH;
					int address2 = (4 * y + 2) * MAX_WIDTH;

					int bvalue = saveBuffer[address1 + 4 * x] + (saveBuffer[address1 + 4 * x + 1] << 8);
					int gvalue = saveBuffer[address1 + 4 * x + 2] + (saveBuffer[address1 + 4 * x + 3] << 8);
					int gvalue2 = saveBuffer[address2 + 4 * x] + (saveBuffer[address2 + 4 * x + 1] << 8);
					int rvalue = saveBuffer[address2 + 4 * x + 2] + (saveBuffer[address2 + 4 * x + 3] << 8);

					byte vb = (byte)(bvalue >> 4);
					byte vg = (byte)(gvalue >> 4);
					byte vr = (byte)(rvalue >> 4);

					int npix = 4 * y * VIDEO_TRANSFER_LINE_WIDTH + 4 * x;

					frameBuffer[npix++] = vr;
					frameBuffer[npix++] = vg;
					frameBuffer[npix++] = vb;
				}
			}
		}

		/// <summary>
		/// Skips the 12-byte header, then keeps the first 8 bytes of every 12-byte group, so 320
		/// groups fill 2560 bytes of a line whose stride is 640 × 4.
		/// </summary>
		void DecompressLine8Bit(int address, byte[] source, byte[] dest)
		{
			int spos = 12;
			int dpos = 0;

			for (int i = 0; i < VIDEO_TRANSFER_LINE_WIDTH / 2; i++)
			{
				Buffer.BlockCopy(source, spos, dest, address * VIDEO_TRANSFER_LINE_WIDTH * BYTES_PER_PIXEL + dpos, 2 * BYTES_PER_PIXEL);
				spos += 3 * BYTES_PER_PIXEL;
				dpos += 2 * BYTES_PER_PIXEL;
			}
		}

		/// <summary>
		/// Each 12-byte group carries eight 12-bit samples: bytes 0–7 are the upper 8 bits, and
		/// bytes 8–11 hold the low 4 bits of two samples each, low nibble first. With s0 = 0xAB and
		/// s8 = 0x5C, d0 = 0xABC and d1 = (s1 &lt;&lt; 4) | 0x5.
		/// </summary>
		void DecompressLine12Bit(int line, byte[] source, byte[] dest)
		{
			int spos = 12;
			// Transfer line n writes sensor rows 2n and 2n + 1 (byte offsets 4n and 4n + 2 times
			// MAX_WIDTH at 2 bytes per sample), each starting one sample in.
			int dpos = 4 * (line) * MAX_WIDTH;
			int dposBayerRow2 = ((4 * (line)) + 2) * MAX_WIDTH;

			dpos += 2;
			dposBayerRow2 += 2;

			// 318 groups give 4 samples per row each, 1272 columns, and read 3816 bytes after the
			// header, inside the 3852-byte transfer.
			for (int i = 0; i < VIDEO_TRANSFER_LINE_WIDTH / 2 - 2; i++)
			{
				int s0 = source[spos++];
				int s1 = source[spos++];
				int s2 = source[spos++];

				int s3 = source[spos++];
				int s4 = source[spos++];
				int s5 = source[spos++];

				int s6 = source[spos++];
				int s7 = source[spos++];

				int s8 = source[spos++];
				int s9 = source[spos++];

				int s10 = source[spos++];
				int s11 = source[spos++];

				short d0 = (short)((s0 << 4) | (s8 & 0xf));
				short d1 = (short)((s1 << 4) | ((s8 >> 4) & 0xf));

				short d2 = (short)((s2 << 4) | (s9 & 0xf));
				short d3 = (short)((s3 << 4) | ((s9 >> 4) & 0xf));

				short d4 = (short)((s4 << 4) | (s10 & 0xf));
				short d5 = (short)((s5 << 4) | ((s10 >> 4) & 0xf));

				short d6 = (short)((s6 << 4) | (s11 & 0xf));
				short d7 = (short)((s7 << 4) | ((s11 >> 4) & 0xf));

				// The first row takes d2, d3, d6, d7; the second takes d1, d0, d5, d4, with each
				// pair swapped.
				dest[dpos++] = (byte)(d2 & 0xff);
				dest[dpos++] = (byte)(d2 >> 8);
				dest[dpos++] = (byte)(d3 & 0xff);
				dest[dpos++] = (byte)(d3 >> 8);

				dest[dpos++] = (byte)(d6 & 0xff);
				dest[dpos++] = (byte)(d6 >> 8);
				dest[dpos++] = (byte)(d7 & 0xff);
				dest[dpos++] = (byte)(d7 >> 8);

				dest[dposBayerRow2++] = (byte)(d1 & 0xff);
				dest[dposBayerRow2++] = (byte)(d1 >> 8);
				dest[dposBayerRow2++] = (byte)(d0 & 0xff);
				dest[dposBayerRow2++] = (byte)(d0 >> 8);

				dest[dposBayerRow2++] = (byte)(d5 & 0xff);
				dest[dposBayerRow2++] = (byte)(d5 >> 8);
				dest[dposBayerRow2++] = (byte)(d4 & 0xff);
				dest[dposBayerRow2++] = (byte)(d4 >> 8);
			}
		}

		/// <summary>
		/// Uses the same group layout, but only the first four samples of each group are stored,
		/// two per row, and rows use a stride of _width: 318 groups fill 636 columns of a 640-pixel
		/// row.
		/// </summary>
		void DecompressLine12BitBinned(int line, byte[] source, byte[] dest)
		{
			int spos = 12;
			int dpos = 4 * (line) * _width;
			int dposBayerRow2 = ((4 * (line)) + 2) * _width;

			dpos += 2;
			dposBayerRow2 += 2;

			for (int i = 0; i < VIDEO_TRANSFER_LINE_WIDTH / 2 - 2; i++)
			{
				int s0 = source[spos++];
				int s1 = source[spos++];
				int s2 = source[spos++];

				int s3 = source[spos++];
				int s4 = source[spos++];
				int s5 = source[spos++];

				int s6 = source[spos++];
				int s7 = source[spos++];

				int s8 = source[spos++];
				int s9 = source[spos++];

				int s10 = source[spos++];
				int s11 = source[spos++];

				short d0 = (short)((s0 << 4) | (s8 & 0xf));
				short d1 = (short)((s1 << 4) | ((s8 >> 4) & 0xf));

				short d2 = (short)((s2 << 4) | (s9 & 0xf));
				short d3 = (short)((s3 << 4) | ((s9 >> 4) & 0xf));

				dest[dpos++] = (byte)(d2 & 0xff);
				dest[dpos++] = (byte)(d2 >> 8);
				dest[dpos++] = (byte)(d3 & 0xff);
				dest[dpos++] = (byte)(d3 >> 8);

				dest[dposBayerRow2++] = (byte)(d1 & 0xff);
				dest[dposBayerRow2++] = (byte)(d1 >> 8);
				dest[dposBayerRow2++] = (byte)(d0 & 0xff);
				dest[dposBayerRow2++] = (byte)(d0 >> 8);
			}
		}

		/// <summary>
		/// Writes the header that Dng builds for the resolution; SaveToDNGFile appends the raw
		/// samples straight after it.
		/// </summary>
		void WriteDNGHeader(FileStream stream, int hres, int vres)
		{
			byte[] dngHeader = _dng.GetDNGHeaderBuffer(hres, vres);
				
			BinaryWriter writer = new BinaryWriter(stream);
			writer.Write(dngHeader);
		}

		public event EventHandler ModelChanged;

		/// <summary>
		/// Spins until the given number of microseconds has elapsed, yielding with Sleep(0) each
		/// pass; with a 10 MHz Stopwatch, 50 µs is 500 ticks.
		/// </summary>
		void Wait(int usecs)
		{
			Stopwatch s = new Stopwatch();
			s.Restart();
			double u = (1000000 * s.ElapsedTicks) / Stopwatch.Frequency;
			while (u < usecs)
			{
				u = (1000000 * s.ElapsedTicks) / Stopwatch.Frequency;
				Thread.Sleep(0);
			}
		}

		// Sending a command

		public void SendCommand(byte command, int parameter)
		{
			// The driver's success flag is dropped here, and the driver sends nothing when the
			// device didn't open.
			_usb.SendCommand(command, parameter);
		}

		/// <summary>
		/// Keeps the local play position in step, so Play mode counts on from the frame moved to.
		/// </summary>
		public void MoveTo(int frame)
		{
			_playFrameNumber = frame;
			SendCommand(COMMAND_MOVE_TO, frame);
		}

		Stopwatch _recordTimer = new Stopwatch();

		/// <summary>
		/// Recording frame numbers are estimated from this timer in IncrementFrameNumber, not
		/// counted from received frames.
		/// </summary>
		public void OnRecord()
		{
			SendCommand(COMMAND_RECORD, 0);
			Mode = Mode.Record;
			_recordTimer.Restart();
		}

		int _startRecordFrameNumber = 0;
		int FRAMES_PER_SECOND = 950;
		void IncrementFrameNumber()
		{
			switch (Mode)
			{
				case Mode.Record:
					// Estimated at 950 frames per second from the record start: a start of 1 after
					// 2000 ms gives 1 + 2000 × 950 / 1000 = 1901.
					_recordFrameNumber = _startRecordFrameNumber + (int)_recordTimer.ElapsedMilliseconds * FRAMES_PER_SECOND / 1000;
					_currentFrame = _recordFrameNumber;
					break;
				// In Play and Save each completed frame advances the count by one; Pause leaves it
				// unchanged.
				case Mode.Play:
					_playFrameNumber++;
					_currentFrame = _playFrameNumber;
					break;
				case Mode.Save:
					_playFrameNumber++;
					_currentFrame = _playFrameNumber;
					break;
				case Mode.Pause:
					break;
			}
		}

		public void OnErase()
		{
			// Erasing is only sent in live view; in other modes the call does nothing.
			if (Mode == Mode.LiveView)
				SendCommand(COMMAND_ERASE, 0);
		}

		/// <summary>
		/// Stops playback or recording first, so Mode is LiveView and OnSave(false) takes its start
		/// branch.
		/// </summary>
		public void OnSave(string path)
		{
			_savePath = path;

			if (Mode != Mode.LiveView)
			{
				OnStop();
				Thread.Sleep(PLAYBACK_DELAY_SAVE);
			}
			OnSave(false);
		}

		void SaveToDNGFile(byte[] saveBuffer, int frame)
		{
			// Uses the same eight-digit name that is passed to BufferAvailable, with a .dng
			// extension.
			string filename = string.Format(@"{0}\{1}.dng", _savePath, frame.ToString("00000000"));
			// A folder that is missing or can't be written leaves the stream null.
			FileStream stream = null;
			try
			{
				stream = new FileStream(filename, FileMode.Create);
			}
			catch
			{
			}
			using (FileStream fs = stream)
			{
				if (fs == null)
				{
					// Stopping sets Mode to LiveView, so the render thread writes no further
					// files.
					OnStop();
					return;
				}

				WriteDNGHeader(fs, _width, _height);
				BinaryWriter writer = new BinaryWriter(fs);

				writer.Write(saveBuffer);
			}
		}

		Thread _usbThread;
		Thread _renderThread;

		/// <summary>
		/// Live view starts a play or save of the cut range. In Play the call pauses at the current
		/// frame, in Pause it resumes, and in Record or Save it does nothing.
		/// </summary>
		public void OnSave(bool play)
		{
			switch (_mode)
			{
				case Mode.LiveView:
					// Re-sending the cut points also resets the play and record counters to CutIn,
					// so counting starts there.
					OnCutIn(CutIn);
					OnCutOut(CutOut);
					SendCommand(COMMAND_SET_PLAYBACK_DELAY, play ? PLAYBACK_DELAY_PLAY : PLAYBACK_DELAY_SAVE);
					SendCommand(COMMAND_SAVE, 0);
					// The same start sequence serves both play and save; only the playback delay and
					// the resulting mode differ.
					Mode = play ? Mode.Play : Mode.Save;
					break;
				case Mode.Play:
					SendCommand(COMMAND_MOVE_TO, CurrentFrame);
					Mode = Mode.Pause;
					break;
				case Mode.Pause:
					OnResume();
					break;
			}
		}

		public void OnPlay()
		{
			OnSave(true);
		}

		public void OnStop()
		{
			SendCommand(COMMAND_STOP, 0);
			Mode = Mode.LiveView;
		}

		public void OnResume()
		{
			SendCommand(COMMAND_RESUME, 0);
			Mode = Mode.Play;
		}

		/// <summary>
		/// In Play a seek only pauses and ignores the frame; in LiveView and Pause it moves there;
		/// Record and Save ignore it. Assigning Pause again while paused still raises ModelChanged.
		/// </summary>
		public void SetCurrentFrame(int currentFrame)
		{
			switch (Mode)
			{
				case Mode.Play:
					Mode = Mode.Pause;
					break;
				case Mode.LiveView:
					_currentFrame = currentFrame;
					MoveTo(currentFrame);
					break;
				case Mode.Pause:
					Mode = Mode.Pause;
					_currentFrame = currentFrame;
					MoveTo(currentFrame);
					break;
			}
		}

		// Model

		public int CurrentFrame
		{
			// Record, and Play or Save, each read their own counter; other modes read the value
			// last set by a seek or a cut.
			get
			{
				if (Mode == Mode.Record)
					return _recordFrameNumber;
				if (Mode == Mode.Play || Mode == Mode.Save)
					return _playFrameNumber;
				return _currentFrame;
			}
			set
			{
				_currentFrame = value;
			}
		}

		/// <summary>
		/// Sets the current, record-start and play counters all to the cut-in frame.
		/// </summary>
		public void OnCutIn(int frame)
		{
			CurrentFrame = frame;
			_startRecordFrameNumber = frame;
			_playFrameNumber = frame;
			CutIn = frame;
			SendCommand(COMMAND_CUT_IN, frame);
			OnModelChanged();
		}

		public void OnCutOut(int frame)
		{
			CutOut = frame;
			SendCommand(COMMAND_CUT_OUT, frame);
			OnModelChanged();
		}

		/// <summary>
		/// The first call sends 1 because _focus starts false; later calls alternate.
		/// </summary>
		public void OnFocusToggle()
		{
			_focus = !_focus;
			SendCommand(COMMAND_FOCUS, _focus ? 1 : 0);
		}
	}
}
