/*
 * Runs a polling thread that watches the failover monitor's state and sends the matching
 * database-side switch to a SQL Server mirroring pair or a MySQL pair. The constructor picks the
 * database kind from ConfigClass.dbtype. Start launches one loop thread for that kind, and Stop
 * clears the shared _isRun flag that the loop checks before each pass. Each pass reads
 * BackUpMainClass.progmagClass.monitoringState and calls at most one action. For SQL Server that
 * is a mirroring resume, failover or forced service; for MySQL it turns global read_only on or
 * off. Each action is gated on this host's mirroring values in Program and does nothing when they
 * do not match; failures are logged, not thrown.
 */
using System;
using System.Threading;
using System.Data.SqlClient;
using Basic.Framework.DataAccess;

namespace Basic.DoubleSwitch
{
    public class DBSwitchClass
    {
        private Thread m_DBSwitchThread;
        /// <summary>
        /// Written by Start and Stop on the caller's thread and read by the loop before every pass.
        /// The loop ends at its next check after Stop clears it.
        /// </summary>
        private bool _isRun = false;
        /// <summary>
        /// Only the single running loop uses this helper. The loop sets its ConnectionString once,
        /// and under ConnectInterruption it is briefly pointed at the peer.
        /// </summary>
        Basic.Framework.DataAccess.DbHelper dbhelper = new DbHelper();

        public DBSwitchClass()
        {
            // The match ignores case. Any value other than "mysql", including "mssql" and
            // unrecognised text, selects SQL Server, so Start then runs the SQL Server loop.
            if (ConfigClass.dbtype.ToLower() == "mysql")
            {
                dbhelper.DbType = DbType.MySql;
            }
            else if (ConfigClass.dbtype.ToLower() == "mssql")
            {
                dbhelper.DbType = DbType.SqlServer;
            }
            else 
            {
                dbhelper.DbType = DbType.SqlServer;
            }
        }

        public void Start()
        {
            // A second call while running is ignored. After Stop, a new Start waits for the old
            // thread to finish its last sleep, so only one loop runs.
            if (_isRun)
                return;

            if (m_DBSwitchThread != null)
                m_DBSwitchThread.Join();
            // Set before the thread starts, so the loop's first while check already sees true and
            // the thread does not exit at once.
            _isRun = true;
            if (dbhelper.DbType == DbType.SqlServer)
            {
                // The thread is not marked as background, so it keeps the process alive until the
                // loop sees _isRun false.
                m_DBSwitchThread = new Thread(new ThreadStart(mssqlDBSwitchThread));
                m_DBSwitchThread.Priority = ThreadPriority.Lowest;
                m_DBSwitchThread.Start();
            }
            else if (dbhelper.DbType == DbType.MySql)
            {
                m_DBSwitchThread = new Thread(new ThreadStart(mysqlDBSwitchThread));
                m_DBSwitchThread.Priority = ThreadPriority.Lowest;
                m_DBSwitchThread.Start();
            }
        }

