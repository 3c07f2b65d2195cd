/*
 * Frames strings on a stream such as a pipe: each message is a two-byte big-endian byte count
 * followed by that many bytes of UTF-16 little-endian text, and ReadString and WriteString use the
 * same layout.
 */
using System.IO;
using System.Text;

namespace Calriza.MachineSetup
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

        public string ReadString()
        {
            var len = 0;

            // High byte first: prefix bytes 0x00 0x0C give a length of 12 bytes, which is six
            // UTF-16 characters.
            len = _ioStream.ReadByte() * 256;
            len += _ioStream.ReadByte();
            // The loop below keeps reading until len bytes are in; if the stream ends early it
            // stops and the unread bytes stay zero.
            var inBuffer = new byte[len];
            // A message may come in several reads.
            for (int read = 0, count; read < len && (count = _ioStream.Read(inBuffer, read, len - read)) > 0; )
                read += count;

            return _streamEncoding.GetString(inBuffer);
        }

        public int WriteString(string outString)
        {
            var outBuffer = _streamEncoding.GetBytes(outString);
            var len = outBuffer.Length;
            if (len > ushort.MaxValue)
            {
                len = System.Convert.ToInt32(ushort.MaxValue);
            }

            _ioStream.WriteByte(System.Convert.ToByte(len / 256));
            _ioStream.WriteByte(System.Convert.ToByte(len & 255));
            _ioStream.Write(outBuffer, 0, len);
            _ioStream.Flush();

            return outBuffer.Length + 2;
        }
    }
}
