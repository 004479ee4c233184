using System.Net.Sockets;
using Xunit;

namespace Basic.DoubleSwitch.Tests
{
    public class StartupTests
    {
        private static bool Listens(string ip, int port)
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
            }
        }

        [Fact]
        public void StandbyOffOnlyWarnsAndStartsNoMonitor()
        {
            using (Node node = new Node("isbackup=0", "Port1=18953").Start())
            {
                Assert.True(Node.WaitFor(() => node.Log().Contains("警告：未启用双机热备功能，请修改配置！"), 30));
                System.Threading.Thread.Sleep(6000);
                Assert.False(Listens("127.0.0.1", 18953));
                Assert.DoesNotContain("开始监听双机状态", node.Log());
                Assert.Equal("", node.Log("Error"));
                Assert.False(node.Process.HasExited);
            }
        }
    }
}