        //数据库名加方括号
        private static string QuoteName(string name)
        {
            // Wraps the name as a bracketed identifier and doubles any closing bracket inside it.
            // For example, a]b becomes [a]]b], and null becomes [].
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Points dbhelper at this host's own database once, then polls every 500 ms.
        /// ConfigClass.isdbbackup is re-read on every pass; when it is not "1" the pass only
        /// sleeps, but the thread stays alive.
        /// </summary>
        private void mssqlDBSwitchThread()
        {
            String mirrorHost = string.Empty;
            String currentHost = string.Empty;
            // BackupZbj "1" marks this host as the main one. Any other value treats it as the
            // backup, which swaps the connection string and the two labels used in messages.
            if (ConfigClass.BackupZbj == "1")
            {
                dbhelper.ConnectionString = ConfigClass.MainConStr;
                currentHost = "主机";
                mirrorHost = "备机";
            }
            else
            {
                dbhelper.ConnectionString = ConfigClass.BackConStr;
                currentHost = "备机";
                mirrorHost = "主机";
            }            
            // The branches are tested in the listed order and only the first match runs. The same
            // action can be sent again every 500 ms for as long as the state stays the same and
            // the action's gate still passes.
            while (_isRun)
            {
                if (ConfigClass.isdbbackup == "1")
                {
                    try
                    {
                        //第一优先级 1:网络恢复 执行镜像恢复
                        if (BackUpMainClass.progmagClass.monitoringState == MonitoringState.NetworkRecovery)
                        {
                            ImageRestoration();
                        }
                        //第二优先级 2:应用程序退出 主备机未启动 执行强制切换
                        else if (BackUpMainClass.progmagClass.monitoringState == MonitoringState.ProgramExits)
                        {
                            ManualSwitch("应用程序关闭，进行数据库状态切换");
                        }
                        //第三优先级 3:对端应用程序异常退出,本机应用程序启动
                        else if (BackUpMainClass.progmagClass.monitoringState == MonitoringState.RemoteRunning)
                        {                            
                            ManualSwitch("数据库镜像未与应用程序同步运行，执行数据库切换");
                        }
                        //第四优先级 6:与对端设备网络中断but对端设备存活  执行手工镜像
                        else if (BackUpMainClass.progmagClass.monitoringState == MonitoringState.ConnectInterruption)
                        {
                            // The connection is pointed at the peer for this switch only and set
                            // back to this host's database afterwards.
                            if (ConfigClass.BackupZbj == "1")
                            {
                                dbhelper.ConnectionString = ConfigClass.BackConStr;
                            }
                            else
                            {
                                dbhelper.ConnectionString = ConfigClass.MainConStr;
                            }
                            ManualSwitch("与" + mirrorHost + "连接中断，执行数据库切换");
                            dbhelper.ConnectionString = ConfigClass.BackupZbj == "1" ? ConfigClass.MainConStr : ConfigClass.BackConStr;
                        }
                        //第五优先级 4：对端设备网络中断 强制切换
                        else if (BackUpMainClass.progmagClass.monitoringState == MonitoringState.NetworkInterruptionIpOn)
                        {
                            ForcedSwitch("与" + mirrorHost + "网络中断，执行数据库强制切换");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catching here keeps the loop alive. The error is logged and the next
                        // pass follows the usual sleep.
                        Program.InfoErr("mssqlDBSwitchThread数据库监测线程异常:" + ex.Message + "\r\n" + ex.StackTrace);
                    }
                }
                Thread.Sleep(500);
            }
        }
        //数据库镜像恢复
        private void ImageRestoration()
        {
            // Sends SET PARTNER RESUME for the configured database so a suspended mirroring
            // session restarts. Because the loop calls this on every NetworkRecovery pass, the
            // statement is sent again each 500 ms while MainMirroringState still reads 0.
            bool needdo = false;
            String sqlstr = "";
            //需要主机先恢复
            if (ConfigClass.BackupZbj == "1")
            {
                if (Program.MainMirroringState == 0)
                {
                    needdo = true;
                }
                else
                {
                    needdo = false;
                }
            }
            //备机不做恢复
            else
            {
                needdo = false;
            }
            if (needdo)
            {
                Program.InfoShow("主备机网络恢复，执行数据库镜像恢复...");
                try
                {
                    // The database name comes from ConfigClass.db and passes through QuoteName, so
                    // a closing bracket in it cannot end the identifier early.
                    sqlstr = @"use master;
                                            alter database " + QuoteName(ConfigClass.db) + " set partner resume;";
                    Program.InfoDebug("执行数据库镜像恢复，内容：" + sqlstr);
                    dbhelper.ExecuteNonQuery(sqlstr);
                }
                catch (Exception ex)
                {
                    Program.InfoErr("执行数据库镜像恢复失败：" + ex.Message + "\r\n" + ex.StackTrace);
                }
            }
        }
        //手工镜像
        private void ManualSwitch(String infoshow)
        {
            // Sends SET PARTNER FAILOVER only when this host's role and state read 1 and 4. That
            // means the Main values on the host configured "1" and the Back values otherwise.
            // infoshow supplies the text for the progress, debug and error messages. In the
            // ConnectInterruption case the statement goes over the peer's connection, while the
            // gate still reads this host's values.
            bool needdo = false;
            String sqlstr = "";
            //需要主机先恢复
            if (ConfigClass.BackupZbj == "1")
            {
                if (Program.MainMirroringRole == 1 && Program.MainMirroringState == 4)
                {
                    needdo = true;
                }
                else
                {
                    needdo = false;
                }
            }
            //需要备机先恢复
            else
            {
                if (Program.BackMirroringRole == 1 && Program.BackMirroringState == 4)
                {
                    needdo = true;
                }
                else
                {
                    needdo = false;
                }
            }
            if (needdo)
            {
                Program.InfoShow(infoshow + "...");
                try
                {
                    sqlstr = @"use master;
                                            alter database " + QuoteName(ConfigClass.db) + " set partner failover;";
                    Program.InfoDebug(infoshow + "，内容：" + sqlstr);
                    dbhelper.ExecuteNonQuery(sqlstr);
                }
                catch (Exception ex)
                {
                    Program.InfoErr(infoshow + "失败：" + ex.Message + "\r\n" + ex.StackTrace);
                }
            }
        }
        //强制服务
        private void ForcedSwitch(String infoshow)
        {
            // Sends FORCE_SERVICE_ALLOW_DATA_LOSS only when this host's role and state read 2 and
            // 1. The Main or Back values are chosen the same way as in ManualSwitch.
            bool needdo = false;
            String sqlstr = "";
            //需要主机强制
            if (ConfigClass.BackupZbj == "1")
            {
                if (Program.MainMirroringRole == 2 && Program.MainMirroringState == 1)
                {
                    needdo = true;
                }
                else
                {
                    needdo = false;
                }
            }
            //需要备机强制
            else
            {
                if (Program.BackMirroringRole == 2 && Program.BackMirroringState == 1)
                {
                    needdo = true;
                }
                else
                {
                    needdo = false;
                }
            }
            if (needdo)
            {
                Program.InfoShow(infoshow + "...");
                try
                {
                    sqlstr = @"use master;
                                            alter database " + QuoteName(ConfigClass.db) + " set partner force_service_allow_data_loss;";
                    Program.InfoDebug(infoshow + "，内容：" + sqlstr);
                    dbhelper.ExecuteNonQuery(sqlstr);
                    // Runs only after the statement succeeded. It holds the loop thread for 20 s,
                    // so no other check runs meanwhile, and a Stop issued during that time is seen
                    // only afterwards.
                    Thread.Sleep(20000);
                }
                catch (Exception ex)
                {
                    Program.InfoErr(infoshow + "，失败：" + ex.Message + "\r\n" + ex.StackTrace);
                }
            }
        }
        //--------------------------------------------------------
        private void mysqlDBSwitchThread()
        {
            // Same setup and 500 ms loop as the SQL Server thread, but every action toggles global
            // read_only on this host's own server. The connection is never pointed at the peer
            // here.
            string mirrorHost = string.Empty;
            String currentHost = string.Empty;
            if (ConfigClass.BackupZbj == "1")
            {
                dbhelper.ConnectionString = ConfigClass.MainConStr;
                currentHost = "主机";
                mirrorHost = "备机";
            }
            else
            {
                dbhelper.ConnectionString = ConfigClass.BackConStr;
                currentHost = "备机";
                mirrorHost = "主机";
            }
            while (_isRun)
            {
                if (ConfigClass.isdbbackup == "1")
                {
                    try
                    {
                        //主机应用程序退出，说明是mysql主备模式下的切换 //分两种情况(因为要考虑单边启动)
                        if (BackUpMainClass.progmagClass.monitoringState == MonitoringState.ProgramExits)
                        {
                            DatabaseReadOnly(currentHost + "应用程序退出，将数据库状态置为只读");
                        }
                        //3,两边都未启动，切换主机为主备(ReadOnly=1)主机启动应用程序 主机切换为备机ReadOnly(=0)
                        else if (BackUpMainClass.progmagClass.monitoringState == MonitoringState.AllExits)
                        {
                            UnDatabaseReadOnly(currentHost + "程序启动，将本机状态置为非只读");
                        }
                        //第二优先级when 6 后 4
                        else if (BackUpMainClass.progmagClass.monitoringState == MonitoringState.ConnectInterruption
                            || BackUpMainClass.progmagClass.monitoringState == MonitoringState.NetworkInterruptionIpOn)
                        {
                            UnDatabaseReadOnly(currentHost + "连接中断/网络中断，将本机状态置为非只读");
                        }
                        else if (BackUpMainClass.progmagClass.monitoringState == MonitoringState.RemoteRunning)
                        {
                            DatabaseReadOnly(currentHost + "应用程序退出，将数据库状态置为只读");
                        }
                        //备机多点不一样
                        else if (BackUpMainClass.progmagClass.monitoringState == MonitoringState.AllRunning 
                            && ConfigClass.BackupZbj == "2")
                        {                            
                            DatabaseReadOnly(currentHost + "应用程序退出，将数据库状态置为只读");
                        }
                    }
                    catch (Exception ex)
                    {
                        Program.InfoErr("mysqlDBSwitchThread数据库监测线程异常:" + ex.Message + "\r\n" + ex.StackTrace);
                    }
                }
                Thread.Sleep(500);
            }
        }
        /// <summary>
        /// 打开数据库的只读开关
        /// </summary>
        /// <param name="infoshow"></param>
        private void DatabaseReadOnly(String infoshow)
        {
            // Sets read_only=1 only when this host's role and state read 1 and 4, the same gate
            // that ManualSwitch uses.
            bool needdo = false;
            String sqlstr = "";
            //需要在自己这边镜像
            if (ConfigClass.BackupZbj == "1")
            {
                if (Program.MainMirroringRole == 1 && Program.MainMirroringState == 4)
                {
                    needdo = true;
                }
                else
                {
                    needdo = false;
                }
            }
            //需要在自己这边镜像
            else
            {
                if (Program.BackMirroringRole == 1 && Program.BackMirroringState == 4)
                {
                    needdo = true;
                }
                else
                {
                    needdo = false;
                }
            }
            if (needdo)
            {
                Program.InfoShow(infoshow + "...");
                try
                {
                    sqlstr = @"set global read_only=1";
                    Program.InfoDebug(infoshow + "，内容：" + sqlstr);
                    dbhelper.ExecuteNonQuery(sqlstr);
                }
                catch (Exception ex)
                {
                    Program.InfoErr(infoshow + "，失败：" + ex.Message + "\r\n" + ex.StackTrace);
                }
            }
        }
        /// <summary>
        /// 关闭数据库只读开关
        /// </summary>
        /// <param name="infoshow"></param>
        private void UnDatabaseReadOnly(String infoshow)
        {
            // Sets read_only=0 only when this host's role and state read 1 and 5. The read-only
            // and writable gates differ only in the state, so one pair of values can pass at most
            // one of them.
            bool needdo = false;
            String sqlstr = "";
            //需要主机强制
            if (ConfigClass.BackupZbj == "1")
            {
                if (Program.MainMirroringRole == 1 && Program.MainMirroringState == 5)
                {
                    needdo = true;
                }
                else
                {
                    needdo = false;
                }
            }
            //需要备机强制
            else
            {
                if (Program.BackMirroringRole == 1 && Program.BackMirroringState == 5)
                {
                    needdo = true;
                }
                else
                {
                    needdo = false;
                }
            }
            if (needdo)
            {
                Program.InfoShow(infoshow + "...");
                try
                {
                    sqlstr = @"set global read_only=0";
                    Program.InfoDebug(infoshow + "，内容：" + sqlstr);
                    dbhelper.ExecuteNonQuery(sqlstr);
                }
                catch (Exception ex)
                {
                    Program.InfoErr(infoshow + "，失败：" + ex.Message + "\r\n" + ex.StackTrace);
                }
            }
        }
        /// <summary>
        /// Only clears the flag and does not wait for the thread. The loop ends after its current
        /// sleep, which is up to 500 ms, or 20 s inside ForcedSwitch. The next Start joins that
        /// thread before starting another.
        /// </summary>
        public void Stop()
        {
            _isRun = false;
        }
    }
}
