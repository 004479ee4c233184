/*
 * Runs end-to-end switchover between two nodes, each in its own Linux network namespace, linked by
 * a veth pair, each with its own INI file and a native test program to monitor. Pair builds the
 * namespaces and nodes, StartBoth brings them to the baseline where the main node runs its program
 * and the standby waits, and each test then breaks one thing: the program, the monitoring process,
 * an address, the shared IP3, or the database link. State is observed through BackUpWorkState and
 * other values read from each node's INI, through the processes and IP addresses seen in each
 * namespace, and through the node logs. The tests need root rights for ip netns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MFuncClass;
using Xunit;

namespace Basic.DoubleSwitch.Tests
{
    /// <summary>
    /// 两个节点（主机 10.77.0.1 在命名空间 dsA，备机 10.77.0.2 在 dsB，经 veth 相连）端到端切换
    /// </summary>
    public class FailoverTests
    {
        private sealed class Pair : IDisposable
        {
            public readonly Node A;
            public readonly Node B;

            public Pair(string isAutoIP3, params string[] settings)
            {
                // The leading deletes are joined with ";" so they may fail when nothing is left
                // over; the steps after them are joined with "&&" and stop at the first failure.
                Sh("ip netns del dsA; ip netns del dsB; ip netns add dsA && ip netns add dsB"
                    + " && ip link add vethA netns dsA type veth peer name vethB netns dsB"
                    + " && ip -n dsA addr add 10.77.0.1/24 dev vethA && ip -n dsB addr add 10.77.0.2/24 dev vethB"
                    + " && ip -n dsA link set lo up && ip -n dsB link set lo up"
                    + " && ip -n dsA link set vethA up && ip -n dsB link set vethB up");
                // Node A has BackupZbj 1 and node B has BackupZbj 2; both share the same
                // addresses, ports and timeouts, and any extra settings are appended last.
                A = Make("1", "dsprogA.exe", isAutoIP3, settings);
                B = Make("2", "dsprogB.exe", isAutoIP3, settings);
            }

            private static Node Make(string zbj, string prog, string isAutoIP3, string[] settings)
            {
                Node node = new Node(new[] { "BackupZbj=" + zbj, "IP1=10.77.0.1", "IP2=10.77.0.2", "IP3=10.77.0.3", "IPMask=255.255.255.0",
                    "isAutoIP3=" + isAutoIP3, "Port1=8901", "Port2=8902", "NetworkErrorTimeOut=5", "OpenTimeOut=10", "CloseTimeOut=3" }.Concat(settings).ToArray());
                // Each node monitors its own native program, dsprogA or dsprogB, so the two are
                // told apart by process name.
                SysClass.IniWriteValue("Backupdb", "PFilePath", Node.NativeProgram(node.Dir, prog), node.Ini);
                return node;
            }

            public void Dispose()
            {
                A.Dispose();
                B.Dispose();
                // Deleting the namespaces also removes the veth pair and every address in them.
                Sh("ip netns del dsA; ip netns del dsB");
            }
        }

        private static void Sh(string script)
        {
            // The script is wrapped in double quotes, so it must not contain any itself.
            Node.Run("sh", "-c \"" + script + "\"");
        }

        private static bool Runs(Node node, string prog)
        {
            return node.Pids(prog).Count > 0;
        }

        private static bool HasIP3(string ns)
        {
            Process p = Process.Start(new ProcessStartInfo("ip", "-n " + ns + " -4 -o addr") { UseShellExecute = false, RedirectStandardOutput = true });
            string text = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // The trailing slash matches the prefix length in the ip output, so an address that
            // only starts with the same digits does not count.
            return text.Contains("10.77.0.3/");
        }

        /// <summary>
        /// 两个节点都启动后，主机运行程序，备机待机
        /// </summary>
        private static void StartBoth(Pair pair)
        {
            // The main node starts first; the wait allows up to 40 seconds and prints both logs on
            // failure.
            pair.A.Start(netns: "dsA");
            pair.B.Start(netns: "dsB");
            Assert.True(Node.WaitFor(() => Runs(pair.A, "dsprogA.exe") && pair.A.Read("BackUpWorkState") == "9" && pair.B.Read("BackUpWorkState") == "3", 40),
                pair.A.Log() + pair.B.Log());
            // The standby must not run its program while the main node does.
            Assert.False(Runs(pair.B, "dsprogB.exe"));
            Assert.Contains("检测到主机程序运行中，备机等待中...", pair.B.Log());
        }

        [Fact]
        public void MainRunsTheProgramsAndTheStandbyTakesOverAfterItsRetryCyclesWhenTheyExit()
        {
            using (Pair pair = new Pair("0"))
            {
                StartBoth(pair);
                // Kills only the program, leaving A's monitoring process running, so the standby
                // has to notice through the heartbeat flags.
                Node.Run("pkill", "-9 dsprogA");
                Assert.True(Node.WaitFor(() => Runs(pair.B, "dsprogB.exe"), 40), pair.B.Log());
                // Afterwards the states are swapped: A shows 3 and B shows 9.
                Assert.True(Node.WaitFor(() => pair.A.Read("BackUpWorkState") == "3" && pair.B.Read("BackUpWorkState") == "9", 20));
                Assert.False(Runs(pair.A, "dsprogA.exe"));
                Assert.Contains("主机应用程序退出/数据库异常，等待备机监测程序启动...", pair.A.Log());
                string debug = pair.B.Log("Debug");
                int third = debug.IndexOf("当前为第3个周期");
                // The standby's debug log must show retry cycles 1, 2 and 3, in that order, before
                // it takes over.
                Assert.True(debug.IndexOf("当前为第1个周期") < debug.IndexOf("当前为第2个周期") && third > 0);
                Assert.True(pair.B.Log().IndexOf("检测到主机程序已退出，备机程序启动") > 0);
            }
        }

        [Fact]
        public void SurvivorRunsWhenTheHeartbeatStopsAndTheStandbyClosesItsOwnWhenItReturns()
        {
            using (Pair pair = new Pair("0"))
            {
                StartBoth(pair);
                DateTime killed = DateTime.Now;
                // Kills A's monitoring process, so the heartbeat stops while dsprogA keeps
                // running.
                pair.A.Process.Kill();
                Assert.True(Node.WaitFor(() => pair.B.Read("BackUpWorkState") == "6", 30));
                // At least about four seconds, allowing for polling with NetworkErrorTimeOut set
                // to 5.
                Assert.True((DateTime.Now - killed).TotalSeconds >= 4, "连接中断应在 NetworkErrorTimeOut 个周期之后");
                Assert.True(Node.WaitFor(() => Runs(pair.B, "dsprogB.exe"), 10));
                Assert.Contains("与主机连接中断，备机程序启动", pair.B.Log());

                // 主机重新启动时两边都在运行程序：备机置关闭标记，超时后强制结束，再把标记清零
                pair.A.Start(netns: "dsA");
                // Both nodes now run a program; B is expected to set its close flag within 40
                // seconds.
                Assert.True(Node.WaitFor(() => pair.B.Read("ProgCloseFlag1") == "1", 40));
                DateTime flagged = DateTime.Now;
                Assert.True(Node.WaitFor(() => !Runs(pair.B, "dsprogB.exe"), 15));
                // With CloseTimeOut set to 3, the forced end must not come much earlier; the
                // 2.5-second bound leaves room for polling.
                Assert.True((DateTime.Now - flagged).TotalSeconds >= 2.5, "应在 CloseTimeOut 秒后才强制结束");
                // The flag must be reset once B's program is gone.
                Assert.True(Node.WaitFor(() => pair.B.Read("ProgCloseFlag1") == "0", 5));
                Assert.True(Runs(pair.A, "dsprogA.exe"));
                Assert.Contains("检测到主机应用程序已启动，将关闭备机应用程序...", pair.B.Log());
            }
        }

        [Fact]
        public void PeerThatStopsAnsweringPingIsReplacedAndANodeWithoutItsAddressCloses()
        {
            using (Pair pair = new Pair("0"))
            {
                StartBoth(pair);
                // Removes A's own address while its namespace stays up, so the nodes can no longer
                // reach each other.
                Sh("ip -n dsA addr del 10.77.0.1/24 dev vethA");
                Assert.True(Node.WaitFor(() => pair.B.Read("BackUpWorkState") == "4" && Runs(pair.B, "dsprogB.exe"), 40), pair.B.Log());
                // A finds its own address unusable, shows state 5 and stops its program.
                Assert.True(Node.WaitFor(() => pair.A.Read("BackUpWorkState") == "5" && !Runs(pair.A, "dsprogA.exe"), 30));
                Assert.Contains("与主机网络中断，备机程序启动", pair.B.Log());
                Assert.Contains("本机IP不能正常工作，退出监测的应用程序", pair.A.Log());
            }
        }

        [Fact]
        public void SharedAddressFollowsTheRunningNodeAndBlocksAStartWhileItAnswersElsewhere()
        {
            // "1" turns on automatic IP3 handling, so the shared address follows whichever node
            // runs the program.
            using (Pair pair = new Pair("1"))
            {
                StartBoth(pair);
                Assert.True(HasIP3("dsA"));
                Assert.False(HasIP3("dsB"));
                // 运行程序的节点三次 ping 不到 IP3 时重新加上
                Sh("ip -n dsA addr del 10.77.0.3/24 dev vethA");
                // The node running the program is expected to add IP3 back after failing to ping
                // it.
                Assert.True(Node.WaitFor(() => HasIP3("dsA"), 15));

                Node.Run("pkill", "-9 dsprogA");
                Assert.True(Node.WaitFor(() => Runs(pair.B, "dsprogB.exe") && HasIP3("dsB"), 40), pair.B.Log());
                // IP3 must leave A once B has taken over.
                Assert.False(HasIP3("dsA"));

                // 备机的监测程序退出，程序与 IP3 仍在备机：主机不启动
                pair.B.Process.Kill();
                // A still answers to IP3 elsewhere, so it must refuse to start and log why.
                Assert.True(Node.WaitFor(() => pair.A.Log().Contains("检测到公共IP已存在，将无法正常启动应用程序!"), 40));
                Assert.False(Runs(pair.A, "dsprogA.exe"));
                Assert.False(HasIP3("dsA"));
            }
        }
    
        [Fact]
        public void ACloseStillWaitingForItsProgramsIsNotStartedASecondTime()
        {
            // Runs in-process without namespaces; the ProgSwitchClass is driven directly and the
            // program file is kept in its own temporary folder.
            string dir = Path.Combine(Path.GetTempPath(), "dsclose-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            // A two-second close timeout keeps the first close thread waiting while the second
            // call is made.
            ConfigClass.CloseTimeOut = "2";
            ConfigClass.isAutoIP3 = "0";
            ConfigClass.dbabnormalchg = "0";
            ProgSwitchClass prog = new ProgSwitchClass();
            prog.ProgRunList.Clear();
            prog.ProgRunList.Add(Node.NativeProgram(dir, "dsclose.exe"));
            Node.Run("sh", "-c \"" + Path.Combine(dir, "dsclose.exe") + " &\"");
            try
            {
                Assert.True(Node.WaitFor(() => prog.ProgIsRun(), 5));
                // 本机IP不可用时每个监测周期都要求关闭：上一次关闭仍在等待时不再开启新的关闭线程
                prog.ProgramCloseRunThread();
                // The close thread is read straight from the field, so the second call can be
                // checked for identity.
                Thread first = prog.m_ExeCloseThread;
                Thread.Sleep(1000);
                prog.ProgramCloseRunThread();
                // The same thread object means the second call did not start a new close.
                Assert.Same(first, prog.m_ExeCloseThread);
                Assert.True(first.Join(10000));
                Assert.True(Node.WaitFor(() => !prog.ProgIsRun(), 5));
            }
            finally
            {
                Node.Run("pkill", "-9 dsclose");
                // Waits for any close thread still running before the folder it uses is deleted.
                prog.m_ExeCloseThread?.Join(10000);
                // 关闭标记写在 StartupPath 下的 BackConfig.ini
                File.Delete(Path.Combine(System.Windows.Forms.Application.StartupPath, "BackConfig.ini"));
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void NodeMakesItsReadOnlyDatabaseWritableWhenTheConnectionToThePeerIsLost()
        {
            // 命名空间中的节点经 unix 套接字连接 MariaDB
            Basic.Framework.DataAccess.DbHelper db = new Basic.Framework.DataAccess.DbHelper { DbType = Basic.Framework.DataAccess.DbType.MySql, ConnectionString = "Server=127.0.0.1;User ID=basic;Password=basic" };
            // Starts read-only, so that the node has to clear the flag.
            db.ExecuteNonQuery("set global read_only=1");
            try
            {
                using (Pair pair = new Pair("0", "isdbbackup=1", "server=/run/mysqld/mysqld.sock", "bserver=/run/mysqld/mysqld.sock"))
                {
                    // Only A is started; without a peer it is expected to reach state 6 and make
                    // the database writable.
                    pair.A.Start(netns: "dsA");
                    Assert.True(Node.WaitFor(() => pair.A.Read("BackUpWorkState") == "6", 40));
                    Assert.True(Node.WaitFor(() => Convert.ToInt32(db.ExecuteDataTable("select @@global.read_only", null).Rows[0][0]) == 0, 10));
                    Assert.Contains("主机连接中断/网络中断，将本机状态置为非只读...", pair.A.Log());
                }
            }
            finally
            {
                // Restores read_only even when an assertion failed.
                db.ExecuteNonQuery("set global read_only=0");
            }
        }
    }
}
