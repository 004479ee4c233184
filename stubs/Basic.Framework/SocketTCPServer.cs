// 代替厂商框架 Basic.Framework 的TCP服务端（stub）：只含本程序调用的成员。
// 在指定地址监听，每个连接在后台线程接收数据；连接断开时触发 OnClientDisconnected。
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Basic.Framework.Utils.Net.TCP.Client;

namespace Basic.Framework.Utils.Net.TCP.Server
{
    /// <summary>
    /// TCP服务端
    /// </summary>
    public class SocketTCPServer
    {
        public event NetEventHandler OnClientDisconnected;
        public event DataArriveEventHandler DataArrive;

        /// <summary>
        /// 接收缓冲区长度
        /// </summary>
        public int buffersize = 1024;

        private Socket _listener = null;
        private readonly List<Socket> _clients = new List<Socket>();

        /// <summary>
        /// 在 ip:port 上开始监听
        /// </summary>
        public void Listen(string ip, int port)
        {
            _listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            _listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Bind(new IPEndPoint(IPAddress.Parse(ip), port));
            _listener.Listen(10);
            Thread thread = new Thread(() => AcceptLoop(_listener));
            thread.IsBackground = true;
            thread.Start();
        }

        private void AcceptLoop(Socket listener)
        {
            while (true)
            {
                Socket client;
                try
                {
                    client = listener.Accept();
                }
                catch (Exception)
                {
                    return;
                }
                lock (_clients) { _clients.Add(client); }
                Thread thread = new Thread(() => ReceiveLoop(client));
                thread.IsBackground = true;
                thread.Start();
            }
        }

        private void ReceiveLoop(Socket client)
        {
            SocketTCPClient.ReceiveUntilClosed(client, buffersize, e => DataArrive?.Invoke(this, e));
            lock (_clients) { _clients.Remove(client); }
            client.Close();
            OnClientDisconnected?.Invoke(this, new NetEventArgs(client));
        }

        /// <summary>
        /// 停止监听并关闭所有连接
        /// </summary>
        public void Stop()
        {
            if (_listener != null)
            {
                _listener.Close();
            }
            lock (_clients)
            {
                foreach (Socket client in _clients)
                {
                    client.Close();
                }
            }
        }
    }
}
