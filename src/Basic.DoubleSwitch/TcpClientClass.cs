/*
 * Keeps a TCP client link to one configured server open and sends framed data over it. The
 * constructor only wires the socket's event handlers and buffer size. Start makes a first
 * connection attempt and then launches a lowest-priority loop that checks every 500 ms while
 * running. Each time the socket reports it is down, the loop reconnects and clears the shared
 * Program.BackupIsRun and Program.TcpIpState flags. Both Send overloads put three bytes of 250 in
 * front of the payload and drop the data silently when not connected. Stop ends the loop and
 * disconnects.
 */
using System;
using System.Text;
using Basic.Framework.Utils.Net.TCP.Client;
using System.Threading;
using MFuncClass;
using System.Net.Sockets;
using System.Data;
using System.Windows.Forms;

namespace Basic.DoubleSwitch
{
    /// <summary>
    /// TCP/IP客户端
    /// </summary>
    public class TcpClientClass
    {

        // 监听线程连接
        private Thread m_NetConnectThread;
        /// <summary>
        /// Start sets _isRun and Stop clears it; it is the only condition that ends
        /// NetConnectThread.
        /// </summary>
        private bool _isRun = false;
        // 是否启用线程处理数据
        private ManualResetEvent allDone = new ManualResetEvent(false);
        /// <summary>
        /// The socket is created once per instance, so calling Start after Stop reuses the same
        /// object.
        /// </summary>
        public SocketTCPClient socket = null;
        private string _server = "";
        private string _connectId = "";
        private int _port = 0;


        /// <summary>
        /// 组件客户端初始化
        /// </summary>
        public TcpClientClass(String IP, int Port, int bufsize)
        {
            // Nothing connects here; the first Connect call happens in Start.
            this._server = IP;
            this._port = Port;
            this._connectId = "BackUpClient";
            socket = new SocketTCPClient();
            socket.OnConnected += new NetEventHandler(socket_OnConnected);
            socket.OnConnectFail += new NetEventHandler(socket_OnConnectFail);
            socket.OnDisconnected += new NetEventHandler(socket_OnDisconnected);
            socket.DataArrive += new DataArriveEventHandler(socket_DataArrive);
            socket.buffersize = bufsize;
        }


        /// <summary>
        /// 处理回复消息
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void socket_DataArrive(object sender, DataArriveEventArgs e)
        {
          
            
        }

        /// <summary>
        /// 服务端断开处理事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void socket_OnDisconnected(object sender, NetEventArgs e)
        {
            // The only action on disconnect is logging; the reconnect loop in NetConnectThread
            // notices the lost link within 500 ms.
            Console.WriteLine("与服务器断开连接:" + _connectId);      
        }
            
        /// <summary>
        /// 连接服务端失败
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void socket_OnConnectFail(object sender, NetEventArgs e)
        {
            Console.WriteLine("连接服务器失败:" + _connectId);
        }

        /// <summary>
        /// 连接服务端成功处理事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void socket_OnConnected(object sender, NetEventArgs e)
        {
            Console.WriteLine("连接服务器成功:" + _connectId);
        }

        #region 消息处理处理方法
        /// <summary>
        /// 发送字节流
        /// </summary>
        /// <param name="message"></param>
        public void Send(int message)
        {
            try
            {
                // When the link is down the message is discarded without logging or queueing, and
                // the caller gets no signal.
                if (!socket.IsConnected)
                {
                    return;
                }
                // Example: on a little-endian machine, message 1 gives bytes 1,0,0,0, so the frame
                // sent is 250,250,250,1,0,0,0, seven bytes in all.
                byte[] msg = BitConverter.GetBytes(message);
                byte[] bt = new byte[msg.Length + 3];
                bt[0] = 250;
                bt[1] = 250;
                bt[2] = 250;
                Buffer.BlockCopy(msg, 0, bt, 3, msg.Length);
                socket.Send(bt);
            }
            catch (Exception ex)
            {
                Program.InfoErr("客户端发送数据异常：" + ex.Message + ex.StackTrace);
            }
        }


        /// <summary>
        /// 发送字节流
        /// </summary>
        /// <param name="message"></param>
        public void Send(byte[] message)
        {
            try
            {
                if (!socket.IsConnected)
                {
                    return;
                }
                // A null message fails at message.Length inside the try and is logged; because the
                // connection check comes first, this happens only while connected.
                byte[] bt = new byte[message.Length + 3];
                bt[0] = 250;
                bt[1] = 250;
                bt[2] = 250;
                Buffer.BlockCopy(message, 0, bt, 3, message.Length);
                socket.Send(bt);
            }
            catch (Exception ex)
            {
                Program.InfoErr("客户端发送数据异常：" + ex.Message + ex.StackTrace);
            }
        }
        #endregion



        #region 开启与关闭
        /// <summary>
        /// 启动组件方法
        /// </summary>
        public void Start()
        {
            Console.WriteLine("开始连接服务器:" + _connectId);
            // This first attempt runs on the caller's thread, and if it fails, the loop started
            // below keeps retrying.
            if (!socket.IsConnected)
            {
                socket.Connect(_server, _port);
            }
            _isRun = true;
            m_NetConnectThread = new Thread(new ThreadStart(NetConnectThread));
            m_NetConnectThread.Priority = ThreadPriority.Lowest;
            m_NetConnectThread.Start();
        }

        /// <summary>
        /// 网络连接线程方法
        /// </summary>
        public void NetConnectThread()
        {
            while (_isRun)
            {
                try
                {
                    if (!socket.IsConnected)
                    {
                        // Both flags are cleared on every pass while disconnected, including the
                        // passes before the first successful connection.
                        Program.BackupIsRun = false;
                        Program.TcpIpState = false;
                        Console.WriteLine("开始连接服务器:" + _connectId);
                        socket.Connect(_server, _port);
                    }
                }
                catch (Exception ex)
                {

                    Program.InfoErr("客户端断线重连线程异常：" + ex.Message + ex.StackTrace);
                }
                // The sleep runs after both success and exceptions, so a failing Connect is
                // retried no faster than once per 500 ms.
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// 关闭网络连接并释放资源
        /// </summary>
        public void Stop()
        {
            // Clearing _isRun before disconnecting lets the loop exit at its next while check. The
            // thread is not joined, so Stop returns without waiting for it.
            _isRun = false;
            socket.Disconnect();
        }
        #endregion

    }
}
