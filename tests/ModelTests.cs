using FTD3XX_NET;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace fps1000
{
	/// <summary>
	/// Each test goes through new Model(), which creates UsbDriver and the camera stand-in as the
	/// program does. The stand-in's command list and line table are static, so the tests stay in
	/// this one class and run one at a time.
	/// </summary>
	public class ModelTests : IDisposable
	{
		Model _model;

		// Even row/even column shows as red, odd row/odd column as blue, the rest as green.
		static int Bayer(int row, int col)
		{
			if ((row & 1) != (col & 1))
				return 0x50a;
			return (row & 1) == 0 ? 0xa05 : 0x30c;
		}

		static int Ramp(int row, int col)
		{
			return (row * 17 + col * 5 + 3) & 0xfff;
		}

		public void Dispose()
		{
			_model?.Close();
		}

		Model Start(Func<int, int, int> sample)
		{
			Fill(sample);
			_model = new Model();
			// The view model subscribes at once too; the model raises the event unchecked.
			_model.BufferAvailable += delegate { };
			FTDI.Commands.Clear();
			return _model;
		}

		/// <summary>
		/// Packs 12-bit samples into the camera's lines, the reverse of Model's 12-bit decode: line L
		/// carries rows 2L and 2L + 1 from column 1, eight samples in each 12-byte group.
		/// </summary>
		static void Fill(Func<int, int, int> sample)
		{
			for (int line = 0; line < FTDI.LINES; line++)
			{
				byte[] payload = FTDI.Lines[line];
				int row = 2 * line;
				for (int i = 0; i < FTDI.LINE_BYTES / 12; i++)
				{
					int col = 1 + 4 * i;
					int[] d = {
						sample(row + 1, col + 1), sample(row + 1, col), sample(row, col), sample(row, col + 1),
						sample(row + 1, col + 3), sample(row + 1, col + 2), sample(row, col + 2), sample(row, col + 3) };
					for (int k = 0; k < 8; k++)
						payload[12 * i + k] = (byte)(d[k] >> 4);
					for (int k = 0; k < 4; k++)
						payload[12 * i + 8 + k] = (byte)((d[2 * k] & 0xf) | (d[2 * k + 1] & 0xf) << 4);
				}
			}
		}

		static (int, int)[] Sent()
		{
			return FTDI.Commands.Select(c => ((int)c[0], c[1] | c[2] << 8 | c[3] << 16)).ToArray();
		}

		/// <summary>
		/// Returns a copy of the second frame rendered from now, which was begun after this call.
		/// </summary>
		byte[] NextFrame()
		{
			byte[] copy = null;
			int seen = 0;
			var done = new ManualResetEventSlim();
			Model.Fps1000Event handler = (buffer, frame, startLine, height, format, filename) =>
			{
				if (++seen == 2)
				{
					copy = (byte[])buffer.Clone();
					done.Set();
				}
			};
			_model.BufferAvailable += handler;
			Assert.True(done.Wait(10000), "no frame arrived");
			_model.BufferAvailable -= handler;
			return copy;
		}

		static byte[] Pixel(byte[] frame, int width, int row, int col)
		{
			return frame.Skip(4 * (row * width + col)).Take(3).ToArray();
		}

		[Fact]
		public void LiveViewDebayersTheDecodedLinesAndShowsGreyInMonochrome()
		{
			var model = Start(Bayer);

			byte[] frame = NextFrame();
			// Written blue, green, red: a red, a blue and a green site all show the same colour.
			Assert.Equal(new byte[] { 0x30, 0x50, 0xa0 }, Pixel(frame, 1280, 100, 200));
			Assert.Equal(new byte[] { 0x30, 0x50, 0xa0 }, Pixel(frame, 1280, 101, 201));
			Assert.Equal(new byte[] { 0x30, 0x50, 0xa0 }, Pixel(frame, 1280, 101, 200));

			model.Monochrome = true;
			frame = NextFrame();
			// Grey shows the sample one column to the left.
			Assert.Equal(new byte[] { 0xa0, 0xa0, 0xa0 }, Pixel(frame, 1280, 100, 201));
			Assert.Equal(new byte[] { 0x50, 0x50, 0x50 }, Pixel(frame, 1280, 100, 202));
		}

		[Fact]
		public void RecordCountsOnFromTheCutIn()
		{
			var model = Start(Ramp);
			model.OnCutIn(500);
			FTDI.Commands.Clear();

			model.OnRecord();

			Assert.Equal(new[] { (102, 0) }, Sent());
			Assert.Equal(Mode.Record, model.Mode);
			Thread.Sleep(100);
			NextFrame();
			Assert.InRange(model.CurrentFrame, 501, 500 + 2000);
		}

		[Fact]
		public void PlayPausesResumesAndStops()
		{
			var model = Start(Ramp);

			model.OnPlay();
			// Playback takes the slow delay; a save takes the short one.
			Assert.Equal(new[] { (112, 1), (114, 120000), (220, 4000), (104, 0) }, Sent());
			Assert.Equal(Mode.Play, model.Mode);
			NextFrame();
			Assert.True(model.CurrentFrame > model.CutIn);

			FTDI.Commands.Clear();
			model.OnPlay();
			int paused = model.CurrentFrame;
			Assert.Equal(new[] { (110, paused) }, Sent());
			Assert.Equal(Mode.Pause, model.Mode);
			NextFrame();
			Assert.Equal(paused, model.CurrentFrame);

			FTDI.Commands.Clear();
			model.OnPlay();
			Assert.Equal(new[] { (111, 0) }, Sent());
			Assert.Equal(Mode.Play, model.Mode);

			FTDI.Commands.Clear();
			model.OnStop();
			Assert.Equal(new[] { (100, 0) }, Sent());
			Assert.Equal(Mode.LiveView, model.Mode);
		}

		[Fact]
		public void SeekMovesInLiveViewAndPauseButOnlyPausesPlayback()
		{
			var model = Start(Ramp);

			model.SetCurrentFrame(700);
			Assert.Equal(new[] { (110, 700) }, Sent());
			Assert.Equal(700, model.CurrentFrame);

			FTDI.Commands.Clear();
			model.OnCutIn(300);
			model.OnCutOut(900);
			Assert.Equal(new[] { (112, 300), (114, 900) }, Sent());
			Assert.Equal(300, model.CutIn);
			Assert.Equal(900, model.CutOut);

			model.OnPlay();
			FTDI.Commands.Clear();
			model.SetCurrentFrame(800);
			Assert.Empty(Sent());
			Assert.Equal(Mode.Pause, model.Mode);

			model.SetCurrentFrame(800);
			Assert.Equal(new[] { (110, 800) }, Sent());
			Assert.Equal(800, model.CurrentFrame);
			// Playback resumes from the frame sought.
			model.OnPlay();
			NextFrame();
			Assert.InRange(model.CurrentFrame, 801, 900);
		}

		/// <summary>
		/// Reads one IFD of a little-endian TIFF: each tag with its count and its value or offset.
		/// </summary>
		static Dictionary<int, (int Count, int Value)> Ifd(byte[] file, int offset)
		{
			var entries = new Dictionary<int, (int, int)>();
			for (int i = 0; i < BitConverter.ToUInt16(file, offset); i++)
			{
				int entry = offset + 2 + 12 * i;
				entries[BitConverter.ToUInt16(file, entry)] = (BitConverter.ToInt32(file, entry + 4), BitConverter.ToInt32(file, entry + 8));
			}
			return entries;
		}

		[Fact]
		public void SaveStopsRecordingThenWritesADngFileForEachFrame()
		{
			var model = Start(Ramp);
			model.SaveDNG = true;
			string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
			string folder = Path.Combine(root, "frames");
			var names = new List<string>();
			var frames = new List<int>();
			var saved = new ManualResetEventSlim();
			// The second frame stops the save, after the first frame's file is written.
			model.BufferAvailable += (buffer, frame, startLine, height, format, filename) =>
			{
				if (filename == string.Empty || saved.IsSet)
					return;
				names.Add(filename);
				frames.Add(frame);
				if (names.Count == 2)
				{
					model.OnStop();
					saved.Set();
				}
			};
			model.OnRecord();
			FTDI.Commands.Clear();

			try
			{
				model.OnSave(folder);
				Assert.Equal(new[] { (100, 0), (112, 1), (114, 120000), (220, 10), (104, 0) }, Sent().Take(5));
				Assert.True(saved.Wait(10000), "no frame was saved");

				// The program joins folder and name with a backslash, as on Windows. The name is the
				// frame number handed to listeners.
				Assert.Equal(folder + @"\" + frames[0].ToString("00000000"), names[0]);
				string[] files = Directory.GetFiles(root, "*.dng");
				Assert.Equal(new[] { names[0] + ".dng" }, files);
				byte[] file = File.ReadAllBytes(files[0]);

				var main = Ifd(file, 16);
				var raw = Ifd(file, main[0x14a].Value);
				Assert.Equal(1280, main[0x100].Value);
				Assert.Equal(720, main[0x101].Value);
				int start = BitConverter.ToInt32(file, raw[0x111].Value);
				Assert.Equal(start + 2 * 1280 * 720, file.Length);
				Assert.Equal(Ramp(301, 602), BitConverter.ToUInt16(file, start + 2 * (301 * 1280 + 602)));

				// Make, Model and UniqueCameraModel end in their one NUL.
				foreach (int tag in new[] { 0x10f, 0x110, 0xc614 })
					Assert.Equal(main[tag].Value + main[tag].Count - 1, Array.IndexOf(file, (byte)0, main[tag].Value));
				// Both IFDs declare 16 bits a sample, so a row is two bytes a column.
				Assert.Equal(16, main[0x102].Value);
				Assert.Equal(2 * 1280, BitConverter.ToInt32(file, main[0x117].Value));
				Assert.Equal(2 * 1280, BitConverter.ToInt32(file, raw[0x117].Value));
				// Red, green, green, blue, as live view shows the sites.
				Assert.Equal(new byte[] { 0, 1, 1, 2 }, BitConverter.GetBytes(raw[0x828e].Value));

				// A folder that can't be written ends the save as Stop does.
				model.OnSave(Path.Combine(root, "missing", "frames"));
				Assert.True(SpinWait.SpinUntil(() => model.Mode == Mode.LiveView, 10000), "the save did not stop");
			}
			finally
			{
				Directory.Delete(root, true);
			}
		}

		[Fact]
		public void EraseOnlyInLiveViewAndFocusToggles()
		{
			var model = Start(Ramp);

			model.OnErase();
			model.OnFocusToggle();
			model.OnFocusToggle();
			Assert.Equal(new[] { (200, 0), (115, 1), (115, 0) }, Sent());

			model.OnRecord();
			FTDI.Commands.Clear();
			model.OnErase();
			Assert.Empty(Sent());
		}

		[Fact]
		public void HalfWidthBinsTheNextFrame()
		{
			var model = Start(Bayer);

			model.Width = 640;

			Assert.Equal(360, model.Height);
			Assert.Contains((202, 640 + (360 << 12)), Sent());
			Assert.Equal(480000, model.MaxFrames);
			Assert.Equal(4000, model.FrameRate);
			Assert.True(model.Binned);
			byte[] frame = NextFrame();
			Assert.Equal(new byte[] { 0x30, 0x50, 0xa0 }, Pixel(frame, 640, 100, 200));
			Assert.Equal(new byte[] { 0x30, 0x50, 0xa0 }, Pixel(frame, 640, 101, 201));
		}

		[Fact]
		public void DngHeaderEndsWhereTheRawStripsStartForEveryHeight()
		{
			var dng = new Dng();
			foreach (int height in new[] { 720, 480, 360, 240, 180, 120, 60 })
				foreach (int width in new[] { 1280, 640 })
				{
					byte[] header = dng.GetDNGHeaderBuffer(width, height);
					var main = Ifd(header, 16);
					var raw = Ifd(header, main[0x14a].Value);
					Assert.Equal(0, header.Length % 512);
					Assert.Equal(height, raw[0x101].Value);
					Assert.Equal(header.Length, BitConverter.ToInt32(header, raw[0x111].Value));
					Assert.Equal(header.Length, BitConverter.ToInt32(header, main[0x111].Value));
					// The last row ends where width * height samples end.
					Assert.Equal(header.Length + 2 * width * (height - 1), BitConverter.ToInt32(header, raw[0x111].Value + 4 * (height - 1)));
				}
		}
	}
}
