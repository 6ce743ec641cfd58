using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace NcRoboDirector2.Core
{
    /// <summary>
    /// A TCP client that never blocks its caller for long: it connects in the background and
    /// receives only what has arrived.
    /// </summary>
    public class TcpIpClientDevice : IDisposable
    {
        private const int SEND_TIMEOUT = 1000;

        private readonly IPEndPoint m_EndPoint;
        private readonly object m_SendLock = new object();
        private Socket m_Socket;
        private Task m_ConnectTask;

        public TcpIpClientDevice(IPEndPoint endPoint)
        {
            m_EndPoint = endPoint;
        }

        /// <summary>
        /// When set, SendData and ReceiveData do not check the connection first.
        /// </summary>
        public bool DisableConnectCheck { get; set; }

        /// <summary>
        /// Most bytes one ReceiveData returns.
        /// </summary>
        public int ReceiveBufferSize { get; set; } = 65536;

        public bool IsSocketConnected
        {
            get { return IsConnected(); }
        }

        /// <summary>
        /// Starts connecting.
        /// </summary>
        /// <returns>False when the connection could not be started.</returns>
        public bool Init()
        {
            try
            {
                m_Socket = new Socket(m_EndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true, SendTimeout = SEND_TIMEOUT };
                m_ConnectTask = m_Socket.ConnectAsync(m_EndPoint);
                return !m_ConnectTask.IsFaulted;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool IsConnectionPending()
        {
            return m_ConnectTask != null && !m_ConnectTask.IsCompleted;
        }

        public bool IsConnected()
        {
            Socket socket = m_Socket;
            return socket != null && m_ConnectTask != null && m_ConnectTask.IsCompletedSuccessfully && socket.Connected;
        }

        /// <summary>
        /// Sends all bytes.
        /// </summary>
        /// <param name="data">The bytes.</param>
        /// <param name="checkConnection">Checks first that the socket is connected.</param>
        /// <returns>False when the bytes could not be sent.</returns>
        public bool SendData(byte[] data, bool checkConnection)
        {
            Socket socket = m_Socket;
            if (socket == null || (checkConnection && !DisableConnectCheck && !IsConnected()))
            {
                return false;
            }
            try
            {
                m_ConnectTask.Wait(SEND_TIMEOUT);
                lock (m_SendLock)
                {
                    int sent = 0;
                    while (sent < data.Length)
                    {
                        sent += socket.Send(data, sent, data.Length - sent, SocketFlags.None);
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Takes what has arrived, at most ReceiveBufferSize bytes.
        /// </summary>
        /// <param name="data">The bytes, or null when nothing has arrived.</param>
        /// <param name="checkConnection">Checks first that the socket is connected.</param>
        /// <returns>False when the socket is not connected or the other side has closed it.</returns>
        public bool ReceiveData(ref byte[] data, bool checkConnection)
        {
            data = null;
            Socket socket = m_Socket;
            if (socket == null || (checkConnection && !DisableConnectCheck && !IsConnected()))
            {
                return false;
            }
            try
            {
                if (socket.Available == 0)
                {
                    // Readable with nothing to read means the other side has closed.
                    return !(IsConnected() && socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0);
                }
                byte[] buffer = new byte[Math.Min(socket.Available, ReceiveBufferSize)];
                int count = socket.Receive(buffer);
                data = buffer;
                if (count < buffer.Length)
                {
                    Array.Resize(ref data, count);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void CloseSocket()
        {
            Socket socket = m_Socket;
            m_Socket = null;
            if (socket == null)
            {
                return;
            }
            try
            {
                if (socket.Connected)
                {
                    socket.Shutdown(SocketShutdown.Both);
                }
            }
            catch (Exception)
            {
            }
            socket.Close();
        }

        public void Dispose()
        {
            CloseSocket();
        }
    }
}
