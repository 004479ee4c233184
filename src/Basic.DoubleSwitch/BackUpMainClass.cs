/*
 * Starts the hot-standby subsystem on its own lowest-priority thread and keeps the six manager
 * objects it creates in public static fields. StartThread loads the settings through
 * ConfigClass.GetConfig and goes on only when isbackup reads exactly "1"; otherwise it shows a
 * warning and creates nothing. When enabled, it clears six close flags in BackConfig.ini and
 * builds all managers. It then starts the network, database-state and database-switch managers,
 * waits five seconds, and starts the program, sync-log and backup managers. Stop shuts all six
 * down and depends on StartThread having built them.
 */
using System;
using Basic.Framework.Utils.Net.TCP.Client;
using System.Threading;
using MFuncClass;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Diagnostics;
using System.Management;
using Basic.Framework.Utils.Net.TCP.Server;


namespace Basic.DoubleSwitch
{
    /// <summary>
    /// 双机热备程序启动管理
    /// </summary>
    public class BackUpMainClass
    {

        /// <summary>
        /// 主程序线程
        /// </summary>
        private static Thread BackUpMainThread;
        /// <summary>
        /// 服务端端管理器
        /// </summary>
        public static ProgSwitchClass progmagClass = null;

        /// <summary>
        /// 数据库状态检测管理器
        /// </summary>
        public static DBStateClass dbstateClass = null;

        /// <summary>
        /// 网络状态检测管理器
        /// </summary>
        public static NetSendClass netsendClass = null;

        /// <summary>
        /// 数据库切换管理器
        /// </summary>
        public static DBSwitchClass dbswitchClass = null;

        /// <summary>
        /// 数据库同步日志清理管理器
        /// </summary>
        public static SyncLogManage synclogMag = null;

        /// <summary>
        /// 数据库自动备份管理器
        /// </summary>
        public static DbBackUpManage dbbackupMag = null;

        /// <summary>
        /// 构造
        /// </summary>
        public BackUpMainClass()
        {

        }

        public static void Start()
        {
            // Start returns at once and the work runs on this thread, so callers cannot assume the
            // managers exist when Start returns.
            BackUpMainThread = new Thread(StartThread);
            BackUpMainThread.Priority = ThreadPriority.Lowest;
            BackUpMainThread.Start();

        }

        private static void StartThread()
        {
            try
            {
                Program.InfoDebug("开启双机热备主程序");
                ConfigClass.GetConfig();

                // This is an exact string compare: "1" enables the subsystem, and any other value,
                // including an empty key, takes the warning branch.
                if (ConfigClass.isbackup == "1")
                {
                    Program.BackupIsRun = false;

                    // All six keys go to the Backupdb section of the same file and are reset to
                    // "0" before any manager is built.
                    SysClass.IniWriteValue("Backupdb", "ProgCloseFlag1", "0", Application.StartupPath + "\\BackConfig.ini");
                    SysClass.IniWriteValue("Backupdb", "ProgCloseFlag2", "0", Application.StartupPath + "\\BackConfig.ini");
                    SysClass.IniWriteValue("Backupdb", "ProgCloseFlag3", "0", Application.StartupPath + "\\BackConfig.ini");
                    SysClass.IniWriteValue("Backupdb", "ProgCloseFlag4", "0", Application.StartupPath + "\\BackConfig.ini");
                    SysClass.IniWriteValue("Backupdb", "ProgCloseFlag5", "0", Application.StartupPath + "\\BackConfig.ini");
                    SysClass.IniWriteValue("Backupdb", "ProgCloseFlag6", "0", Application.StartupPath + "\\BackConfig.ini");

                    progmagClass = new ProgSwitchClass();
                    netsendClass = new NetSendClass();
                    dbstateClass = new DBStateClass();
                    dbswitchClass = new DBSwitchClass();
                    synclogMag = new SyncLogManage();
                    dbbackupMag = new DbBackUpManage();

                    //先开启进程监听，防止子程序无法退出
                    netsendClass.Start();
                    dbstateClass.Start();
                    dbswitchClass.Start();

                    // The fixed five-second pause lets the first three managers run before the
                    // other three start.
                    Thread.Sleep(5000);
                    //开启程序检测管理
                    progmagClass.Start();
                    //开启数据同步日志历史管理
                    synclogMag.Start();
                    //开启数据库自动备份管理
                    dbbackupMag.Start();
                }
                else
                {
                    Program.InfoShow("警告：未启用双机热备功能，请修改配置！");
                }
            }
            catch (Exception ex)
            {
                // An exception anywhere above skips the remaining steps, and managers already
                // started are not stopped here.
                Program.InfoErr("双机热备程序加载出错：" + ex.Message + "\r\n" + ex.StackTrace);
                Program.InfoShow("双机热备程序加载出错：" + ex.Message);
            }

        }

        /// <summary>
        /// 停止开启所有线程
        /// </summary>
        public static void Stop()
        {
            // Every field must be non-null here, which holds only after StartThread has passed the
            // construction block.
            netsendClass.Stop();
            dbstateClass.Stop();
            progmagClass.Stop();
            dbswitchClass.Stop();
            synclogMag.Stop();
            dbbackupMag.Stop();
        }


    }
}
