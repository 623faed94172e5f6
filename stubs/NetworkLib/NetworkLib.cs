// Stand-in for the host's NetworkLib library, which can't be had: one TCP client connection per
// session on System.Net.Sockets, with received bytes gathered into packets.
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace NetworkLib
{
    /// <summary>
    /// Bytes received so far; the session decides when they form a whole packet.
    /// </summary>
    public class RecvPacket
    {
        public byte[] Buffer = new byte[8192];
        public int RecvLength;
        public int PacketLength;
    }

    /// <summary>
    /// Bytes to send on a socket.
    /// </summary>
    public class SendPacket
    {
        public Socket Sock;
        public byte[] Buffer;

        public SendPacket(Socket sock, byte[] btBuffer)
        {
            this.Sock = sock;
            this.Buffer = btBuffer;
        }
    }

    /// <summary>
    /// Owner of the client sessions. Each session here runs its own connection, so there is
    /// nothing to start or stop.
    /// </summary>
    public class NetClientMan
    {
        public void Start()
        {
        }

        public void Stop()
        {
        }
    }

    /// <summary>
    /// One client connection. A failed connect, a close by the peer or a failed send ends in a
    /// single OnDisConnected; a local Close does not raise it.
    /// </summary>
    public abstract class BaseSession : IDisposable
    {
        protected string m_strAddress;
        protected Socket m_Sock;
        protected uint m_nSessType;
        private int m_nPort;
        private int m_nEnded;

        public string strAddress
        {
            get
            {
                return this.m_strAddress;
            }
        }

        public int nPort
        {
            get
            {
                return this.m_nPort;
            }
        }

        /// <summary>
        /// Records the address and port at once, then connects and reads in the background.
        /// </summary>
        public void Connect(string address, int port, object state)
        {
            this.m_strAddress = address;
            this.m_nPort = port;
            this.m_Sock = new Socket(SocketType.Stream, ProtocolType.Tcp);
            Task.Run(() => this.Run(state));
        }

        private async Task Run(object state)
        {
            try
            {
                await this.m_Sock.ConnectAsync(this.m_strAddress, this.m_nPort);
            }
            catch (SocketException ex)
            {
                this.OnConnected((int)ex.SocketErrorCode, state);
                this.Lost();
                return;
            }
            this.OnConnected(0, state);
            RecvPacket packet = new RecvPacket();
            while (true)
            {
                int nRead;
                try
                {
                    if (packet.RecvLength == packet.Buffer.Length)
                        Array.Resize(ref packet.Buffer, packet.Buffer.Length * 2);
                    nRead = await this.m_Sock.ReceiveAsync(new ArraySegment<byte>(packet.Buffer, packet.RecvLength, packet.Buffer.Length - packet.RecvLength), SocketFlags.None);
                }
                catch (Exception)
                {
                    nRead = 0;
                }
                if (nRead == 0)
                {
                    this.Lost();
                    return;
                }
                packet.RecvLength += nRead;
                if (this.IsDoneRecvPacket(packet))
                {
                    this.OnReceived(packet);
                    packet = new RecvPacket();
                }
            }
        }

        /// <summary>
        /// Sends the whole packet before returning, then calls OnSent. The flag is kept for the
        /// callers' form; this stand-in always sends at once.
        /// </summary>
        public void BeginSend(SendPacket packet, bool bFlag)
        {
            try
            {
                packet.Sock.Send(packet.Buffer);
            }
            catch (Exception)
            {
                this.Lost();
                return;
            }
            this.OnSent(packet);
        }

        public void Close()
        {
            Interlocked.Exchange(ref this.m_nEnded, 1);
            this.m_Sock?.Close();
        }

        public void Dispose()
        {
            this.Close();
        }

        private void Lost()
        {
            if (Interlocked.Exchange(ref this.m_nEnded, 1) == 0)
            {
                this.m_Sock.Close();
                this.OnDisConnected();
            }
        }

        protected abstract bool IsDoneRecvPacket(RecvPacket packet);

        public abstract void OnConnected(int nErrCode, object state);

        public abstract void OnDisConnected();

        public abstract void OnReceived(RecvPacket packet);

        public abstract void OnSent(SendPacket packet);

        public virtual void OnBlockSendBuffer()
        {
        }
    }
}
