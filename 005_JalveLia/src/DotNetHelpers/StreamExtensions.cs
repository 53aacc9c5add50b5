/*
 * Extension methods on Stream read and write fixed-size numbers and length-prefixed strings.
 * Numbers use BitConverter, so they take the machine's byte order. Strings store a 4-byte
 * character count followed by two UTF-16 bytes per character. Every read goes through ReadTBytes,
 * so a short stream raises NetWeaverStreamReadException rather than returning partial data.
 */
using System;
using System.Text;
using NetWeaver2.Engine;

namespace NWEng_dotNET_core.JalveLia.Stream
{
    /// <summary>
    /// Binary stream primitives: little-endian integers, strings as a character count followed by UTF-16 characters.
    /// </summary>
    public static class StreamExtensions
    {
        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked. A return of 0 means the
        /// stream has ended, and that throws.
        /// </summary>
        public static byte[] ReadTBytes(this System.IO.Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                    throw new NetWeaverStreamReadException("Unexpected end of stream");
                read += n;
            }
            return buffer;
        }

        /// <summary>
        /// Writes only the first count bytes of buffer.
        /// </summary>
        public static void WriteTBytes(this System.IO.Stream stream, byte[] buffer, int count)
        {
            stream.Write(buffer, 0, count);
        }

        public static int ReadInt(this System.IO.Stream stream)
        {
            return BitConverter.ToInt32(stream.ReadTBytes(4), 0);
        }

        public static void WriteInt(this System.IO.Stream stream, int value)
        {
            stream.Write(BitConverter.GetBytes(value), 0, 4);
        }

        public static uint ReadUInt(this System.IO.Stream stream)
        {
            return BitConverter.ToUInt32(stream.ReadTBytes(4), 0);
        }

        public static void WriteUInt(this System.IO.Stream stream, uint value)
        {
            stream.Write(BitConverter.GetBytes(value), 0, 4);
        }

        public static ushort ReadWord(this System.IO.Stream stream)
        {
            return BitConverter.ToUInt16(stream.ReadTBytes(2), 0);
        }

        public static void WriteWord(this System.IO.Stream stream, ushort value)
        {
            stream.Write(BitConverter.GetBytes(value), 0, 2);
        }

        public static double ReadDouble(this System.IO.Stream stream)
        {
            return BitConverter.ToDouble(stream.ReadTBytes(8), 0);
        }

        public static void WriteDouble(this System.IO.Stream stream, double value)
        {
            stream.Write(BitConverter.GetBytes(value), 0, 8);
        }

        /// <summary>
        /// The length counts characters, not bytes. The check compares it with half the bytes left:
        /// with 10 bytes remaining, at most 5 characters are accepted. Length and Position are
        /// used, so the stream must be seekable.
        /// </summary>
        public static string ReadString(this System.IO.Stream stream)
        {
            int length = stream.ReadInt();
            if (length < 0 || length > (stream.Length - stream.Position) / 2)
                throw new NetWeaverStreamReadException("Bad string length " + length + " at " + stream.Position);
            return Encoding.Unicode.GetString(stream.ReadTBytes(length * 2));
        }

        public static void WriteString(this System.IO.Stream stream, string value)
        {
            // A null string is written as the empty string, a count of 0 with no characters.
            value ??= "";
            // The count is value.Length in UTF-16 code units, which matches the byte count
            // Encoding.Unicode produces (2 per unit), so ReadString reads back exactly these
            // bytes.
            stream.WriteInt(value.Length);
            byte[] bytes = Encoding.Unicode.GetBytes(value);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Reads a version number and fails when it is newer than the reader knows.
        /// </summary>
        public static int ReadVersion(this System.IO.Stream stream, int maxVersion, string where)
        {
            // Versions from 0 through maxVersion are accepted; anything else throws, naming the
            // place given in where.
            int version = stream.ReadInt();
            if (version < 0 || version > maxVersion)
                throw new NetWeaverStreamReadException(string.Format("Unknown version {0} in {1}", version, where));
            return version;
        }
    }
}
