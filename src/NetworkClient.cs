using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace NetworkClient
{
    /// <summary>
    /// TCP client of the device. Received data is raised on its own receiving thread, marked as the
    /// answer to a request or as unsolicited.
    /// </summary>
    public class NetworkClient
    {
        #region Delegates

        public delegate void OnDataReceivedDelegate_STR(object Sender, string message, bool asynchronousMode);
        public delegate void OnDataReceivedDelegate_Byte(object Sender, byte[] message, int numberBytes, bool asynchronousMode);
        public delegate void OnErrorDelegate(object Sender, Exception Exception);
        public delegate void OnConnectDelegate(object Sender);
        public delegate void OnDisconnectDelegate(object Sender, IPEndPoint EndPoint);

        #endregion

        #region Events

        public event OnDataReceivedDelegate_STR  OnDataReceivedSTR;
        public event OnDataReceivedDelegate_Byte OnDataReceivedByte;
        public event OnErrorDelegate             OnError;
        public event OnConnectDelegate           OnConnect;
        public event OnDisconnectDelegate        OnDisconnect;

        #endregion

        #region Variable Declaration

        private const int       _receiveBufferLength = 4096;

        private string          _ip;
        private int             _port;
        private Socket          _socket;
        private IPEndPoint      _remoteEndPoint;
        private Thread          _receiveThread;
        private readonly object _receiveLock = new object();
        //What is received is unsolicited (true) or the answer to the last request (false)
        private volatile bool   _asynchronousMode;
        private volatile bool   _disconnecting;

        #endregion

        #region Methods

        /// <summary>
        /// Define the device address
        /// </summary>
        /// <param name="ip">IP of the device</param>
        /// <param name="port">TCP port of the device</param>
        public NetworkClient(string ip, int port)
        {
            _ip   = ip;
            _port = port;
            _asynchronousMode = true;
        }

        /// <summary>
        /// Connect to the device; raises OnConnect, or OnError when it can't connect
        /// </summary>
        public void ConnectSocket()
        {
            try
            {
                _remoteEndPoint = new IPEndPoint(IPAddress.Parse(_ip), _port);
                _socket = new Socket(_remoteEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                _socket.Connect(_remoteEndPoint);
            }
            catch (Exception ex)
            {
                RaiseError(ex);
                return;
            }
            if (OnConnect != null)
            {
                OnConnect(this);
            }
        }

        /// <summary>
        /// Close the connection and raise OnDisconnect
        /// </summary>
        public void Disconnect()
        {
            _disconnecting = true;
            if (_socket != null)
            {
                _socket.Close();
            }
            if (OnDisconnect != null)
            {
                OnDisconnect(this, _remoteEndPoint);
            }
        }

        /// <summary>
        /// Send a request; what is received after it is raised as its answer
        /// </summary>
        /// <param name="data">Request to send</param>
        public void SendReceive(string data)
        {
            _asynchronousMode = false;
            StartReceive();
            Send(data);
        }

        /// <summary>
        /// Make receiving run, and raise what is received from now on as unsolicited
        /// </summary>
        public void StartAsynchronousReceive()
        {
            _asynchronousMode = true;
            StartReceive();
        }

        /// <summary>
        /// Send text only
        /// </summary>
        /// <param name="data">Text to send</param>
        public void Send(string data)
        {
            Send(Encoding.Default.GetBytes(data));
        }

        /// <summary>
        /// Send bytes only
        /// </summary>
        /// <param name="data">Bytes to send</param>
        public void Send(byte[] data)
        {
            try
            {
                _socket.Send(data);
            }
            catch (Exception ex)
            {
                RaiseError(ex);
            }
        }

        private void StartReceive()
        {
            lock (_receiveLock)
            {
                if (_receiveThread != null)
                    return;
                _receiveThread = new Thread(ReceiveLoop);
                _receiveThread.IsBackground = true;
                _receiveThread.Start();
            }
        }

        private void ReceiveLoop()
        {
            byte[] buffer = new byte[_receiveBufferLength];
            try
            {
                while (true)
                {
                    int count = _socket.Receive(buffer);
                    if (count == 0)
                    {
                        // The device closed the connection
                        if (!_disconnecting && OnDisconnect != null)
                        {
                            OnDisconnect(this, _remoteEndPoint);
                        }
                        return;
                    }
                    bool   asynchronousMode = _asynchronousMode;
                    byte[] received        = new byte[count];
                    Buffer.BlockCopy(buffer, 0, received, 0, count);
                    if (OnDataReceivedSTR != null)
                    {
                        OnDataReceivedSTR(this, Encoding.Default.GetString(received), asynchronousMode);
                    }
                    if (OnDataReceivedByte != null)
                    {
                        OnDataReceivedByte(this, received, count, asynchronousMode);
                    }
                }
            }
            catch (Exception ex)
            {
                if (!_disconnecting)
                {
                    RaiseError(ex);
                }
            }
        }

        private void RaiseError(Exception ex)
        {
            if (OnError != null)
            {
                OnError(this, ex);
            }
        }

        #endregion
    }
}
