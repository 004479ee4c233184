/*
 * Starts real program nodes and checks from outside what they log, which address and port they
 * accept TCP connections on, and that closing their window through X11 ends the process with exit
 * code 0 and no "Exception" in its console output.
 */
using System.Net.Sockets;
using Xunit;

namespace Basic.DoubleSwitch.Tests
{
    public class StartupTests
    {
        /// <summary>
        /// A completed TCP connect counts as listening; a refused or unreachable connection raises
        /// SocketException and gives false.
        /// </summary>
        internal static bool Listens(string ip, int port)
        {
            try
            {
                using (new TcpClient(ip, port))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        [Theory]
        [InlineData("1", "开启主机网络监听成功", "127.0.0.1", 18951)]
        [InlineData("2", "开启备机网络监听成功", "127.0.0.2", 18952)]
        public void NodeListensOnItsOwnAddressAndShowsItsRole(string zbj, string message, string ip, int port)
        {
            using (Node node = new Node("BackupZbj=" + zbj, "IP1=127.0.0.1", "IP2=127.0.0.2", "Port1=18951", "Port2=18952").Start())
            {
                Assert.True(Node.WaitFor(() => node.Log().Contains("开始监听双机状态..."), 30), node.Log("Error"));
                Assert.Contains(message, node.Log());
                Assert.True(Listens(ip, port));
                Assert.False(node.Process.HasExited);
                // 关闭窗口：停止各管理器并结束进程
                Assert.Equal(1, X11.Close("双机热备"));
                Assert.True(node.Process.WaitForExit(10000));
                Assert.Equal(0, node.Process.ExitCode);
                Assert.DoesNotContain("Exception", node.Output);
            }
        }

        [Fact]
        public void StandbyOffOnlyWarnsAndStartsNoMonitor()
        {
            using (Node node = new Node("isbackup=0", "Port1=18953").Start())
            {
                Assert.True(Node.WaitFor(() => node.Log().Contains("警告：未启用双机热备功能，请修改配置！"), 30));
                // Waiting several seconds after the warning leaves time for any late listener or
                // monitor message to appear before asserting they are absent.
                System.Threading.Thread.Sleep(6000);
                Assert.False(Listens("127.0.0.1", 18953));
                Assert.DoesNotContain("开始监听双机状态", node.Log());
                Assert.False(node.Process.HasExited);
                // 未创建管理器，关闭窗口时不停止它们，正常退出
                Assert.Equal(1, X11.Close("双机热备"));
                Assert.True(node.Process.WaitForExit(10000));
                Assert.Equal(0, node.Process.ExitCode);
                Assert.DoesNotContain("Exception", node.Output);
                Assert.Equal("", node.Log("Error"));
            }
        }
    }
}
