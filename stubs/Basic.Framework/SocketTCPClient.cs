// 代替厂商框架 Basic.Framework 的TCP客户端（stub）：只含本程序调用的成员。
// Connect 在后台线程连接并接收数据；对端断开或发送失败时 IsConnected 变为 false 并触发 OnDisconnected。
using System;
using System.Net.Sockets;
using System.Threading;

namespace Basic.Framework.Utils.Net.TCP.Client
{
    /// <summary>
    /// 连接事件
    /// </summary>
    public delegate void NetEventHandler(object sender, NetEventArgs e);

    /// <summary>
    /// 数据到达事件
    /// </summary>
    public delegate void DataArriveEventHandler(object sender, DataArriveEventArgs e);

    /// <summary>
    /// 连接事件参数
    /// </summary>
    public class NetEventArgs : EventArgs
    {
        public NetEventArgs(Socket socket)
        {
            Socket = socket;
        }

        /// <summary>
        /// 连接的套接字
        /// </summary>
        public Socket Socket { get; private set; }
    }

    /// <summary>
    /// 数据到达事件参数
    /// </summary>
    public class DataArriveEventArgs : NetEventArgs
    {
        public DataArriveEventArgs(Socket socket, byte[] data) : base(socket)
        {
            Data = data;
        }

        /// <summary>
        /// 收到的字节
        /// </summary>
        public byte[] Data { get; private set; }
    }

    /// <summary>
    /// TCP客户端
    /// </summary>
    public class SocketTCPClient
    {
        public event NetEventHandler OnConnected;
        public event NetEventHandler OnConnectFail;
        public event NetEventHandler OnDisconnected;
        public event DataArriveEventHandler DataArrive;

        /// <summary>
        /// 接收缓冲区长度
        /// </summary>
        public int buffersize = 1024;

        private readonly object _lock = new object();
        private Socket _socket = null;
        private bool _connecting = false;

        /// <summary>
        /// 是否已连接
        /// </summary>
        public bool IsConnected
        {
            get { lock (_lock) { return _socket != null; } }
        }

        /// <summary>
        /// 连接服务端；已连接或正在连接时不重复连接
        /// </summary>
        public void Connect(string host, int port)
        {
            lock (_lock)
            {
                if (_socket != null || _connecting)
                {
                    return;
                }
                _connecting = true;
            }
            Thread thread = new Thread(() => Run(host, port));
            thread.IsBackground = true;
            thread.Start();
        }

        private void Run(string host, int port)
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                s.Connect(host, port);
            }
            catch (Exception)
            {
                s.Close();
                lock (_lock) { _connecting = false; }
                OnConnectFail?.Invoke(this, new NetEventArgs(s));
                return;
            }
            lock (_lock)
            {
                _socket = s;
                _connecting = false;
            }
            OnConnected?.Invoke(this, new NetEventArgs(s));
            ReceiveUntilClosed(s, buffersize, e => DataArrive?.Invoke(this, e));
            Drop(s);
        }

        /// <summary>
        /// 接收数据直到对端断开或出错，每次收到的字节交给 arrive
        /// </summary>
        internal static void ReceiveUntilClosed(Socket s, int buffersize, Action<DataArriveEventArgs> arrive)
        {
            try
            {
                byte[] buf = new byte[buffersize];
                int n;
                while ((n = s.Receive(buf)) > 0)
                {
                    byte[] data = new byte[n];
                    Buffer.BlockCopy(buf, 0, data, 0, n);
                    arrive(new DataArriveEventArgs(s, data));
                }
            }
            catch (Exception)
            {
            }
        }

        private void Drop(Socket s)
        {
            lock (_lock)
            {
                if (_socket != s)
                {
                    return;
                }
                _socket = null;
            }
            s.Close();
            OnDisconnected?.Invoke(this, new NetEventArgs(s));
        }

        /// <summary>
        /// 发送字节流；失败时断开连接并抛出异常
        /// </summary>
        public void Send(byte[] data)
        {
            Socket s;
            lock (_lock) { s = _socket; }
            if (s == null)
            {
                throw new SocketException((int)SocketError.NotConnected);
            }
            try
            {
                s.Send(data);
            }
            catch (Exception)
            {
                Drop(s);
                throw;
            }
        }

        /// <summary>
        /// 断开连接
        /// </summary>
        public void Disconnect()
        {
            Socket s;
            lock (_lock) { s = _socket; }
            if (s != null)
            {
                Drop(s);
            }
        }
    }
}
