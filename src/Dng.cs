/*
 * Builds, in memory, a little-endian TIFF/DNG header for a 16-bit, one-sample-per-pixel image of a
 * given size, padded to a 512-byte boundary. CreateDNGHeader writes a main IFD and a raw CFA
 * sub-IFD through the Emit helpers, which append bytes to _emitBuffer and advance _emitIndex.
 * Values stored away from their entries are first written as zero placeholders whose positions are
 * remembered, then patched with EmitLongAt once the data is placed. Both IFDs point their strips
 * at the same pixel rows, at or beyond the header's end. GetDNGHeaderBuffer caches the bytes and
 * rebuilds them only when the size changes.
 */
using System.Collections.Generic;
using System.Linq;

namespace fps1000
    {
    public class Dng
        {
        /// <summary>
        /// TIFF tag ids, field type codes and tag values written into the 12-byte IFD entries
        /// below; the type code also sets each counted value's size (SHORT 2, LONG 4, RATIONAL 8
        /// bytes).
        /// </summary>
        private readonly int TIFFTAG_SUBFILETYPE = 0xfe;
        private readonly int TIFFTAG_IMAGEWIDTH = 0x100;
        private readonly int TIFFTAG_IMAGELENGTH = 0x101;
        private readonly int TIFFTAG_BITSPERSAMPLE = 0x102;
        private readonly int TIFFTAG_COMPRESSION = 0x103;
        private readonly int COMPRESSION_NONE = 0x1;
        private readonly int TIFFTAG_PHOTOMETRIC = 0x106;
        private readonly int PHOTOMETRIC_MINISBLACK = 0x1;
        private readonly int TIFFTAG_MAKE = 0x10f;
        private readonly int TIFFTAGTYPE_ASCII = 2;
        private readonly int TIFFTAG_MODEL = 0x110;
        private readonly int TIFFTAG_STRIPOFFSETS = 0x111;
        private readonly int TIFFTAGTYPE_LONG = 4;
        private readonly int TIFFTAG_ORIENTATION = 0x112;
        private readonly int ORIENTATION_TOPLEFT = 1;
        private readonly int TIFFTAG_SAMPLESPERPIXEL = 0x115;
        private readonly int TIFFTAG_ROWSPERSTRIP = 0x116;
        private readonly int TIFFTAG_STRIPBYTECOUNTS = 0x117;
        private readonly int TIFFTAG_PLANARCONFIG = 0x11c;
        private readonly int TIFFTAG_SUBIFD = 0x14a;
        private readonly int TIFFTAGTYPE_IFD = 13;
        private readonly int DNGTAG_DNG_VERSION = 0xc612;
        private readonly int TIFFTAGTYPE_BYTE = 1;
        private readonly int DNG_TAG_UNIQUE_CAMERA_MODEL = 0xc614;
        private readonly int TIFFTAG_COLORMATRIX1 = 0xc621;
        private readonly int TIFFTAGTYPE_SRATIONAL = 10;
        private readonly int TIFFTAG_ASSHOTNEUTRAL = 0xc628;
        private readonly int TIFFTAGTYPE_RATIONAL = 5;
        private readonly int TIFFTAG_CFAPATTERN = 0x828e;
        private readonly int TIFFTAG_CALIBRATIONILLUMINANT1 = 0xc65a;
        private readonly int PHOTOMETRIC_CFA = 0x8023;
        private readonly int PLANARCONFIG_CONTIG = 1;
        private readonly int TIFFTAGTYPE_SHORT = 3;
        private readonly int TIFFTAG_CFAREPEATPATTERNDIM = 0x828d;

        /// <summary>
        /// Header bytes in write order; _emitIndex always equals its Count, because only EmitByte
        /// appends and the *At methods overwrite in place.
        /// </summary>
        private List<byte> _emitBuffer = new List<byte>();
        private int _emitIndex = 0;
        /// <summary>
        /// Size the cached buffer was built for; both start at 0, so a first request for 0 x 0
        /// returns an empty array.
        /// </summary>
        private int _width;
        private int _height;

        /// <summary>
        /// Returns a fresh copy of the header, rebuilding it only when width or height differ from
        /// the last build.
        /// </summary>
        public byte[] GetDNGHeaderBuffer(int width, int height)
            {
            if ((_width != width) || (_height != height))
                {
                CreateDNGHeader(width, height);
                }
            return _emitBuffer.ToArray();
            }

        /// <summary>
        /// Lays out the file header, main IFD, raw sub-IFD, then the out-of-line values, and
        /// returns the final length. With width 1280 and height 720, the fixed part ends at 600,
        /// the two byte-count arrays run to 6360, the two offset arrays to 12120, and padding
        /// brings the header to 12288.
        /// </summary>
        private int CreateDNGHeader(int width, int height)
            {
            _width = width;
            _height = height;
            _emitBuffer.Clear();
            _emitIndex = 0;

            EmitWord(0x4949); // 'II' for little-endian
            EmitWord(42); // TIFF signature
            EmitLong(16); // offset of main IFD
            EmitLong(0); // alignment filler
            EmitLong(0); // alignment filler

            // main IFD
            EmitWord(20);
            // The 20 entries that follow must match the count word just written; each takes 12
            // bytes (tag, type, count, value), so the IFD spans 2 + 240 + 4 bytes from offset 16
            // and ends at 262.
            EmitField(TIFFTAG_SUBFILETYPE, 1); // FILETYPE_REDUCEDIMAGE
            EmitFieldS(TIFFTAG_IMAGEWIDTH, width);
            EmitFieldS(TIFFTAG_IMAGELENGTH, height);
            EmitFieldS(TIFFTAG_BITSPERSAMPLE, 16);
            EmitFieldS(TIFFTAG_COMPRESSION, COMPRESSION_NONE);
            EmitFieldS(TIFFTAG_PHOTOMETRIC, PHOTOMETRIC_MINISBLACK);
            // The count of 20 is the make string's 19 characters plus the zero that EmitString
            // appends; 20 bytes cannot fit in the 4-byte value field, so it holds an offset.
            EmitWord(TIFFTAG_MAKE);
            EmitWord(TIFFTAGTYPE_ASCII);
            EmitLong(20);
            // Position of the zero placeholder, kept so EmitLongAt can later write the string's
            // real offset there.
            int make_offset_offset = _emitIndex;
            EmitLong(/* to be filled, offset of make string */ 0);
            // The count of 28 is the 27-character model string plus its terminator; the
            // unique-model entry below uses the same count for the same text.
            EmitWord(TIFFTAG_MODEL);
            EmitWord(TIFFTAGTYPE_ASCII);
            EmitLong(28);
            int model_offset_offset = _emitIndex;
            EmitLong(/* to be filled, offset of model string */ 0);
            // Each strip is one row, so there is one LONG offset per row; those offsets form an
            // array written near the end, and this entry points at it.
            EmitWord(TIFFTAG_STRIPOFFSETS);
            EmitWord(TIFFTAGTYPE_LONG);
            EmitLong(height);
            int strip_offsets_offset = _emitIndex;
            EmitLong(/* to be filled, offset of image data */ 0);
            EmitFieldS(TIFFTAG_ORIENTATION, ORIENTATION_TOPLEFT);
            EmitFieldS(TIFFTAG_SAMPLESPERPIXEL, 1);
            EmitFieldS(TIFFTAG_ROWSPERSTRIP, 1);
            EmitWord(TIFFTAG_STRIPBYTECOUNTS);
            EmitWord(TIFFTAGTYPE_LONG);
            EmitLong(height);
            int strip_bytecounts_offset = _emitIndex;
            EmitLong(/* to be filled, bytecount of each row of the image */ 0);
            EmitFieldS(TIFFTAG_PLANARCONFIG, PLANARCONFIG_CONTIG);
            EmitWord(TIFFTAG_SUBIFD);
            EmitWord(TIFFTAGTYPE_IFD);
            EmitLong(1);
            int subifd_offset = _emitIndex;
            EmitLong(/* to be filled, offset of raw image IFD */ 0);
            EmitWord(DNGTAG_DNG_VERSION);
            EmitWord(TIFFTAGTYPE_BYTE);
            EmitLong(4);
            EmitByte(1);
            EmitByte(4);
            EmitByte(0);
            EmitByte(0);
            EmitWord(DNG_TAG_UNIQUE_CAMERA_MODEL);
            EmitWord(TIFFTAGTYPE_ASCII);
            EmitLong(28);
            int unique_camera_model_offset = _emitIndex;
            EmitLong(/* to be filled, offset of unique camera model string */ 0);
            // Nine signed rationals need 72 bytes, so only an offset is stored here.
            EmitWord(TIFFTAG_COLORMATRIX1);
            EmitWord(TIFFTAGTYPE_SRATIONAL);
            EmitLong(9);
            int color_matrix1_offset = _emitIndex;
            EmitLong(/* to be filled, offset of value */ 0);
            EmitWord(TIFFTAG_ASSHOTNEUTRAL);
            EmitWord(TIFFTAGTYPE_RATIONAL);
            EmitLong(3);
            int tiff_tag_asshotneutral_offset = _emitIndex;
            EmitLong(/* to be filled, offset of value */ 0);
            EmitFieldS(TIFFTAG_CALIBRATIONILLUMINANT1, 21);
            EmitLong(/* no next IFD */ 0);

            // raw image IFD
            EmitLongAt(subifd_offset, _emitIndex);
            // The sub-IFD starts where the main IFD's next-IFD zero ended (262 in this layout),
            // and that position has just been patched into the SUBIFD entry; 13 entries follow.
            EmitWord(13);
            EmitField(TIFFTAG_SUBFILETYPE, 0); // Image of type primary
            EmitFieldS(TIFFTAG_IMAGEWIDTH, width);
            EmitFieldS(TIFFTAG_IMAGELENGTH, height);
            EmitFieldS(TIFFTAG_BITSPERSAMPLE, 16);
            EmitFieldS(TIFFTAG_COMPRESSION, COMPRESSION_NONE);
            EmitFieldS(TIFFTAG_PHOTOMETRIC, PHOTOMETRIC_CFA);
            EmitFieldS(TIFFTAG_SAMPLESPERPIXEL, 1);
            EmitWord(TIFFTAG_STRIPOFFSETS);
            EmitWord(TIFFTAGTYPE_LONG);
            EmitLong(height);
            int raw_offsets_offset = _emitIndex;
            EmitLong(/* to be filled, offset of raw image data */ 0);
            EmitFieldS(TIFFTAG_ROWSPERSTRIP, 1);
            EmitWord(TIFFTAG_STRIPBYTECOUNTS);
            EmitWord(TIFFTAGTYPE_LONG);
            EmitLong(height);
            int raw_bytecounts_offset = _emitIndex;
            EmitLong(/* to be filled, bytecount of each row of the raw image */ 0);
            EmitFieldS(TIFFTAG_PLANARCONFIG, PLANARCONFIG_CONTIG);
            // Two SHORT values fit inline: the long written below splits into a low half of 2 and
            // a high half of 2.
            EmitWord(TIFFTAG_CFAREPEATPATTERNDIM);
            EmitWord(TIFFTAGTYPE_SHORT);
            EmitLong(2);
            EmitLong(0x20002); // 2x2 color pattern
            EmitWord(TIFFTAG_CFAPATTERN);
            EmitWord(TIFFTAGTYPE_BYTE);
            EmitLong(4);
            // Four CFA bytes held inline. The low byte comes first, so the pattern reads 0,1,1,2
            // row by row.
            EmitLong(0x2010100);
            // A zero next-IFD offset ends the sub-IFD, then one more zero long follows; the layout
            // reaches 428 here, already 4-aligned.
            EmitLong(0);
            EmitLong(0);
            AlignData(4);

            // write strings
            EmitLongAt(unique_camera_model_offset, _emitIndex);
            // Strings are written with their terminating zero and padded to 4 bytes; the unique
            // model occupies 428 to 456.
            EmitString("Example Imaging Ltd fps1000");
            AlignData(4);

            // The make string occupies 456 to 476, and the model string then occupies 476 to 504.
            EmitLongAt(make_offset_offset, _emitIndex);
            EmitString("Example Imaging Ltd");
            AlignData(4);

            EmitLongAt(model_offset_offset, _emitIndex);
            EmitString("Example Imaging Ltd fps1000");
            AlignData(4);

            // Three numerator/denominator pairs, 4/5, 1/1 and 1/1 (that is 0.8, 1 and 1),
            // occupying 504 to 528.
            EmitLongAt(tiff_tag_asshotneutral_offset, _emitIndex);
            EmitLong(4);
            EmitLong(5);
            EmitLong(1);
            EmitLong(1);
            EmitLong(1);
            EmitLong(1);
            AlignData(4);

            // Nine signed pairs, read in order as 2/1, -7/9, -1/4, -3/4, 5/3, 0/1, -1/7, 2/7 and
            // 3/4, occupying 528 to 600. Negatives go out as two's complement, so -7 becomes F9 FF
            // FF FF.
            EmitLongAt(color_matrix1_offset, _emitIndex);

            EmitLong(2);
            EmitLong(1);
            EmitLong(-7);
            EmitLong(9);

            EmitLong(-1);
            EmitLong(4);
            EmitLong(-3);
            EmitLong(4);

            EmitLong(5);
            EmitLong(3);
            EmitLong(0);
            EmitLong(1);

            EmitLong(-1);
            EmitLong(7);
            EmitLong(2);
            EmitLong(7);

            EmitLong(3);
            EmitLong(4);

            AlignData(4);

            // strip byte counts
            EmitLongAt(strip_bytecounts_offset, _emitIndex);
            // Each row strip is 2 * width bytes because samples are 16-bit with one per pixel;
            // width 1280 gives 2560.
            for (int i = 0; i < height; i++)
                {
                EmitLong(2 * width);
                }
            AlignData(4);

            EmitLongAt(raw_bytecounts_offset, _emitIndex);
            for (int i = 0; i < height; i++)
                {
                EmitLong(2 * width);
                }
            AlignData(4);

            // Takes the end of the two offset arrays still to be written (current index plus 8
            // bytes per row), rounds it down to a multiple of 512 and adds 512. Example: index
            // 6360 and height 720 give 12120, which rounds down to 11776, plus 512 is 12288.
            int image_data_start = ((_emitIndex + (2 * height) * 4) & ~0x1ff) + 0x200;
            // Both IFDs' offsets start from the same position, so the main and raw images describe
            // the same pixel bytes.
            int raw_data_start = image_data_start;

            EmitLongAt(strip_offsets_offset, _emitIndex);
            // Consecutive rows are 2 * width bytes apart, so row n begins at the start value plus
            // n * 2 * width.
            for (int i = 0; i < height; i++)
                {
                EmitLong(image_data_start);
                image_data_start += 2 * width;
                }

            EmitLongAt(raw_offsets_offset, _emitIndex);
            for (int i = 0; i < height; i++)
                {
                EmitLong(raw_data_start);
                raw_data_start += 2 * width;
                }
            // Pads the header to a multiple of 512; in the 1280 x 720 example this takes 12120 to
            // 12288, which equals the first strip offset.
            AlignData(512);
            return _emitIndex;
            }

        /// <summary>
        /// Writes a 12-byte LONG entry with count 1; the count and the value are each split into
        /// two little-endian words, so a 32-bit value fits whole.
        /// </summary>
        private void EmitField(int tag, int value)
            {
            EmitWord(tag);
            EmitWord(TIFFTAGTYPE_LONG);
            EmitWord(1);
            EmitWord(0);
            EmitWord(value & 0xffff);
            EmitWord((value >> 16) & 0xffff);
            }

        /// <summary>
        /// Declares a SHORT with count 1 but stores the value as a full long; a reader takes only
        /// the low 16 bits, so the value must stay below 65536, and so must width and height.
        /// </summary>
        private void EmitFieldS(int tag, int value)
            {
            EmitWord(tag);
            EmitWord(TIFFTAGTYPE_SHORT);
            EmitLong(1);
            EmitLong(value);
            }

        /// <summary>
        /// Low byte first, matching the 'II' marker; bits above 15 are dropped.
        /// </summary>
        private void EmitWord(int value)
            {
            int d0 = (value) & 0xff;
            int d1 = (value >> 8) & 0xff;
            EmitByte(d0);
            EmitByte(d1);
            }

        /// <summary>
        /// Writes the low word and then the high word, giving four little-endian bytes for both
        /// positive and negative values.
        /// </summary>
        private void EmitLong(int value)
            {
            EmitWord(value & 0xffff);
            EmitWord((value>>16) & 0xffff);
            }

        private void EmitByte(int value)
            {
            _emitBuffer.Add((byte)(value & 0xff));
            _emitIndex++;
            }

        private void EmitByteAt(int offset, int value)
            {
            _emitBuffer[offset] = (byte)(value & 0xff);
            }

        private void EmitWordAt(int offset, int value)
            {
            int d0 = (value) & 0xff;
            int d1 = (value >> 8) & 0xff;
            EmitByteAt(offset, d0);
            EmitByteAt(offset + 1, d1);
            }

        /// <summary>
        /// Overwrites four bytes in place without moving _emitIndex; the offset must point at bytes
        /// already written, as the saved placeholder positions do.
        /// </summary>
        private void EmitLongAt(int offset, int value)
            {
            EmitWordAt(offset, value & 0xffff);
            EmitWordAt(offset+2, (value >> 16) & 0xffff);
            }
        /// <summary>
        /// Writes each character's low 8 bits and then a zero, so the emitted length is s.Length +
        /// 1.
        /// </summary>
        private void EmitString(string s)
            {
            for (int i = 0; i < s.Length; i++)
                {
                EmitByte(s[i]);
                }
            EmitByte(0);
            }

        /// <summary>
        /// Appends zero bytes until _emitIndex is a multiple of boundary; nothing is added when it
        /// already is one.
        /// </summary>
        private void AlignData(int boundary)
            {
            while ((_emitIndex % boundary) != 0)
                {
                EmitByte(0);
                }
            }

        private int WordAt(string x, int index)
            {
            return 0;
            }


        private int LongAt(string x, int index)
            {
            return 0;
            }


        }
    }
