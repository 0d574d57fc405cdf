// Replacement for GuerrillaNtp (the call SyncManager makes): a real SNTP query over UDP; throws when no answer comes.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace GuerrillaNtp
{
    public class NtpClient
    {
        static readonly DateTime Epoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        readonly IPEndPoint endpoint;

        public NtpClient(IPAddress host, int port = 123)
        {
            endpoint = new IPEndPoint(host, port);
        }

        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(1);

        // how much to add to the local clock to get the server's time
        public TimeSpan GetCorrectionOffset()
        {
            using (Socket socket = new Socket(endpoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.ReceiveTimeout = (int)Timeout.TotalMilliseconds;
                socket.Connect(endpoint);
                byte[] request = new byte[48];
                request[0] = 0x23; // version 4, client
                DateTime sent = DateTime.UtcNow;
                Write(request, 40, sent);
                socket.Send(request);
                byte[] reply = new byte[48];
                int length = socket.Receive(reply);
                DateTime received = DateTime.UtcNow;
                if (length < 48 || (reply[0] & 7) != 4 || !reply.Skip(24).Take(8).SequenceEqual(request.Skip(40).Take(8)))
                    throw new IOException("Invalid NTP reply.");
                return ((Read(reply, 32) - sent) + (Read(reply, 40) - received)) / 2;
            }
        }

        static void Write(byte[] packet, int offset, DateTime time)
        {
            long ticks = (time - Epoch).Ticks;
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(offset), (uint)(ticks / TimeSpan.TicksPerSecond));
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(offset + 4), (uint)((ticks % TimeSpan.TicksPerSecond) * 0x100000000L / TimeSpan.TicksPerSecond));
        }

        static DateTime Read(byte[] packet, int offset)
        {
            return Epoch.AddTicks(BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(offset)) * TimeSpan.TicksPerSecond
                + BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(offset + 4)) * TimeSpan.TicksPerSecond / 0x100000000L);
        }
    }
}
