/*
 * Runs the database-side tasks against a live MariaDB: reading configuration, mapping the server's
 * read_only flag to mirroring role and state, switching read_only according to the monitoring
 * state, switching through the peer's database for SQL Server, blocking program start when the
 * database is unreachable, and a whole node's log purging, debug-folder cleanup and backup. All
 * tests share ConfigClass and Program statics and the server-wide read_only setting, so the
 * constructor and Dispose reset them before and after each test. Database outages are simulated
 * either with a port that nothing listens on or with the Proxy class, which forwards to the real
 * server and can be stopped and restarted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Basic.Framework.DataAccess;
using Xunit;

namespace Basic.DoubleSwitch.Tests
{
    /// <summary>
    /// 数据库各任务，对着 tests/setup.sql 准备好的 MariaDB
    /// </summary>
    public class DatabaseTests : IDisposable
    {
        /// <summary>
        /// Connection string for the local test server; every setup and helper query uses it
        /// directly, never through the proxy.
        /// </summary>
        private const string Direct = "Server=127.0.0.1;Database=basic;User ID=basic;Password=basic";
        /// <summary>
        /// Per-test scratch directory with a random eight-character suffix, so parallel or leftover
        /// runs do not share files; Dispose deletes it recursively.
        /// </summary>
        private readonly string work = Path.Combine(Path.GetTempPath(), "dsdb-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        /// <summary>
        /// Each test starts from the same static configuration: MySQL, main-host role ("1"),
        /// database backup on, the abnormal-database switch off and automatic IP3 off, with both
        /// connection strings pointing at the local server.
        /// </summary>
        public DatabaseTests()
        {
            Directory.CreateDirectory(work);
            ConfigClass.dbtype = "mysql";
            ConfigClass.db = "basic";
            ConfigClass.BackupZbj = "1";
            ConfigClass.isdbbackup = "1";
            ConfigClass.dbabnormalchg = "0";
            ConfigClass.isAutoIP3 = "0";
            ConfigClass.MainConStr = Direct;
            ConfigClass.BackConStr = Direct;
            // 与程序启动时相同：首次读取前状态未知
            Program.MainMirroringRole = Program.MainMirroringState = -1;
            // -1 for role and state means nothing has been read yet; the state assertions below
            // compare against it.
            Program.BackMirroringRole = Program.BackMirroringState = -1;
            // read_only is a global server setting that outlives a test, so it is forced off here
            // as well as in Dispose.
            ReadOnly(0);
        }

        public void Dispose()
        {
            ReadOnly(0);
            Directory.Delete(work, true);
        }

        /// <summary>
        /// A fresh helper per call, always on the direct connection, so the checks do not depend on
        /// whatever ConfigClass holds at the moment.
        /// </summary>
        private static DbHelper Db()
        {
            return new DbHelper { DbType = DbType.MySql, ConnectionString = Direct };
        }

        private static void ReadOnly(int on)
        {
            // Needs a login that may change global variables; on is passed as 0 or 1.
            Db().ExecuteNonQuery("set global read_only=" + on);
        }

        private static int ReadOnlyNow()
        {
            // Reads the global read_only flag as 0 or 1; the switch test polls this to see the
            // program's effect.
            return Convert.ToInt32(Db().ExecuteDataTable("select @@global.read_only", null).Rows[0][0]);
        }

        /// <summary>
        /// Concatenates every Info.log under the Log folder of the base directory, in any
        /// subfolder, and returns an empty string when no Log folder exists yet.
        /// </summary>
        private static string TestLog()
        {
            string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
            // The switch test counts matching lines before and after, so only the growth in this
            // text matters, not its full content.
            return Directory.Exists(root) ? string.Concat(Directory.GetFiles(root, "Info.log", SearchOption.AllDirectories).Select(File.ReadAllText)) : "";
        }

        private static bool MainIs(int role, int state)
        {
            return Program.MainMirroringRole == role && Program.MainMirroringState == state;
        }

        /// <summary>
        /// Requires that no BackConfig.ini exists in StartupPath, because the test creates one
        /// there and deletes it afterwards.
        /// </summary>
        [Fact]
        public void GetConfigBuildsBothConnectionStringsAndSetConfigKeepsIsdbbackup()
        {
            string ini = Path.Combine(System.Windows.Forms.Application.StartupPath, "BackConfig.ini");
            Assert.False(File.Exists(ini), "测试需要 StartupPath 下没有 BackConfig.ini");
            // server and bserver are the main and standby hosts; the expected BackConStr below is
            // assembled from bserver together with db, user and pass.
            File.WriteAllText(ini, "[Database]\r\nserver=127.0.0.1\r\nbserver=10.0.0.9\r\ndb=basic\r\nuser=basic\r\npass=basic\r\n[Backupdb]\r\nisdbbackup=1\r\n");
            try
            {
                ConfigClass.GetConfig();
                Assert.Equal("1", ConfigClass.isdbbackup);
                Assert.Equal("Server=10.0.0.9;Database=basic;User ID=basic;Password=basic", ConfigClass.BackConStr);
                // MainConStr is built from server, the local test host, so a query returning one
                // row shows it is usable.
                Assert.Equal(1, new DbHelper { DbType = DbType.MySql, ConnectionString = ConfigClass.MainConStr }.ExecuteDataTable("select 1", null).Rows.Count);
                // Writing the settings back must keep isdbbackup at "1" in the ini file, which is
                // read back directly below.
                ConfigClass.SetConfig();
                Assert.Equal("1", MFuncClass.SysClass.IniReadValue("Backupdb", "isdbbackup", ini));
            }
            finally
            {
                File.Delete(ini);
            }
        }

        [Fact]
        public void DbStateReadsReadOnlyAsMirroringStateAndMinusOneWhileTheServerIsDown()
        {
            // Only the main connection goes through the proxy; BackConStr stays direct, so
            // stopping the proxy affects just the main side.
            using (Proxy proxy = new Proxy(18971))
            {
                ConfigClass.MainConStr = "Server=127.0.0.1;Port=18971;Database=basic;User ID=basic;Password=basic";
                DBStateClass dbstate = new DBStateClass();
                dbstate.Start();
                try
                {
                    // With read_only off, both sides are expected to read as role 1, state 4.
                    Assert.True(Node.WaitFor(() => MainIs(1, 4) && Program.BackMirroringRole == 1 && Program.BackMirroringState == 4, 10));
                    ReadOnly(1);
                    // After read_only is set on, both sides move to state 5 while the role stays
                    // 1.
                    Assert.True(Node.WaitFor(() => MainIs(1, 5) && Program.BackMirroringState == 5, 10));
                    proxy.Stop();
                    // With the proxy down, the main side drops back to -1/-1 within ten seconds.
                    Assert.True(Node.WaitFor(() => MainIs(-1, -1), 10));
                    // The standby side still reaches the server directly, so it keeps its last
                    // state of 5.
                    Assert.Equal(5, Program.BackMirroringState);
                    proxy.Start();
                    // Once the proxy listens again, the main side recovers to 1/5 without a
                    // restart of the state thread.
                    Assert.True(Node.WaitFor(() => MainIs(1, 5), 10));
                }
                finally
                {
                    dbstate.Stop();
                }
            }
        }

        /// <summary>
        /// Each row gives the monitoring state, the BackupZbj value, read_only before the switch
        /// thread starts, and the value expected afterwards; a row where before equals after also
        /// requires that no switch was logged.
        /// </summary>
        [Theory]
        [InlineData(MonitoringState.ProgramExits, "1", 0, 1)]
        [InlineData(MonitoringState.ProgramExits, "1", 1, 1)]
        [InlineData(MonitoringState.RemoteRunning, "1", 0, 1)]
        [InlineData(MonitoringState.AllRunning, "2", 0, 1)]
        [InlineData(MonitoringState.AllRunning, "1", 0, 0)]
        [InlineData(MonitoringState.AllExits, "1", 1, 0)]
        [InlineData(MonitoringState.AllExits, "2", 0, 0)]
        [InlineData(MonitoringState.ConnectInterruption, "1", 1, 0)]
        [InlineData(MonitoringState.NetworkRecovery, "1", 1, 1)]
        public void DbSwitchSetsReadOnlyByMonitoringStateOnlyWhileTheGuardHolds(MonitoringState state, string zbj, int before, int after)
        {
            ReadOnly(before);
            ConfigClass.BackupZbj = zbj;
            BackUpMainClass.progmagClass = new ProgSwitchClass();
            BackUpMainClass.progmagClass.monitoringState = state;
            DBStateClass dbstate = new DBStateClass();
            DBSwitchClass dbswitch = new DBSwitchClass();
            // Counts the switch log lines already present, so lines from earlier tests in the same
            // log are not mistaken for new ones.
            int sent = TestLog().Split('\n').Count(l => l.Contains("将数据库状态置为") || l.Contains("将本机状态置为"));
            // The state thread is started before the switch thread so that the mirroring statics
            // are filled in.
            dbstate.Start();
            dbswitch.Start();
            try
            {
                if (before != after)
                {
                    // When a change is expected, it only has to show up within ten seconds.
                    Assert.True(Node.WaitFor(() => ReadOnlyNow() == after, 10));
                }
                else
                {
                    // For unchanged rows there is no event to wait for, so the test gives the
                    // threads four seconds and then requires the same read_only and no new switch
                    // lines.
                    Thread.Sleep(4000);
                    Assert.Equal(after, ReadOnlyNow());
                    Assert.Equal(sent, TestLog().Split('\n').Count(l => l.Contains("将数据库状态置为") || l.Contains("将本机状态置为")));
                }
            }
            finally
            {
                dbswitch.Stop();
                dbstate.Stop();
                // Gives both threads time to end their current cycle before the next test changes
                // the shared statics.
                Thread.Sleep(1200);
            }
        }

        [Fact]
        public void SqlServerSwitchUsesThePeerOnlyWhileTheConnectionIsInterrupted()
        {
            // 两个只接受连接就关闭的端口代替主库与备库，记下各自被连接的次数
            int[] hits = new int[2];
            TcpListener[] dbs = { new TcpListener(IPAddress.Loopback, 18977), new TcpListener(IPAddress.Loopback, 18978) };
            for (int i = 0; i < 2; i++)
            {
                // Copies the loop index so each thread captures its own listener and counter.
                int n = i;
                dbs[n].Start();
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            // Stopping the listener makes AcceptTcpClient throw, which ends the
                            // loop through the empty catch.
                            dbs[n].AcceptTcpClient().Close();
                            Interlocked.Increment(ref hits[n]);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }) { IsBackground = true }.Start();
            }
            ConfigClass.dbtype = "mssql";
            ConfigClass.MainConStr = "Server=127.0.0.1,18977;Database=basic;User ID=basic;Password=basic";
            ConfigClass.BackConStr = "Server=127.0.0.1,18978;Database=basic;User ID=basic;Password=basic";
            // Role 1 and state 4 are set by hand because no state thread runs in this test.
            Program.MainMirroringRole = 1;
            Program.MainMirroringState = 4;
            BackUpMainClass.progmagClass = new ProgSwitchClass();
            BackUpMainClass.progmagClass.monitoringState = MonitoringState.ConnectInterruption;
            DBSwitchClass dbswitch = new DBSwitchClass();
            dbswitch.Start();
            try
            {
                // 连接中断：在备机的库上执行切换
                Assert.True(Node.WaitFor(() => hits[1] > 0, 10));
                // While the connection is interrupted, the main server must not be contacted at
                // all.
                Assert.Equal(0, hits[0]);
                // 网络恢复：镜像恢复回到本机（主机）的库
                Program.MainMirroringState = 0;
                BackUpMainClass.progmagClass.monitoringState = MonitoringState.NetworkRecovery;
                Assert.True(Node.WaitFor(() => hits[0] > 0, 10));
            }
            finally
            {
                dbswitch.Stop();
                dbs[0].Stop();
                dbs[1].Stop();
                // Lets the switch thread finish before the next test resets the configuration.
                Thread.Sleep(1000);
            }
        }

        [Fact]
        public void UnreachableDatabaseMeansProgramsNotRunningAndBlocksProgramRun()
        {
            // With the abnormal-database check on, an unreachable main database is expected to
            // count as the programs not running and to block their start.
            ConfigClass.dbabnormalchg = "1";
            // Nothing listens on port 18972, so every connection attempt fails.
            ConfigClass.MainConStr = "Server=127.0.0.1;Port=18972;Database=basic;User ID=basic;Password=basic";
            DBStateClass dbstate = new DBStateClass();
            dbstate.Start();
            ProgSwitchClass prog = new ProgSwitchClass();
            // Clears the program list, so only the program created here is checked and started.
            prog.ProgRunList.Clear();
            prog.ProgRunList.Add(Node.NativeProgram(work, "dsdbprog.exe"));
            try
            {
                Assert.True(Node.WaitFor(() => MainIs(-1, -1), 10));
                // Started through sh in the background, so the process lives on independently of
                // the test.
                Node.Run("sh", "-c \"" + Path.Combine(work, "dsdbprog.exe") + " &\"");
                Assert.True(Node.WaitFor(() => System.Diagnostics.Process.GetProcessesByName("dsdbprog").Length == 1, 5));
                // The process exists, yet ProgIsRun reports false because the database is
                // unreachable.
                Assert.False(prog.ProgIsRun());
                Node.Run("pkill", "-9 dsdbprog");
                Assert.True(Node.WaitFor(() => System.Diagnostics.Process.GetProcessesByName("dsdbprog").Length == 0, 5));

                // ProgramRun must only log the refusal; the check a second later shows that no
                // process was started.
                prog.ProgramRun();
                Assert.Contains("检测到主机数据库连接异常，将无法虚拟IP及启动应用！", TestLog());
                Thread.Sleep(1000);
                Assert.Empty(System.Diagnostics.Process.GetProcessesByName("dsdbprog"));

                // With the reachable connection string restored, the state thread is expected to
                // read 1/4 again, after which ProgramRun starts the program.
                ConfigClass.MainConStr = Direct;
                Assert.True(Node.WaitFor(() => MainIs(1, 4), 10));
                prog.ProgramRun();
                Assert.True(Node.WaitFor(() => prog.ProgIsRun(), 10));
            }
            finally
            {
                dbstate.Stop();
                // Kills the program even when an assertion failed, so later tests do not find it
                // running.
                Node.Run("pkill", "-9 dsdbprog");
            }
        }

        private static long PurgeCount()
        {
            // Com_purge_before_date is the server counter that increments on each PURGE BINARY
            // LOGS BEFORE; comparing it before and after shows whether the node purged its binary
            // logs.
            return Convert.ToInt64(Db().ExecuteDataTable("show global status like 'Com_purge_before_date'", null).Rows[0][1]);
        }

        /// <summary>
        /// 整点前后几秒内启动时，等到下一个小时，备份检查与测试看到的是同一个小时
        /// </summary>
        private static int CurrentHour()
        {
            // Example: at 13:59:45 the method sleeps 25 seconds and returns 14, so the hour passed
            // to the node is also the hour in which it checks for a backup.
            if (DateTime.Now.Minute == 59 && DateTime.Now.Second > 40)
            {
                Thread.Sleep(25000);
            }
            return DateTime.Now.Hour;
        }

        [Fact]
        public void NodePurgesBinaryLogsClearsOldDebugFoldersAndBacksUpTheDatabase()
        {
            string debug = Path.Combine(work, "debug");
            string backup = Path.Combine(work, "backup");
            DateTime now = DateTime.Now;
            // A day folder years in the past, with a nested log file, must be removed by the
            // two-month cleanup.
            string oldDay = Path.Combine(debug, "2020", "20200101");
            // A day folder 50 days old lies inside the two-month window and must remain.
            string keptDay = Path.Combine(debug, now.AddDays(-50).ToString("yyyy"), now.AddDays(-50).ToString("yyyyMMdd"));
            Directory.CreateDirectory(Path.Combine(oldDay, "sub"));
            File.WriteAllText(Path.Combine(oldDay, "sub", "Debug.log"), "x");
            Directory.CreateDirectory(keptDay);
            Directory.CreateDirectory(backup);
            // Three stale backups in the same naming pattern; with a count of 2 only the newest of
            // them and the fresh backup should remain.
            foreach (string day in new[] { "20200101", "20200102", "20200103" })
            {
                File.WriteAllText(Path.Combine(backup, "basic_" + day + "000000.sql"), "old");
            }
            // The table created here must appear in the new dump, which shows the dump came from
            // this database.
            Db().ExecuteNonQuery("create table if not exists ds_probe (id int)");
            // Baseline for the purge counter before the node starts.
            long purges = PurgeCount();

            using (Node node = new Node("AutoClearSyncLogMth=1", "AutoClearDebugLogMth=2", "AutoClearDebugLogPath=" + debug,
                "AutoBackUpDbHour=" + CurrentHour(), "AutoBackUpDbPath=" + backup, "AutoBackUpDbCount=2", "Port1=18973", "Port2=18974").Start())
            {
                Assert.True(Node.WaitFor(() => node.Log().Contains("数据库自动备份完成"), 40), node.Log("Error"));
                // Sorted by name, the fixed-width timestamps put the oldest first, so files[0] is
                // the newest stale backup and files[1] the new one.
                string[] files = Directory.GetFiles(backup).Select(Path.GetFileName).OrderBy(f => f).ToArray();
                Assert.Equal(2, files.Length);
                Assert.Equal("basic_20200103000000.sql", files[0]);
                // The new name has the same shape as the stale ones: the database name, an
                // underscore, fourteen digits and .sql.
                Assert.Matches(@"^basic_\d{14}\.sql$", files[1]);
                Assert.Contains("ds_probe", File.ReadAllText(Path.Combine(backup, files[1])));
                Assert.True(Node.WaitFor(() => PurgeCount() > purges, 10));
                Assert.False(Directory.Exists(oldDay));
                Assert.True(Directory.Exists(keptDay));
                // The node's Error log must not contain any failure line.
                Assert.DoesNotContain("失败", node.Log("Error"));
            }
        }

        /// <summary>
        /// A count of "0" skips the backup without an error line, while a count that does not parse
        /// is expected to log a backup failure; in both cases no backup folder is created.
        /// </summary>
        [Theory]
        [InlineData("0", false)]
        [InlineData("x", true)]
        public void NodeSkipsBackupForCountZeroAndLogsSettingsThatDoNotParse(string count, bool logged)
        {
            string backup = Path.Combine(work, "backup");
            long purges = PurgeCount();
            // The unparsable purge setting is the marker this test waits for, because its error
            // line shows the node has run its hourly tasks.
            using (Node node = new Node("AutoClearSyncLogMth=x", "AutoBackUpDbHour=" + CurrentHour(), "AutoBackUpDbPath=" + backup,
                "AutoBackUpDbCount=" + count, "Port1=18975", "Port2=18976").Start())
            {
                Assert.True(Node.WaitFor(() => node.Log("Error").Contains("清除mysql同步日志失败"), 40));
                // Gives the backup step, which may come after the purge step, time to run or to
                // log its error.
                Thread.Sleep(2000);
                Assert.False(Directory.Exists(backup));
                Assert.Equal(logged, node.Log("Error").Contains("数据库自动备份失败"));
                // Because the purge setting does not parse, the purge counter must stay unchanged.
                Assert.Equal(purges, PurgeCount());
            }
        }

        /// <summary>
        /// 转发到 MariaDB 的TCP代理；Stop 相当于数据库服务停止，Start 相当于恢复
        /// </summary>
        private sealed class Proxy : IDisposable
        {
            private readonly int port;
            private TcpListener listener;
            /// <summary>
            /// Both ends of every forwarded connection are kept here, so Stop can cut connections
            /// that are already open as well as refuse new ones.
            /// </summary>
            private readonly List<TcpClient> open = new List<TcpClient>();

            public Proxy(int port)
            {
                this.port = port;
                Start();
            }

            public void Start()
            {
                // A new listener is created on each Start, because a stopped TcpListener is not
                // reused here.
                listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                // The thread captures this listener instance, so after a restart the old accept
                // loop ends with its own stopped listener and does not take from the new one.
                TcpListener l = listener;
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            TcpClient a = l.AcceptTcpClient();
                            // Each accepted client gets its own connection to the real server on
                            // the default port 3306.
                            TcpClient b = new TcpClient("127.0.0.1", 3306);
                            lock (open) { open.Add(a); open.Add(b); }
                            // One copy thread for each direction.
                            Pump(a, b);
                            Pump(b, a);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }) { IsBackground = true }.Start();
            }

            private static void Pump(TcpClient from, TcpClient to)
            {
                new Thread(() =>
                {
                    try
                    {
                        // Blocks until the source side closes or fails.
                        from.GetStream().CopyTo(to.GetStream());
                    }
                    catch (Exception)
                    {
                    }
                    // When one direction ends, the other socket is closed too, so a drop on either
                    // side ends the pair.
                    to.Close();
                }) { IsBackground = true }.Start();
            }

            public void Stop()
            {
                listener.Stop();
                lock (open)
                {
                    // Closing every pair is what makes the main side see the outage straight away,
                    // including connections a pool might otherwise reuse.
                    open.ForEach(c => c.Close());
                    open.Clear();
                }
            }

            public void Dispose()
            {
                Stop();
            }
        }
    }
}
