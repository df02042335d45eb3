using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace HighSpeedDataAnalyzer.Tests
{
    // The test's own peer on the device's port: accepts the program, reads its greeting,
    // and sends the bytes that the test crafts.
    class FakeDevice : IDisposable
    {
        private readonly TcpListener listener;
        private Socket client;

        public FakeDevice()
        {
            listener = new TcpListener(IPAddress.Loopback, 8080);
            // Set before Start so that each test can bind 8080 again while the previous test's
            // connection still lingers in TIME_WAIT.
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
        }

        public string AcceptAndReadGreeting()
        {
            client = listener.AcceptSocket();
            return ReadUntil("HSDA Client App");
        }

        public void Send(params byte[][] messages)
        {
            var all = new List<byte>();
            foreach (var message in messages)
            {
                // Joined into one Send so that several messages can reach the program in a single
                // read.
                all.AddRange(message);
            }
            client.Send(all.ToArray());
            // Gives the program time to handle the bytes before the test checks what they did.
            Thread.Sleep(200);
        }

        public void Send(string text)
        {
            Send(Encoding.ASCII.GetBytes(text));
        }

        public string ReadUntil(string expected)
        {
            var received = new StringBuilder();
            var buffer = new byte[1024];
            // A read that waits longer than 5 s throws SocketException, so a silent program fails
            // the test instead of hanging it.
            client.ReceiveTimeout = 5000;
            while (!received.ToString().Contains(expected))
            {
                int count = client.Receive(buffer);
                if (count == 0)
                {
                    // On end of stream the text may lack the expected string, and the caller has
                    // to check it.
                    break;
                }
                received.Append(Encoding.ASCII.GetString(buffer, 0, count));
            }
            return received.ToString();
        }

        // Drops the connection as a device does that is switched off: the program's next read fails.
        public void Reset()
        {
            // A zero linger timeout makes Close send a reset instead of a normal close, so the
            // program gets a read error rather than an ordinary end of stream.
            client.LingerState = new LingerOption(true, 0);
            client.Close();
        }

        /// <summary>
        /// readlink and /proc/self/fd exist only on Linux, so OpenSockets works only there.
        /// </summary>
        [DllImport("libc")]
        private static extern int readlink(string path, byte[] buffer, int size);

        // The sockets this process holds open, from its file descriptors.
        public static int OpenSockets()
        {
            var buffer = new byte[64];
            return System.IO.Directory.GetFiles("/proc/self/fd").Count(fd =>
            {
                // readlink does not null-terminate, so only the returned length is decoded; it
                // gives -1 for a descriptor that closed after the listing, and length > 0 skips
                // those.
                int length = readlink(fd, buffer, buffer.Length);
                return length > 0 && Encoding.ASCII.GetString(buffer, 0, length).StartsWith("socket:");
            });
        }

        public void Dispose()
        {
            // The client is null if no program was ever accepted.
            client?.Close();
            listener.Stop();
        }

        // Message layouts as TcpClient reads them; values are encoded as the inverse of its scaling.

        public static uint Scaled(double value)
        {
            // For example, Scaled(-1.5) = round(998.5 * 1000) = 998500.
            return (uint)Math.Round((value + 1000.0) * 1000.0);
        }

        public static uint Volts(double value)
        {
            // For example, Volts(2.5) = round(12.5 * 100000) = 1250000.
            return (uint)Math.Round((value + 10.0) * 100000.0);
        }

        public static byte[] Message(char type, uint[] vse, IEnumerable<uint> payload)
        {
            var bytes = new List<byte> { (byte)'|', (byte)type };
            foreach (var value in vse)
            {
                bytes.AddRange(BitConverter.GetBytes(value));
            }
            foreach (var value in payload)
            {
                bytes.AddRange(BitConverter.GetBytes(value));
            }
            bytes.Add((byte)'|');
            return bytes.ToArray();
        }

        public static readonly uint[] Vse = { 7, 4, 25, 3, 1, 100, 2 };

        // An analysis result of one cylinder whose fields, pressures and heat release rates all
        // derive from base: result field k is base + k, pressure i is base + i / 100, rate i is base - i / 10.
        public static byte[] AnalysisResult(uint cylinder, double baseValue)
        {
            // The payload is 1 + 11 + 1440 + 360 = 1812 values, so with the 30-byte head and the
            // closing '|' the message is 2 + 28 + 7248 + 1 = 7279 bytes.
            var payload = new List<uint> { cylinder };
            for (int k = 0; k < 11; k++)
            {
                payload.Add(Scaled(baseValue + k));
            }
            for (int i = 0; i < 1440; i++)
            {
                payload.Add(Scaled(baseValue + i / 100.0));
            }
            for (int i = 0; i < 360; i++)
            {
                payload.Add(Scaled(baseValue - i / 10.0));
            }
            return Message('F', Vse, payload);
        }
    }
}
