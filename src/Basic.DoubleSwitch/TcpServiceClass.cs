using System;
using System.Collections.Generic;
using System.Net.Sockets;
using Basic.Framework.Utils.Net.TCP.Client;
using Basic.Framework.Utils.Net.TCP.Server;

namespace Basic.DoubleSwitch
{
    /// <summary>
    /// TCP/IP服务端，接收对端的心跳帧
    /// </summary>
    public class TcpServiceClass
    {
        /// <summary>
        /// 监听套接字
        /// </summary>
        public SocketTCPServer socket = null;
        private string _ip = "";
        private int _port = 0;
        /// <summary>
        /// 心跳帧长度：FA FA FA + 18字节
        /// </summary>
        private int _framesize = 0;
        /// <summary>
        /// 每个连接尚未处理的字节
        /// </summary>
        private Dictionary<Socket, List<byte>> _buffers = new Dictionary<Socket, List<byte>>();

        /// <summary>
        /// 组件服务端初始化
        /// </summary>
        public TcpServiceClass(String IP, int Port, int bufsize)
        {
            this._ip = IP;
            this._port = Port;
            this._framesize = bufsize;
            socket = new SocketTCPServer();
            socket.OnClientDisconnected += new NetEventHandler(socket_OnClientDisconnected);
            socket.DataArrive += new DataArriveEventHandler(socket_DataArrive);
            socket.buffersize = bufsize;
        }

        /// <summary>
        /// 处理对端心跳：第1字节(帧内第5字节)为对端ProgIsRun
        /// </summary>
        void socket_DataArrive(object sender, DataArriveEventArgs e)
        {
            lock (_buffers)
            {
                List<byte> buf;
                if (!_buffers.TryGetValue(e.Socket, out buf))
                {
                    buf = new List<byte>();
                    _buffers[e.Socket] = buf;
                }
                buf.AddRange(e.Data);
                while (buf.Count >= _framesize)
                {
                    if (buf[0] == 250 && buf[1] == 250 && buf[2] == 250)
                    {
                        Program.TcpIpState = true;
                        Program.BackupIsRun = (buf[4] == 1);
                        buf.RemoveRange(0, _framesize);
                    }
                    else
                    {
                        // 丢弃一个字节，重新对齐帧头
                        buf.RemoveAt(0);
                    }
                }
            }
        }

        /// <summary>
        /// 对端断开处理事件
        /// </summary>
        void socket_OnClientDisconnected(object sender, NetEventArgs e)
        {
            lock (_buffers)
            {
                _buffers.Remove(e.Socket);
            }
            Program.TcpIpState = false;
            Program.BackupIsRun = false;
            Console.WriteLine("客户端断开连接:" + _ip + ":" + _port);
        }

        /// <summary>
        /// 开始监听
        /// </summary>
        public void Start()
        {
            Console.WriteLine("开始监听:" + _ip + ":" + _port);
            socket.Listen(_ip, _port);
        }

        /// <summary>
        /// 停止监听
        /// </summary>
        public void Stop()
        {
            socket.Stop();
        }
    }
}
