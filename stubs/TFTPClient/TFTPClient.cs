// Stand-in for the TFTP client (CodePlex.JPMikkers.TFTP.Client) as ProgrammerPstx calls it: RFC 1350
// downloads and uploads in octet mode whose packets, as IPv4/UDP frames from LocalIP, go out through
// ToTokenBusQueue and come back through FromTokenBusQueue, which DataLinkCom joins to the DataLink.
// Each packet that gets no answer within ResponseTimeout is sent again, Retries times at most; the
// transfer then fails with "Remote side didn't respond". Only the members that ProgrammerPstx uses
// are here.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace CodePlex.JPMikkers.TFTP.Client
{
    public class TFTPException : Exception
    {
        public TFTPException(string message)
            : base(message)
        {
        }
    }

    public static class TFTPClient
    {
        public class TraceEventArgs : EventArgs
        {
            public string Message { get; set; }
        }

        public class ProgressEventArgs : EventArgs
        {
            public long Transferred { get; set; }
        }

        public class Settings
        {
            public TimeSpan ResponseTimeout { get; set; } = TimeSpan.FromSeconds(2);
            public int Retries { get; set; } = 5;
            public EventHandler<TraceEventArgs> OnTrace { get; set; }
            public EventHandler<ProgressEventArgs> OnProgress { get; set; }
            public BlockingCollection<byte[]> ToTokenBusQueue { get; set; }
            public BlockingCollection<byte[]> FromTokenBusQueue { get; set; }
            public IPAddress LocalIP { get; set; }
            public CancellationToken CancelToken { get; set; }
        }

        const int BLOCK_SIZE = 512;
        const ushort RRQ = 1, WRQ = 2, DATA = 3, ACK = 4, ERROR = 5;

        static int _last_port;

        /// <summary>One transfer: the local port that is its id, and the server's once it answered.</summary>
        class Session
        {
            readonly IPEndPoint _server;
            readonly Settings _settings;
            readonly int _port = 49152 + Interlocked.Increment(ref _last_port) % 16384;
            int _server_port = -1;

            public Session(IPEndPoint server, Settings settings)
            {
                _server = server;
                _settings = settings;
            }

            public void Trace(string message)
            {
                _settings.OnTrace?.Invoke(this, new TraceEventArgs { Message = message });
            }

            public void Progress(long transferred)
            {
                _settings.OnProgress?.Invoke(this, new ProgressEventArgs { Transferred = transferred });
            }

            public void Send(byte[] packet)
            {
                byte[] frame = new byte[28 + packet.Length];
                frame[0] = 0x45;
                frame[8] = 64;
                frame[9] = 17;
                BigEndian(frame, 2, frame.Length);
                _settings.LocalIP.GetAddressBytes().CopyTo(frame, 12);
                _server.Address.GetAddressBytes().CopyTo(frame, 16);
                BigEndian(frame, 20, _port);
                BigEndian(frame, 22, _server_port < 0 ? _server.Port : _server_port);
                BigEndian(frame, 24, 8 + packet.Length);
                packet.CopyTo(frame, 28);
                _settings.ToTokenBusQueue.Add(frame, _settings.CancelToken);
            }

            /// <summary>
            /// Sends the packet and returns the server's answer of that opcode and block number,
            /// sending it again after each timeout. An ERROR answer throws.
            /// </summary>
            public byte[] Exchange(byte[] packet, ushort opcode, int block)
            {
                for (int attempt = 0; attempt <= _settings.Retries; attempt++)
                {
                    Trace(string.Format("sending {0} #{1}", Opcode(packet), Number(packet)));
                    Send(packet);
                    DateTime deadline = DateTime.Now + _settings.ResponseTimeout;
                    byte[] frame;
                    while (_settings.FromTokenBusQueue.TryTake(out frame, Remaining(deadline), _settings.CancelToken))
                    {
                        byte[] answer = Answer(frame);
                        if (answer == null)
                        {
                            continue;
                        }
                        if (Opcode(answer) == ERROR)
                        {
                            throw new TFTPException(string.Format("Remote side responded with error code {0}, message '{1}'",
                                Number(answer), Encoding.ASCII.GetString(answer, 4, answer.Length - 4).TrimEnd('\0')));
                        }
                        if (Opcode(answer) == opcode && Number(answer) == (block & 0xFFFF))
                        {
                            Trace(string.Format("received {0} #{1}", opcode, block));
                            return answer;
                        }
                    }
                    _settings.CancelToken.ThrowIfCancellationRequested();
                    Trace("timeout");
                }
                throw new TFTPException(string.Format("Remote side didn't respond after {0} retries", _settings.Retries));
            }

            static int Remaining(DateTime deadline)
            {
                return Math.Max(0, (int)(deadline - DateTime.Now).TotalMilliseconds);
            }

            /// <summary>The UDP payload of a frame from the server to this transfer, or null.</summary>
            byte[] Answer(byte[] frame)
            {
                int udp = (frame[0] & 15) * 4;
                int from = frame[udp] << 8 | frame[udp + 1];
                if (!new IPAddress(frame.Skip(12).Take(4).ToArray()).Equals(_server.Address) ||
                    (frame[udp + 2] << 8 | frame[udp + 3]) != _port || (_server_port >= 0 && from != _server_port))
                {
                    return null;
                }
                _server_port = from;
                return frame.Skip(udp + 8).Take((frame[udp + 4] << 8 | frame[udp + 5]) - 8).ToArray();
            }
        }

        static void BigEndian(byte[] buffer, int index, int value)
        {
            buffer[index] = (byte)(value >> 8);
            buffer[index + 1] = (byte)value;
        }

        static ushort Opcode(byte[] packet)
        {
            return (ushort)(packet[0] << 8 | packet[1]);
        }

        static int Number(byte[] packet)
        {
            return packet[2] << 8 | packet[3];
        }

        static byte[] Packet(ushort opcode, int number, byte[] data, int offset, int count)
        {
            byte[] packet = new byte[4 + count];
            BigEndian(packet, 0, opcode);
            BigEndian(packet, 2, number);
            Array.Copy(data, offset, packet, 4, count);
            return packet;
        }

        static byte[] Request(ushort opcode, string remoteFile)
        {
            byte[] request = Encoding.ASCII.GetBytes("\0\0" + remoteFile + "\0octet\0");
            request[1] = (byte)opcode;
            return request;
        }

        public static void Download(IPEndPoint endPoint, string localFile, string remoteFile, Settings settings)
        {
            var session = new Session(endPoint, settings);
            var received = new MemoryStream();
            byte[] data = session.Exchange(Request(RRQ, remoteFile), DATA, 1);
            for (int block = 1; ; block++)
            {
                received.Write(data, 4, data.Length - 4);
                session.Progress(received.Length);
                byte[] ack = Packet(ACK, block, data, 0, 0);
                if (data.Length - 4 < BLOCK_SIZE)
                {
                    session.Send(ack);
                    break;
                }
                data = session.Exchange(ack, DATA, block + 1);
            }
            File.WriteAllBytes(localFile, received.ToArray());
            session.Trace(string.Format("downloaded {0} bytes of {1}", received.Length, remoteFile));
        }

        public static void Upload(IPEndPoint endPoint, string localFile, string remoteFile, Settings settings)
        {
            var session = new Session(endPoint, settings);
            byte[] content = File.ReadAllBytes(localFile);
            session.Exchange(Request(WRQ, remoteFile), ACK, 0);
            for (int block = 1; (block - 1) * BLOCK_SIZE <= content.Length; block++)
            {
                int offset = (block - 1) * BLOCK_SIZE;
                int count = Math.Min(BLOCK_SIZE, content.Length - offset);
                session.Exchange(Packet(DATA, block, content, offset, count), ACK, block);
                session.Progress(offset + count);
            }
            session.Trace(string.Format("uploaded {0} bytes to {1}", content.Length, remoteFile));
        }
    }
}
