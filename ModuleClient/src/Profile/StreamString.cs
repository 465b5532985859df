/*
 * Sends and receives UTF-16 strings over a stream, each prefixed by a two-byte big-endian length
 * that counts bytes, not characters. WriteString writes the prefix and the bytes, then flushes;
 * ReadString reads the prefix, loops until that many bytes arrive, and decodes them.
 */
using System;
using System.IO;
using System.Text;

namespace ModuleClient.Profile
{
    public class StreamString
    {
        private readonly Stream _ioStream;
        private readonly UnicodeEncoding _streamEncoding;

        public StreamString(Stream ioStream)
        {
            _ioStream = ioStream;
            _streamEncoding = new UnicodeEncoding();
        }

        /// <summary>
        /// Считывает строку из потока
        /// </summary>
        /// <returns></returns>
        public string ReadString()
        {
            // The high byte comes first, so a 300-byte string arrives as 1 then 44, giving 256 +
            // 44. ReadByte returns -1 at end of stream, which makes the value negative.
            int len = _ioStream.ReadByte() * 256;
            int low = _ioStream.ReadByte();
            //Поток закрыт до конца длины строки.
            if (len < 0 || low < 0) throw new EndOfStreamException();
            len += low;
            var inBuffer = new byte[len];
            //Поток может отдать строку частями: читаем, пока не получим всю.
            int read = 0, count;
            // The loop also stops when Read returns 0, so if the stream ends early the rest of the
            // buffer stays zero.
            while (read < len && (count = _ioStream.Read(inBuffer, read, len - read)) > 0)
                read += count;

            return _streamEncoding.GetString(inBuffer);
        }

        /// <summary>
        /// Записывает строку в поток
        /// </summary>
        /// <param name="outString"></param>
        /// <returns></returns>
        public int WriteString(string outString)
        {
            byte[] outBuffer = _streamEncoding.GetBytes(outString);
            int len = outBuffer.Length;
            // Two bytes can hold at most 65535, so longer strings are cut to that many bytes.
            if (len > UInt16.MaxValue)
            {
                len = UInt16.MaxValue;
            }
            _ioStream.WriteByte((byte)(len / 256));
            _ioStream.WriteByte((byte)(len & 255));
            _ioStream.Write(outBuffer, 0, len);
            _ioStream.Flush();

            // The count includes the two prefix bytes.
            return len + 2;
        }
    }
}
