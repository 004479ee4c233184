/*
 * Runs a once-a-second watchdog for a two-node main/backup pair and decides whether this node
 * should start or stop a configured list of executables and Windows services and hold the shared
 * IP3 address. The constructor fills ProgRunList from BackConfig.ini and then calls ClearIP3.
 * Start launches ExeRunThread, which pings the peer, reads Program.TcpIpState and counts
 * consecutive failures. It then picks one of three paths: call ProgramRun, hand the close to a
 * separate thread through ProgramCloseRunThread, or wait. ProgIsRun and IsServiceStart report
 * whether the local programs are up, and IsStartCenter, isRunProgClose and Program.ProgState carry
 * decisions from one pass to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Basic.Framework.Utils.DosCmd;
using System.Threading;
using System.Windows.Forms;
using Basic.Framework.Utils.Log;
using System.Net.NetworkInformation;
using MFuncClass;
using System.ServiceProcess;
using System.Drawing;

namespace Basic.DoubleSwitch
{
    /// <summary>
    /// The instance members are shared by the monitor thread, the close thread and any caller of
    /// the public methods. ProgRunList is filled only by the constructor, and every later loop
    /// indexes into it, so its order also fixes the 1-based ProgCloseFlag keys.
    /// </summary>
    public class ProgSwitchClass
    {
        /// <summary>
        /// 监测应用程序的标记
        /// </summary>
        public static List<string> ProgRunFlag = new List<string>();
        /// <summary>
        /// 执行启动进程
        /// </summary>
        public Thread m_ExeRunThread;

        /// <summary>
        /// Loop condition for ExeRunThread. Clearing it ends the loop only after the current pass,
        /// including its sleeps, has finished.
        /// </summary>
        private bool _isRun = false;
        /// <summary>
        /// 执行关闭进程
        /// </summary>
        public Thread m_ExeCloseThread;

        /// <summary>
        /// 要启动关闭的应用程序队列
        /// </summary>
        public List<string> ProgRunList = new List<string>();

        /// <summary>
        /// ProgramRun sets this to true as its very first step, even when it then returns early
        /// because of a database or IP3 check. Every start path in the loop tests it first, so the
        /// loop makes no further start attempt while it stays true.
        /// </summary>
        public bool IsStartCenter = false;

        /// <summary>
        /// On the backup node this latches once a close has been requested because both sides are
        /// running, so the request is not repeated each second. It is re-armed (set to false) when
        /// the peer runs and the local programs do not.
        /// </summary>
        public bool isRunProgClose = false;

        /// <summary>
        /// The outcome of the latest pass. At the end of every pass it is stored as its integer
        /// value in BackUpWorkState.
        /// </summary>
        public MonitoringState monitoringState = MonitoringState.NetworkRecovery;

        public ProgSwitchClass()
        {
            // PFilePath is split on '|', and each piece is either a full .exe path or a service
            // name. For example "D:\App\a.exe|MySvc" gives one process entry and one service
            // entry. Empty pieces from doubled or trailing bars are still added, and every later
            // loop skips them through its Length > 0 check.
            string[] lstr_PFilePath = SysClass.IniReadValue("Backupdb", "PFilePath", Application.StartupPath + "\\BackConfig.ini").Split('|');
            for (int i = 0; i < lstr_PFilePath.Length; i++)
            {
                ProgRunList.Add(lstr_PFilePath[i]);
            }
            // This must run after the list is filled, because ClearIP3 calls ProgIsRun, and with
            // an empty list ProgIsRun reports true.
            ClearIP3();
        }
        /// <summary>
        /// 启动监听线程
        /// </summary>
        public void Start()
        {
            // A second Start while running does nothing, and a Start after Stop waits for the old
            // loop to end, so only one monitor thread exists.
            if (_isRun)
            {
                return;
            }
            if (m_ExeRunThread != null)
            {
                // Join blocks the caller until the old loop finishes its current pass, which can
                // include an OpenTimeOut sleep or several 800 ms pings.
                m_ExeRunThread.Join();
            }
            _isRun = true;
            m_ExeRunThread = new Thread(ExeRunThread);
            // Lowest priority keeps the polling loop from competing with the programs it
            // supervises.
            m_ExeRunThread.Priority = ThreadPriority.Lowest;
            m_ExeRunThread.Start();
        }
        /// <summary>
        /// 关闭监听线程
        /// </summary>
        public void Stop()
        {
            // Only the flag is cleared. Nothing waits for the loop, and a ProgramClose already
            // running on the close thread continues to its end.
            _isRun = false;
        }
        /// <summary>
        /// 执行监听的方法
        /// </summary>
        private void ExeRunThread()
        {
            // The outer try covers the one-time setup. If int.Parse fails on OpenTimeOut or a
            // port, the error is logged and the thread ends before entering the loop.
            try
            {
                string LocalIP;
                string RemoteIP;
                int port;
                int LocalPortFlag = 0;
                int RemotePortFlag = 0;
                bool RemoteIfcan;
                string LocalSiteName, RemoteSiteName;
                bool ifMainSite;
                int OpenTimeOut = int.Parse(ConfigClass.OpenTimeOut);
                // All configuration is read once here, so edits to it take effect only when a new
                // monitor thread starts.
                string isAutoIP3 = ConfigClass.isAutoIP3;
                string BackupZbj = ConfigClass.BackupZbj;
                string IP2 = ConfigClass.IP2;
                string IP1 = ConfigClass.IP1;
                string IP3 = ConfigClass.IP3;
                string IPMask = ConfigClass.IPMask;

                // The backup node waits iRetryCount passes before starting. iCurrentCount goes 1,
                // 2, 3 on three passes, the fourth pass finds 3 > 3 false, resets the count and
                // starts the programs.
                int iRetryCount = 3;// 失败最大重试次数
                int iCurrentCount = 0; //当前重试次数
                int iNetworkErrorTimeout = 10;
                // TryParse sets the out value to 0 on failure, so the default of 10 has to be
                // assigned again here.
                if (!int.TryParse(ConfigClass.NetworkErrorTimeOut,out iNetworkErrorTimeout))
                {
                    iNetworkErrorTimeout = 10;
                }

                // Only "1" selects the main role (IP1, Port1). Every other value, not just "2",
                // selects the backup role.
                if (BackupZbj == "1")//主机IP地址
                {
                    LocalIP = IP1;
                    RemoteIP = IP2;
                    port = int.Parse(ConfigClass.Port1);
                    ifMainSite = true;
                    LocalSiteName = "主机";
                    RemoteSiteName = "备机";
                }
                else//备机IP地址
                {
                    LocalIP = IP2;
                    RemoteIP = IP1;
                    port = int.Parse(ConfigClass.Port2);
                    ifMainSite = false;
                    LocalSiteName = "备机";
                    RemoteSiteName = "主机";
                }
                Program.InfoShow("开始监听双机状态...");

                while (_isRun)
                {
                    try
                    {
                        // The peer is pinged only while the adapter that holds LocalIP is up, so a
                        // local adapter failure counts as a failed ping as well.
                        RemoteIfcan = false;
                        if (getIPState(LocalIP))
                        {
                            RemoteIfcan = IPUtil.PingIP(RemoteIP, 800);
                        }
                        else
                        {
                            Program.InfoDebug("本机网络不可用，请检查网络连接!");
                        }
                        // LocalPortFlag counts consecutive passes in which the peer could not be
                        // pinged. A failed ping also zeroes RemotePortFlag, which therefore climbs
                        // only across passes where the ping works but TcpIpState is false.
                        if (RemoteIfcan == false)
                        {
                            LocalPortFlag++;
                            RemotePortFlag = 0;
                        }
                        else
                        {
                            LocalPortFlag = 0;
                        }
                        // RemotePortFlag counts consecutive passes in which the TCP link is down.
                        // With a timeout of 10, a peer that still answers pings but has no TCP
                        // link for 10 passes reaches the connection-interrupted branch.
                        if (Program.TcpIpState == true)
                        {
                            RemotePortFlag = 0;
                        }
                        else
                        {
                            RemotePortFlag++;
                        }

                        // There are three outcomes. A working ping takes this branch. A ping
                        // failing for at least iNetworkErrorTimeout passes takes the
                        // network-interrupted branch, and that branch repeats on every later pass
                        // because the counter keeps growing. Passes 1 to timeout-1 of a failure
                        // take no action.
                        if (LocalPortFlag == 0)
                        {
                            monitoringState = MonitoringState.NetworkRecovery;
                            // When isdbbackup is "1", each pass with a reachable peer waits an
                            // extra 2 seconds.
                            if (ConfigClass.isdbbackup == "1")
                            {
                                Thread.Sleep(2000);
                            }
                          
                            // RemotePortFlag is 0 only when the TCP link is up on this pass.
                            // Values from 1 to timeout-1 fall through with no action.
                            if (RemotePortFlag == 0)
                            {
                                // BeginInvoke hands the image change to the UI thread without
                                // waiting for it.
                                Program.main.pictureBox1.BeginInvoke((Action)(() => { Program.main.pictureBox1.Image = Basic.DoubleSwitch.Properties.Resources.正常; }));
                                // This branch runs when the local programs were marked running and
                                // an exit has been flagged. The node calls ClearIP on its address,
                                // closes the programs on the close thread, and then blocks this
                                // pass for OpenTimeOut seconds, for example 30 s. After that it
                                // clears ProgState if the programs are gone, which lets the later
                                // branches treat the node as stopped.
                                if (Program.ProgExitFlag == true && Program.ProgState == true)
                                {
                                    monitoringState = MonitoringState.ProgramExits;
                                    setlb_stateText("应用程序退出...", Color.Green);
                                    Program.InfoShow(LocalSiteName + "应用程序退出/数据库异常，等待" + RemoteSiteName + "监测程序启动...");
                                    Program.InfoDebug(LocalSiteName + "应用程序退出/数据库异常，等待" + RemoteSiteName + "监测程序启动...");

                                    //如果应用程序已经 退出 ，则关闭虚拟IP
                                    IPUtil.IpHlpApi.ClearIP(LocalIP);
                                    ProgramCloseRunThread();

                                    Thread.Sleep(OpenTimeOut * 1000);
                                    if (ProgIsRun() == false)
                                    {
                                        Program.ProgState = false;
                                    }
                                }
                                // With Program.BackupIsRun false, the next step depends on whether
                                // the local programs are up.
                                if (Program.BackupIsRun == false)
                                {
                                    // The local programs are up, so ProgState is set to true.
                                    if (ProgIsRun() == true)
                                    {
                                        monitoringState = MonitoringState.RemoteExits;
                                        Program.InfoShow(LocalSiteName + "应用程序正常运行中...");
                                        Program.InfoDebug(LocalSiteName + "应用程序正常运行中...");
                                        setlb_stateText("正常运行中...", Color.Green);

                                        if (Program.ProgState == false)
                                        {
                                            Program.ProgState = true;
                                        }
                                        //测试本机是否需要启用临时通讯IP
                                        if (isAutoIP3 == "1")
                                        {
                                            // IP3 must fail three pings in a row, up to 2.4 s in
                                            // total, before it is added. The node then calls
                                            // ClearIP on its own address, waits 1 s, adds IP3 with
                                            // IPMask and waits 3 s for the address to settle.
                                            if (IPUtil.PingIP(IP3, 800) == false)
                                            {
                                                if (IPUtil.PingIP(IP3, 800) == false)
                                                {
                                                    if (IPUtil.PingIP(IP3, 800) == false)
                                                    {
                                                        IPUtil.IpHlpApi.ClearIP(LocalIP);

                                                        Thread.Sleep(1000);

                                                        IPUtil.IpHlpApi.AddIP(LocalIP, IP3, IPMask);
                                                        Program.InfoDebug("检测临时通讯IP是否存在，如不存在，则添加临时通讯IP成功," + "当前IP:" + LocalIP + ",公共IP:" + IP3);
                                                        Thread.Sleep(3000);

                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // The local programs are down and ProgState is false. The
                                        // main node starts them at once, while the backup node
                                        // first waits through the retry count.
                                        if (Program.ProgState == false)
                                        {
                                            if (ifMainSite == true)
                                            {
                                                monitoringState = MonitoringState.AllExits;
                                                setlb_stateText("监测程序启动中...", Color.Green);
                                                if (IsStartCenter == false)
                                                {
                                                    Program.InfoShow("检测到" + RemoteSiteName + "程序已退出，" + LocalSiteName + "程序启动");
                                                    Program.InfoDebug("检测到" + RemoteSiteName + "程序已退出，" + LocalSiteName + "程序启动");
                                                    ProgramRun();
                                                }
                                            }
                                            else
                                            {
                                                // Each waiting pass only logs which cycle it is in.
                                                // The start happens on the pass after iCurrentCount
                                                // reaches iRetryCount.
                                                if (iRetryCount > iCurrentCount)
                                                {
                                                    iCurrentCount += 1;
                                                    Program.InfoDebug("检测到" + RemoteSiteName + "程序已退出，" + LocalSiteName + "程序正在进行延时等待启动，当前为第" + iCurrentCount + "个周期");
                                                }
                                                else
                                                {
                                                    iCurrentCount = 0;
                                                    monitoringState = MonitoringState.AllExits;
                                                    setlb_stateText("监测程序启动中...", Color.Green);
                                                    if (IsStartCenter == false)
                                                    {
                                                        Program.InfoShow("检测到" + RemoteSiteName + "程序已退出，" + LocalSiteName + "程序启动");
                                                        Program.InfoDebug("检测到" + RemoteSiteName + "程序已退出，" + LocalSiteName + "程序启动");
                                                        ProgramRun();
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Program.BackupIsRun is true here. If the local programs are
                                    // down, the node goes to standby: it resets the retry count
                                    // and ProgState and re-arms isRunProgClose for a later
                                    // conflict.
                                    if (ProgIsRun() != true)
                                    {
                                        monitoringState = MonitoringState.RemoteRunning;
                                        iCurrentCount = 0;
                                        Program.ProgState = false;
                                        isRunProgClose = false;
                                        setlb_stateText("待机等待中...", Color.Green);
                                        Program.InfoShow("检测到" + RemoteSiteName + "程序运行中，" + LocalSiteName + "等待中...");
                                        Program.InfoDebug("检测到" + RemoteSiteName + "程序运行中，" + LocalSiteName + "等待中...");
                                    }
                                    else
                                    {
                                        // Both sides run their programs. Only the backup node
                                        // gives way by closing its own programs, once per conflict
                                        // because of isRunProgClose, while the main node keeps
                                        // running.
                                        monitoringState = MonitoringState.AllRunning;
                                        if (ifMainSite == false)
                                        {
                                            if (isRunProgClose != true)
                                            {
                                                isRunProgClose = true;
                                                Program.InfoShow("检测到主机应用程序已启动，将关闭备机应用程序...");
                                                Program.InfoDebug("检测到主机应用程序已启动，将关闭备机应用程序...");

                                                ProgramCloseRunThread();
                                            }
                                        }
                                    }
                                }
                            }
                            else if (RemotePortFlag >= iNetworkErrorTimeout)
                            {
                                // The peer still answers pings, but the TCP link has been down for
                                // the timeout number of passes, so this node starts its programs
                                // unless a start has already been attempted.
                                monitoringState = MonitoringState.ConnectInterruption;
                                Program.main.pictureBox1.BeginInvoke((Action)(() => { Program.main.pictureBox1.Image = Basic.DoubleSwitch.Properties.Resources.异常; }));
                                setlb_stateText("连接中断！", Color.Red);

                                if (IsStartCenter == false)
                                {
                                    Program.InfoShow("与" + RemoteSiteName + "连接中断，" + LocalSiteName + "程序启动");
                                    Program.InfoDebug("与" + RemoteSiteName + "连接中断，" + LocalSiteName + "程序启动");

                                    ProgramRun();
                                }
                            }
                        }
                        else if (LocalPortFlag >= iNetworkErrorTimeout)
                        {
                            // The peer has not answered a ping for at least the timeout number of
                            // passes.
                            Program.main.pictureBox1.BeginInvoke((Action)(() => { Program.main.pictureBox1.Image = Basic.DoubleSwitch.Properties.Resources.异常; }));
                            setlb_stateText("网络中断！", Color.Red);
                            //判断IP地址是否正常
                            if (getIPState(LocalIP))
                            {
                                // The local adapter is up with LocalIP, so the failure lies
                                // between the nodes.
                                monitoringState = MonitoringState.NetworkInterruptionIpOn;
                                //网络中断，如果本机应用程序没启动，则开启，如果本机应用程序再启动，则不做任何修改
                                if (ProgIsRun() == false)
                                {
                                    //测试本机是否需要清除临时通讯IP
                                    if (isAutoIP3 == "1")
                                    {
                                        // If the local programs are down and something answers on
                                        // IP3, ClearIP is called on the local address before a
                                        // possible start. ProgramRun repeats its own IP3 check
                                        // afterwards anyway.
                                        if (IPUtil.PingIP(IP3, 800))
                                        {
                                            IPUtil.IpHlpApi.ClearIP(LocalIP);

                                            Program.InfoDebug("网络正常后，检测公共IP与应用程序是否都启动，如果没有，则清除公共IP," + "当前IP:" + LocalIP + ",公共IP:" + IP3);
                                            Thread.Sleep(1000);
                                        }
                                    }
                                }

                                //网络中断后，远程IP不能连接的话，则启动本机应用程序
                                if (IPUtil.PingIP(RemoteIP, 800) == false)
                                {
                                    // The peer is pinged once more right before starting, so a
                                    // peer that came back during this pass is not competed with.
                                    if (IsStartCenter == false)
                                    {
                                        Program.InfoShow("与" + RemoteSiteName + "网络中断，" + LocalSiteName + "程序启动");
                                        Program.InfoDebug("与" + RemoteSiteName + "网络中断，" + LocalSiteName + "程序启动");
                                        ProgramRun();
                                    }
                                }
                            }
                            else
                            {
                                // LocalIP is missing or its adapter is down, so the node closes
                                // its own programs instead of starting them.
                                monitoringState = MonitoringState.NetworkInterruptionIpOff;
                                Program.InfoShow("本机IP不能正常工作，退出监测的应用程序");
                                Program.InfoDebug("本机IP不能正常工作，退出监测的应用程序");

                                //关闭虚拟IP，退出应用程序
                                ProgramCloseRunThread();
                            }
                        }
                        // The state is written only when BackUpWorkState already holds a non-empty
                        // value, so an empty key turns this reporting off. The enum is stored as
                        // its integer value.
                        string MonitorText = SysClass.IniReadValue("Backupdb", "BackUpWorkState", Application.StartupPath + "\\BackConfig.ini");
                        if (!string.IsNullOrEmpty(MonitorText))
                        {
                            SysClass.IniWriteValue("Backupdb", "BackUpWorkState", ((int)monitoringState).ToString(), Application.StartupPath + "\\BackConfig.ini");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure in one pass is logged and the loop goes on with the next pass.
                        Program.InfoErr("监听并启动应用程序线程失败：" + ex.Message + "\r\n" + ex.StackTrace);
                        Program.InfoShow("监听并启动应用程序线程失败：" + ex.Message);
                    }

                    // One second between passes, added to any pings and sleeps inside the pass, so
                    // passes vary in length.
                    Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                // Reached only from the setup before the loop. Errors inside a pass are handled by
                // the inner catch.
                Program.InfoErr("开起监听并启动应用程序线程失败：" + ex.Message + "\r\n" + ex.StackTrace);
                Program.InfoShow("开起监听并启动应用程序线程失败：" + ex.Message);
            }
        }

        /// <summary>
        /// 系统状态改变
        /// </summary>
        /// <param name="Text"></param>
        private void setlb_stateText(string Text, Color color)
        {
            try
            {
                // The update is skipped without notice when the main form does not exist yet or
                // lb_state has no window handle. BeginInvoke does not wait for the UI thread.
                if (Program.main != null)
                {
                    if (Program.main.lb_state.IsHandleCreated)
                        Program.main.lb_state.BeginInvoke((Action)(() =>
                            {
                                Program.main.lb_state.Text = Text;
                                Program.main.lb_state.ForeColor = color;
                            }));
                }
            }
            catch (Exception ex)
            {
                Program.InfoErr(ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// 启动应用程序
        /// </summary>
        public void ProgramRun()
        {
            try
            {
                // This is set before any check, so a start that is refused below still counts as
                // an attempt for the monitor loop.
                IsStartCenter = true;
                // When dbabnormalchg is "1", the start is refused only if both the mirroring role
                // and the mirroring state for this node's side are negative. For example, a role
                // of -1 with a state of 0 lets the start proceed. BackupZbj "2" uses the backup
                // values and any other value uses the main values.
                if (ConfigClass.dbabnormalchg == "1")
                {
                    if (ConfigClass.BackupZbj == "2")
                    {
                        if (Program.BackMirroringRole < 0 && Program.BackMirroringState < 0)
                        {

                            Program.InfoShow("检测到备机数据库连接异常，将无法虚拟IP及启动应用！");
                            return;
                        }
                    }
                    else
                    {
                        if (Program.MainMirroringRole < 0 && Program.MainMirroringState < 0)
                        {

                            Program.InfoShow("检测到主机数据库连接异常，将无法虚拟IP及启动应用！");
                            return;
                        }
                    }
                }
                //启动应用程序前，先测试是否e和公共IP已启动
                if (ConfigClass.isAutoIP3 == "1")
                {
                    // This node's own address is chosen the same way as in ExeRunThread: IP1 for
                    // "1" and IP2 otherwise.
                    string LocalIp, CommonIp;
                    string IPMask;

                    if (ConfigClass.BackupZbj == "1")
                    {
                        LocalIp = ConfigClass.IP1;
                    }
                    else
                    {
                        LocalIp = ConfigClass.IP2;
                    }
                    CommonIp = ConfigClass.IP3;
                    IPMask = ConfigClass.IPMask;

                    // The node calls ClearIP on its own address and waits before probing IP3.
                    IPUtil.IpHlpApi.ClearIP(LocalIp);

                    Thread.Sleep(1000);
                    // If IP3 still answers, the node waits 5 s and pings again. An answer on the
                    // second ping means another host holds IP3, so the method returns without
                    // starting any program. Otherwise IP3 is added and the node waits 1 s.
                    if (IPUtil.PingIP(CommonIp, 800))
                    {
                        Thread.Sleep(5000);
                    }

                    //测试IP地址是否启用，如公共IP已启用，则关闭启用应用程序
                    if (IPUtil.PingIP(CommonIp, 800) == true)
                    {
                        Program.InfoShow("检测到公共IP已存在，将无法正常启动应用程序!");
                        Program.InfoDebug("启用应用程序-检测到公共IP已存在，将无法正常启动应用程序!");
                        return;
                    }
                    IPUtil.IpHlpApi.AddIP(LocalIp, CommonIp, IPMask);
                    System.Threading.Thread.Sleep(1000);
                }


                //启动应用程序
                System.Diagnostics.Process myp = null;
                // Entries containing ".exe" are processes. The match is case-sensitive, so an
                // entry such as "A.EXE" goes down the service path. Every other non-empty entry is
                // a service name.
                string ExeName = "";
                for (int i = 0; i < ProgRunList.Count; i++)
                {
                    if (ProgRunList[i].Length > 0)
                    {
                        if (ProgRunList[i].Contains(".exe"))
                        {
                            // The process name is the text between the last backslash and the last
                            // dot. "D:\Srv\Gateway.exe" gives "Gateway", and "a.exe" gives "a"
                            // because LastIndexOf returns -1. A process is started only when none
                            // with that name is running.
                            ExeName = ProgRunList[i].Substring(ProgRunList[i].LastIndexOf('\\') + 1, ProgRunList[i].LastIndexOf('.') - ProgRunList[i].LastIndexOf('\\') - 1);
                            Process[] MyProcesses = System.Diagnostics.Process.GetProcessesByName(ExeName);
                            if (MyProcesses.Length < 1)
                            {

                                myp = new System.Diagnostics.Process();
                                myp.StartInfo = new System.Diagnostics.ProcessStartInfo(ProgRunList[i]);
                                myp.Start();
                                // Dispose releases only the Process object. The started program
                                // keeps running.
                                myp.Dispose();
                            }
                        }
                        else
                        {
                            StartService(ProgRunList[i]);
                        }
                    }
                }
                // StartService catches and logs its own errors, so reaching this point does not
                // confirm that every service started. ProgState is still set to true here.
                Program.InfoDebug("启用应用程序-应用程序启动成功!");
                Program.ProgState = true;
            }
            catch (Exception ex)
            {
                // Any exception leaves ProgState unchanged and is logged to the debug log, the
                // error log and the screen.
                Program.InfoDebug("启用应用程序-应用程序启动失败!" + ex.Message);
                Program.InfoErr("打开监测应用程序出错：" + ex.Message + "\r\n" + ex.StackTrace);
                Program.InfoShow("打开监测应用程序出错：" + ex.Message);
            }
        }

        /// <summary>
        /// 关闭应用程序 开启线程
        /// </summary>
        public void ProgramCloseRunThread()
        {
            // Runs the close on its own thread because ProgramClose can block for CloseTimeOut
            // seconds or more; while one close still runs, no second one is started.
            if (m_ExeCloseThread != null && m_ExeCloseThread.IsAlive)
            {
                // A second close request made while one is still running is dropped, not queued.
                return;
            }
            // This thread is the only one that runs ProgramClose, so the monitor loop is never
            // blocked by the close timeout.
            m_ExeCloseThread = new Thread(ProgramClose);
            m_ExeCloseThread.Priority = ThreadPriority.Normal;
            m_ExeCloseThread.Start();
        }

        /// <summary>
        /// 关闭应用程序
        /// </summary>
        public void ProgramClose()
        {
            try
            {
                // progList receives the file name with its extension once per running instance, so
                // two running a.exe processes add "a.exe" twice. Service entries are added whether
                // or not the service runs.
                List<string> progList = new List<string>();
                string ExeName = "";
                for (int i = 0; i < ProgRunList.Count; i++)
                {
                    if (ProgRunList[i].Length > 0)
                    {
                        if (ProgRunList[i].Contains(".exe"))
                        {
                            ExeName = ProgRunList[i].Substring(ProgRunList[i].LastIndexOf('\\') + 1, ProgRunList[i].LastIndexOf('.') - ProgRunList[i].LastIndexOf('\\') - 1);
                            Process[] MyProcesses = System.Diagnostics.Process.GetProcessesByName(ExeName);
                            for (int j = 0; j < MyProcesses.Length; j++)
                            {
                                progList.Add(ProgRunList[i].Substring(ProgRunList[i].LastIndexOf('\\') + 1));
                            }
                        }
                        else
                        {
                            progList.Add(ProgRunList[i]);
                        }
                    }
                }
                // A CloseTimeOut that does not parse throws, which goes to the catch below, and
                // nothing is closed or released.
                int CloseTimeOut = int.Parse(ConfigClass.CloseTimeOut);

                // With nothing to close, the method goes straight to releasing IP3.
                if (progList.Count > 0)
                {
                    //修改赋值INI的值
                    for (int i = 0; i < ProgRunList.Count; i++)
                    {
                        // Each configured entry whose file name appears in progList gets
                        // ProgCloseFlag(i+1) set to "1", with the number taken from its 1-based
                        // position in PFilePath. A service entry with no backslash compares by its
                        // full name, so services are flagged too.
                        for (int j = 0; j < progList.Count; j++)
                        {
                            ExeName = ProgRunList[i].Substring(ProgRunList[i].LastIndexOf('\\') + 1);
                            if (progList[j] == ExeName)
                            {
                                SysClass.IniWriteValue("Backupdb", "ProgCloseFlag" + (i + 1).ToString(), "1", Application.StartupPath + "\\BackConfig.ini");
                            }
                        }

                    }

                    DateTime NowTime = DateTime.Now;

                    bool flag = true;
                    int times = 0;
                    while (true)
                    {

                        // The flags are polled once a second. This class writes "0" only after the
                        // wait ends, so the wait ends early only if another process changes them
                        // in BackConfig.ini.
                        flag = true;
                        for (int i = 0; i < ProgRunList.Count; i++)
                        {
                            if (SysClass.IniReadValue("Backupdb", "ProgCloseFlag" + (i + 1).ToString(), Application.StartupPath + "\\BackConfig.ini") == "1")
                            {
                                flag = false;
                            }
                        }
                        if (flag == true)
                        {
                            for (int i = 0; i < ProgRunList.Count; i++)
                            {
                                // Once every flag is cleared, all flags are reset to "0" and the
                                // polling ends.
                                SysClass.IniWriteValue("Backupdb", "ProgCloseFlag" + (i + 1).ToString(), "0", Application.StartupPath + "\\BackConfig.ini");
                            }
                            break;
                        }
                        else
                        {
                            // times grows after each failed check. With CloseTimeOut 5, the
                            // seventh check finds 6 > 5, about 6 seconds in, and forces the close.
                            if (times > CloseTimeOut)
                            {
                                Program.InfoDebug("关闭监测应用程序-关闭应用程序超时，强制结束进程！");
                                //恢复成功之前先强制结束进行对外提供服务--超过xx秒--强制结束进行
                                for (int i = 0; i < progList.Count; i++)
                                {
                                    // Names with ".exe" are killed by the text before the last
                                    // dot, and every instance is killed. Other names are stopped
                                    // as services.
                                    try
                                    {
                                        if (progList[i].Contains(".exe"))
                                        {
                                            Process[] MyProcesses2 = System.Diagnostics.Process.GetProcessesByName(progList[i].Substring(0, progList[i].LastIndexOf('.')));
                                            for (int j = 0; j < MyProcesses2.Length; j++)
                                            {
                                                MyProcesses2[j].Kill();
                                                Program.InfoDebug("进程 " + MyProcesses2[j].ProcessName + " 强制结束！");
                                            }
                                        }
                                        else
                                        {
                                            StopService(progList[i]);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // As a fallback, taskkill is run with the image name,
                                        // adding ".exe" to service names. The name goes into a
                                        // command string, so it is used only when it contains none
                                        // of the listed cmd.exe special characters.
                                        Program.InfoErr("kill监测应用程序出错：" + ex.Message + "\r\n" + ex.StackTrace);
                                        try
                                        {
                                            string progName = "";
                                            if (!progList[i].Contains(".exe"))
                                            {
                                                progName = progList[i] + ".exe";
                                            }
                                            else
                                            {
                                                progName = progList[i];
                                            }
                                            if (progName.IndexOfAny(new char[] { '&', '|', '<', '>', '^', '"', '%' }) < 0)
                                            {
                                                DosCmdManage.Execute("taskkill /im \"" + progName + "\" /f ", 0);
                                            }
                                        }
                                        catch (Exception ex1)
                                        {
                                            Program.InfoErr("doc命令结束监测应用程序出错：" + ex1.Message + "\r\n" + ex1.StackTrace);
                                        }
                                    }
                                }
                                //修改赋值INI的值
                                for (int i = 0; i < ProgRunList.Count; i++)
                                {
                                    // After a forced close, every flag is reset to "0" so that the
                                    // next close starts from a clean state.
                                    SysClass.IniWriteValue("Backupdb", "ProgCloseFlag" + (i + 1).ToString(), "0", Application.StartupPath + "\\BackConfig.ini");
                                }

                                break;
                            }
                            times++;
                            System.Threading.Thread.Sleep(1000);
                        }
                    }
                }

                // IP3 is released after every close, whether or not anything was running.
                if (ConfigClass.isAutoIP3 == "1")
                {
                    ReleaseIP3();
                }

                Program.InfoDebug("关闭监测应用程序-应用程序关闭成功");
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, and the close thread ends here.
                Program.InfoDebug("关闭监测应用程序-关闭监测应用程序失败!" + ex.Message);
                Program.InfoErr("关闭监测应用程序出错：" + ex.Message + "\r\n" + ex.StackTrace);
                Program.InfoShow("关闭监测应用程序出错：" + ex.Message);
            }
        }
        /// <summary>
        /// 清除本机持有的公共IP（IP3）
        /// </summary>
        public void ReleaseIP3()
        {
            // The method acts only while IP3 is bound to a local adapter. It calls ClearIP on this
            // node's address and then rechecks every 2 s. There are 7 ClearIP calls at most: the
            // first one plus six in the loop, until i reaches 6 > 5, which logs and gives up after
            // about 12 s.
            string LocalIP, CommonIP;
            bool IfClear = false;
            if (ConfigClass.BackupZbj == "1")
            {
                LocalIP = ConfigClass.IP1;
            }
            else
            {
                LocalIP = ConfigClass.IP2;
            }
            CommonIP = ConfigClass.IP3;
            if (IsLocalIP(CommonIP))
            {
                IPUtil.IpHlpApi.ClearIP(LocalIP);
                IfClear = true;
                Thread.Sleep(2000);
            }
            if (IfClear)
            {
                int i = 0;
                while (IsLocalIP(CommonIP))
                {
                    IPUtil.IpHlpApi.ClearIP(LocalIP);
                    i += 1;
                    if (i > 5)
                    {
                        LogHelper.Error("本机虚拟IP清除失败，可能IP在另外一台电脑中已存在!");
                        break;
                    }
                    Thread.Sleep(2000);
                }
            }
        }
        /// <summary>
        /// 本机网卡上是否有该IP地址
        /// </summary>
        /// <param name="IP"></param>
        /// <returns></returns>
        private bool IsLocalIP(string IP)
        {
            bool isconnect = false;
            try
            {
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface device in interfaces)
                {
                    IPInterfaceProperties ipProperties = device.GetIPProperties();
                    if (ipProperties.UnicastAddresses.Count > 0)
                    {
                        for (int i = 0; i < ipProperties.UnicastAddresses.Count; i++)
                        {
                            if (ipProperties.UnicastAddresses[i].Address.ToString() == IP)
                            {
                                isconnect = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
            }
            return isconnect;
        }

        /// <summary>
        /// 获取当前IP的网卡状态
        /// </summary>
        /// <param name="IP"></param>
        /// <returns></returns>
        public bool getIPState(string IP)
        {
            // This returns true if any adapter that holds the exact address text is in the Up
            // state. A missing address, an adapter that is down, or an exception all give false.
            bool ret = false;
            try
            {
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface device in interfaces)
                {
                    IPInterfaceProperties ipProperties = device.GetIPProperties();

                    if (ipProperties.UnicastAddresses.Count > 0)
                    {
                        for (int i = 0; i < ipProperties.UnicastAddresses.Count; i++)
                        {
                            if (ipProperties.UnicastAddresses[i].Address.ToString() == IP)
                            {
                                if (device.OperationalStatus == OperationalStatus.Up)
                                {
                                    ret = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Program.InfoErr("获取当前IP的网卡状态出错：" + ex.Message + "\r\n" + ex.StackTrace);
            }
            return ret;
        }

        /// <summary>
        /// Called from the constructor. The IP3 ping runs first, even when isAutoIP3 is off. The
        /// node calls ClearIP on its own address only if IP3 answers, the local programs are not
        /// running and isAutoIP3 is "1".
        /// </summary>
        public void ClearIP3()
        {
            //测试本机是否需要清除临时通讯IP
            if (IPUtil.PingIP(ConfigClass.IP3, 800))
            {
                // ProgIsRun can add up to about 4 s of waiting when dbabnormalchg is "1".
                if (ProgIsRun() == false)
                {
                    //测试本机是否需要清除临时通讯IP
                    if (ConfigClass.isAutoIP3 == "1")
                    {
                        if (ConfigClass.BackupZbj == "1")
                            IPUtil.IpHlpApi.ClearIP(ConfigClass.IP1);
                        else
                            IPUtil.IpHlpApi.ClearIP(ConfigClass.IP2);
                    }
                }
            }
        }

        /// <summary>
        /// 判断某个服务是否启动
        /// </summary>
        /// <param name="serviceName">服务名称</param>
        /// <returns></returns>
        public bool IsServiceStart(string serviceName)
        {
            // Any status other than Stopped counts as started, including StartPending, Paused and
            // StopPending. A service that does not exist makes Status throw, which is logged and
            // returns false. The finally block disposes the controller after either return.
            ServiceController sc = new ServiceController(serviceName);
            bool _flag = false;
            try
            {
                if (!sc.Status.Equals(ServiceControllerStatus.Stopped))
                {
                    _flag = true;
                }
                return _flag;
            }
            catch (Exception ex)
            {
                Program.InfoErr("IsServiceStart获取服务的运行状态出错：" + ex.Message + "\r\n" + ex.StackTrace);
                return false;
            }
            finally
            {
                sc.Dispose();
            }
        }

        /// <summary>
        /// 判断应用程序是否正常启动
        /// </summary>
        /// <returns></returns>
        public bool ProgIsRun()
        {
            // flag starts true and any missing process or stopped service turns it false, so an
            // empty list reports true.
            bool flag = true;
            string ExeName = "";
            try
            {
                for (int i = 0; i < ProgRunList.Count; i++)
                {
                    if (ProgRunList[i].Length > 0)
                    {
                        if (ProgRunList[i].Contains(".exe"))
                        {
                            ExeName = ProgRunList[i].Substring(ProgRunList[i].LastIndexOf('\\') + 1, ProgRunList[i].LastIndexOf('.') - ProgRunList[i].LastIndexOf('\\') - 1);
                            Process[] MyProcesses = System.Diagnostics.Process.GetProcessesByName(ExeName);
                            if (MyProcesses.Length < 1)
                            {
                                flag = false;
                            }
                        }
                        else
                        {
                            ExeName = ProgRunList[i];
                            if (IsServiceStart(ExeName) == false)
                            {
                                flag = false;
                            }
                        }
                    }
                }

                // Up to four mirroring checks, each 1 s apart, are made while both values for this
                // node's side stay negative. A check that passes adds iRetryCount to the count,
                // which ends the loop. A negative first check leaves flag false even if a later
                // check passes.
                if (ConfigClass.dbabnormalchg == "1")
                {
                    int iRetryCount = 3;
                    int iCurrentCount = 0;
                    while (iCurrentCount <= iRetryCount)
                    {
                        iCurrentCount += 1;
                        if (ConfigClass.BackupZbj == "2")
                        {
                            if (Program.BackMirroringRole < 0 && Program.BackMirroringState < 0)
                            {
                                flag = false;

                                Thread.Sleep(1000);
                            }
                            else
                            {

                                iCurrentCount = iCurrentCount + iRetryCount;
                            }
                        }
                        else
                        {
                            if (Program.MainMirroringRole < 0 && Program.MainMirroringState < 0)
                            {
                                flag = false;

                                Thread.Sleep(1000);
                            }
                            else
                            {

                                iCurrentCount = iCurrentCount + iRetryCount;
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Program.InfoErr("ProgIsRun获取程序的运行状态出错：" + ex.Message + "\r\n" + ex.StackTrace);
            }
            return flag;
        }

        /// <summary>
        /// 判断应用程序是否全部关闭
        /// </summary>
        /// <returns></returns>
        public bool ProgAllClose()
        {
            // This is the mirror of ProgIsRun: true only when no listed process is running and no
            // listed service is in any state but Stopped. A service that does not exist counts as
            // closed.
            bool flag = true;
            string ExeName = "";
            try
            {
                for (int i = 0; i < ProgRunList.Count; i++)
                {
                    if (ProgRunList[i].Length > 0)
                    {
                        if (ProgRunList[i].Contains(".exe"))
                        {
                            ExeName = ProgRunList[i].Substring(ProgRunList[i].LastIndexOf('\\') + 1, ProgRunList[i].LastIndexOf('.') - ProgRunList[i].LastIndexOf('\\') - 1);
                            Process[] MyProcesses = System.Diagnostics.Process.GetProcessesByName(ExeName);
                            if (MyProcesses.Length > 0)
                            {
                                flag = false;
                            }
                        }
                        else
                        {
                            ExeName = ProgRunList[i];
                            if (IsServiceStart(ExeName))
                            {
                                flag = false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Program.InfoErr("ProgAllClose获取程序的运行状态出错：" + ex.Message + "\r\n" + ex.StackTrace);
            }
            return flag;
        }
        /// <summary>     
        /// 启动服务     
        /// </summary>     
        /// <param name="ServiceName">服务名</param>     
        ///
        public void StartService(string ServiceName)
        {
            // Only a Stopped service is started, and Start returns without waiting for Running.
            // Errors are logged, not rethrown.
            try
            {
                using (ServiceController MyControl = new ServiceController(ServiceName))
                {
                    if (MyControl.Status == ServiceControllerStatus.Stopped)
                    {
                        MyControl.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                Program.InfoErr("启动服务出错：" + ex.Message + "\r\n" + ex.StackTrace);
            }
        }
        /// <summary>     
        /// 停止服务     
        /// </summary>     
        /// <param name="ServiceName">服务名</param>     
        ///
        private void StopService(string ServiceName)
        {
            // Only a Running service is stopped, so Paused or pending services are left as they
            // are. Stop returns without waiting for the service to stop.
            try
            {
                using (ServiceController MyControl = new ServiceController(ServiceName))
                {
                    if (MyControl.Status == ServiceControllerStatus.Running)
                    {
                        Program.InfoDebug("服务 " + ServiceName + " 强制结束！");
                        MyControl.Stop();
                    }
                }
            }
            catch (Exception ex)
            {
                Program.InfoErr("停止服务出错：" + ex.Message + "\r\n" + ex.StackTrace);
            }
        }
    }
}
