using System.Text;
using Proxy.Mono.Transport.PrxNetClient.Asf;

namespace Proxy.Mono.Transport.PrxNetClient
{
    /// <summary>
    /// Strings in ASF messages: a 16-bit big-endian length, then the bytes (UTF-8 for text), as
    /// AsfCodec reads them.
    /// </summary>
    internal static class Endian
    {
        public static byte[] StringToBytesWithLength(string text) => AsfCodec.StringBytes(Encoding.UTF8.GetBytes(text ?? ""));

        public static byte[] StringToBytesWithLength(byte[] bytes) => AsfCodec.StringBytes(bytes);

        public static byte[] StringToBytesEndianWithLength(string text) => StringToBytesWithLength(text);

        public static string PadRightZero(this string text, int length) => (text ?? "").PadRight(length, '\0');

        public static byte[] ToAsciiByteArray(this string text) => Encoding.ASCII.GetBytes(text ?? "");
    }
}
