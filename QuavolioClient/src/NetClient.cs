using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Quavolio.Client
{
    /// <summary>
    /// UDP to the server. One blocking read per poll on a background thread, so the frame
    /// rate never depends on the network.
    /// </summary>
    public sealed class NetClient : IDisposable
    {
        readonly System.Net.Sockets.Socket _socket;
        readonly ConcurrentQueue<byte[]> _incoming = new();
        readonly Thread _receiver;
        volatile bool _running = true;
        public long BytesIn;
        public long BytesOut;

        public NetClient(IPEndPoint server)
        {
            _socket = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // 1 MiB in the kernel holds bursts while the loop copies packets out.
            _socket.ReceiveBufferSize = 1 << 20;
            // Short, so the receiver can check _running and die instead of holding a
            // closed socket.
            _socket.ReceiveTimeout = 250;
            // Windows resets a UDP socket when it returns ICMP port-unreachable, which would
            // throw on the next receive.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                const uint SIO_UDP_CONNRESET = 0x9800000C;
                // A single zero byte turns the reset reporting off.
                _socket.IOControl(unchecked((int)SIO_UDP_CONNRESET), new byte[] { 0 }, null);
            }
            // A local server is reached from the loopback address.
            if (IPAddress.IsLoopback(server.Address))
                _socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            // Connecting fixes the peer, so Send needs no address and datagrams from other sources
            // are not delivered to Receive.
            _socket.Connect(server);
            _receiver = new Thread(ReceiveLoop) { IsBackground = true, Name = "net-receive" };
            _receiver.Start();
        }

        void ReceiveLoop()
        {
            var buffer = new byte[2048];
            while (_running)
            {
                int n;
                try { n = _socket.Receive(buffer); }
                catch (SocketException) { continue; }   // receive timeout: recheck _running
                catch (ObjectDisposedException) { break; }
                // The buffer is reused by the next receive, so each packet gets its own copy.
                var packet = new byte[n];
                Buffer.BlockCopy(buffer, 0, packet, 0, n);
                Interlocked.Add(ref BytesIn, n);
                _incoming.Enqueue(packet);
            }
        }

        /// <summary>
        /// Dequeues on the caller's thread from the concurrent queue the receiver fills.
        /// </summary>
        public bool TryReceive(out byte[] packet) => _incoming.TryDequeue(out packet!);

        public void Send(ReadOnlySpan<byte> data)
        {
            // Sent on the connected socket, straight from the span.
            try { _socket.Send(data, SocketFlags.None); BytesOut += data.Length; }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            _running = false;
            // Disposing makes a blocked Receive throw, so the loop ends within one timeout.
            _socket.Dispose();
        }
    }
}
