// Stand-in for the FITS library the program calls as nom.tam.fits / nom.tam.util (not served): reads and
// writes real FITS files (2880-byte blocks, 80-character header cards, big-endian data; a 16-bit image of
// unsigned pixels is stored with BZERO 32768), with only the members the program calls, written from its
// callers. Image data is handed over as stored, without BSCALE/BZERO applied: BITPIX 16 as a
// ushort[rows, columns] of the 16-bit words, BITPIX 8, 32 and -32 as one array per row (ushort[], int[],
// float[]).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using nom.tam.util;

namespace nom.tam.fits
{
    /// <summary>
    /// A FITS file: its header-data units, read one by one from a stream or added and written.
    /// </summary>
    public class Fits
    {
        internal const int BLOCK_SIZE = 2880;
        internal const int CARD_SIZE = 80;

        private readonly List<BasicHDU> hdus = new List<BasicHDU>();
        private readonly Stream input;
        private long position;

        public Fits()
        {
        }

        public Fits(Stream stream)
        {
            input = stream;
        }

        /// <summary>
        /// Number of HDUs read or added so far.
        /// </summary>
        public int NumberOfHDUs
        {
            get { return hdus.Count; }
        }

        public BasicHDU GetHDU(int index)
        {
            return hdus[index];
        }

        public void AddHDU(BasicHDU hdu)
        {
            hdus.Add(hdu);
        }

        /// <summary>
        /// An image HDU holding the pixels as unsigned 16-bit values (BITPIX 16, BZERO 32768).
        /// </summary>
        public static BasicHDU MakeHDU(ushort[,] pixels)
        {
            int rows = pixels.GetLength(0);
            int columns = pixels.GetLength(1);
            ushort[,] stored = new ushort[rows, columns];

            // value - 32768 as a signed 16-bit word is the value with its top bit flipped
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    stored[row, column] = (ushort)(pixels[row, column] ^ 0x8000);
                }
            }

            Header header = new Header();
            header.SetCard("SIMPLE", "T", false, "conforms to FITS standard");
            header.SetCard("BITPIX", "16", false, "16-bit integers");
            header.SetCard("NAXIS", "2", false, null);
            header.SetCard("NAXIS1", columns.ToString(CultureInfo.InvariantCulture), false, null);
            header.SetCard("NAXIS2", rows.ToString(CultureInfo.InvariantCulture), false, null);
            header.SetCard("BSCALE", "1.0", false, null);
            header.SetCard("BZERO", "32768.0", false, "unsigned 16-bit pixels");

