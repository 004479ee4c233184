/*
 * Runs a low-priority background loop that, when ConfigClass.isbackup is "1", pairs this machine
 * with a peer over TCP and sends the peer an 18-byte status packet about once a second.
 * NetWorkStart builds the TcpClientClass and TcpServiceClass links for the configured role. The
 * loop rebuilds either link while it is null, checks whether the watched program runs through
 * BackUpMainClass.progmagClass, and updates Program's flags. It then sends the packet over the
 * client. Start and Stop share the _isRun flag and the client/server fields with the worker
 * thread.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;

using System.Diagnostics;
using System.Timers;
using System.Windows.Forms;
using Basic.DoubleSwitch;
using Basic.Framework.Utils.Net.TCP;
using Basic.Framework.Utils.Net;
using System.Management;
using System.Data.SqlClient;
using System.Security.Cryptography;
using Basic.Framework.Utils.Generic;

namespace Basic.DoubleSwitch
{
    public class NetSendClass
    {
        /// <summary>
        /// Kept after the loop ends so that a later Start can Join it before launching a new
        /// thread.
        /// </summary>
        private Thread m_NetSendThread;
        /// <summary>
        /// Written by Start and Stop on the caller's thread and read by the worker once per cycle,
        /// with no lock.
        /// </summary>
        private bool _isRun = false;    
        private int buffersize = 21;    //1接收缓冲区长度
        DateTime TimeNow = DateTime.Now;
        /// <summary>
        /// Created by NetWorkStart on the worker thread; null means not yet created or reset by
        /// Start, which makes the loop retry.
        /// </summary>
        public TcpClientClass client = null;
        public TcpServiceClass server = null;
        public NetSendClass()
        {

        }
        /// <summary>
        /// Repeated calls are ignored while running, and a Start after Stop waits for the old
        /// thread, so only one send thread exists at a time. The links stopped by Stop are made
        /// anew.
        /// </summary>
        public void Start()
        {
            if (_isRun == true)
            {
                return;
            }
            if (m_NetSendThread != null)
            {
                m_NetSendThread.Join();
            }
            client = null;
            server = null;
            _isRun = true;
            // A new Thread is a foreground thread by default, so the process stays alive while
            // this loop runs until Stop clears _isRun.
            m_NetSendThread = new Thread(NetSendThread);
            m_NetSendThread.Priority = ThreadPriority.Lowest;
            m_NetSendThread.Start();
        }
        public void Stop()
        {
            // The worker sees this only after its current one-second sleep, so it can still run
            // for up to about a second after Stop returns. The client and server fields keep their
            // stopped objects until the next Start clears them.
            _isRun = false;
            if (server != null)
            {
                server.Stop();
            }
            if (client != null)
            {
                client.Stop();
            }
        }

        private void NetSendThread()
        {
            try
            {
                int timeout = 0;
                // Packet layout: [0] program found not running this cycle, [1] second ProgIsRun
                // result, [2..9] timestamp bytes, [10..17] local IP address value.
                byte[] byteTCP = new byte[18];
                byteTCP[0] = 0;
                byteTCP[1] = 0;

                string LocalIp = this.GetLocalIp();
                IPAddress ipAddress = IPAddress.Parse(LocalIp);
                // For an IPv4 address the obsolete Address property gives the address as a long,
                // which BitConverter turns into 8 bytes that fill offsets 10 to 17 exactly. For an
                // IPv6 address it throws, and an unparsable configured IP throws in Parse; both
                // land in the outer catch and end the thread.
                long addr = ipAddress.Address;
                var addrbyte = BitConverter.GetBytes(addr);
                Buffer.BlockCopy(addrbyte, 0, byteTCP, 10, addrbyte.Length);

                // Read once, so a change to isbackup after the thread starts does not affect the
                // loop, although NetWorkStart re-reads it on each retry.
                string backup = ConfigClass.isbackup;

                // This is the first attempt at building the links; the loop retries each second
                // while either field is null.
                NetWorkStart();
                
                while (_isRun == true)
                {
                    #region
                    try
                    {
                       
                        if (backup == "1")
                        {
                            if (client == null || server == null)
                            {
                                // Setup is retried each second for as long as the client or the
                                // server could not be created.
                                NetWorkStart();
                            }
                            if (BackUpMainClass.progmagClass.ProgIsRun() == false)
                            {
                                // Counts consecutive cycles in which the program was not running;
                                // only whether it is above zero is used below.
                                timeout++;
                                BackUpMainClass.progmagClass.IsStartCenter = false;
                                if (!Program.BackupIsRun)
                                {
                                    Program.ProgExitFlag = true; 
                                }
                            }
                            else
                            {
                                timeout = 0;
                                BackUpMainClass.progmagClass.IsStartCenter = true;
                                Program.ProgExitFlag = false;
                            }
                            // This mirrors the ProgIsRun call above. The call below is a separate
                            // check, so the two bytes can differ if the program state changes
                            // between the calls.
                            if (timeout > 0)
                                byteTCP[0] = 1;
                            else
                                byteTCP[0] = 0;
                            if (BackUpMainClass.progmagClass.ProgIsRun())
                            {
                                byteTCP[1] = 1;
                            }
                            else
                            {
                                byteTCP[1] = 0;
                            }
                            

                            var NowTime = DateTime.Now;
                            var byteTime = TypeConvert.DateTimeToBytes(NowTime);
                            // Indexes 0 to 7 of byteTime are read, so the conversion must return
                            // at least 8 bytes or the inner catch skips this cycle's send.
                            for (int i = 0; i < 8; i++)
                            {
                                byteTCP[2 + i] = byteTime[i];
                            }
                            var str = "";
                            // Joins the bytes with dashes for the debug log; for bytes 1 and 2 it
                            // builds "1-2-", and the trim below gives "1-2". The Contains check is
                            // false only when byteTime is empty.
                            for (int i = 0; i < byteTime.Length; i++)
                            {
                                str += byteTime[i].ToString() + "-";
                            }

                            if (str.Contains("-"))
                            {
                                str = str.Substring(0, str.Length - 1);
                            }

                            Program.InfoDebug("本机时间：" + NowTime.ToString() + ",时间转换格式：" + str);
                              


                            try
                            {
                                // If the client was never created, this throws a
                                // NullReferenceException, which the catch below logs before the
                                // loop continues.
                                if (client.socket.IsConnected)
                                {
                                    client.Send(byteTCP);                                    
                                }
                            }
                            catch (Exception ex)
                            {
                                Program.InfoErr("SendMessage异常：" + ex.Message + "\r\n" + ex.StackTrace);
                            }
                        }
                        


                    }
                    catch (Exception ex)
                    {
                        // Catching here keeps the loop alive, so one failed cycle only skips that
                        // second.
                        Program.InfoErr("NetSendThread线程异常:" + ex.Message + "\r\n" + ex.StackTrace);
                    }
                    #endregion
                    Thread.Sleep(1000);                  
                }

            }
            catch (Exception ex)
            {
                // Reached only by failures outside the loop body, such as IP parsing. The thread
                // then ends but _isRun stays true, so Start ignores calls until Stop is called.
                Program.InfoErr("TCP监听、发送线程出错：" + ex.Message + "\r\n" + ex.StackTrace);
                Program.InfoShow("TCP监听、发送线程出错：" + ex.Message);
            }
        }



        private string GetLocalIp()
        {
            string sip = "";
            // "1" selects IP1 and any other value selects IP2, which must match the address this
            // machine listens on in NetWorkStart.
            if (ConfigClass.BackupZbj == "1")
            {
                sip = ConfigClass.IP1;
            }
            else
            {
                sip = ConfigClass.IP2;
            }
            return sip;
        }


        /// <summary>
        /// 启动网络监听
        /// </summary>
        private void NetWorkStart()
        {                   
            try
            {
                if (ConfigClass.isbackup == "1")
                {

                    int port = 8900;
                    // Role "2" connects its client to the peer at IP1:Port1 and listens on
                    // IP2:Port2. The other role mirrors this, so each side's client reaches the
                    // other side's server.
                    if (ConfigClass.BackupZbj == "2")    //备机
                    {
                        port = int.Parse(ConfigClass.Port1);
                        if (client == null)
                        {
                            #region 启动备机客户端
                            Program.InfoDebug("启动备机客户端:" + ConfigClass.IP2);
                            try
                            {
                                client = new TcpClientClass(ConfigClass.IP1, port, buffersize);
                                client.Start();
                            }
                            catch (Exception ex)
                            {
                                Program.InfoErr("启动备机客户端失败:" + ex.Message + "\r\n" + ex.StackTrace);
                            }
                            #endregion
                        }
                        port = int.Parse(ConfigClass.Port2);
                        if (server == null)
                        {
                            #region 启动备机服务端
                            Program.InfoDebug("启动备机服务端:" + ConfigClass.IP2 + ":" + port);
                            try
                            {
                                server = new TcpServiceClass(ConfigClass.IP2, port, buffersize);
                                server.Start();
                            }
                            catch (Exception ex)
                            {
                                Program.InfoErr("启动备机服务端失败:" + ex.Message + "\r\n" + ex.StackTrace);
                                // Reset so that the loop's null check rebuilds the server on the
                                // next cycle.
                                server = null;
                            }
                            #endregion
                        }
                        Program.InfoShow("开启备机网络监听成功");
                        Program.InfoDebug("备机开启备机网络监听成功");
                        // The label is a WinForms control owned by the UI thread, so the text is
                        // set through Invoke rather than directly from this worker.
                        Program.main.label2.Invoke(new Action(() => { Program.main.label2.Text = "备机"; }));
                    }
                    else
                    {
                         // This is the mirror of the branch for role "2": the client targets
                         // IP2:Port2 and the server listens on IP1:Port1.
                         port = int.Parse(ConfigClass.Port2);
                        if (client == null)
                        {
                            #region 启动主机客户端
                            Program.InfoDebug("启动主机客户端:" + ConfigClass.IP1);
                            try
                            {
                                client = new TcpClientClass(ConfigClass.IP2, port, buffersize);
                                client.Start();
                            }
                            catch (Exception ex)
                            {
                                Program.InfoErr("启动主机客户端失败" + ex.Message + "\r\n" + ex.StackTrace);
                            }
                            #endregion
                        }
                        port = int.Parse(ConfigClass.Port1);
                        if (server == null)
                        {
                            #region 启动主机服务端
                            Program.InfoDebug("启动主机服务端:" + ConfigClass.IP1 + ":" + port);
                            try
                            {
                                server = new TcpServiceClass(ConfigClass.IP1, port, buffersize);
                                server.Start();
                            }
                            catch (Exception ex)
                            {
                                Program.InfoErr("启动主机服务端失败:" + ex.Message + "\r\n" + ex.StackTrace);
                                server = null;
                            }
                            #endregion
                        }
                        Program.InfoShow("开启主机网络监听成功");
                        Program.InfoDebug("主机开启备机网络监听成功");
                        Program.main.label2.Invoke(new Action(() => { Program.main.label2.Text = "主机"; }));
                    }
                   
                }

            }
            catch (Exception ex)
            {
                // An int.Parse failure on Port1 or Port2, or a failing Invoke, ends up here. No
                // link is built in that case, and the loop retries on the next cycle.
                Program.InfoErr("开启网络状态监听失败：" + ex.Message + "\r\n" + ex.StackTrace);
                Program.InfoShow("开启网络监听失败，原因：" + ex.Message);
            }
        }



    }
}
