using System;
using System.Buffers.Binary;
using System.IO;
using System.Threading.Tasks;
using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Transport.PrxNetClient.ConnectionNegotiator
{
    /// <summary>
    /// Helpers the negotiator's parser reads with: network (big-endian) order, whole reads, and
    /// the logger calls it makes.
    /// </summary>
    internal static class MsgUtilities
    {
        public static int NetToHost(int value) => BitConverter.IsLittleEndian ? BinaryPrimitives.ReverseEndianness(value) : value;

        public static uint NetToHost(uint value) => BitConverter.IsLittleEndian ? BinaryPrimitives.ReverseEndianness(value) : value;

        /// <summary>Reads count bytes, or fewer when the stream ends first.</summary>
        public static async Task<byte[]> ReadBytesFromStream(this Stream stream, int count)
        {
            byte[] bytes = new byte[count];
            int read = 0, n;
            while (read < count && (n = await stream.ReadAsync(bytes, read, count - read)) > 0)
                read += n;
            if (read < count)
                Array.Resize(ref bytes, read);
            return bytes;
        }

        public static void PrintMessage(this InstanceLogger log, string message) => log.WriteDebug("{0}", message);

        public static void PrintMessageFormat(this InstanceLogger log, string format, params object[] args) => log.WriteDebug(format, args);

        public static void PrintError(this InstanceLogger log, object error) => log.WriteError("{0}", error);

        public static void PrintErrorFormat(this InstanceLogger log, string format, params object[] args) => log.WriteError(format, args);
    }
}