            return new ImageHDU(header, new Data(stored), new int[] { rows, columns }, -1);
        }

        /// <summary>
        /// Reads the next HDU from the stream and keeps it; null once the stream holds no more.
        /// </summary>
        public BasicHDU ReadHDU()
        {
            byte[] block = new byte[BLOCK_SIZE];
            long offset = position;

            if (input == null || !ReadBlock(block))
            {
                return null;
            }

            Header header = new Header();
            bool end = false;

            while (!end)
            {
                for (int i = 0; i < BLOCK_SIZE / CARD_SIZE && !end; i++)
                {
                    string card = Encoding.ASCII.GetString(block, i * CARD_SIZE, CARD_SIZE);

                    if (card.Substring(0, 8).TrimEnd() == "END")
                    {
                        end = true;
                    }
                    else
                    {
                        header.AddCard(HeaderCard.Parse(card));
                    }
                }

                if (!end && !ReadBlock(block))
                {
                    throw new EndOfStreamException("FITS header without END card");
                }
            }

            int bitpix = header.GetIntValue("BITPIX");
            int naxis = header.GetIntValue("NAXIS");
            int[] axes = new int[naxis];
            long count = (naxis == 0) ? 0 : 1;

            // Axes are kept slowest first, so a 2-D image gives { NAXIS2 (rows), NAXIS1 (columns) }.
            for (int i = 0; i < naxis; i++)
            {
                axes[naxis - 1 - i] = header.GetIntValue("NAXIS" + (i + 1).ToString(CultureInfo.InvariantCulture));
                count *= axes[naxis - 1 - i];
            }

            long groups = (header.FindCard("GCOUNT") != null) ? header.GetIntValue("GCOUNT") : 1;
            long dataBytes = Math.Abs(bitpix) / 8 * groups * (header.GetIntValue("PCOUNT") + count);
            byte[] bytes = new byte[dataBytes];

            if (ReadFully(bytes, (int)dataBytes) < dataBytes)
            {
                throw new EndOfStreamException("FITS data shorter than its header says");
            }

            long padding = (BLOCK_SIZE - dataBytes % BLOCK_SIZE) % BLOCK_SIZE;
            ReadFully(new byte[padding], (int)padding);

            BasicHDU hdu;
            string extension = header.GetStringValue("XTENSION");

            if (header.FindCard("SIMPLE") != null || extension == "IMAGE")
            {
                object dataArray = (naxis == 2) ? ToDataArray(bytes, bitpix, axes[0], axes[1]) : null;
                hdu = new ImageHDU(header, new Data(dataArray), axes, offset);
            }
            else
            {
                hdu = new BasicHDU(header, new Data(bytes), offset);
            }

            hdus.Add(hdu);
            return hdu;
        }

        /// <summary>
        /// Writes every HDU, header and data each padded to whole 2880-byte blocks.
        /// </summary>
        public void Write(BufferedDataStream stream)
        {
            foreach (BasicHDU hdu in hdus)
            {
                hdu.Write(stream);
            }
        }

        private bool ReadBlock(byte[] block)
        {
            return ReadFully(block, block.Length) == block.Length;
        }

        private int ReadFully(byte[] buffer, int length)
        {
            int done = 0;

            while (done < length)
            {
                int read = input.Read(buffer, done, length - done);

                if (read == 0)
                {
                    break;
                }
                done += read;
            }
            position += done;
            return done;
        }

        private static object ToDataArray(byte[] bytes, int bitpix, int rows, int columns)
        {
            if (bitpix == 16)
            {
                ushort[,] words = new ushort[rows, columns];

                for (int row = 0; row < rows; row++)
                {
                    for (int column = 0; column < columns; column++)
                    {
                        words[row, column] = BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan((row * columns + column) * 2));
                    }
                }
                return words;
            }

            if (bitpix != 8 && bitpix != 32 && bitpix != -32)
            {
                return null;
            }

            Array[] rowArrays = new Array[rows];

            for (int row = 0; row < rows; row++)
            {
                int start = row * columns * Math.Abs(bitpix) / 8;

                if (bitpix == 8)
                {
                    ushort[] values = new ushort[columns];
                    for (int column = 0; column < columns; column++)
                    {
                        values[column] = bytes[start + column];
                    }
                    rowArrays[row] = values;
                }
                else if (bitpix == 32)
                {
                    int[] values = new int[columns];
                    for (int column = 0; column < columns; column++)
                    {
                        values[column] = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(start + column * 4));
                    }
                    rowArrays[row] = values;
                }
                else
                {
                    float[] values = new float[columns];
                    for (int column = 0; column < columns; column++)
                    {
                        values[column] = BinaryPrimitives.ReadSingleBigEndian(bytes.AsSpan(start + column * 4));
                    }
                    rowArrays[row] = values;
                }
            }
            return rowArrays;
        }
    }

    /// <summary>
    /// One header-data unit.
    /// </summary>
    public class BasicHDU
    {
        internal BasicHDU(Header header, Data data, long fileOffset)
        {
            Header = header;
            Data = data;
            FileOffset = fileOffset;
        }

        public Header Header { get; private set; }

        public Data Data { get; private set; }

        /// <summary>
        /// Byte position of the HDU in the stream it was read from; -1 for an HDU built in memory.
        /// </summary>
        public long FileOffset { get; private set; }

        public void AddValue(string key, bool value, string comment)
        {
            Header.SetCard(key, value ? "T" : "F", false, comment);
        }

        public void AddValue(string key, int value, string comment)
        {
            Header.SetCard(key, value.ToString(CultureInfo.InvariantCulture), false, comment);
        }

        public void AddValue(string key, long value, string comment)
        {
            Header.SetCard(key, value.ToString(CultureInfo.InvariantCulture), false, comment);
        }

        public void AddValue(string key, double value, string comment)
        {
            string text = value.ToString("R", CultureInfo.InvariantCulture);

            // a FITS real carries a decimal point
            if (text.IndexOf('.') < 0 && text.IndexOf('E') < 0 && !double.IsNaN(value) && !double.IsInfinity(value))
            {
                text += ".0";
            }
            Header.SetCard(key, text, false, comment);
        }

        public void AddValue(string key, string value, string comment)
        {
            Header.SetCard(key, value ?? string.Empty, true, comment);
        }

        /// <summary>
        /// Writes a one-line description of the HDU to the console.
        /// </summary>
        public void Info()
        {
            Console.WriteLine(Description());
        }

        internal virtual string Description()
        {
            return "HDU at " + FileOffset.ToString(CultureInfo.InvariantCulture) + ": " + Header.GetStringValue("XTENSION");
        }

        internal void Write(BufferedDataStream stream)
        {
            byte[] header = Header.ToBytes();
            stream.Write(header, 0, header.Length);

            byte[] data = DataBytes();
            stream.Write(data, 0, data.Length);

            int padding = (Fits.BLOCK_SIZE - data.Length % Fits.BLOCK_SIZE) % Fits.BLOCK_SIZE;
            stream.Write(new byte[padding], 0, padding);
        }

        private byte[] DataBytes()
        {
            if (Data.DataArray is ushort[,] words)
            {
                byte[] bytes = new byte[words.Length * 2];
                int index = 0;

                foreach (ushort word in words)
                {
                    BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(index), word);
                    index += 2;
                }
                return bytes;
            }
            return (Data.DataArray as byte[]) ?? new byte[0];
        }
    }

    /// <summary>
    /// An image HDU (the primary HDU or an IMAGE extension).
    /// </summary>
    public class ImageHDU : BasicHDU
    {
        internal ImageHDU(Header header, Data data, int[] axes, long fileOffset)
            : base(header, data, fileOffset)
        {
            Axes = axes;
        }

        /// <summary>
        /// Axis lengths, slowest first: { rows, columns } for a 2-D image.
        /// </summary>
        public int[] Axes { get; private set; }

        internal override string Description()
        {
            return "Image HDU at " + FileOffset.ToString(CultureInfo.InvariantCulture) + ": BITPIX " + Header.GetIntValue("BITPIX").ToString(CultureInfo.InvariantCulture) +
                ", axes " + string.Join(" x ", Axes);
        }
    }

    /// <summary>
    /// The data part of an HDU.
    /// </summary>
    public class Data
    {
        internal Data(object dataArray)
        {
            DataArray = dataArray;
        }

        public object DataArray { get; private set; }
    }

    /// <summary>
    /// The header cards of an HDU, in file order.
    /// </summary>
    public class Header
    {
        private readonly List<HeaderCard> cards = new List<HeaderCard>();

        /// <summary>
        /// The first card with this key, or null.
        /// </summary>
        public HeaderCard FindCard(string key)
        {
            return cards.Find(card => card.Key == key);
        }

        /// <summary>
        /// The card's integer value; 0 when the key is missing or holds no integer.
        /// </summary>
        public int GetIntValue(string key)
        {
            HeaderCard card = FindCard(key);
            long value;

            if (card == null || card.IsString || !long.TryParse(card.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                return 0;
            }
            return (int)value;
        }

        /// <summary>
        /// The card's real value; 0 when the key is missing or holds no number.
        /// </summary>
        public double GetDoubleValue(string key)
        {
            HeaderCard card = FindCard(key);
            double value;

            if (card == null || card.IsString || !double.TryParse(card.Value.Replace('D', 'E'), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return 0;
            }
            return value;
        }

        public float GetFloatValue(string key)
        {
            return (float)GetDoubleValue(key);
        }

        /// <summary>
        /// True only for a logical card holding T.
        /// </summary>
        public bool GetBooleanValue(string key)
        {
            HeaderCard card = FindCard(key);
            return card != null && !card.IsString && card.Value == "T";
        }

        /// <summary>
        /// The card's text (a string without its quotes); null when the key is missing.
        /// </summary>
        public string GetStringValue(string key)
        {
            HeaderCard card = FindCard(key);
            return (card == null) ? null : card.Value;
        }

        internal void AddCard(HeaderCard card)
        {
            cards.Add(card);
        }

        /// <summary>
        /// Replaces the card with this key, or adds it at the end.
        /// </summary>
        internal void SetCard(string key, string value, bool isString, string comment)
        {
            HeaderCard card = new HeaderCard(key, value, isString, comment);
            int index = cards.FindIndex(c => c.Key == key);

            if (index >= 0)
            {
                cards[index] = card;
            }
            else
            {
                cards.Add(card);
            }
        }

        internal byte[] ToBytes()
        {
            StringBuilder text = new StringBuilder();

            foreach (HeaderCard card in cards)
            {
                text.Append(card.ToCardString());
            }
            text.Append("END".PadRight(Fits.CARD_SIZE));

            int padding = (Fits.BLOCK_SIZE - text.Length % Fits.BLOCK_SIZE) % Fits.BLOCK_SIZE;
            text.Append(' ', padding);

            return Encoding.ASCII.GetBytes(text.ToString());
        }
    }

    /// <summary>
    /// One 80-character header card: key, value and comment. A card without "= " after the key
    /// (COMMENT, HISTORY, blank) has no value.
    /// </summary>
    public class HeaderCard
    {
        internal HeaderCard(string key, string value, bool isString, string comment)
        {
            Key = key;
            Value = value;
            IsString = isString;
            Comment = comment;
        }

        internal string Key { get; private set; }
        internal string Value { get; private set; }
        internal bool IsString { get; private set; }
        internal string Comment { get; private set; }

        internal static HeaderCard Parse(string card)
        {
            string key = card.Substring(0, 8).Trim();

            if (card.Substring(8, 2) != "= ")
            {
                return new HeaderCard(key, null, false, card.Substring(8).TrimEnd());
            }

            string rest = card.Substring(10).Trim();
            int slash;

            if (rest.StartsWith("'"))
            {
                // a string runs to the first quote that is not doubled
                StringBuilder text = new StringBuilder();
                int i = 1;

                for (; i < rest.Length; i++)
                {
                    if (rest[i] != '\'')
                    {
                        text.Append(rest[i]);
                    }
                    else if (i + 1 < rest.Length && rest[i + 1] == '\'')
                    {
                        text.Append('\'');
                        i++;
                    }
                    else
                    {
                        break;
                    }
                }

                slash = rest.IndexOf('/', Math.Min(i + 1, rest.Length));
                return new HeaderCard(key, text.ToString().TrimEnd(), true, (slash < 0) ? null : rest.Substring(slash + 1).Trim());
            }

            slash = rest.IndexOf('/');
            return new HeaderCard(key, ((slash < 0) ? rest : rest.Substring(0, slash)).Trim(), false, (slash < 0) ? null : rest.Substring(slash + 1).Trim());
        }

        internal string ToCardString()
        {
            string card;

            if (Value == null)
            {
                card = Key.PadRight(8) + Comment;
            }
            else
            {
                string value = Value;

                if (IsString)
                {
                    // quotes are doubled and the text fits between the quotes of one card
                    string quoted = value.Replace("'", "''");
                    while (quoted.Length > 68)
                    {
                        value = value.Substring(0, value.Length - 1);
                        quoted = value.Replace("'", "''");
                    }
                    value = "'" + quoted.PadRight(8) + "'";
                }
                else
                {
                    value = value.PadLeft(20);
                }

                card = Key.PadRight(8) + "= " + value;
                if (!string.IsNullOrEmpty(Comment))
                {
                    card += " / " + Comment;
                }
            }

            return (card.Length > Fits.CARD_SIZE) ? card.Substring(0, Fits.CARD_SIZE) : card.PadRight(Fits.CARD_SIZE);
        }
    }
}
